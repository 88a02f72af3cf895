using System;
using System.Text;

namespace GameCore
{
    /// <summary>
    /// Something a quest step hands over when its goal is met.
    /// </summary>
    public struct QuestReward
    {
        /// <summary>
        /// Which of A and B is read depends on Kind: for Xp, A is the skill id and B the amount;
        /// for Item, A is the item id and B the quantity.
        /// </summary>
        public QuestRewardKind Kind;
        public int A;
        public int B;

        public static QuestReward Xp(SkillId skill, int amount)
        {
            // The skill is narrowed to a byte before widening to int, so A holds the skill's wire
            // value whatever the enum's underlying type.
            return new QuestReward { Kind = QuestRewardKind.Xp, A = (byte)skill, B = amount };
        }

        public static QuestReward Item(int itemId, int quantity)
        {
            return new QuestReward { Kind = QuestRewardKind.Item, A = itemId, B = quantity };
        }

        /// <summary>
        /// Whether this reward puts something in the player's bag. An item reward of a
        /// quantity less than one is granted as nothing at all, so it claims nothing either.
        /// </summary>
        public bool IsItem { get { return Kind == QuestRewardKind.Item && B > 0; } }
    }

    /// <summary>
    /// One step of a quest: a label, a journal prompt, the goal that counts it done, and
    /// whatever that earns.
    /// </summary>
    public sealed class QuestStep
    {
        /// <summary>
        /// The value for a slot with no step in it. A step is identified by a hash of its
        /// label, and that hash never takes this value.
        /// </summary>
        public const uint Done = uint.MaxValue;

        /// <summary>
        /// Null labels, journals and arrays become empty values, so no property of a step is ever
        /// null.
        /// </summary>
        public QuestStep(string label, string journal, QuestObjectiveKind objective = QuestObjectiveKind.None, int targetId = 0, int count = 0, int ambushDefId = 0, QuestReward[] rewards = null, int[] wornItemIds = null, int summonDefId = 0, int summonAtDefId = 0, int carriedItemId = 0, int carriedCount = 0, uint[] exits = null, int[] hiddenDefIds = null)
        {
            Label = label ?? string.Empty;
            Journal = journal ?? string.Empty;
            Objective = objective;
            TargetId = targetId;
            Count = count;
            AmbushDefId = ambushDefId;
            Rewards = rewards ?? Array.Empty<QuestReward>();
            WornItemIds = wornItemIds ?? Array.Empty<int>();
            SummonDefId = summonDefId;
            SummonAtDefId = summonAtDefId;
            // Any non-positive carried item id means nothing is carried, and the count then drops
            // to zero; with an item, the count is at least one.
            CarriedItemId = carriedItemId <= 0 ? 0 : carriedItemId;
            CarriedCount = CarriedItemId == 0 ? 0 : Math.Max(1, carriedCount);
            Exits = exits ?? Array.Empty<uint>();
            HiddenDefIds = hiddenDefIds ?? Array.Empty<int>();
            // The id is taken from the normalised label, so two labels differing only in case or
            // surrounding whitespace give the same id.
            Id = ComputeId(Label);
        }

        public uint Id { get; }
        public string Label { get; }
        public string Journal { get; }
        public QuestObjectiveKind Objective { get; }
        public int TargetId { get; }
        public int Count { get; }
        public int AmbushDefId { get; }
        public QuestReward[] Rewards { get; }

        /// <summary>
        /// Equipped item ids that count for <see cref="QuestObjectiveKind.Wear"/>.
        /// </summary>
        public int[] WornItemIds { get; }

        /// <summary>
        /// The definition of the creature this step summons.
        /// </summary>
        public int SummonDefId { get; }

        /// <summary>
        /// Which special placement point the summoned creature takes. Zero for no point.
        /// </summary>
        public int SummonAtDefId { get; }

        /// <summary>
        /// The quest item this step asks the player to carry, or zero for none.
        /// </summary>
        public int CarriedItemId { get; }

        public int CarriedCount { get; }

        /// <summary>
        /// The steps this one may lead to.
        /// </summary>
        public uint[] Exits { get; }

        /// <summary>
        /// Whether a player standing on this step has more than one way out.
        /// </summary>
        public bool Branches { get { return Exits.Length > 1; } }

        /// <summary>
        /// Definitions this step hides from its quest's cast.
        /// </summary>
        public int[] HiddenDefIds { get; }

        /// <summary>
        /// Whether this step hides <paramref name="entityDefId"/> from its quest's cast.
        /// </summary>
        public bool Hides(int entityDefId)
        {
            // Zero never counts as hidden, even if the hidden list holds a zero.
            return entityDefId != 0 && Array.IndexOf(HiddenDefIds, entityDefId) >= 0;
        }

        /// <summary>
        /// Only steps with no objective or a Need objective may have more than one exit.
        /// </summary>
        public static bool CanBranch(QuestObjectiveKind objective)
        {
            return objective == QuestObjectiveKind.None || objective == QuestObjectiveKind.Need;
        }

        public bool RequiresWearing { get { return WornItemIds.Length > 0; } }

        public bool RequiresCarrying { get { return CarriedItemId != 0; } }

        /// <summary>
        /// Whether this step summons a creature at a placement point.
        /// </summary>
        public bool HasSummon { get { return SummonDefId != 0 && SummonAtDefId != 0; } }

        /// <summary>
        /// Whether a step may be answered with an item held in hand instead.
        /// </summary>
        public bool MayPayAnItem { get { return CanRefuseAReward(Objective); } }

        public static bool CanRefuseAReward(QuestObjectiveKind objective)
        {
            switch (objective)
            {
                case QuestObjectiveKind.None:
                case QuestObjectiveKind.Need:
                case QuestObjectiveKind.Use:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The 64-bit FNV-1a hash of the trimmed, lower-cased <paramref name="label"/>,
        /// folded to 32 bits; never zero and never <see cref="Done"/>.
        /// </summary>
        public static uint ComputeId(string label)
        {
            // Normalising before hashing keeps the id stable across case and padding edits to a
            // label.
            string normalized = (label ?? string.Empty).Trim().ToLowerInvariant();
            ulong hash = Fnv1a.Hash(Encoding.UTF8.GetBytes(normalized));
            // Folds the high half into the low half with XOR so all 64 bits affect the 32-bit id.
            uint folded = (uint)(hash ^ (hash >> 32));
            // Zero is remapped to one and Done to one below it, so an id can never be mistaken for
            // an empty value or the no-step marker.
            if (folded == 0)
            {
                return 1;
            }

            if (folded == Done)
            {
                return Done - 1;
            }

            return folded;
        }
    }
}
