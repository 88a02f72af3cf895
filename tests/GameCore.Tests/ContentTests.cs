/*
 * Checks the shipped content files: the server and client definition halves, the placements in the
 * shipped world, and that damaged definition text is refused. Shipped locates files by walking up
 * to the folder holding Game.sln. Host loads the shipped world and the server definitions into a
 * WorldHost with a loopback transport and an in-memory character store, so these tests need no
 * network and no saved characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using GameCore;

namespace GameCore.Tests;

public class ContentTests
{
    private const string ServerDefs = "Content/defs.server";
    private const string ClientDefs = "GameClient/Assets/StreamingAssets/defs.client";

    // The repository root is the folder holding Game.sln, above the test binaries or, when they
    // are built elsewhere, above this file.
    internal static string Shipped(string relative, [CallerFilePath] string source = "")
    {
        // Tries the test binaries' folder first and then this source file's path; each walk climbs
        // parent by parent until GetDirectoryName returns null at the root.
        foreach (string start in new[] { AppContext.BaseDirectory, source })
            for (string dir = Path.GetDirectoryName(start); dir != null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "Game.sln"))) return Path.Combine(dir, relative);
        throw new DirectoryNotFoundException("No Game.sln above the tests.");
    }

    private static ContentDefs Defs(string relative, DefFileHalf half)
    {
        using FileStream file = File.OpenRead(Shipped(relative));
        return InteractableDefData.Read(file, half);
    }

    private static WorldHost Host(out WorldContent world, out ContentDefs defs)
    {
        using (FileStream file = File.OpenRead(Shipped("GameClient/Assets/StreamingAssets/world.collision")))
            world = CollisionData.Read(file);
        // The host is given only the SimulationOnly half, read from the server file.
        defs = Defs(ServerDefs, DefFileHalf.SimulationOnly);
        return new WorldHost(new World(world.Collision), new LoopbackTransport(0), new MemoryCharacterStore(), world, defs);
    }

    [Fact]
    public void EachHalfCarriesItsOwnPart()
    {
        ContentDefs server = Defs(ServerDefs, DefFileHalf.SimulationOnly);
        ContentDefs client = Defs(ClientDefs, DefFileHalf.Client);

        Assert.True(server.Interactables.TryGet(201, out InteractableDef shoal));
        Assert.Equal(303, Assert.IsType<FishingDef>(shoal).StationDefId);
        Assert.True(client.Items.TryGet(110, out ItemDef journal));
        Assert.StartsWith("Day one.", Assert.IsType<ReadableDef>(journal).Text);
        // The quest's giver comes from the dialogue that starts it, in both halves.
        Assert.True(client.Quests.TryGet(801, out QuestDef quest));
        Assert.Equal(new[] { 306 }, quest.Givers);
        // Null means no catchable mismatch is reported between the two halves.
        Assert.Null(ContentDefs.FirstCatchableMismatch(server, client));
    }

    [Theory]
    [InlineData("half client\nitem | id=one | key=coins")]
    [InlineData("half client\nitem | id=1 | key=coins | colour=red")]
    [InlineData("half client\ndialogue | id=1\nkey dialogue.x\nnode a\nsay Hi.")]
    [InlineData("half server\nitem | id=1 | key=coins")]
    [InlineData("GLIM\u000f\0\0\0")]
    public void DamagedFileIsRefused(string text)
    {
        // Each inline case is damaged in a different way, and every one must throw
        // InvalidDataException.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        Assert.Throws<InvalidDataException>(() => InteractableDefData.Read(stream, DefFileHalf.Client));
    }

    [Fact]
    public void ShippedWorldNamesNothingItLacks()
    {
        WorldHost host = Host(out _, out ContentDefs defs);
        // Any exception from ValidateYields fails the test; a null report then means no definition
        // is dangling.
        defs.ValidateYields();
        Assert.Null(host.ReportDanglingDefinitions());
    }

    [Fact]
    public void ShopkeeperStationAndShoalStandWherePlaced()
    {
        WorldHost host = Host(out WorldContent world, out ContentDefs defs);

        EntitySpawner shopkeeper = default;
        for (int i = 0; i < world.Spawners.Count; i++)
            if (world.Spawners.At(i).DefId == 301) shopkeeper = world.Spawners.At(i);
        var ids = new List<int>();
        host.Entities.CopyIds(ids);
        // Some spawned entity of def 301 must stand within its spawner's radius of the spawner's
        // position.
        Assert.Contains(ids, id => host.Entities.TryGet(id, out Entity e) && e.DefId == 301
            && Vector3.Distance(e.State.Position, shopkeeper.Position) <= shopkeeper.Radius);

        bool station = false, shoal = false;
        for (int i = 0; i < world.Interactables.Count; i++)
        {
            Interactable placed = world.Interactables.At(i);
            // The TryGet result is ignored; a missing definition leaves def null, and both type
            // checks below then fail for that placement.
            defs.Interactables.TryGet(placed.DefId, out InteractableDef def);
            // A station counts only when its crafting def has at least one recipe; each flag is
            // OR-ed over all placements, so one match of each is enough.
            station |= def is CraftingDef && CraftingRules.RecipesAt(defs.Recipes, def.Id).Count > 0;
            // From the shore where the shoal is placed a cast finds the lake.
            shoal |= def is FishingDef && FishingRules.TryFindHookNear(world.Collision, CollisionWorld.AnyWater,
                placed.Position, 0f, out _, out _);
        }
        Assert.True(station);
        Assert.True(shoal);
    }
}
