using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// A character wandering around its home: it stands a while, then strolls a few short legs that
/// stay within its roam radius, and looks about once it has stopped.
/// </summary>
internal sealed class WanderBrain : EntityBrain
{
    private const float ArriveRadius = 0.6f;
    private const float PassRadius = 1.0f;

    private const float SlowestPace = 0.22f;

    private const float FastestPace = 0.34f;
    private const float SlowdownDistance = 1.5f;
    private const float SlowestArrival = 0.4f;

    private const float ShortestLeg = 1.5f;
    private const float LongestLeg = 6.0f;

    // How far a leg's heading may swerve from the last one, widening with each try.
    private const float Swerve = 1.2f;

    // How far the walk is allowed to reach, as a fraction of the roam radius.
    private const float RoamReach = 0.85f;

    // How far the direction of travel drifts off straight ahead.
    private const float MaxMeander = 0.25f;

    // How many ticks one swing of the drift takes, at its quickest and its slowest.
    private const int QuickestMeanderTicks = 40;

    private const int SlowestMeanderTicks = 100;

    // And closer than this to the goal it does not drift at all.
    private const float MeanderClearance = 2.0f;

    // How far it turns when it looks around.
    private const float SmallestGlance = 0.4f;
    private const float WidestGlance = 1.4f;

    private const float GlanceTurnPerTick = 0.105f;

    // And only when it stands a while.
    private const int ShortestStandForAGlance = 20;

    // How many legs to try before falling back on its home.
    private const int DryAttempts = 8;

    private readonly WanderDef _def;
    private Vector3 _target;
    private bool _strolling;
    private int _legsLeft;
    private float _legHeading;
    private int _pauseTicks;
    private int _travelTicks;
    private int _legPatience;
    private uint _random;
    private float _pace;

    // How far, and how fast, the walk drifts off straight ahead.
    private float _meander;

    private float _meanderPhase;
    private float _meanderRate;

    // The direction it means to look. While it walks this is the direction it is moving.
    private float _lookYaw;

    private int _glancesLeft;
    private int _glanceIn;
    private float _yawRadians;
    private bool _awake;

    public WanderBrain(WanderDef def, uint seed)
    {
        _def = def;
        _random = seed == 0 ? 0x9E3779B9u : seed;
        _pauseTicks = (int)(NextUnit() * _def.PauseTicksMax);
    }

    public override InputCommand Think(Entity entity, CollisionWorld collision)
    {
        if (!_awake)
        {
            _awake = true;
            _yawRadians = entity.State.Yaw * (MathF.PI / 32768f);
            _lookYaw = _yawRadians;
            _strolling = false;
        }

        if (_pauseTicks > 0)
        {
            _pauseTicks--;
            return Stand();
        }

        if (!_strolling)
        {
            BeginStroll(entity, collision);
        }

        var position = entity.State.Position;

        // In the water it swims straight back toward its home.
        if (entity.State.Swimming)
        {
            // Every swimming tick it re-aims at home and restarts the count, so patience cannot
            // run out while it swims. With no legs left this is the last leg.
            _target = Ground(entity.Home, collision);
            _legsLeft = 0;
            _travelTicks = 0;
            _legPatience = PatienceFor(Flat(_target - position).Length());
        }

        float dx = _target.X - position.X;
        float dz = _target.Z - position.Z;
        float distance = MathF.Sqrt((dx * dx) + (dz * dz));

        bool lastLeg = _legsLeft == 0;

        // A stuck one gives up and stands.
        if (_travelTicks >= _legPatience)
        {
            return Stop();
        }

        // Legs before the last are passed at a wider radius without slowing, so the stroll keeps
        // moving.
        if (distance <= (lastLeg ? ArriveRadius : PassRadius))
        {
            if (lastLeg)
            {
                return Stop();
            }

            // The next leg starts from the old target, not the current position, so the leg chain
            // does not drift.
            NextLeg(entity, collision);

            // The walk is measured from where it stands.
            dx = _target.X - position.X;
            dz = _target.Z - position.Z;
            distance = MathF.Sqrt((dx * dx) + (dz * dz));
            lastLeg = _legsLeft == 0;
        }

        _travelTicks++;

        float maximumStep = SimConstants.MoveSpeed * _pace * SimConstants.TickDelta;
        Vector3 aim = _target;
        if (entity.Navigator != null && !entity.Navigator.TryAim(in entity.State, _target, maximumStep,
                entity.NavBounds, out aim))
        {
            return Stop();
        }

        float desiredYaw = MathF.Atan2(aim.X - position.X, aim.Z - position.Z);

        // The phase advances even when it does not drift, so the swing carries on smoothly.
        _meanderPhase += _meanderRate;

        // Only while it heads straight for its own target, and not close to it.
        if (aim == _target && distance > MeanderClearance)
        {
            desiredYaw += _meander * MathF.Sin(_meanderPhase);
        }

        _yawRadians = Facing.TurnToward(_yawRadians, desiredYaw, 0.175f);
        _lookYaw = _yawRadians;

        float facing = MathF.Cos(Facing.Shortest(desiredYaw - _yawRadians));
        float forward = _pace;

        // Only on the final leg does it ease off as it arrives.
        if (lastLeg && distance < SlowdownDistance)
        {
            float eased = distance / SlowdownDistance;
            forward *= eased < SlowestArrival ? SlowestArrival : eased;
        }

        return Command(facing > 0f ? facing * forward : 0f);
    }

