using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

internal sealed class RoamBrain : EntityBrain
{
    // How often a trip goes to a vein rather than to a place.
    private const float VeinChance = 0.5f;

    // No trip is shorter than this.
    private const float ShortestTrip = 4.0f;

    private const int PlaceTries = 24;
    private const int GroundTries = 12;

    private const float SlowestPace = 0.26f;
    private const float FastestPace = 0.38f;
    private const float ArriveRadius = 1.0f;
    private const float SlowdownDistance = 1.5f;
    private const float SlowestArrival = 0.4f;

    // Within this of the last vein counts as the same vein.
    private const float SameVein = 1.5f;

    private readonly WanderDef _def;
    private readonly IReadOnlyList<Vector3> _places;
    private readonly IReadOnlyList<Vector3> _attractions;
    private readonly RoamCrowd _crowd;

    private uint _random;
    private bool _awake;

    private bool _travelling;
    private Vector3 _target;
    private Vector3 _lastStood;

    private bool _rescuing;
    private readonly List<Vector3> _triedShores = new();

    private bool _lastTripWasAVein;
    private Vector3 _lastVein = new(float.NaN);
    private bool _toVein;
    private int _rerolls;

    private const float LongestTrip = 48.0f;
    private const int Candidates = 6;
    private const int VeinCrowd = 2;
    private const int CrowdedAt = 2;
    private const int CrowdCheckTicks = 20;

    private const int MostRerolls = 4;
    private const float ShortHop = 10.0f;

    // Only a stand at least this long gets a look around.
    private const int ShortestStandForAGlance = 40;

    private const float SmallestGlance = 0.5f;
    private const float WidestGlance = 1.3f;
    private const float GlanceTurnPerTick = 0.105f;

    private float _pace;
    private float _yawRadians;

    private float _lookYaw;
    private int _pauseTicks;
    private int _travelTicks;
    private int _patience;
    private int _glancesLeft;
    private int _glanceIn;

    public RoamBrain(WanderDef def, uint seed, IReadOnlyList<Vector3> places, IReadOnlyList<Vector3> attractions, RoamCrowd? crowd = null)
    {
        _def = def ?? throw new ArgumentNullException(nameof(def));
        _places = places;
        _attractions = attractions ?? Array.Empty<Vector3>();
        _crowd = crowd ?? new RoamCrowd();
        // A zero state would keep xorshift at zero forever, so a zero seed is swapped for a fixed
        // non-zero one.
        _random = seed == 0 ? 0x9E3779B9u : seed;
        // The first stand is anywhere from 0 up to PauseTicksMax ticks, so roamers made together
        // do not all set off on the same tick.
        _pauseTicks = (int)(NextUnit() * _def.PauseTicksMax);
    }

    internal Vector3? Destination => _travelling ? _target : null;

