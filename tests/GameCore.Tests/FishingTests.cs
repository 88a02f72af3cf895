/*
 * Exercises the fishing rules against a small pond world: the lucky-tier chance, where a cast hook
 * lands, how rolled fish weights spread around a typical weight, where a fishing spot is placed,
 * and a whole catch run through a loopback host and client. Pond() builds the world each test
 * starts from. The last test updates host and client in lockstep and ends when a fishing xp gain
 * arrives.
 */
using System;
using System.Numerics;
using GameCore;

namespace GameCore.Tests;

public class FishingTests
{
    // Flat ground at 0 with a pond over x -15..15, z 10..34, its surface at 0.5.
    private static CollisionWorld Pond() => new CollisionWorld(Heightmap.Flat(0f), Array.Empty<CollisionVolume>(), new[]
    {
        new CollisionVolume { Shape = VolumeShape.Box, Center = new Vector3(0f, -0.5f, 22f), HalfX = 15f, HalfY = 1f, HalfZ = 12f },
    });

    [Fact]
    public void QuickStrikeMakesATierAQuarterLikelier()
    {
        // With no quick strike the chance for 100 is 100000 ppm; one quick strike lifts it to
        // 125000, a quarter more.
        Assert.Equal(100_000, FishingRules.LuckyChancePpm(100, 0));
        Assert.Equal(125_000, FishingRules.LuckyChancePpm(100, 1));
    }

    [Fact]
    public void HookLandsInWaterWithinTheCastsCircle()
    {
        CollisionWorld pond = Pond();
        // Standing at z 6 puts the caster 4 m short of the pond's south edge at z 10, so the hook
        // must reach at least that far to be in water.
        var from = new Vector3(3f, 0f, 6f);
        // Facing away from the pond, the cast swings round to it.
        Assert.True(FishingRules.TryFindHookNear(pond, 0, from, MathF.PI, out float x, out float z));
        // This is the flat distance from caster to hook; the 2..16 m band asserted next is the
        // circle the hook must land in.
        float reach = MathF.Sqrt((x - from.X) * (x - from.X) + (z - from.Z) * (z - from.Z));
        Assert.InRange(reach, 2f, 16f);
        // Being near the pond is not enough: the hook's spot must have the pond's water over its
        // ground.
        Assert.True(pond.IsGroundUnderWater(0, x, z, 0f));
    }

    [Fact]
    public void WeightStaysAroundTypical()
    {
        // A fixed seed makes the 10000 rolls repeat exactly, so the band counts are the same every
        // run.
        var rng = new Xorshift32(7u);
        int within = 0;
        for (int i = 0; i < 10000; i++)
        {
            int grams = FishWeight.Roll(800, ref rng);
            // Every roll stays between 1 g and six times the typical 800 g.
            Assert.InRange(grams, 1, 800 * 6);
            // 640..960 g is the typical weight give or take 20%; between 60% and 80% of rolls must
            // fall there.
            if (grams >= 640 && grams <= 960) within++;
        }
        Assert.InRange(within, 6000, 8000);
        // A typical weight of zero rolls zero grams, below the 1 g floor the loop saw.
        Assert.Equal(0, FishWeight.Roll(0, ref rng));
    }

    [Fact]
    public void SpotIsPlacedOnTheWaterBesideTheBank()
    {
        CollisionWorld pond = Pond();
        var rng = new Xorshift32(11u);
        for (int i = 0; i < 20; i++)
        {
            // From z 14 an 8 m circle reaches south to z 6 and so takes in the south edge at z 10,
            // while the north edge at z 34 is 20 m off.
            Assert.True(FishingSpotRules.TryPlace(pond, new Vector3(0f, 0f, 14f), 8f, 0, false, 0f, 0f, ref rng, out float x, out float z));
            Assert.True(pond.IsGroundUnderWater(0, x, z, 0f));
            Assert.InRange(z, 10f, 12.5f); // the south bank is the only one within the circle
        }
    }

    [Fact]
    public void AWholeCatchRunsThroughTheHost()
    {
        CollisionWorld pond = Pond();
        const int ShoalId = 1, FishId = 2, StandId = 3;
        // One shoal def links the fish item and the stand entity by id; the perch's typical weight
        // is 800 g.
        var defs = new ContentDefs(
            new InteractableDefSet(new InteractableDef[]
            {
                new FishingDef(ShoalId, "pond", "Pond", new[] { InteractionOption.SetUp }, SkillId.Fishing, 40, FishId, 1, StandId),
            }),
            new ItemDefSet(new ItemDef[] { new QuarryDef(FishId, "perch", "Perch", true, SkillId.Fishing, 5, typicalGrams: 800) }),
            new EntityDefSet(new[] { new EntityDef(StandId, "stand", "Stand", "stand", new[] { InteractionOption.Fish }) }));
        var content = new WorldContent(pond,
            new InteractableSet(new[] { new Interactable { DefId = ShoalId, Position = new Vector3(0f, 0f, 10.5f), Radius = 8f } }),
            EntitySpawnerSet.Empty, new Vector3(0f, 0f, 6f));
        var link = new LoopbackTransport();
        var host = new WorldHost(new World(pond), link, new MemoryCharacterStore(), content, defs);
        var client = new WorldClient(link.CreateClient("angler"), content, defs);
        client.Connect();

        bool circled = false;
        int xp = 0;
        // The loop stops as soon as a fishing xp gain is seen, or after 20000 ticks of 0.05 s.
        for (int tick = 0; tick < 20000 && xp == 0; tick++)
        {
            host.Update(0.05);
            client.Update(0.05);
            client.PollSnapshots();
            // Nothing is sent until the client reports it is ready.
            if (!client.IsReady) continue;
            client.SetYaw(0f);
            // Set up the stand, then set up again to fish at it.
            if (tick == 5 || tick == 10) client.Interact(InteractTarget.Placement(1), InteractionOption.SetUp);
            // Every Take phase is answered with a cast, and a Circle phase seen at any point is
            // kept for the final assertion.
            while (client.TryDequeueFishing(out FishingMessage fishing))
            {
                if (fishing.Phase == FishingPhase.Take) client.CastLine();
                circled |= fishing.Phase == FishingPhase.Circle;
            }
            while (client.TryDequeueXpGain(out XpGainMessage gain))
                if (gain.Skill == SkillId.Fishing) xp = gain.Amount;

            // Once it is out of the water, run for it.
            FishFight fish = host.FishOf(client.CharacterId);
            // Yaw is atan2 of the x then z offsets, so 0 faces +Z and forward input walks straight
            // at the fish; at any other time the input is zeroed so the character stands still.
            if (fish != null && WorldHost.IsOutOfTheWater(fish.Mode) && host.World.TryGetState(client.CharacterId, out CharacterState me))
            {
                client.SetYaw(MathF.Atan2(fish.X - me.Position.X, fish.Z - me.Position.Z));
                client.SetMoveInput(0f, 1f);
            }
            else client.SetMoveInput(0f, 0f);
        }

        Assert.True(circled);
        // The first fishing xp amount seen must lie between 4 and 40.
        Assert.InRange(xp, 4, 40);
    }
}
