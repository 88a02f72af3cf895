/*
 * Plans a leap over sloping ground to a landing point, launches it, then steps the world a tick at
 * a time and checks the character lands on the planned tick within 1 cm of the target.
 */
using System;
using System.Numerics;

namespace GameCore.Tests;

public class LeapArcTests
{
    [Theory]
    [InlineData(9f, 5f)]     // downhill
    [InlineData(0.5f, -9f)]  // uphill
    [InlineData(0f, 0f)]     // a hop on the spot
    public void LeapLandsWhereItsArcSaysOnThePlannedTick(float x, float z)
    {
        // Ground falling 0.2 m per metre toward +Z.
        var slope = new CollisionWorld(new Heightmap(-50f, -50f, 100f, 2, 2, new[] { 10f, 10f, -10f, -10f }),
            Array.Empty<CollisionVolume>());
        var world = new World(slope);
        var start = CharacterState.Spawn(new Vector3(2f, slope.SupportHeightAt(2f, 3f, 100f), 3f), 0, onGround: true);
        world.AddCharacter(1, in start);
        float lx = start.Position.X + x, lz = start.Position.Z + z;
        // The landing's height is taken from the slope at the landing point, so the planner aims
        // at the ground surface there.
        var landing = new Vector3(lx, slope.SupportHeightAt(lx, lz, start.Position.Y), lz);

        Assert.True(LeapArc.TryPlan(start.Position, landing, out var velocity, out var ticks));
        world.SetState(1, LeapArc.Launch(in start, velocity, ticks));

        int flown = 0;
        CharacterState state;
        // The loop runs until the leap counter reaches zero, with 300 steps as a guard against a
        // leap that never ends.
        do
        {
            world.Step();
            flown++;
            world.TryGetState(1, out state);
        }
        while (state.LeapTicks > 0 && flown < 300);

        Assert.True(state.OnGround);
        // Landing must fall exactly on the tick count the plan returned.
        Assert.Equal(ticks, flown);
        Assert.True(Vector3.Distance(landing, state.Position) < 0.01f, state.ToString());
    }
}