    public override InputCommand Think(Entity entity, CollisionWorld collision)
    {
        Vector3 position = entity.State.Position;

        if (!_awake)
        {
            _awake = true;
            // State yaw is in units where 32768 is a half turn. For example, 16384 becomes PI/2
            // radians.
            _yawRadians = entity.State.Yaw * (MathF.PI / 32768f);
            _lookYaw = _yawRadians;
            _lastStood = position;
            _travelling = false;
        }

        // In the water it swims back out, to the solid place it left from, or failing that to
        // the nearest place it has not yet tried.
        if (entity.State.Swimming)
        {
            _pauseTicks = 0;
            // It picks a new shore when not yet rescuing, when it reached the last one and is
            // still in the water, or when that swim ran out of patience. The tick count goes up
            // here only, because the check below skips it while rescuing.
            if (!_rescuing || Flat(_target - position).Length() <= ArriveRadius
                || ++_travelTicks > _patience)
            {
                Rescue(position);
            }
        }
        else if (_rescuing)
        {
            _rescuing = false;
            _triedShores.Clear();
            // Back on solid ground the rescue ends as an arrival, so the tried list starts empty
            // next time and this spot becomes the last place stood.
            return Arrive(entity);
        }

        if (_pauseTicks > 0)
        {
            _pauseTicks--;

            // Somebody is already at it.
            if (_pauseTicks % CrowdCheckTicks == 0 && _crowd.Around(position, entity) >= CrowdedAt)
            {
                _pauseTicks = 0;
            }

            return Stand();
        }

        if (!_travelling && !Choose(entity, collision, position))
        {
            // Nothing in reach to go to. Stand there until something is.
            _pauseTicks = PickPause();
            return Stand();
        }

        float dx = _target.X - position.X;
        float dz = _target.Z - position.Z;
        float distance = MathF.Sqrt((dx * dx) + (dz * dz));

        // There, or stuck.
        if (!_rescuing && (distance <= ArriveRadius || ++_travelTicks > _patience))
        {
            return Arrive(entity);
        }

        // Pace times 8 is distance per second, and a second is 20 ticks. For example, pace 0.3
        // gives 0.12 a tick.
        float maximumStep = SimConstants.MoveSpeed * _pace * SimConstants.TickDelta;
        Vector3 aim = _target;
        if (entity.Navigator != null && !entity.Navigator.TryAim(in entity.State, _target, maximumStep,
                entity.NavBounds, out aim))
        {
            return Arrive(entity);
        }

        // Standing back to let someone else through is not making progress: it must
        // not count against the trip.
        if (entity.Navigator != null && entity.Navigator.Waiting)
        {
            // This undoes the increment made above, so waiting ticks do not use up patience.
            _travelTicks--;
            return Command(0f);
        }

        // The route falls short of the place: pick another one, nearer after a few tries.
        if (!_toVein && entity.Navigator != null && entity.Navigator.RouteFallsShort && _rerolls <= MostRerolls)
        {
            _rerolls++;
            _travelling = false;
            entity.Navigator.Reset();
            return Stand();
        }

        float desiredYaw = MathF.Atan2(aim.X - position.X, aim.Z - position.Z);
        _yawRadians = Facing.TurnToward(_yawRadians, desiredYaw, 0.175f);
        _lookYaw = _yawRadians;

        // The cosine of the angle still to turn. Anything 90 degrees or more off gives no forward
        // motion, so it turns in place.
        float facing = MathF.Cos(Facing.Shortest(desiredYaw - _yawRadians));
        float forward = _pace;
        if (distance < SlowdownDistance)
        {
            float eased = distance / SlowdownDistance;
            // Speed eases with distance but never below 40% of pace. For example, at 0.3 away the
            // ease is 0.2, which is raised to 0.4.
            forward *= eased < SlowestArrival ? SlowestArrival : eased;
        }

        return Command(facing > 0f ? facing * forward : 0f);
    }

    public override void Interrupted(Entity entity)
    {
        _awake = false;
        _travelling = false;
        _travelTicks = 0;
        _pauseTicks = PickPause();
        _glancesLeft = 0;
        _rescuing = false;
        _triedShores.Clear();
        entity.Navigator?.Reset();
    }

    /// <summary>False when <b>there is nothing in reach</b> to go to.</summary>
    private bool Choose(Entity entity, CollisionWorld collision, Vector3 position)
    {
        // Once MostRerolls rerolls have failed, the reach drops to ShortHop, so nearer places are
        // drawn.
        float reach = MathF.Min(_def.RoamRadius, _rerolls < MostRerolls ? LongestTrip : ShortHop);
        // Keeping near at no more than half of reach leaves a distance band to draw from.
        float near = MathF.Min(ShortestTrip, reach * 0.5f);

        // A vein trip never follows another vein trip. After a place trip the chance of a vein
        // trip is VeinChance.
        if (_attractions.Count > 0 && !_lastTripWasAVein && NextUnit() < VeinChance
            && TryNearestVein(entity, position, reach, out Vector3 vein))
        {
            _lastVein = vein;
            _lastTripWasAVein = true;
            _toVein = true;
            Begin(vein, position);
            return true;
        }

        _lastTripWasAVein = false;
        _toVein = false;

        if (_places != null && _places.Count > 0)
        {
            // Not the first in range: a handful drawn at random, and of those the one
            // the fewest others are going to.
            Vector3 chosen = default;
            int fewest = int.MaxValue;
            int inRange = 0;
            for (int tries = 0; tries < PlaceTries && inRange < Candidates; tries++)
            {
                // NextUnit is below 1, but the float product can round up to Count, so the index
                // is clamped.
                int pick = (int)(NextUnit() * _places.Count);
                Vector3 candidate = _places[pick < _places.Count ? pick : _places.Count - 1];
                float distance = Flat(candidate - position).Length();
                // The height difference is also limited by reach, not only the ground distance.
                if (distance < near || distance > reach
                    || MathF.Abs(candidate.Y - position.Y) > reach) { continue; }

                inRange++;
                // On a tie, the candidate drawn first is kept.
                int claimed = _crowd.Claims(candidate, entity);
                if (claimed < fewest)
                {
                    chosen = candidate;
                    fewest = claimed;
                }
            }

            if (inRange == 0) { return false; }

            Begin(chosen, position);
            return true;
        }

        // No places: any ground it can stand on out of deep water.
        for (int tries = 0; tries < GroundTries; tries++)
        {
            float heading = NextUnit() * (MathF.PI * 2);
            float distance = near + ((reach - near) * NextUnit());
            float x = position.X + (MathF.Sin(heading) * distance);
            float z = position.Z + (MathF.Cos(heading) * distance);
            float floor = collision.SupportHeightAt(x, z, position.Y);
            bool underWater = collision.TryGetWaterSurface(x, floor, z, out float surface);
            // Water 1.2 or more deep over the floor is rejected. Shallower water is allowed.
            if (underWater && surface - floor >= 1.2f) { continue; }
            if (entity.Navigator != null && !entity.Navigator.CanStand(x, z, position.Y)) { continue; }

            Begin(new Vector3(x, floor, z), position);
            return true;
        }

        return false;
    }

