using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The part of an actor's combat that is the same on the server and the client: how hard it is to hit, how hard it hits, and how far it can stand off while it is doing it.
    /// </summary>
    public sealed class CombatDef
    {
        /// <summary>
        /// Negative numbers are raised to zero; MaxHealth alone is stored unchanged.
        /// </summary>
        public CombatDef(int maxHealth, int maxDamage = 0, float attackRange = 0,
            int swingTicks = 0, float leashRange = 0, int minDamage = 0,
            DropTable drops = null, IReadOnlyList<EntitySpecial> specials = null,
            AttackAnimation attack = AttackAnimation.None, bool standsGround = false,
            int defence = 0, int accuracy = 0, bool damageIsMagic = false, float aggroRange = 0,
            bool ralliesCamp = false,
            float hearingRange = 0)
        {
            // Attack and the range fields are set first because MinDamage below relies on
            // MaxDamage being clamped already.
            Attack = attack;
            // An empty list is collapsed to null, so callers only have one "none" to check for.
            Specials = specials is { Count: > 0 } ? specials : null;
            MaxHealth = maxHealth;
            MaxDamage = maxDamage < 0 ? 0 : maxDamage;
            AttackRange = attackRange < 0 ? 0 : attackRange;
            SwingTicks = swingTicks < 0 ? 0 : swingTicks;
            LeashRange = leashRange < 0 ? 0 : leashRange;
            AggroRange = aggroRange < 0 ? 0 : aggroRange;
            HearingRange = hearingRange < 0 ? 0 : hearingRange;
            StandsGround = standsGround;
            RalliesCamp = ralliesCamp;
            // The floor never passes the ceiling.
            MinDamage = minDamage < 0 ? 0 : minDamage > MaxDamage ? MaxDamage : minDamage;
            Drops = drops;
            Defence = defence < 0 ? 0 : defence;
            Accuracy = accuracy < 0 ? 0 : accuracy;
            DamageIsMagic = damageIsMagic;
        }

        /// <summary>
        /// How hard this actor is to hit or hurt; never negative.
        /// </summary>
        public int Defence { get; }

        /// <summary>
        /// Offsets defence when our own swings resolve; never negative.
        /// </summary>
        public int Accuracy { get; }

        /// <summary>
        /// Whether this actor's damage is classed magical.
        /// </summary>
        public bool DamageIsMagic { get; }

        /// <summary>Null when this actor drops nothing.</summary>
        public DropTable Drops { get; }

        /// <summary>Null when this actor has no specials.</summary>
        public IReadOnlyList<EntitySpecial> Specials { get; }

        public AttackAnimation Attack { get; }

        /// <summary>
        /// Stored as given, unlike the other numbers, so it may be zero or negative.
        /// </summary>
        public int MaxHealth { get; }

        /// <summary>
        /// What a swing hits for at the most. This is the ceiling; <see cref="MinDamage"/> is the floor.
        /// </summary>
        public int MaxDamage { get; }

        /// <summary>
        /// What the same swing can hit for at the least.
        ///
        /// Zero means no floor, and a value above <see cref="MaxDamage"/> is clamped to it rather than
        /// read as an inverted range.
        /// </summary>
        public int MinDamage { get; }

        /// <summary>The floor the roll is drawn from, with the zero-means-cap rule applied.</summary>
        public int ResolvedMinDamage => MinDamage <= 0 ? MaxDamage : MinDamage;

        /// <summary>
        /// How close a target has to be before a swing at it lands. Zero means unset.
        /// </summary>
        public float AttackRange { get; }

        /// <summary>
        /// How many simulation ticks a swing lasts. Zero means unset.
        /// </summary>
        public int SwingTicks { get; }

        /// <summary>
        /// Never negative; zero means unset.
        /// </summary>
        public float LeashRange { get; }

        /// <summary>
        /// In world units; never negative, and zero means unset.
        /// </summary>
        public float AggroRange { get; }

        /// <summary>
        /// How far a blow from elsewhere still carries here, on top of what is seen.
        /// Zero means this definition did not claim one and takes the default.
        /// </summary>
        public float HearingRange { get; }

        /// <summary>
        /// Attacks on arrival rather than walking up to reach.
        /// </summary>
        public bool StandsGround { get; }

        public bool RalliesCamp { get; }
    }
}
