/*
 * Drives the client's books with messages from a loopback server and reads them back. The
 * constructor connects one link from the in-process transport and wraps it in a WorldClient with
 * empty content. Each book test then follows the same order: the server sends to peer 1,
 * PollSnapshots drains what arrived, and only then does the book's Poll or Update read the client.
 * A book updated before PollSnapshots would see none of the new messages. The hotbar test instead
 * builds a whole WorldScene and reads the HUD's own book.
 */
using GameCore;

namespace GameClient.Tests;

/// <summary>
/// The client's own books, fed by the server's messages over the in-process link and read back the
/// way the HUD, the wardrobe and the fishing views read them; the hotbar through the HUD itself.
/// </summary>
public class BooksTests
{
    private readonly LoopbackTransport _server = new LoopbackTransport();
    private readonly WorldClient _client;
    /// <summary>
    /// The address the server sends to; the tests rely on the single link made in the constructor
    /// being this peer.
    /// </summary>
    private const int Peer = 1;

    public BooksTests()
    {
        IClientTransport link = _server.CreateClient();
        // The link is connected before the WorldClient wraps it, so the server's later sends have
        // somewhere to go.
        link.Connect();
        _client = new WorldClient(link, WorldContent.Empty);
    }

    [Fact]
    public void TheHotbarKeyIsJudgedByTheBookAndRefusedWithNothingToHit()
    {
        var hud = new WorldScene().Runner.GetComponent<CombatHud>();
        // A few frames let the HUD fill its book before slot 0 is read.
        WorldScene.Frames(3);
        Assert.Equal(AbilityId.BasicAttack, hud.Book.At(0));

        WorldScene.Key(UnityEngine.KeyCode.Alpha1);
        Assert.Equal(1, hud.PressCount);
        // The press is still counted, but with no target selected it is refused rather than sent.
        Assert.Equal(HotbarRefusal.NoTarget, hud.LastRefusal);
    }

    [Fact]
    public void AbilityBookHoldsCooldownsTheServerReportsAndCountsEachCastOnce()
    {
        var cast = new AbilityCooldownMessage
        {
            Active = new[] { new AbilityCooldown { AbilityId = (int)AbilityId.Sweep, RemainingTicks = 240 } },
            GlobalTicks = 30,
            GlobalLengthTicks = 30,
        };
        // Sweep has 240 ticks left, and the global cooldown is full (30 of 30).
        _server.SendAbilityCooldown(Peer, in cast);
        _server.SendPlayerEnergy(Peer, new PlayerEnergyMessage { Value = 10 });
        _client.PollSnapshots();
        var book = new AbilityBook();
        book.Poll(_client, new Loadout());

        // The second argument is a tick: 239 is one short of the 240 remaining, and 240 is exactly
        // at its end, so the end is inclusive.
        Assert.False(book.CanActivate(AbilityId.Sweep, 239));
        Assert.True(book.CanActivate(AbilityId.Sweep, 240));
        // The global cooldown of 30 still blocks eating at tick 29.
        Assert.False(book.CanEat(29));
        // A cooldown arriving for Sweep is taken as one cast of it.
        Assert.Equal(1, book.ActivationCount(AbilityId.Sweep));
        // 10 Energy does not pay for a 25-Energy blow.
        Assert.False(book.CanActivate(AbilityId.EmpowerNextBlow, 240));

        // The same set again, as after somebody else's cast: no new cast of Sweep.
        _server.SendAbilityCooldown(Peer, in cast);
        _client.PollSnapshots();
        book.Poll(_client, new Loadout());
        // An identical cooldown set adds no cast, so the count stays at 1.
        Assert.Equal(1, book.ActivationCount(AbilityId.Sweep));
    }

    [Fact]
    public void AppearanceBookKeepsTheChoiceAndDrawsGearOverIt()
    {
        var chosen = new Appearance { BodyType = BodyType.Female };
        chosen.SetPiece(AppearanceSlot.Shirt, 3);
        chosen.SetPiece(AppearanceSlot.Trousers, 4);
        var gear = new Appearance { HidesHair = true };
        gear.SetPiece(AppearanceSlot.Shirt, 9);
        var message = new AppearanceMessage { CharacterId = 7, Appearance = chosen, Gear = gear };
        _server.SendAppearance(Peer, in message);
        // The same look is sent twice before a single poll.
        _server.SendAppearance(Peer, in message);
        _client.PollSnapshots();

        var book = new AppearanceBook();
        book.Update(_client);
        // The version is kept to show later that an unchanged look does not bump it.
        int version = book.Version;
        BodyAppearance look = book.Of(7);

        Assert.Equal(3, look.Chosen.PieceOf(AppearanceSlot.Shirt));
        // Gear's shirt 9 covers the chosen shirt 3, which Chosen still holds. The trousers are not
        // in the gear, so the chosen 4 shows through.
        Assert.Equal(9, look.PieceOf(AppearanceSlot.Shirt));
        Assert.Equal(4, look.PieceOf(AppearanceSlot.Trousers));
        Assert.True(look.HidesHair);
        Assert.Equal(BodyType.Female, look.BodyType);
        // A character never told of gets the default look.
        Assert.Equal(BodyAppearance.Default.BodyType, book.Of(8).BodyType);

        // Told the same look again, nothing is redrawn.
        _server.SendAppearance(Peer, in message);
        _client.PollSnapshots();
        book.Update(_client);
        Assert.Equal(version, book.Version);
    }

    [Fact]
    public void FishingSessionFollowsThePhasesAndKeepsTheFindAndTheEnd()
    {
        var station = InteractTarget.Entity(40);
        var session = new FishingSession();

        Send(new FishingMessage { Station = station, Phase = FishingPhase.Ready });
        Assert.True(session.IsFishing);
        Assert.Equal(FishingPhase.Ready, session.Phase);

        Send(new FishingMessage { Station = station, Phase = FishingPhase.Bite, Seed = 77,
            FoundItemId = 12, FoundQuantity = 2, FoundOnGround = true });
        Assert.Equal(FishingPhase.Bite, session.Phase);
        Assert.Equal(1, session.Finds);
        Assert.Equal(new FishingFind(12, 2, true), session.LastFind);

        // An end arrives as Station None with a reason; the session still remembers the station it
        // was fishing at.
        Send(new FishingMessage { Station = InteractTarget.None, Reason = InteractionEnd.OutOfRange });
        Assert.False(session.IsFishing);
        Assert.Equal(InteractionEnd.OutOfRange, session.LastEnd);
        Assert.Equal(station, session.LastStation);

        // Send, poll, then update, in the order the book needs.
        void Send(FishingMessage message)
        {
            _server.SendFishing(Peer, in message);
            _client.PollSnapshots();
            session.Update(_client);
        }
    }
}