    /// <summary>True when <b>a vein in reach</b> is not crowded by others. The nearest one other than
    /// the last it went to, and that one only when there is no other.</summary>
    private bool TryNearestVein(Entity entity, Vector3 position, float reach, out Vector3 nearest)
    {
        nearest = default;
        Vector3 same = default;
        // The search starts at reach squared and compares with <=, so a vein exactly at reach can
        // still be picked.
        float nearestDistance = reach * reach;
        float sameDistance = reach * reach;
        bool found = false;
        bool foundSame = false;

        for (int i = 0; i < _attractions.Count; i++)
        {
            Vector3 stood = _attractions[i];
            float distance = Vector3.DistanceSquared(stood, position);
            if (distance > reach * reach) { continue; }
            if (_crowd.Claims(stood, entity) >= VeinCrowd) { continue; }

            // Before the first vein trip _lastVein is NaN. Every comparison with it is false, so
            // no vein counts as the same one.
            if (Vector3.DistanceSquared(stood, _lastVein) < SameVein * SameVein)
            {
                if (distance <= sameDistance)
                {
                    sameDistance = distance;
                    same = stood;
                    foundSame = true;
                }
            }
            else if (distance <= nearestDistance)
            {
                nearestDistance = distance;
                nearest = stood;
                found = true;
            }
        }

        if (!found && foundSame)
        {
            nearest = same;
            found = true;
        }

        return found;
    }

    /// <summary>Swims it back out, to the solid place it left from, and otherwise to the nearest
    /// place it has not yet tried.</summary>
    private void Rescue(Vector3 position)
    {
        // The shore it was heading for failed, whether it arrived still swimming or ran out of
        // patience, so it is marked as tried.
        if (_rescuing) { _triedShores.Add(_target); }

        _rescuing = true;
        Vector3 shore = _lastStood;

        // If every place was tried, or there are none, the shore stays the last place stood.
        if (Tried(shore) && _places != null)
        {
            // The solid place it left from was tried already: the nearest place not yet tried.
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < _places.Count; i++)
            {
                Vector3 place = _places[i];
                float distance = Vector3.DistanceSquared(place, position);
                if (distance < nearest && !Tried(place))
                {
                    nearest = distance;
                    shore = place;
                }
            }
        }

