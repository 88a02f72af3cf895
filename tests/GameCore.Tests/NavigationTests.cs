/*
 * Tests path finding and following on flat ground with box walls: walking round a wall, settling
 * for the nearest point when the goal is shut inside a pen, stopping at the end of a path, a
 * search that runs out of budget and carries on next tick, and an entity chasing round a wall. The
 * Walk helper shows the order each tick needs: BeginTick on the shared Navigation, then TryAim on
 * the follower, then a movement step towards the aim.
 */
using System;
using System.Numerics;

namespace GameCore.Tests;

public class NavigationTests
{
    /// <summary>
    /// Search bounds every test passes to TryAim, centred on the origin.
    /// </summary>
    private static readonly NavBounds Wide = new(Vector3.Zero, 40f);

    /// <summary>Flat ground with 3 m high walls, each a box (centre x, centre z, half x, half z).</summary>
    private static CollisionWorld Walls(params (float X, float Z, float HalfX, float HalfZ)[] walls) =>
        new(Heightmap.Flat(0f), Array.ConvertAll(walls, w => new CollisionVolume
        {
            Shape = VolumeShape.Box, Center = new Vector3(w.X, 1.5f, w.Z), HalfX = w.HalfX, HalfY = 1.5f, HalfZ = w.HalfZ,
        }));

    /// <summary>A 5 m wide closed pen round the origin.</summary>
    private static CollisionWorld Pen() => Walls((0f, 2.5f, 2.75f, 0.25f), (0f, -2.5f, 2.75f, 0.25f),
        (2.5f, 0f, 0.25f, 2.75f), (-2.5f, 0f, 0.25f, 2.75f));

    /// <summary>Walks a player-sized body where the follower aims, a tick at a time, until it says there is no way on.</summary>
    private static CharacterState Walk(CollisionWorld collision, Navigation navigation, PathFollower follower,
        CharacterState state, Vector3 goal, int ticks)
    {
        for (int t = 0; t < ticks; t++)
        {
            // BeginTick opens each tick before any aim; the budget test shows a search left
            // unfinished resumes after the next one.
            navigation.BeginTick();
            if (!follower.TryAim(in state, goal, 0.4f, Wide, out var aim)) break;
            float dx = aim.X - state.Position.X, dz = aim.Z - state.Position.Z;
            // Within 0.1 m of the aim (0.01 squared) forward input drops to zero, so the body
            // stops there.
            float forward = dx * dx + dz * dz > 0.01f ? 1f : 0f;
            // Yaw is atan2(dx, dz), so 0 faces +Z and forward input walks straight at the aim.
            var input = InputCommand.Create((uint)t, 0f, forward, MathF.Atan2(dx, dz), 0f, InputButtons.None);
            state = Movement.Step(in state, in input, 0.05f, collision, BodySize.Player);
        }

        return state;
    }

    [Fact]
    public void FindsAWayRoundAWall()
    {
        // One wall 10 m long along x and 0.5 m thick lies between the start at z -3 and the goal
        // at z 3.
        var collision = Walls((0f, 0f, 5f, 0.25f));
        var navigation = new Navigation(collision);
        var follower = new PathFollower(navigation, BodySize.Player);
        var goal = new Vector3(0f, 0f, 3f);

        var end = Walk(collision, navigation, follower, CharacterState.Spawn(new Vector3(0f, 0f, -3f), 0, true), goal, 200);

        Assert.Equal(NavResult.Reached, follower.Result);
        Assert.True(Vector3.Distance(end.Position, goal) < 0.5f, end.ToString());
    }

    [Fact]
    public void AGoalItCannotReachFallsShort()
    {
        var navigation = new Navigation(Pen());
        var follower = new PathFollower(navigation, BodySize.Player);
        // The start at z -8 is outside the pen, and the goal at the origin is inside it.
        var state = CharacterState.Spawn(new Vector3(0f, 0f, -8f), 0, true);

        // The whole of the bounds is searched, over a few ticks, before it settles for the nearest.
        for (int tick = 0; tick < 30 && follower.Result != NavResult.Partial; tick++)
        {
            navigation.BeginTick();
            Assert.True(follower.TryAim(in state, Vector3.Zero, 0.4f, Wide, out _));
        }

        // The route is reported as ending short of the goal, at the nearest point reached.
        Assert.True(follower.RouteFallsShort);
    }

