/*
 * Loads the shipped world collision and server definitions, connects two players through a
 * loopback host with debug commands on, and drives host and both clients with the local Run
 * helper. Chat commands put the two players on different steps of quest 801, an invite and an
 * accept make them a party, and the test then checks ann's party view and what a rewind request
 * from each does to their quest logs on the host.
 */
using System.IO;
using System.Runtime.CompilerServices;
using GameCore;

namespace GameCore.Tests;

/// <summary>The quest journal's sync with a party member, which needs two players.</summary>
public class JobsProgressTests
{
    /// <summary>
    /// The caller path is this source file's, so two directories up is the repository root and the
    /// shipped files load whatever the working directory.
    /// </summary>
    private static string Shipped(string relative, [CallerFilePath] string source = "")
        => Path.Combine(Path.GetDirectoryName(source)!, "..", "..", relative);

    [Fact]
    public void AMemberAheadSyncsBackToTheStepTheOtherStandsOnButNobodySyncsForward()
    {
        WorldContent world;
        using (FileStream file = File.OpenRead(Shipped("GameClient/Assets/StreamingAssets/world.collision")))
            world = CollisionData.Read(file);
        ContentDefs defs;
        using (FileStream file = File.OpenRead(Shipped("Content/defs.server")))
            defs = InteractableDefData.Read(file, DefFileHalf.SimulationOnly);
        var link = new LoopbackTransport();
        var host = new WorldHost(new World(world.Collision), link, new MemoryCharacterStore(), world, defs, debugCommands: true);
        var ann = new WorldClient(link.CreateClient("ann"), world, defs);
        var bob = new WorldClient(link.CreateClient("bob"), world, defs);
        ann.Connect();
        bob.Connect();
        var annParty = new PartyBook();
        void Run(int ticks)
        {
            for (int tick = 0; tick < ticks; tick++)
            {
                host.Update(0.05);
                ann.Update(0.05);
                bob.Update(0.05);
                ann.PollSnapshots();
                bob.PollSnapshots();
                annParty.Poll(ann);
            }
        }
        Run(5);
        // The two steps are looked up by name to get the ids the assertions compare.
        defs.Quests.TryGet(801, out QuestDef quest);
        quest.TryGetStep("open_cellar", out QuestStep first);
        quest.TryGetStep("report_back", out QuestStep second);
        ann.SendChat("/quest quest.cellar report_back", ChatChannel.World);
        bob.SendChat("/quest quest.cellar open_cellar", ChatChannel.World);
        // Bob accepts only after five more ticks, once the invite has reached him.
        ann.SendPartyAction(PartyAction.Invite, bob.CharacterId);
        Run(5);
        bob.SendPartyAction(PartyAction.Accept);
        Run(5);

        // Ann's journal shows Bob standing on the step she has done: her Sync button.
        Assert.Contains(annParty.Members, m => m.CharacterId == bob.CharacterId && m.Quests[0].Step == first.Id);
        // Bob, on open_cellar, asks to rewind to report_back, a step ahead of him, while ann asks
        // to go back to open_cellar; afterwards both stand on open_cellar, so only the backward
        // request took effect.
        bob.RewindQuest(801, second.Id);
        ann.RewindQuest(801, first.Id);
        Run(5);
        Assert.Equal(first.Id, host.QuestLogOf(bob.CharacterId).StepOf(801));
        Assert.Equal(first.Id, host.QuestLogOf(ann.CharacterId).StepOf(801));
    }
}