        Begin(shore, position);
    }

    private bool Tried(Vector3 shore)
    {
        for (int i = 0; i < _triedShores.Count; i++)
        {
            // Anything within 2 units across the ground of a tried shore counts as tried.
            if (Flat(shore - _triedShores[i]).LengthSquared() < 4.0f)
            {
                return true;
            }
        }

        return false;
    }

    private void Begin(Vector3 target, Vector3 from)
    {
        _target = target;
        _travelling = true;
        _travelTicks = 0;
        _pace = SlowestPace + ((FastestPace - SlowestPace) * NextUnit());

        // Patience is three times the time the walk should take, and four seconds more.
        float distance = Flat(target - from).Length();
        // For example, a distance of 16 at pace 0.32 moves 2.56 a second. That is 6.25 s, times 3
        // plus 4 gives 22.75 s, or 455 ticks.
        float should = (distance / (SimConstants.MoveSpeed * _pace) * 3.0f) + 4.0f;
        _patience = (int)(should * SimConstants.TickRate);
    }

    private InputCommand Arrive(Entity entity)
    {
        _travelling = false;
        _travelTicks = 0;
        _rerolls = 0;

        // The solid place it came from, when the walk ended in the water.
        if (!entity.State.Swimming)
        {
            _lastStood = entity.State.Position;
        }

        _pauseTicks = PickPause();

        _glancesLeft = 0;
        if (_pauseTicks >= ShortestStandForAGlance)
        {
            float unit = NextUnit();
            // No glance 30% of the time, one glance 50%, two glances 20%.
            _glancesLeft = unit < 0.3f ? 0 : unit < 0.8f ? 1 : 2;
            // The first glance comes between 15% and 50% of the way into the stand.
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
                float turnBy = SmallestGlance + ((WidestGlance - SmallestGlance) * NextUnit());
                _lookYaw = _yawRadians + (NextUnit() < 0.5f ? turnBy : -turnBy);
                // The next glance comes 12 to 27 ticks later.
                _glanceIn = (int)(SimConstants.TickRate * (0.6f + (0.8f * NextUnit())));
            }
        }

        _yawRadians = Facing.TurnToward(_yawRadians, _lookYaw, GlanceTurnPerTick);
        return Command(0f);
    }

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
        // A max at or below the min always gives the min.
        return span <= 0 ? low : low + (int)(NextUnit() * span);
    }

    private static Vector3 Flat(Vector3 v) => new(v.X, 0f, v.Z);

    private float NextUnit()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        // The top 24 bits scaled by 2^-24 give a value in [0, 1) that never reaches 1.
        return (_random >> 8) * (1f / 16777216f);
    }
}

/// <summary>
/// Where the village's people are going, or standing.
/// </summary>
internal sealed class RoamCrowd
{
    /// <summary>How near, across the ground, another one has to be to count as crowding a point.</summary>
    public const float Radius = 8.0f;

    /// <summary>
    /// How far above or below a point another one has to be, at most, to count as crowding it.
    /// </summary>
    public const float Level = 3.0f;

    /// <summary>Registers a roamer.</summary>
    public void Add(Entity roamer) => _members.Add(roamer);

    /// <summary>Unregisters a roamer.</summary>
    public void Remove(Entity roamer) => _members.Remove(roamer);

    /// <summary>How many of them there are.</summary>
    public int Count => _members.Count;

    /// <summary>How many others of them are going to or standing at <paramref name="point"/>.</summary>
    public int Claims(Vector3 point, Entity except)
    {
        int count = 0;
        for (int i = 0; i < _members.Count; i++)
        {
            Entity roamer = _members[i];
            if (roamer == except) { continue; }
            // A roamer on a trip counts where it is heading, not where it is now.
            if (Near(WhereItWillBe(roamer), point)) { count++; }
        }

        return count;
    }

    /// <summary>How many others of them are <b>standing</b> at or near <paramref name="point"/> now.</summary>
    public int Around(Vector3 point, Entity except)
    {
        int count = 0;
        for (int i = 0; i < _members.Count; i++)
        {
            Entity roamer = _members[i];
            if (roamer == except) { continue; }
            if (Near(roamer.State.Position, point)) { count++; }
        }

        return count;
    }

    private static Vector3 WhereItWillBe(Entity roamer)
    {
        // These states hold it where it is, so any roam destination it still has is ignored.
        if (roamer.IsEngaged || roamer.IsInvestigating || roamer.IsReturning || roamer.IsAttending)
        {
            return roamer.State.Position;
        }

        return (roamer.Brain is RoamBrain roaming && roaming.Destination is Vector3 where)
            ? where
            : roamer.State.Position;
    }

    /// <summary>Whether two places are close enough to count as the same one.</summary>
    internal static bool Near(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        // Both tests must hold: within Radius across the ground and within Level up or down.
        return (dx * dx) + (dz * dz) <= Radius * Radius
            && MathF.Abs(a.Y - b.Y) <= Level;
    }

    private readonly List<Entity> _members = new();
}