    [Fact]
    public void AFollowerStopsAtTheEndOfItsPath()
    {
        var collision = Pen();
        var navigation = new Navigation(collision);
        var follower = new PathFollower(navigation, BodySize.Player);

        var end = Walk(collision, navigation, follower, CharacterState.Spawn(new Vector3(0f, 0f, -8f), 0, true), Vector3.Zero, 200);

        // Stopped against the pen, nearest the goal, and nothing more to walk.
        Assert.InRange(end.Position.Z, -4.25f, -3.25f);
        Assert.False(follower.TryAim(in end, Vector3.Zero, 0.4f, Wide, out _));
    }

    [Fact]
    public void ASearchOutOfBudgetCarriesOnNextTick()
    {
        // A 30 m wall makes the way round long enough that one tick's budget cannot finish the
        // search.
        var navigation = new Navigation(Walls((0f, 0f, 15f, 0.25f)));
        var follower = new PathFollower(navigation, BodySize.Player);
        var state = CharacterState.Spawn(new Vector3(0f, 0f, -2f), 0, true);
        var goal = new Vector3(0f, 0f, 2f);

        navigation.BeginTick();
        Assert.True(follower.TryAim(in state, goal, 0.4f, Wide, out var aim));
        Assert.Equal(NavResult.Deferred, follower.Result);
        // While the search is deferred the follower aims straight at the goal.
        Assert.Equal(goal, aim);

        for (int tick = 0; tick < 10 && follower.Result == NavResult.Deferred; tick++)
        {
            navigation.BeginTick();
            follower.TryAim(in state, goal, 0.4f, Wide, out aim);
        }

        Assert.Equal(NavResult.Reached, follower.Result);
        // Once found, the path leads along the wall towards one of its ends, so the aim moves well
        // off x 0.
        Assert.True(MathF.Abs(aim.X) > 5f, $"aims along the wall towards its end, not at {aim}");
    }

    /// <summary>
    /// Reports a single character, id 1, fixed at the given point; a lookup of any other id fails,
    /// and the nearest search finds it only within the radius.
    /// </summary>
    private sealed class OneCharacter(Vector3 at) : ICharacterPositions
    {
        public bool TryGetPosition(int characterId, out Vector3 position) { position = at; return characterId == 1; }

        public bool TryFindNearest(Vector3 from, float radius, out int characterId, out Vector3 position)
        {
            characterId = 1;
            position = at;
            return Vector3.Distance(from, at) <= radius;
        }
    }

    [Fact]
    public void AChaserInTheWorldGoesRoundAWallToItsTarget()
    {
        var world = new EntityWorld(Walls((0f, 0f, 5f, 0.25f)));
        // The player is 6 m from the wolf, inside the 10 m aggro range and well inside the 30 m
        // leash.
        var def = new EntityDef(1, "wolf", "Wolf", "wolf", null,
            combat: new CombatDef(10, attackRange: 1f, leashRange: 30f, aggroRange: 10f));
        var wolf = world.Spawn(def, new Vector3(0f, 0f, -3f), 0);
        var player = new OneCharacter(new Vector3(0f, 0f, 3f));

        // 80 ticks give the wolf time to engage and walk round the wall.
        for (int tick = 0; tick < 80; tick++) world.Step(player);

        Assert.True(wolf.IsEngaged);
        // Past z 1 means the wolf is on the player's side of the wall, not pressed against its
        // near face at z -0.25.
        Assert.True(wolf.State.Position.Z > 1f && Vector3.Distance(wolf.State.Position, new Vector3(0f, 0f, 3f)) < 3f,
            wolf.State.ToString());
    }
}
