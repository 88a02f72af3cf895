namespace GameCore
{
    /// <summary>
    /// Authored movement tuning values.
    /// </summary>
    public static class SimConstants
    {
        /// <summary>
        /// Fixed simulation rate. One tick covers TickDelta of game time.
        /// </summary>
        public const int TickRate = 20;

        /// <summary>
        /// At 20 ticks per second, each tick is 0.05 seconds.
        /// </summary>
        public const float TickDelta = 1f / TickRate;

        /// <summary>
        /// Top speed while moving forward, in world units per second.
        /// </summary>
        public const float MoveSpeed = 8f;

        /// <summary>
        /// Speed scale while moving backwards, toward -Forward.
        /// </summary>
        public const float BackpedalScale = 0.65f;

        /// <summary>
        /// Ground acceleration, in world units per second per second.
        /// </summary>
        public const float Acceleration = 45f;

        /// <summary>
        /// Ground friction, in world units per second per second, while no direction is held.
        /// </summary>
        public const float Friction = 30f;

        public const float Gravity = 22f;

        public const float JumpSpeed = 7.5f;

        public const float PositionEpsilon = 0.01f;

        public const float GroundHeight = 0f;

        // Collision shape: the radius of a player capsule's cross-section.
        // Server and client must agree on this value.
        public const float PlayerRadius = 0.5f;

        // Height of a player capsule from its feet, and the ceiling used for
        // clearance checks when standing.
        public const float PlayerHeight = 2f;

        // Tolerated ledge height when moving over level terrain.
        public const float StepHeight = 0.5f;

        // Maximum walkable slope as height gained per horizontal unit travelled
        // (1.0 = 45 degrees).
        public const float MaxSlopeRatio = 1f;

        // The fastest speed at which a player slides down terrain steeper than
        // MaxSlopeRatio.
        public const float MaxSlideSpeed = 6f;

        // How far below a capsule top counts as clear when standing up.
        public const float CeilingClearance = 0.01f;

        // Terrain and collision sampling cell size.
        public const float CollisionCellSize = 4f;

        // Passes depenetration runs per move.
        public const int DepenetrationPasses = 3;

        // Ticks after a standing surface vanishes during which a jump still
        // succeeds. Three ticks is 0.15 seconds of game time.
        public const int CoyoteTicks = 3;

        // Ticks a jump request stays remembered while the player is still
        // airborne, consumed the moment they land.
        public const int JumpBufferTicks = 4;

        // Water depths. Entering swimming requires being deeper than
        // SwimEnterDepth; leaving requires dropping below SwimExitDepth, so
        // the boundary cannot flicker when a player bobs at the surface.
        public const float SwimEnterDepth = 1.2f;

        public const float SwimExitDepth = 0.9f;

        public const float SwimSpeed = 5.3f;

        public const float SwimAcceleration = 20f;

        public const float SwimFriction = 12f;

        // Depth the swim surface eases toward.
        public const float SwimFloatDepth = 1.4f;

        public const float BuoyancyRate = 3f;

        public const float MaxBuoyancySpeed = 1f;

        // Ticks of breath; submerged, breath drains one tick at a time and
        // refills BreathRefillPerTick at a time at the surface.
        public const int MaxBreathTicks = 1200;

        public const int BreathRefillPerTick = 4;

        /// <summary>
        /// Caps how much game time one frame may simulate.
        /// </summary>
        public const double MaxCatchUpSeconds = 0.25;

        /// <summary>
        /// Ticks of snapshot history rendered behind the authoritative tick so
        /// remote players have a future endpoint to interpolate toward.
        /// </summary>
        public const int InterpolationDelayTicks = 2;

        private static ulong ComputeTuningHash()
        {
            // Each value is folded into the FNV-1a offset basis in declaration order; adding,
            // removing or reordering a value here changes the hash, and both sides must use the
            // same list.
            return
                Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(
                Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(
                Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(
                Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(Fnv1a.Combine(
                14695981039346656037UL, TickRate),
                MoveSpeed), BackpedalScale), Acceleration), Friction), Gravity), JumpSpeed), GroundHeight),
                PlayerRadius), PlayerHeight), StepHeight), MaxSlopeRatio), MaxSlideSpeed),
                CeilingClearance), CollisionCellSize), DepenetrationPasses), CoyoteTicks), JumpBufferTicks),
                SwimEnterDepth), SwimExitDepth), SwimSpeed), SwimAcceleration), SwimFriction), SwimFloatDepth),
                BuoyancyRate), MaxBuoyancySpeed), MaxBreathTicks), BreathRefillPerTick);
        }

        /// <summary>
        /// A hash of the authored tuning values, in declaration order, through the
        /// FNV-1a helpers the wire format uses, so two copies of these values that
        /// disagree can be told apart.
        /// </summary>
        public static readonly ulong TuningHash = ComputeTuningHash();
    }
}
