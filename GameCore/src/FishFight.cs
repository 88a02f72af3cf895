using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// How a fish fights, pure data. Speeds are in tiles per second, durations in ticks.
    /// </summary>
    public readonly struct FishTemperament
    {
        public FishTemperament(float swim, float dash, int dashTicks, float grip, int runs, int coilTicks)
        {
            Swim = swim;
            Dash = dash;
            DashTicks = dashTicks;
            Grip = grip;
            Runs = runs;
            CoilTicks = coilTicks;
        }

        /// <summary>Tiles per second on a run when not dashing.</summary>
        public float Swim { get; }
        /// <summary>Tiles per second on a dash.</summary>
        public float Dash { get; }
        /// <summary>How long one dash lasts.</summary>
        public int DashTicks { get; }
        /// <summary>How hard it braces against a line pulling across it.</summary>
        public float Grip { get; }
        /// <summary>How many runs it makes before it is spent.</summary>
        public int Runs { get; }
        /// <summary>How long it takes to come round at the start of a run.</summary>
        public int CoilTicks { get; }

        public static readonly FishTemperament Steady = new FishTemperament(2.4f, 4.5f, 8, 0.6f, 2, 20);
        public static readonly FishTemperament Strong = new FishTemperament(2.2f, 4.2f, 8, 0.5f, 3, 20);
        public static readonly FishTemperament Darter = new FishTemperament(1.6f, 5.6f, 22, 0.5f, 3, 25);
        public static readonly FishTemperament Monster = new FishTemperament(2.0f, 6.0f, 24, 0.44f, 3, 25);

        public static FishTemperament ForRank(int rank)
        {
            // Rank 0 is Steady, 1 Strong, 2 Darter, 3 and up Monster; negative ranks get Steady.
            return rank == 0 ? Steady : rank == 1 ? Strong : rank == 2 ? Darter : rank > 0 ? Monster : Steady;
        }

        public static FishTemperament For(FishTemperamentKind kind, int rank)
        {
            switch (kind)
            {
                case FishTemperamentKind.Steady: return Steady;
                case FishTemperamentKind.Strong: return Strong;
                case FishTemperamentKind.Darter: return Darter;
                case FishTemperamentKind.Monster: return Monster;
                // Any kind not named falls back on rank.
                default: return ForRank(rank);
            }
        }
    }

    /// <summary>
    /// One fish fight. Pure C#, no Godot.
    ///
    /// The same code is ticked on the server and in the client. It is <b>deterministic</b>: no clock, no
    /// random source of its own, no reference to the world it is in. Two copies agree because they are
    /// handed the same inputs.
    /// </summary>
    public sealed class FishFight
    {
        private const float Dt = SimConstants.TickDelta;
        private const float LeashRadius = 20f;
        private const float DefaultSnagReach = 1.2f;
        private const float QuarterTurn = 0.7853982f;

        internal static readonly float[] AroundX = { 0, 0.7071068f, 1, 0.7071068f, 0, -0.7071068f, -1, -0.7071068f };
        internal static readonly float[] AroundZ = { 1, 0.7071068f, 0, -0.7071068f, -1, -0.7071068f, 0, 0.7071068f };

        private float _turnRate;
        private uint _dashUntilTick;
        private uint _nextFlopTick;

        // The last few targets it swam for, so a new run heads somewhere fresh.
        private const int Remembered = 3;
        private readonly float[] _beenX = new float[Remembered];
        private readonly float[] _beenZ = new float[Remembered];
        private int _beenCount;
        private int _beenNext;

        // Which pond's collision to ask, or -1 for the whole world.
        private int _pond = -1;

        // Placed cover within the leash, the one currently run for, and how close counts as snagged on it.
        private FishCover[] _covers = Array.Empty<FishCover>();
        private int _coverIndex = -1;
        private float _snagReach = DefaultSnagReach;
        private bool _coverInOpenWater;

        // Nowhere reachable was found, so the run ends where it starts, never as a snag.
        private bool _nowhereToRun;

        // A flop in progress on the bank, from where to where.
        private bool _flopping;
        private uint _flopStartTick;
        private float _flopFromX;
        private float _flopFromZ;
        private float _flopToX;
        private float _flopToZ;

        private FishFight(FishTemperament temperament, bool dry)
        {
            Temperament = temperament;
            Dry = dry;
            // At least one run, so a temperament of zero runs still fights once and the division
            // by RunsTotal is never zero.
            RunsTotal = Math.Max(1, temperament.Runs);
            RunsLeft = RunsTotal;
            Luck = 3;
        }

        public FishTemperament Temperament { get; }
        public bool Dry { get; }

        public FishMode Mode { get; private set; }
        public uint ModeStartTick { get; private set; }
        public float X { get; private set; }
        public float Z { get; private set; }
        public float Heading { get; private set; }
        public float TargetX { get; private set; }
        public float TargetZ { get; private set; }
        /// <summary>0 to 1 along the current run.</summary>
        public float Progress { get; private set; }
        /// <summary>How much the line pulls across the fish on a run.</summary>
        public float Turning { get; private set; }
        /// <summary>0 to 1, how hard the line is pulling this tick.</summary>
        public float Tension { get; private set; }
        /// <summary>How much line is out.</summary>
        public float LineLength { get; private set; }
        public float VelocityX { get; private set; }
        public float VelocityZ { get; private set; }
        public int RunsLeft { get; private set; }
        public int RunsTotal { get; }
        /// <summary>Starts at 3, one less per snag or flop back, never below zero.</summary>
        public int Luck { get; private set; }
        public int Snags { get; private set; }
        public int FlopBacks { get; private set; }

        public static FishFight Hook(float x, float z, float fisherX, float fisherZ, FishTemperament temperament, bool dry, uint tick,
            CollisionWorld collision, float feetY, float anchorX, float anchorZ, ref Xorshift32 rng, FishCover[] covers = null, int pond = -1)
        {
            var fight = new FishFight(temperament, dry)
            {
                X = x,
                Z = z,
                Heading = (float)Math.Atan2(x - fisherX, z - fisherZ),
                LineLength = (float)Math.Sqrt((x - fisherX) * (x - fisherX) + (z - fisherZ) * (z - fisherZ)),
                _pond = pond,
            };
            // Only cover within the 20-tile leash of the anchor is kept, once, at the hook.
            if (covers != null && covers.Length > 0)
            {
                var near = new List<FishCover>();
                foreach (var piece in covers)
                {
                    float dx = piece.X - anchorX;
                    float dz = piece.Z - anchorZ;
                    if (dx * dx + dz * dz <= LeashRadius * LeashRadius)
                    {
                        near.Add(piece);
                    }
                }
                fight._covers = near.ToArray();
            }
            fight.Remember(x, z);
            fight.BeginRun(tick, fisherX, fisherZ, collision, feetY, anchorX, anchorZ, ref rng);
            return fight;
        }

        private bool TryPickPlacedCover(float fisherX, float fisherZ, ref Xorshift32 rng, out int picked)
        {
            picked = -1;
            if (_covers.Length == 0) return false;

            float bearing = (float)Math.Atan2(fisherX - X, fisherZ - Z);
            float total = 0f;
            var weights = new float[_covers.Length];
            for (int i = 0; i < _covers.Length; i++)
            {
                float dx = _covers[i].X - X;
                float dz = _covers[i].Z - Z;
                float r = _covers[i].Reach + 1f;
                // The cover already being run for, and any the fish is already within reach of
                // plus one tile, get no weight, so a new run never targets where it is.
                if (i == _coverIndex || dx * dx + dz * dz < r * r) continue;

                // 0.3 straight back toward the fisher, 2.3 the other way round.
                float w = 1.3f - (float)Math.Cos(AngleBetween((float)Math.Atan2(dx, dz), bearing));

                // Cover within three tiles of the fish is worth little.
                if (dx * dx + dz * dz < 9f) w *= 0.15f;

                // Distance in tens of tiles, floored at 0.5 and capped at 2.
                float size = (float)Math.Sqrt(dx * dx + dz * dz) / 10f;
                // For example, cover 15 tiles off scales by 1.5, cover 4 tiles off by the floor of
                // 0.5, and cover 30 tiles off by the cap of 2.
                w *= size < 0.5f ? 0.5f : (size > 2f ? 2f : size);

                weights[i] = w;
                total += w;
            }
            // Every cover was excluded, so the run falls back to open water.
            if (total <= 0f) return false;

            // A weighted draw: the roll is spread over the summed weights, and the piece where the
            // running total passes it is picked; skipped entries never win even if rounding leaves
            // roll just above zero.
            float roll = NextUnit(ref rng) * total;
            for (int i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0f) continue;
                picked = i;
                roll -= weights[i];
                if (roll <= 0f) break;
            }
            return picked >= 0;
        }

        private float Novelty(float x, float z)
        {
            // With nothing remembered this stays at MaxValue, so any candidate counts as fresh.
            float best = float.MaxValue;
            for (int i = 0; i < _beenCount; i++)
            {
                float dx = x - _beenX[i];
                float dz = z - _beenZ[i];
                best = Math.Min(best, dx * dx + dz * dz);
            }
            return best;
        }

        private void Remember(float x, float z)
        {
            _beenX[_beenNext] = x;
            _beenZ[_beenNext] = z;
            // A ring buffer of the last three targets: the fourth overwrites the oldest.
            _beenNext = (_beenNext + 1) % Remembered;
            _beenCount = Math.Min(_beenCount + 1, Remembered);
        }

        /// <summary>Whether there is water all round a point, at half the radius and at the radius.</summary>
        private bool IsOpenWater(float x, float z, float radius, CollisionWorld collision, float feetY)
        {
            // Dry fights, a missing collision world or a radius of zero all count as open water,
            // so the zero ring always accepts.
            if (radius <= 0f || Dry || collision == null) return true;
            for (int ring = 1; ring <= 2; ring++)
            {
                // Checks eight compass points at half the radius and at the full radius.
                float step = radius * ring * 0.5f;
                for (int i = 0; i < AroundX.Length; i++)
                {
                    if (!collision.IsGroundUnderWater(_pond, x + AroundX[i] * step, z + AroundZ[i] * step, feetY))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Pulls the desired heading away from any bank within three tiles, the nearer the harder.
        /// Reports how close the nearest bank is, 0 when there is none.
        /// </summary>
        private float KeepOffTheBank(float want, float toCoverX, float toCoverZ, CollisionWorld collision,
            float feetY, float anchorX, float anchorZ, out float closeness)
        {
            closeness = 0f;

            // Close to placed cover it is running for, it is meant to reach it.
            float coverMargin = Math.Max(3f, _snagReach + 1f);
            // Near placed cover on the bank, steering off the bank would stop it ever reaching the
            // cover and snagging.
            if (Mode == FishMode.Run && !_coverInOpenWater && toCoverX * toCoverX + toCoverZ * toCoverZ < coverMargin * coverMargin)
            {
                return want;
            }

            float pushX = 0f;
            float pushZ = 0f;
            for (int i = 0; i < AroundX.Length; i++)
            {
                for (int ring = 1; ring <= 3; ring++)
                {
                    // Probes one, two and three tiles out in each of the eight directions; only
                    // the nearest blocked probe in a direction counts.
                    float step = 3f * ring / 3f;
                    if (CanSwim(X + AroundX[i] * step, Z + AroundZ[i] * step, collision, feetY, anchorX, anchorZ)) continue;

                    // A bank one tile away weighs 1, two tiles 2/3, three tiles 1/3.
                    float weight = 1f - (ring - 1) / 3f;
                    pushX -= AroundX[i] * weight;
                    pushZ -= AroundZ[i] * weight;
                    closeness = Math.Max(closeness, weight);
                    break;
                }
            }
            if (closeness <= 0f) return want;

            const float shoreDrag = 2f;
            float x = (float)Math.Sin(want) + pushX * shoreDrag;
            float z = (float)Math.Cos(want) + pushZ * shoreDrag;
            // When the push cancels the wanted heading, the heading is left as it was rather than
            // taking Atan2 of nearly zero.
            if (x * x + z * z <= 0.0001f) return want;
            return (float)Math.Atan2(x, z);
        }

        /// <summary>
        /// Whether the fish can be at a point: within reach of the anchor and over water.
        /// </summary>
        public bool CanSwim(float x, float z, CollisionWorld collision, float feetY, float anchorX, float anchorZ)
        {
            float dx = x - anchorX;
            float dz = z - anchorZ;
            // Slightly more than the 20-tile leash, so a target picked at the leash edge can still
            // be swum around.
            const float Reach = 21.5f;
            if (dx * dx + dz * dz > Reach * Reach) return false;
            return Dry || collision == null || collision.IsGroundUnderWater(_pond, x, z, feetY);
        }

        /// <summary>One simulation tick. Returns the single event (if any) the fisher is to hear about.</summary>
        public FishEvent Step(uint tick, float fisherX, float fisherZ, CollisionWorld collision, float feetY, float anchorX, float anchorZ, ref Xorshift32 rng)
        {
            // Unsigned subtraction, so elapsed stays right across a wrap of the tick counter.
            uint elapsed = tick - ModeStartTick;

            switch (Mode)
            {
                case FishMode.Air:
                    // The fish stays in the air 36 ticks, 1.8 seconds at 0.05 seconds a tick,
                    // before it starts flopping.
                    if (elapsed >= 36)
                    {
                        // Flops back toward where it came from, and says so, once.
                        FindTheWaterBehind(collision, feetY, out float waterX, out float waterZ);
                        TargetX = waterX;
                        TargetZ = waterZ;
                        SetMode(FishMode.Flop, tick);
                        // The first flop waits ten ticks, a half-second pause once it has landed.
                        _flopping = false;
                        _nextFlopTick = tick + 10;
                        return FishEvent.Flopped;
                    }
                    return FishEvent.None;

                case FishMode.Flop:
                    return StepFlop(tick, fisherX, fisherZ, collision, feetY);
            }

            float toFisherX = fisherX - X;
            float toFisherZ = fisherZ - Z;
            float fisherDist = (float)Math.Sqrt(toFisherX * toFisherX + toFisherZ * toFisherZ);
            // With the fisher on top of the fish there is no bearing to him, so the fish's own
            // heading stands in.
            float headingToFisher = fisherDist > 0.0001f ? (float)Math.Atan2(toFisherX, toFisherZ) : Heading;

            float wantX = TargetX - X;
            float wantZ = TargetZ - Z;
            float wantAngle = (float)Math.Atan2(wantX, wantZ);

            float speed = 0f;
            float wantHeading = Heading;
            float turnCap = 4f;
            float toughness = 0.55f;
            bool inRun = false;
            bool dashing = false;
            bool closing = false;
            FishEvent evt = FishEvent.None;

            switch (Mode)
            {
                case FishMode.Coil:
                    speed = 0.2f;
                    wantHeading = wantAngle;
                    turnCap = 3.5f;
                    toughness *= 0.5f;
                    if (elapsed >= (uint)Temperament.CoilTicks)
                    {
                        SetMode(FishMode.Run, tick);
                        // When the temperament has no dash, the dash ends on the tick it starts,
                        // so the run is swum at Swim speed throughout.
                        _dashUntilTick = Temperament.Dash > 0f && Temperament.DashTicks > 0 ? tick + (uint)Temperament.DashTicks : tick;
                        evt = FishEvent.Ran;
                    }
                    break;

                case FishMode.Run:
                {
                    inRun = true;
                    dashing = tick < _dashUntilTick;
                    // Runs slow as they are used up: a fresh fish swims at full speed, the last of
                    // three runs at 0.72 + 0.28 × 1/3, about 0.81 of it.
                    float depth = 0.72f + 0.28f * RunsLeft / RunsTotal;
                    speed = (dashing ? Temperament.Dash : Temperament.Swim) * depth;
                    wantHeading = wantAngle;
                    toughness = 0f;

                    float angle = AngleBetween(wantAngle, Heading);
                    float losing = Math.Abs(angle);
                    // A run wears out faster the more the fish is kept off the heading it wants,
                    // so progress depends on how the line is played.
                    Progress += Dt * FishingRules.TirePerSecond(losing);
                    // With no target found, the run ends on its first tick and goes straight to
                    // turning, never to a snag.
                    if (_nowhereToRun) Progress = 1f;

                    // Reaching within snag reach of the target snags the fish, and this is checked
                    // before the run can finish, so a run that arrives on its last tick still
                    // counts as a snag.
                    if (!_nowhereToRun && wantX * wantX + wantZ * wantZ < _snagReach * _snagReach)
                    {
                        Snags++;
                        Luck = Math.Max(0, Luck - 1);
                        Turning = 0f;
                        Tension = 0f;
                        SetMode(FishMode.Snag, tick);
                        return FishEvent.Snagged;
                    }

                    if (Progress >= 1f)
                    {
                        Progress = 1f;
                        RunsLeft--;
                        Turning = 0f;
                        // The last run leaves the fish spent; otherwise it thrashes and then coils
                        // for another run.
                        SetMode(RunsLeft <= 0 ? FishMode.Spent : FishMode.Thrash, tick);
                        return FishEvent.Turned;
                    }
                    break;
                }

                case FishMode.Thrash:
                    speed = 0.5f;
                    wantHeading = Heading + (float)Math.Sin(elapsed * 0.8) * 1.2f;
                    turnCap = 10f;
                    toughness *= 0.6f;
                    if (elapsed >= 14)
                    {
                        BeginRun(tick, fisherX, fisherZ, collision, feetY, anchorX, anchorZ, ref rng);
                        return FishEvent.Coiled;
                    }
                    break;

                case FishMode.Snag:
                    speed = 0f;
                    toughness = 0f;
                    // While snagged the line does not shorten.
                    LineLength = Math.Max(LineLength, fisherDist);
                    // A snag holds for 56 ticks, 2.8 seconds.
                    if (elapsed >= 56)
                    {
                        if (RunsLeft <= 0)
                        {
                            SetMode(FishMode.Spent, tick);
                            return FishEvent.Spent;
                        }
                        BeginRun(tick, fisherX, fisherZ, collision, feetY, anchorX, anchorZ, ref rng);
                        return FishEvent.Coiled;
                    }
                    return FishEvent.None;

                case FishMode.Spent:
                    Progress = 0f;
                    LineLength = Math.Max(LineLength, fisherDist);
                    // Spent for ten ticks, then landed on the bank.
                    if (elapsed >= 10)
                    {
                        Land(tick, fisherX, fisherZ, collision, feetY, anchorX, anchorZ, ref rng);
                        return FishEvent.Landed;
                    }
                    return FishEvent.None;
            }

            // Only a fish that is running or thrashing steers off the bank.
            float wall = 0f;
            if (Mode == FishMode.Run || Mode == FishMode.Thrash)
            {
                wantHeading = KeepOffTheBank(wantHeading, wantX, wantZ, collision, feetY, anchorX, anchorZ, out wall);
            }
            // The line is taut when the fish is at least as far out as the line.
            closing = fisherDist > 0.0001f && fisherDist >= LineLength - 0.3f;

            if (inRun)
            {
                float correction = AngleBetween(wantHeading, Heading);
                // A dash turns to the wanted heading within a tick, up to 8 radians a second; a
                // swim turns 1.6 times the error, up to 3.
                float result = dashing ? Clamp(correction / Dt, -8f, 8f) : Clamp(1.6f * correction, -3f, 3f);
                float cross = AngleBetween(headingToFisher, Heading);
                // The line only drags the fish round when it is taut and the fish faces more than
                // a quarter turn away from the fisher.
                float across = closing && Math.Abs(cross) > QuarterTurn ? FishingRules.LineAcross(headingToFisher, Heading, fisherDist) : 0f;
                Turning = dashing ? across * 0.25f : across;
                // Grip makes the fish brace away from the pull, adding turn on the side away from
                // the fisher.
                float braced = Math.Sign(cross) * 5f * Temperament.Grip * Turning;
                float turnRate = result + braced;

                // Against a bank it turns away as hard as it needs to, not eased.
                if (wall > 0f)
                {
                    const float WallCap = 9f;
                    // At least 3 radians a second; a bank a tile away allows 9.
                    float ceiling = Math.Max(3f, WallCap * wall);
                    _turnRate = Clamp(correction / Dt, -ceiling, ceiling) + braced;
                }
                else
                {
                    // Away from banks the turn rate eases toward its target, by 20% of the gap
                    // each tick.
                    _turnRate += (turnRate - _turnRate) * Math.Min(1f, 4f * Dt);
                }
                wantHeading = Heading + _turnRate * Dt;

                // On a taut line it is not let round to within a quarter turn of facing the fisher.
                if (closing)
                {
                    float now = AngleBetween(headingToFisher, Heading);
                    float next = AngleBetween(headingToFisher, wantHeading);
                    if (Math.Abs(next) < QuarterTurn && Math.Abs(now) >= QuarterTurn)
                    {
                        // When the next heading lands exactly on the fisher's bearing, the side it
                        // is turning from decides which quarter-turn edge it stops at.
                        wantHeading = headingToFisher - Math.Sign(next == 0 ? now : next) * QuarterTurn;
                        // The turn rate is reset to what was actually turned, so easing does not
                        // carry the blocked turn into the next tick.
                        _turnRate = AngleBetween(wantHeading, Heading) / Dt;
                    }
                }
            }
            else
            {
                float correction = Clamp(AngleBetween(wantHeading, Heading), -turnCap * Dt, turnCap * Dt);
                wantHeading = Heading + correction;
                _turnRate = correction / Dt;
                Turning = 0f;
            }

            float velRate = dashing ? 14f : 6f;
            // Velocity moves 30% of the way to the wanted speed each tick, or 70% when dashing.
            float blend = Math.Min(1f, velRate * Dt);
            VelocityX += ((float)Math.Sin(wantHeading) * speed - VelocityX) * blend;
            VelocityZ += ((float)Math.Cos(wantHeading) * speed - VelocityZ) * blend;
            float nextX = X + VelocityX * Dt;
            float nextZ = Z + VelocityZ * Dt;

            Tension = 0f;
            if (fisherDist > 0.0001f)
            {
                // A taut line pulls the fish in by what it holds, and tension is how far the fish
                // tried to go past the line against that hold.
                float relX = nextX - fisherX;
                float relZ = nextZ - fisherZ;
                float separation = (float)Math.Sqrt(relX * relX + relZ * relZ);
                if (Mode != FishMode.Snag && closing && separation > 0.0001f)
                {
                    float gap = (separation - fisherDist) / Dt;
                    // In a run the line holds according to the angle, less so near a bank;
                    // otherwise hold is the mode's toughness.
                    float hold = inRun ? FishingRules.LineHoldAt(AngleBetween(headingToFisher, wantHeading)) * (1f - wall) : toughness;
                    float paid = hold * Dt;
                    float stepX = nextX - relX / separation * paid;
                    float stepZ = nextZ - relZ / separation * paid;
                    // The pull only goes through if it leaves the fish in the water.
                    if (paid > 0f && CanSwim(stepX, stepZ, collision, feetY, anchorX, anchorZ))
                    {
                        nextX = stepX;
                        nextZ = stepZ;
                        separation = Math.Max(0f, separation - paid);
                    }
                    // Tension never reads below 0.3 while the line is taut.
                    Tension = hold > 0f
                        ? Math.Max(0.3f, Math.Min(1f, gap / hold))
                        : 0.3f;
                }
            }

            // Blocked: try headings either side, widening, and stay put if none can be swum.
            if (!CanSwim(nextX, nextZ, collision, feetY, anchorX, anchorZ))
            {
                nextX = X;
                nextZ = Z;
                // At least 0.8 tiles a second, so a fish standing still can still find a way
                // round.
                float stepDist = Math.Max(speed, 0.8f) * Dt;
                for (int i = 1; i <= 8; i++)
                {
                    // Tries ±0.4, ±0.8, ±1.2, ±1.6 radians, alternating sides, nearest first.
                    float offset = (i + 1) / 2 * 0.4f * ((i & 1) == 1 ? 1f : -1f);
                    float heading = wantHeading + offset;
                    float tryX = X + (float)Math.Sin(heading) * stepDist;
                    float tryZ = Z + (float)Math.Cos(heading) * stepDist;
                    if (!CanSwim(tryX, tryZ, collision, feetY, anchorX, anchorZ)) continue;

                    wantHeading = heading;
                    nextX = tryX;
                    nextZ = tryZ;
                    break;
                }
                // Velocity becomes the step actually taken, zero when nothing could be swum.
                VelocityX = (nextX - X) / Dt;
                VelocityZ = (nextZ - Z) / Dt;
            }

            float newRelX = nextX - fisherX;
            float newRelZ = nextZ - fisherZ;
            float newDist = (float)Math.Sqrt(newRelX * newRelX + newRelZ * newRelZ);
            if (fisherDist > 0.0001f)
            {
                // Line pays out freely, and is taken in by at most 0.2 a tick.
                LineLength = newDist > LineLength || Mode == FishMode.Snag
                    ? Math.Max(LineLength, newDist)
                    : Math.Max(newDist, LineLength - 0.2f);
            }

            X = nextX;
            Z = nextZ;
            Heading = Wrap(wantHeading);
            return evt;
        }

        private FishEvent StepFlop(uint tick, float fisherX, float fisherZ, CollisionWorld collision, float feetY)
        {
            const uint Travel = 6;
            const float ArmReach = 1.3f;

            float fromX = fisherX - X;
            float fromZ = fisherZ - Z;
            // The fisher is within 1.3 tiles of the flopping fish, so it is caught wherever it is
            // in a flop.
            if (fromX * fromX + fromZ * fromZ <= ArmReach * ArmReach)
            {
                return FishEvent.Caught;
            }

            if (_flopping)
            {
                uint done = tick - _flopStartTick;
                if (done < Travel)
                {
                    // A flop slides evenly over six ticks.
                    float t = done / (float)Travel;
                    X = _flopFromX + (_flopToX - _flopFromX) * t;
                    Z = _flopFromZ + (_flopToZ - _flopFromZ) * t;
                    return FishEvent.None;
                }

                X = _flopToX;
                Z = _flopToZ;
                _flopping = false;

                // Home is the target, or any water met on the way.
                bool home = (X == TargetX && Z == TargetZ)
                    || (!Dry && collision != null && collision.IsGroundUnderWater(X, Z, feetY));
                return home ? FlopBackIn(tick, fisherX, fisherZ) : FishEvent.None;
            }

            if (tick < _nextFlopTick) return FishEvent.None;
            _nextFlopTick = tick + 10;

            // Towards the water it came from.
            float wantX = TargetX - X;
            float wantZ = TargetZ - Z;
            float wantDist = (float)Math.Sqrt(wantX * wantX + wantZ * wantZ);
            float length = FishingRules.FlopLength(wantDist);

            _flopFromX = X;
            _flopFromZ = Z;
            // A flop long enough to reach the target lands exactly on it, so the home test is
            // exact.
            if (wantDist <= 0.0001f || length >= wantDist)
            {
                _flopToX = TargetX;
                _flopToZ = TargetZ;
            }
            else
            {
                _flopToX = X + wantX / wantDist * length;
                _flopToZ = Z + wantZ / wantDist * length;
            }
            _flopStartTick = tick;
            _flopping = true;

            // It lands on its other side, so it comes down facing the way it came.
            Heading = Wrap(Heading + (float)Math.PI);
            return FishEvent.Flopped;
        }

        /// <summary>
        /// Back in the water, facing the way it flopped: one run left, and thrashing.
        /// </summary>
        private FishEvent FlopBackIn(uint tick, float fisherX, float fisherZ)
        {
            float backX = _flopToX - _flopFromX;
            float backZ = _flopToZ - _flopFromZ;
            Heading = backX * backX + backZ * backZ > 0.0000001f ? (float)Math.Atan2(backX, backZ) : Heading;

            FlopBacks++;
            Luck = Math.Max(0, Luck - 1);
            // A fish back in the water gets exactly one more run, whatever it had left.
            RunsLeft = 1;
            Progress = 0f;
            // Line length is reset to the fish's distance, so the line starts slack-free rather
            // than keeping the length from before landing.
            Rest(fisherX, fisherZ);
            SetMode(FishMode.Thrash, tick);
            return FishEvent.FloppedBack;
        }

        private void Rest(float fisherX, float fisherZ)
        {
            float dx = X - fisherX;
            float dz = Z - fisherZ;
            LineLength = (float)Math.Sqrt(dx * dx + dz * dz);
            VelocityX = 0f;
            VelocityZ = 0f;
            _turnRate = 0f;
            Tension = 0f;
            Turning = 0f;
        }

        private void BeginRun(uint tick, float fisherX, float fisherZ, CollisionWorld collision, float feetY, float anchorX, float anchorZ, ref Xorshift32 rng)
        {
            // Placed cover first.
            if (TryPickPlacedCover(fisherX, fisherZ, ref rng, out int picked))
            {
                // Cover targets set snag reach from the piece, so the snag test uses that cover's
                // own reach.
                FishCover piece = _covers[picked];
                _coverIndex = picked;
                TargetX = piece.X;
                TargetZ = piece.Z;
                _snagReach = piece.Reach;
                _coverInOpenWater = false;
                _nowhereToRun = false;
                Remember(TargetX, TargetZ);
                Progress = 0f;
                Turning = 0f;
                SetMode(FishMode.Coil, tick);
                return;
            }
            _coverIndex = -1;
            // Open water targets use the default snag reach.
            _snagReach = DefaultSnagReach;

            float fromBearing = (float)Math.Atan2(X - fisherX, Z - fisherZ);
            bool found = false;
            float foundX = X;
            float foundZ = Z;
            float foundNovelty = -1f;
            float foundRadius = 0f;

            // Roomiest water first, stopping at the first ring where any target was found, and away from
            // the fisher before all round.
            float[] rings = { 3f, 1.5f, 0f };
            float[] spreads = { 2.1f, (float)Math.PI };
            for (int ring = 0; ring < rings.Length && !found; ring++)
            {
                for (int spreadIndex = 0; spreadIndex < spreads.Length && !found; spreadIndex++)
                {
                    float spread = spreads[spreadIndex];
                    for (int attempt = 0; attempt < 12; attempt++)
                    {
                        float heading = fromBearing + (NextUnit(ref rng) * 2f - 1f) * spread;
                        // Targets are 8 to 14 tiles off.
                        float dist = 8f + NextUnit(ref rng) * 6f;
                        float x = X + (float)Math.Sin(heading) * dist;
                        float z = Z + (float)Math.Cos(heading) * dist;
                        float midX = (X + x) * 0.5f;
                        float midZ = (Z + z) * 0.5f;

                        float dx = x - anchorX;
                        float dz = z - anchorZ;
                        if (dx * dx + dz * dz > LeashRadius * LeashRadius) continue;
                        if (!CanSwim(x, z, collision, feetY, anchorX, anchorZ)) continue;
                        // The midpoint must be water too, so a target across a spit of land is
                        // refused.
                        if (!CanSwim(midX, midZ, collision, feetY, anchorX, anchorZ)) continue;

                        float open = rings[ring];
                        if (!IsOpenWater(x, z, open, collision, feetY)) continue;

                        // Ties go to the earlier attempt, so the result is a pure function of the seed.
                        float novelty = Novelty(x, z);
                        if (novelty > foundNovelty)
                        {
                            foundNovelty = novelty;
                            foundX = x;
                            foundZ = z;
                            foundRadius = open;
                            found = true;
                        }
                    }
                }
            }

            TargetX = foundX;
            TargetZ = foundZ;
            _nowhereToRun = !found;
            // Only a target with three tiles of water around it counts as open, which lets
            // KeepOffTheBank steer even close to it.
            _coverInOpenWater = found && foundRadius >= 3f;
            Remember(TargetX, TargetZ);
            Progress = 0f;
            Turning = 0f;
            SetMode(FishMode.Coil, tick);
        }

        private void Land(uint tick, float fisherX, float fisherZ, CollisionWorld collision, float feetY, float anchorX, float anchorZ, ref Xorshift32 rng)
        {
            // It remembers the water it came from, and is put on dry ground past the bank, toward the fisher.
            float resetX = X;
            float resetZ = Z;
            float towardFisher = (float)Math.Atan2(fisherX - resetX, fisherZ - resetZ);

            // Just over the 20-tile leash, for dry landing spots.
            float strikeRange = 20.7f;

            FindTheBank(resetX, resetZ, fisherX, fisherZ, collision, feetY, out float edgeX, out float edgeZ);

            // If nothing is dry, it lands on the fisher's own spot.
            float landX = fisherX;
            float landZ = fisherZ;
            bool placed = false;

            // A few random spots past the bank, roughly toward the fisher and clear of him.
            for (int attempt = 0; attempt < 24 && !placed; attempt++)
            {
                // Headings up to one radian either side of the fisher, 3 to 6.5 tiles past the
                // bank.
                float heading = towardFisher + (NextUnit(ref rng) * 2f - 1f) * 1f;
                float dist = 3f + NextUnit(ref rng) * 3.5f;
                float x = edgeX + (float)Math.Sin(heading) * dist;
                float z = edgeZ + (float)Math.Cos(heading) * dist;
                if (IsDryLandWithinLeash(x, z, collision, feetY, anchorX, anchorZ, strikeRange) && IsClearOf(x, z, fisherX, fisherZ))
                {
                    landX = x;
                    landZ = z;
                    placed = true;
                }
            }

            // Then straight toward the fisher, first clear of him and at last anywhere dry.
            for (int pass = 0; pass < 2 && !placed; pass++)
            {
                // The second pass drops the clearance from the fisher, so it always lands
                // somewhere dry if any point on the line is.
                for (float dist = 3f; !placed && dist <= 16f; dist += 0.5f)
                {
                    float x = edgeX + (float)Math.Sin(towardFisher) * dist;
                    float z = edgeZ + (float)Math.Cos(towardFisher) * dist;
                    if (IsDryLandWithinLeash(x, z, collision, feetY, anchorX, anchorZ, strikeRange)
                        && (pass == 1 || IsClearOf(x, z, fisherX, fisherZ)))
                    {
                        landX = x;
                        landZ = z;
                        placed = true;
                    }
                }
            }

            TargetX = resetX;
            TargetZ = resetZ;
            X = landX;
            Z = landZ;
            Heading = towardFisher;
            Progress = 0f;
            Turning = 0f;
            Tension = 0f;
            VelocityX = 0f;
            VelocityZ = 0f;
            _turnRate = 0f;

            SetMode(FishMode.Air, tick);
        }

        /// <summary>
        /// The first dry point walking from the fish towards the fisher, or the fisher's own spot if
        /// there is none.
        /// </summary>
        private void FindTheBank(float fromX, float fromZ, float fisherX, float fisherZ, CollisionWorld collision, float feetY,
            out float edgeX, out float edgeZ)
        {
            edgeX = fisherX;
            edgeZ = fisherZ;
            if (Dry || collision == null) return;

            float dx = fisherX - fromX;
            float dz = fisherZ - fromZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist < 0.0001f) return;

            // Walks in quarter-tile steps; starting at zero, a fish already on land gives its own
            // spot.
            for (float walked = 0f; walked < dist; walked += 0.25f)
            {
                float px = fromX + dx / dist * walked;
                float pz = fromZ + dz / dist * walked;
                if (!collision.IsGroundUnderWater(px, pz, feetY))
                {
                    edgeX = px;
                    edgeZ = pz;
                    return;
                }
            }
        }

        private void FindTheWaterBehind(CollisionWorld collision, float feetY, out float waterX, out float waterZ)
        {
            // The first water on the way back to where it was landed from, or that spot itself.
            waterX = TargetX;
            waterZ = TargetZ;
            if (Dry || collision == null) return;

            float dx = TargetX - X;
            float dz = TargetZ - Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist < 0.0001f) return;

            // Starts a quarter tile out so its own dry spot is not found.
            for (float walked = 0.25f; walked < dist; walked += 0.25f)
            {
                float px = X + dx / dist * walked;
                float pz = Z + dz / dist * walked;
                if (collision.IsGroundUnderWater(px, pz, feetY))
                {
                    waterX = px;
                    waterZ = pz;
                    return;
                }
            }
        }

        /// <summary>At least two tiles from the fisher.</summary>
        private static bool IsClearOf(float x, float z, float fisherX, float fisherZ)
        {
            float dx = x - fisherX;
            float dz = z - fisherZ;
            return dx * dx + dz * dz >= 2f * 2f;
        }

        private bool IsDryLandWithinLeash(float x, float z, CollisionWorld collision, float feetY, float anchorX, float anchorZ, float limit)
        {
            float dx = x - anchorX;
            float dz = z - anchorZ;
            if (dx * dx + dz * dz > limit * limit) return false;
            return Dry || collision == null || !collision.IsGroundUnderWater(x, z, feetY);
        }

        private void SetMode(FishMode mode, uint tick)
        {
            Mode = mode;
            ModeStartTick = tick;
        }

        internal static float NextUnit(ref Xorshift32 rng)
        {
            // The top 24 bits scaled into 0 up to but not including 1, each step exactly
            // representable as a float.
            return (rng.Next() >> 8) * (1f / (1 << 24));
        }

        /// <summary>The shortest signed difference between two angles, in -PI..PI.</summary>
        public static float AngleBetween(float to, float from)
        {
            return Wrap(to - from);
        }

        private static float Wrap(float angle)
        {
            // The remainder keeps the sign, so both ends are then folded into -PI up to PI.
            angle %= (float)(Math.PI * 2.0);
            if (angle > Math.PI) angle -= (float)(Math.PI * 2.0);
            if (angle <= -Math.PI) angle += (float)(Math.PI * 2.0);
            return angle;
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }
}
