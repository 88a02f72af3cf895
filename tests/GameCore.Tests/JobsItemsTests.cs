/*
 * Runs two players through a loopback host whose character store reports a fixed feedback score,
 * and checks that when one plays the feedback-score emote the other receives it carrying that
 * score. The nested store hands all record handling to an inner MemoryCharacterStore and sets only
 * the role and the feedback points itself.
 */
using System;
using System.Numerics;
using GameCore;

namespace GameCore.Tests;

public class JobsItemsTests
{
    /// <summary>The in-memory store, with the feedback points an account service would report.</summary>
    private sealed class FeedbackStore(int points) : ICharacterStore
    {
        private readonly MemoryCharacterStore _inner = new();
        public CheckOutResult CheckOut(string name, out int characterId, out CharacterRecord record) => _inner.CheckOut(name, out characterId, out record);
        public FlushResult Flush(int characterId, CharacterRecord record) => _inner.Flush(characterId, record);
        public bool FlushPair(int firstId, CharacterRecord first, int secondId, CharacterRecord second) => _inner.FlushPair(firstId, first, secondId, second);
        public void CheckIn(int characterId, CharacterRecord record) => _inner.CheckIn(characterId, record);
        /// <summary>
        /// Every character is a plain user.
        /// </summary>
        public UserRole RoleOf(int characterId) => UserRole.User;
        /// <summary>
        /// The constructor's value is returned for any id, so ann's score is 3.
        /// </summary>
        public int FeedbackPointsOf(int characterId) => points;
    }

    [Fact]
    public void AnEmoteIsSeenByTheOtherPlayerWithTheEmotersFeedbackPoints()
    {
        var flat = new CollisionWorld(Heightmap.Flat(0f), Array.Empty<CollisionVolume>(), Array.Empty<CollisionVolume>());
        var content = new WorldContent(flat, InteractableSet.Empty, EntitySpawnerSet.Empty, Vector3.Zero);
        var link = new LoopbackTransport();
        var host = new WorldHost(new World(flat), link, new FeedbackStore(3), content, ContentDefs.Empty);
        var ann = new WorldClient(link.CreateClient("ann"), content, ContentDefs.Empty);
        var bob = new WorldClient(link.CreateClient("bob"), content, ContentDefs.Empty);
        ann.Connect();
        bob.Connect();
        var seen = new EmoteLog();
        for (int tick = 0; tick < 40; tick++)
        {
            host.Update(0.05);
            ann.Update(0.05);
            bob.Update(0.05);
            // Only bob polls snapshots, since only his view is checked.
            bob.PollSnapshots();
            // Ten ticks give both clients time to connect before the emote; the 29 ticks after
            // carry it to bob.
            if (tick == 10) ann.Emote(EmoteId.FeedbackScore);
            // EmoteLog gathers what bob has received, keyed by the character who emoted.
            seen.Poll(bob);
        }

        Assert.True(seen.TryGet(ann.CharacterId, out EmoteLog.Entry entry));
        Assert.Equal(EmoteId.FeedbackScore, entry.Emote);
        Assert.Equal(3, entry.Value);
    }
}
