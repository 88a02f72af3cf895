namespace GameCore
{
    public static class AttackAnimations
    {
        private const string SoundFolder = "Sounds/Swing Hits/";

        private const string ProjectileFolder = "Projectiles/";

        /// <summary>Projectile speeds in m/s for the two casts that fly.</summary>
        public const float StaffCastProjectileSpeed = 20f;
        public const float BoltCastProjectileSpeed = 16f;

        /// <summary>Ticks a kind waits before spawning unless it has its own rise.</summary>
        public const int DefaultWindUpTicks = 5;

        /// <summary>
        /// Zero is None and is not a defined attack; the upper bound assumes BoltCast is the highest
        /// value.
        /// </summary>
        public static bool IsDefined(int value)
            => value > 0 && value <= (int)AttackAnimation.BoltCast;

        /// <summary>
        /// Any unknown byte becomes None, so it plays no sound and spawns nothing.
        /// </summary>
        public static AttackAnimation FromByte(byte value)
            => IsDefined(value) ? (AttackAnimation)value : AttackAnimation.None;

        /// <summary>The asset a kind swings on, or <c>""</c> for the kinds that have none.</summary>
        public static string SoundPath(AttackAnimation animation)
            => animation == AttackAnimation.None ? string.Empty : SoundFolder + animation + "/Swing";

        /// <summary>
        /// The asset a blow plays on landing, or <c>""</c> for the kinds that
        /// have none.
        /// </summary>
        /// <remarks>
        /// Keyed by <see cref="AttackAnimation"/> for the same reason
        /// <see cref="SoundPath"/> is, so swing and hit sounds cannot disagree.
        /// </remarks>
        public static string HitSoundPath(AttackAnimation animation)
            => animation == AttackAnimation.None ? string.Empty : SoundFolder + animation + "/Hit";

        /// <summary>The asset a flyer leaves its hand in, or <c>""</c> for the kinds that have none.</summary>
        public static string ProjectilePath(AttackAnimation animation)
            => animation == AttackAnimation.None ? string.Empty : ProjectileFolder + animation;

        /// <summary>
        /// The flyer's speed in m/s, or 0 for a kind that does not fly.
        /// </summary>
        public static float ProjectileSpeed(AttackAnimation animation) => animation switch
        {
            AttackAnimation.StaffCast => StaffCastProjectileSpeed,
            AttackAnimation.BoltCast  => BoltCastProjectileSpeed,
            _                         => 0f,
        };

        /// <summary>
        /// How many ticks the visual waits before spawning. 0 for no attack and
        /// for a cast whose own rise is the wind-up.
        /// </summary>
        public static int WindUpTicks(AttackAnimation animation) => animation switch
        {
            AttackAnimation.None or AttackAnimation.StaffCast => 0,
            _                                                  => DefaultWindUpTicks,
        };
    }
}
