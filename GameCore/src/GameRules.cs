using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>Feedback rules (title/description/comment caps) shared by every client.</summary>
    public static class FeedbackRules
    {
        public const int MaxTitleLength = 120;
        public const int MaxDescriptionLength = 2000;
        public const int MaxCommentLength = 1000;

        /// <summary>Validates a feedback title: required and within <see cref="MaxTitleLength"/>.</summary>
        public static bool TryValidateTitle(string title, out string failure)
        {
            // Whitespace-only text fails as empty, but length is measured on the untrimmed text,
            // so surrounding spaces count toward the cap.
            if (string.IsNullOrWhiteSpace(title))
            {
                failure = "Enter a feedback title.";
                return false;
            }

            if (title.Length > MaxTitleLength)
            {
                failure = $"A title can be at most {MaxTitleLength} characters.";
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>Validates a feedback description: required and within <see cref="MaxDescriptionLength"/>.</summary>
        public static bool TryValidateDescription(string description, out string failure)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                failure = "Enter a description.";
                return false;
            }

            if (description.Length > MaxDescriptionLength)
            {
                failure = $"A description can be at most {MaxDescriptionLength} characters.";
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>Validates a feedback comment: required and within <see cref="MaxCommentLength"/>.</summary>
        public static bool TryValidateComment(string body, out string failure)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                failure = "Write a comment first.";
                return false;
            }

            if (body.Length > MaxCommentLength)
            {
                failure = $"A comment can be at most {MaxCommentLength} characters.";
                return false;
            }

            failure = null;
            return true;
        }

        /// <summary>Validates a full submission (title then description).</summary>
        public static bool TryValidate(string title, string description, out string failure)
        {
            // The && stops at a failed title, so its message is the one returned and the
            // description is not checked.
            return TryValidateTitle(title, out failure) && TryValidateDescription(description, out failure);
        }
    }

    /// <summary>
    /// The fish grades a catch tier may carry.
    /// </summary>
    public static class FishGrades
    {
        /// <summary>The highest defined grade.</summary>
        public const byte Highest = 3;

        /// <summary>`true` for a defined grade.</summary>
        public static bool IsDefined(byte value) => value <= Highest;
    }

    /// <summary>
    /// A rod's part in landing a fish: the finer-fish percent its data
    /// carries and the level it needs.
    /// </summary>
    public readonly struct CatchRod
    {
        /// <summary>What catching pulls with nothing at hand.</summary>
        public static readonly CatchRod None = default;

        public CatchRod(int finerFishPercent, SkillRequirement reach)
        {
            // A negative percent counts as none.
            FinerFishPercent = finerFishPercent < 0 ? 0 : finerFishPercent;
            Reach = reach;
        }

        public int FinerFishPercent { get; }
        public SkillRequirement Reach { get; }

        /// <summary>The rod's finer-fish percent and reach; `None` for anything that is not a fishing rod.</summary>
        public static CatchRod Of(GearDef rod)
            => rod != null && rod.IsFishingRod ? new CatchRod(rod.FinerFishPercent, rod.Requires) : None;
    }

    /// <summary>
    /// One tier of a catch roll: a fish (its item id), its chance in
    /// millionths, the quantity it lands as and, optionally, the fishing
    /// level it needs, its temperament and its grade.
    /// </summary>
    public struct CatchTier
    {
        public CatchTier(int itemId, int chance, int quantity,
            SkillRequirement requires = default,
            FishTemperamentKind temperament = FishTemperamentKind.ByRarity,
            FishGrade grade = FishGrade.Ordinary)
        {
            ItemId = itemId < 0 ? 0 : itemId;
            // The clamp caps chance at 1000 while Roll draws from 1 to 1,000,000, so an authored
            // tier alone spans at most 1000 of those values before luck or rod raise it.
            Chance = chance < 0 ? 0 : chance > 1000 ? 1000 : chance;
            Quantity = quantity < 1 ? 1 : quantity;
            Requires = requires;
            // An undefined temperament or grade falls back to ByRarity or Ordinary rather than
            // being kept.
            Temperament = FishTemperamentKinds.IsDefined((byte)temperament) ? temperament : FishTemperamentKind.ByRarity;
            Grade = FishGrades.IsDefined((byte)grade) ? grade : FishGrade.Ordinary;
        }

        /// <summary>The grade the fish lands at.</summary>
        public FishGrade Grade { get; }

        public int ItemId { get; }

        /// <summary>The fishing level to take this fish — `None` when open to all.</summary>
        public SkillRequirement Requires { get; }

        /// <summary>The fish's temperament kind (`FishTemperament`).</summary>
        public FishTemperamentKind Temperament { get; }

        /// <summary>
        /// The authored chance, in millionths, before the caster's luck.
        /// </summary>
        public int Chance { get; }
        public int Quantity { get; }

        /// <summary>`true` for an empty slot — nothing a pull can land.</summary>
        public bool IsInert => ItemId == 0 || Chance <= 0;
    }

    /// <summary>
    /// What one place's catch window can pull: an item and the level it wants.
    /// </summary>
    public readonly struct Catchable
    {
        public Catchable(int itemId, SkillRequirement requires)
        {
            ItemId = itemId;
            Requires = requires;
        }

        public int ItemId { get; }
        public SkillRequirement Requires { get; }

        /// <summary>
        /// This item's level for the caster at a place: the place's own when
        /// the item names none, the higher of the two when both are of the
        /// same skill, else the item's own.
        /// </summary>
        public SkillRequirement At(SkillRequirement place)
        {
            if (Requires.IsEmpty) return place;
            // Requirements of different skills are not compared; the item's own wins even if the
            // place asks more.
            if (place.IsEmpty || place.Skill != Requires.Skill || Requires.Level >= place.Level)
                return Requires;
            return place;
        }

        /// <summary>A content table's catchables — the ordinary fish first, then every live tier in table order.</summary>
        public static Catchable[] Of(int ordinaryItemId, CatchTable catches)
        {
            var tiers = new System.Collections.Generic.List<Catchable>();
            if (ordinaryItemId != 0) tiers.Add(new Catchable(ordinaryItemId, SkillRequirement.None));
            for (var i = 0; catches != null && i < catches.Count; i++)
            {
                var tier = catches.At(i);
                if (!tier.IsInert) tiers.Add(new Catchable(tier.ItemId, tier.Requires));
            }
            // An empty result returns the shared empty array rather than a fresh one.
            return tiers.Count != 0 ? tiers.ToArray() : Array.Empty<Catchable>();
        }

        /// <summary>
        /// The one yield as a catchable — none at all when there is no yield.
        /// </summary>
        public static Catchable[] Of(int yieldItemId)
            => yieldItemId != 0
                ? new[] { new Catchable(yieldItemId, SkillRequirement.None) }
                : Array.Empty<Catchable>();
    }

    /// <summary>
    /// A water's catch: the tiers one roll is drawn against, in order, an
    /// untaken roll landing nothing.
    /// </summary>
    public sealed class CatchTable
    {
        private readonly CatchTier[] _tiers;

        public CatchTable(CatchTier[] tiers)
        {
            _tiers = tiers ?? Array.Empty<CatchTier>();
        }

        public int Count => _tiers.Length;

        public CatchTier At(int index) => _tiers[index];

        /// <summary>
        /// Pull one fish with no skills and no rod. `0` when no tier is
        /// taken; the tier's quantity in <paramref name="quantity"/> otherwise.
        /// </summary>
        public int Roll(int luck, ref Xorshift32 rng, out int quantity)
            => Roll(luck, null, ref rng, out quantity);

        /// <summary>
        /// Pull one fish against the fisher's skills; tiers with a level to
        /// take are open only to a fisher who meets it.
        /// </summary>
        public int Roll(int luck, SkillSet skills, ref Xorshift32 rng, out int quantity)
            => Roll(luck, skills, CatchRod.None, SkillRequirement.None, ref rng, out quantity);

        /// <summary>
        /// Pull one fish: each open tier's chance is raised by the caster's
        /// luck and, where the rod reaches the tier's level at this place,
        /// by the rod's finer-fish percent, and a band of that width is laid
        /// on the roll in table order.
        /// </summary>
        public int Roll(int luck, SkillSet skills, CatchRod rod, SkillRequirement place,
            ref Xorshift32 rng, out int quantity)
        {
            quantity = 0;
            // The roll is still skipped on an empty table, so the generator is not advanced.
            if (_tiers.Length == 0) return 0;

            // Bands are stacked in table order from 1; a roll past the sum of all open chances
            // lands nothing. For example, with chances 500 and 300 after luck, rolls 1–500 take
            // the first tier, 501–800 the second, and the rest return 0.
            int roll = rng.NextInclusive(1, 1000000);
            // The running floor is a long so that many raised chances cannot overflow the sum.
            long floor = 0;
            for (var i = 0; i < _tiers.Length; i++)
            {
                var tier = _tiers[i];
                // The luck-raised chance is what enters the band, while RankOf and TemperamentOf
                // rank by the authored chance.
                if (tier.IsInert || !tier.Requires.IsMet(skills)) continue;
                int chance = FishingRules.LuckyChancePpm(tier.Chance, luck);
                // The rod counts only when it reaches the level this tier needs at this place,
                // found through Catchable.At with the place's requirement.
                if (FishingRules.RodReaches(rod, new Catchable(tier.ItemId, tier.Requires).At(place)))
                    chance = FishingRules.RodChancePpm(chance, tier.Grade, rod.FinerFishPercent);
                floor += chance;
                if (roll <= floor)
                {
                    quantity = tier.Quantity;
                    return tier.ItemId;
                }
            }
            return 0;
        }

        /// <summary>
        /// The fish's rank by chance among the live tiers, `1` the likeliest;
        /// `0` when the table does not draw the item at all.
        /// </summary>
        public int RankOf(int itemId)
        {
            // Only the first live tier with this item sets the chance; later duplicates still
            // count as rivals.
            int chance = -1;
            for (var i = 0; i < _tiers.Length; i++)
                if (!_tiers[i].IsInert && _tiers[i].ItemId == itemId) { chance = _tiers[i].Chance; break; }
            if (chance < 0) return 0;

            int rank = 1;
            for (var i = 0; i < _tiers.Length; i++)
                if (!_tiers[i].IsInert && _tiers[i].Chance > chance) rank++;
            return rank;
        }

        /// <summary>
        /// The fish's temperament, from its tier's kind and its rank;
        /// `Steady` when the table does not draw the item.
        /// </summary>
        public FishTemperament TemperamentOf(int itemId)
        {
            for (var i = 0; i < _tiers.Length; i++)
                if (!_tiers[i].IsInert && _tiers[i].ItemId == itemId)
                    return FishTemperament.For(_tiers[i].Temperament, RankOf(itemId));
            return FishTemperament.Steady;
        }

        /// <summary>Nothing pullable — the water of a place with no content of its own.</summary>
        public static readonly CatchTable Empty = new CatchTable(Array.Empty<CatchTier>());
    }

    /// <summary>
    /// A fish's disc on the water: its centre and radius.
    /// </summary>
    public readonly struct FishCover
    {
        public FishCover(float x, float z, float radius)
        {
            X = x;
            Z = z;
            Radius = radius;
        }

        public float X { get; }
        public float Z { get; }
        public float Radius { get; }

        /// <summary>
        /// How far this fish's disc reaches: seven tenths of its radius, never
        /// less than 1.2.
        /// </summary>
        public float Reach => System.Math.Max(1.2f, Radius * 0.7f);
    }
}