    public override void Interrupted(Entity entity)
    {
        _awake = false;
        _strolling = false;
        _travelTicks = 0;
        _pauseTicks = PickPause();
        _glancesLeft = 0;
        entity.Navigator?.Reset();
    }

    private void BeginStroll(Entity entity, CollisionWorld collision)
    {
        _strolling = true;
        _pace = WanderBrain.SlowestPace + ((WanderBrain.FastestPace - WanderBrain.SlowestPace) * NextUnit());
        _meander = WanderBrain.MaxMeander * NextUnit();
        _meanderRate = (MathF.PI * 2.0f) / (WanderBrain.QuickestMeanderTicks + (WanderBrain.SlowestMeanderTicks
            - WanderBrain.QuickestMeanderTicks) * NextUnit());
        _meanderPhase = NextUnit() * (MathF.PI * 2.0f);

        // The first leg is set here; the count left is of the legs after it.
        _legsLeft = PickLegCount() - 1;
        SetLeg(entity, collision, entity.State.Position, _yawRadians);
    }

    private void NextLeg(Entity entity, CollisionWorld collision)
    {
        _legsLeft--;
        SetLeg(entity, collision, _target, _legHeading);
    }

    /// <summary>Sets the next leg from <paramref name="from"/>, the heading it goes on with, and how
    /// long it may take.</summary>
    private void SetLeg(Entity entity, CollisionWorld collision, Vector3 from, float heading)
    {
        _target = PickLeg(entity, collision, from, heading);
        _travelTicks = 0;

        var distance = Flat(_target - from);
        float length = distance.Length();
        // For a leg of almost no length, the heading it came in with is kept.
        _legHeading = length > 0.001f ? MathF.Atan2(distance.X, distance.Z) : heading;
        _legPatience = PatienceFor(length);
    }

    private InputCommand Stop()
    {
        _strolling = false;
        _travelTicks = 0;
        _pauseTicks = PickPause();

        // It has to have been there a while before it looks about.
        _glancesLeft = 0;
        if (_pauseTicks >= WanderBrain.ShortestStandForAGlance)
        {
            float unit = NextUnit();
            _glancesLeft = unit < 0.3f ? 0 : unit < 0.8f ? 1 : 2;

            // A glance part way in, so it is not always the first moment idle.
            _glanceIn = (int)(_pauseTicks * (0.15f + (0.35f * NextUnit())));
        }

        return Stand();
    }

    private InputCommand Stand()
    {
        if (_glancesLeft > 0)
        {
            if (--_glanceIn <= 0)
            {
                _glancesLeft--;

                // One side at a time rather than a continuous scan.
                float turnBy = WanderBrain.SmallestGlance + ((WanderBrain.WidestGlance - WanderBrain.SmallestGlance) * NextUnit());
                _lookYaw = _yawRadians + (NextUnit() < 0.5f ? turnBy : -turnBy);
                _glanceIn = (int)(SimConstants.TickRate * (0.6f + (0.8f * NextUnit())));
            }
        }

        _yawRadians = Facing.TurnToward(_yawRadians, _lookYaw, WanderBrain.GlanceTurnPerTick);
        return Command(0f);
    }

    /// <summary>Most strolls are a leg or two.</summary>
    private int PickLegCount()
    {
        float unit = NextUnit();

        // One leg 20%, two 35%, three 30%, four 15%.
        if (unit < 0.20f) { return 1; }
        if (unit < 0.55f) { return 2; }
        if (unit < 0.85f) { return 3; }
        return 4;
    }

    private Vector3 PickLeg(Entity entity, CollisionWorld collision, Vector3 from, float heading)
    {
        var home = entity.Home;
        float reach = _def.RoamRadius * WanderBrain.RoamReach;

        // The farther from home, the more each leg is pulled back toward it.
        var offset = Flat(from - home);
        float fromHome = offset.Length();
        float toHome = fromHome > 0.001f ? MathF.Atan2(-offset.X, -offset.Z) : heading;
        // The pull grows with the square of the distance out. At half reach it is 0.25, and at
        // reach or beyond it is 1, which heads straight home.
        float pull = reach > 0f ? fromHome / reach : 1f;
        pull = pull < 1f ? pull * pull : 1f;
        float longest = reach < WanderBrain.LongestLeg ? reach : WanderBrain.LongestLeg;
        // With a reach under ShortestLeg, the shortest leg is half the longest. For example, reach
        // 1 gives legs from 0.5 to 1.
        float shortestLeg = WanderBrain.ShortestLeg < longest ? WanderBrain.ShortestLeg : longest * 0.5f;

        for (int tries = 0; tries < WanderBrain.DryAttempts; tries++)
        {
            // A wider swerve each try.
            float swerve = (NextUnit() * 2f - 1f) * WanderBrain.Swerve * (1f + (tries * 0.4f));
            float candidateHeading = heading + swerve;
            candidateHeading += Facing.Shortest(toHome - candidateHeading) * pull;

            // Squared, so most legs are short: an ordinary stroll is a few steps.
            float unit = NextUnit();
            float distance = shortestLeg + ((longest - shortestLeg) * unit * unit);

            float x = from.X + (MathF.Sin(candidateHeading) * distance);
            float z = from.Z + (MathF.Cos(candidateHeading) * distance);

            var dx = x - home.X;
            var dz = z - home.Z;
            if ((dx * dx) + (dz * dz) > reach * reach) { continue; }

            float floor = collision.SupportHeightAt(x, z, from.Y);
            bool inWater = collision.TryGetWaterSurface(x, floor, z, out float surface);
            // The spot is accepted when it is dry or the water is less than 1.2 deep, and the
            // navigator, if any, can stand there.
            if (!inWater || surface - floor < WanderBrain.Swerve)
            {
                if (entity.Navigator == null || entity.Navigator.CanStand(x, z, from.Y))
                {
                    return new Vector3(x, floor, z);
                }
            }
        }

        // After DryAttempts failures the leg goes to the ground under home.
        return Ground(home, collision);
    }

    /// <summary>
    /// How long a leg of this length may take: three times what it should, and two seconds more.
    /// </summary>
    private int PatienceFor(float length) =>
        (int)(((length / (SimConstants.MoveSpeed * _pace) * 3f) + 2f) * SimConstants.TickRate);

    private InputCommand Command(float forward)
    {
        return InputCommand.Create(
            0,
            0f,
            forward,
            _yawRadians,
            pitchRadians: 0f,
            InputButtons.None);
    }

    private int PickPause()
    {
        int low = _def.PauseTicksMin;
        int span = _def.PauseTicksMax - low;
        return span <= 0 ? low : low + (int)(NextUnit() * span);
    }

    private static Vector3 Ground(Vector3 point, CollisionWorld collision) =>
        new(point.X, collision.SupportHeightAt(point.X, point.Z, point.Y), point.Z);

    private static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);

    private float NextUnit()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return (_random >> 8) * (1f / 16777216f);
    }
}
