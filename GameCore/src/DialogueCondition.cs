using System;

namespace GameCore
{
    /// <summary>
    /// A single condition packed into a kind and two ints, so it copies by value and its default is
    /// the always-met None. A and B mean different things per kind: skill byte and level, item id
    /// and quantity, item id alone, or quest id and step.
    /// </summary>
    public struct DialogueCondition
    {
        public DialogueConditionKind Kind;
        public int A;
        public int B;

        public static DialogueCondition None => default;

        /// <summary>
        /// The skill is stored as its byte value; Judge and Describe read it back through the same
        /// byte cast.
        /// </summary>
        public static DialogueCondition SkillAtLeast(SkillId skill, int level)
            => new DialogueCondition { Kind = DialogueConditionKind.SkillAtLeast, A = (byte)skill, B = level };

        public static DialogueCondition HasItem(int itemId, int quantity)
            => new DialogueCondition { Kind = DialogueConditionKind.HasItem, A = itemId, B = quantity };

        public static DialogueCondition Wearing(int itemId)
            => new DialogueCondition { Kind = DialogueConditionKind.Wearing, A = itemId };

        /// <summary>
        /// True while the named quest stands at exactly <paramref name="step"/>. Step 0 is "not started",
        /// <see cref="uint.MaxValue"/> is "handed in". On a step that asks for items or garments, <see cref="Judge"/>
        /// also checks the bag and the worn set it is given.
        /// </summary>
        public static DialogueCondition QuestState(int questId, uint step)
            => new DialogueCondition { Kind = DialogueConditionKind.QuestState, A = questId, B = (int)step };

        /// <summary>The step this condition is about on a quest state line; <c>0</c> on an item or skill one.</summary>
        public uint QuestStep => (uint)B;

        public bool IsMet(SkillSet skills, Inventory bag, Equipment worn)
            => Judge(skills, bag, worn, null, null) == ConditionVerdict.Met;

        public bool IsMet(SkillSet skills, Inventory bag, Equipment worn, QuestLog quests, QuestDefSet questDefs)
            => Judge(skills, bag, worn, quests, questDefs) == ConditionVerdict.Met;

        /// <summary>
        /// The verdict for this condition. A quest condition judged without a quest log reads
        /// <see cref="ConditionVerdict.Locked"/>; one whose quest or step is not in <paramref name="questDefs"/> reads
        /// <see cref="ConditionVerdict.Met"/> once the step matches.
        /// </summary>
        public ConditionVerdict Judge(SkillSet skills, Inventory bag, Equipment worn, QuestLog quests, QuestDefSet questDefs)
        {
            // An unknown or default kind falls through to Met, so None never blocks an option.
            switch (Kind)
            {
                case DialogueConditionKind.SkillAtLeast:
                    // A skill byte that Skill does not define locks the condition rather than
                    // throwing.
                    return Skill.IsDefined((byte)A) && new SkillRequirement((SkillId)(byte)A, B).IsMet(skills)
                        ? ConditionVerdict.Met : ConditionVerdict.Locked;

                case DialogueConditionKind.HasItem:
                    // A missing bag locks; HasItem with quantity 0 or less is met by any bag.
                    return bag != null && bag.CountOf(A) >= B ? ConditionVerdict.Met : ConditionVerdict.Locked;

                case DialogueConditionKind.Wearing:
                    return worn != null && worn.IsWearing(A) ? ConditionVerdict.Met : ConditionVerdict.Locked;

                case DialogueConditionKind.QuestState:
                    return JudgeQuest(skills, bag, worn, quests, questDefs);

                default:
                    return ConditionVerdict.Met;
            }
        }

        private ConditionVerdict JudgeQuest(SkillSet skills, Inventory bag, Equipment worn, QuestLog quests, QuestDefSet questDefs)
        {
            // Without a quest log no quest state can be known, so the line stays locked rather
            // than hidden.
            if (quests == null) return ConditionVerdict.Locked;

            uint asked = QuestStep;
            uint at = quests.StepOf(A);

            // "Handed in" is only met once the log also reads uint.MaxValue; any other state hides
            // the line.
            if (asked == uint.MaxValue)
                return at == uint.MaxValue ? ConditionVerdict.Met : ConditionVerdict.Hidden;

            if (asked == 0u)
            {
                // A started quest hides its "not started" line; an unstarted one is then gated by
                // its start requirements.
                if (at != 0u) return ConditionVerdict.Hidden;
                if (questDefs == null || !questDefs.TryGet(A, out var quest)) return ConditionVerdict.Met;
                return CanStart(quest, skills, quests) ? ConditionVerdict.Met : ConditionVerdict.Locked;
            }

            // A step other than the one the log holds hides the line, so only the current step's
            // lines show.
            if (at != asked) return ConditionVerdict.Hidden;
            // Missing definitions or steps cannot add requirements, so the matched step alone is
            // enough.
            if (questDefs == null || !questDefs.TryGet(A, out var def)) return ConditionVerdict.Met;
            if (!def.TryGetStep(asked, out var step)) return ConditionVerdict.Met;

            // Items are checked before garments, matching the order DescribeQuest names what is
            // missing.
            if (step.Objective == QuestObjectiveKind.Need
                && (bag == null || bag.CountOf(step.TargetId) < step.Count))
                return ConditionVerdict.Locked;

            return IsWearingAll(worn, step) ? ConditionVerdict.Met : ConditionVerdict.Locked;
        }

        /// <summary>True when <paramref name="worn"/> shows every piece a step's dressing-change names.</summary>
        public static bool IsWearingAll(Equipment worn, QuestStep step)
        {
            var ids = step.WornItemIds;
            for (int g = 0; g < ids.Length; g++)
                if (worn == null || !worn.IsWearing(ids[g])) return false;
            return true;
        }

        /// <summary>
        /// Returns 0 when nothing is missing, so item id 0 can never be reported as a missing
        /// garment.
        /// </summary>
        private static int FirstMissingGarment(Equipment worn, QuestStep step)
        {
            var ids = step.WornItemIds;
            for (int g = 0; g < ids.Length; g++)
                if (worn == null || !worn.IsWearing(ids[g])) return ids[g];
            return 0;
        }

        /// <summary>True when the player meets a quest's own start requirement and has finished every quest before it.</summary>
        public static bool CanStart(QuestDef quest, SkillSet skills, QuestLog quests)
        {
            if (quest == null) return false;
            // An empty skill requirement is skipped without consulting skills, which may then be
            // null.
            if (!quest.Requires.IsEmpty && !quest.Requires.IsMet(skills)) return false;
            var pre = quest.PrerequisiteQuestIds;
            for (int i = 0; i < pre.Length; i++)
                if (quests == null || !quests.HasFinished(pre[i])) return false;
            return true;
        }

        /// <summary>
        /// True when <paramref name="quest"/> can be taken on now: it has a first step, it is not already under way,
        /// and the player meets <see cref="CanStart"/>. A quest with no first step is never takeable.
        /// </summary>
        public static bool CanTakeOn(QuestDef quest, SkillSet skills, QuestLog quests)
            => quest != null && quest.FirstStepId != 0u
               && quests != null && quests.StepOf(quest.Id) == 0u
               && CanStart(quest, skills, quests);

        /// <summary>
        /// Names what <see cref="IsMet(SkillSet, Inventory, Equipment)"/> would judge, in the words the line shows beside
        /// an option — "Foraging 5", "Apple x1", "Apple Satchel worn" — or <c>string.Empty</c> for an always-met condition.
        /// An item missing from <paramref name="items"/> is named as one this build does not know.
        /// </summary>
        public string Describe(ItemDefSet items)
            => Describe(items, null);

        /// <summary>
        /// Names what this condition needs, given the catalogs it may. Without <paramref name="questDefs"/>, a quest
        /// line reads <c>string.Empty</c>.
        /// </summary>
        public string Describe(ItemDefSet items, QuestDefSet questDefs, SkillSet skills = null, QuestLog quests = null,
                               Equipment worn = null, Inventory bag = null)
        {
            switch (Kind)
            {
                case DialogueConditionKind.SkillAtLeast:
                    return Skill.IsDefined((byte)A) ? $"{Skill.DisplayName((SkillId)(byte)A)} {B}" : string.Empty;

                case DialogueConditionKind.HasItem:
                    // Quantity 1 or less shows the bare name, e.g. "Apple"; 3 shows "Apple x3".
                    return B <= 1 ? ItemName(items, A) : $"{ItemName(items, A)} x{B}";

                case DialogueConditionKind.Wearing:
                    return ItemName(items, A) + " worn";

                case DialogueConditionKind.QuestState:
                    return DescribeQuest(items, questDefs, skills, quests, worn, bag);

                default:
                    return string.Empty;
            }
        }

        private string DescribeQuest(ItemDefSet items, QuestDefSet questDefs, SkillSet skills, QuestLog quests,
                                     Equipment worn, Inventory bag)
        {
            if (questDefs == null || !questDefs.TryGet(A, out var quest)) return string.Empty;

            uint asked = QuestStep;
            if (asked == 0u)
            {
                // Only the first unmet start requirement is named: the skill before any
                // prerequisite quest.
                if (!quest.Requires.IsEmpty && (skills == null || !quest.Requires.IsMet(skills)))
                    return $"{Skill.DisplayName(quest.Requires.Skill)} {quest.Requires.Level}";
                var pre = quest.PrerequisiteQuestIds;
                for (int p = 0; p < pre.Length; p++)
                    if (quests == null || !quests.HasFinished(pre[p]))
                        return questDefs.TryGet(pre[p], out var earlier) ? earlier.Name + " finished" : "an earlier quest finished";
                return string.Empty;
            }
            // A handed-in or undefined step has nothing left to ask for, so it names nothing.
            if (asked == uint.MaxValue || !quest.TryGetStep(asked, out var step)) return string.Empty;

            if (step.Objective == QuestObjectiveKind.Need
                && (bag == null || bag.CountOf(step.TargetId) < step.Count))
                return step.Count <= 1 ? ItemName(items, step.TargetId) : $"{ItemName(items, step.TargetId)} x{step.Count}";

            int garment = FirstMissingGarment(worn, step);
            return garment == 0 ? string.Empty : ItemName(items, garment) + " worn";
        }

        private static string ItemName(ItemDefSet items, int itemId)
            => items != null && items.TryGet(itemId, out var def) ? def.DisplayName : "an item this build does not know";
    }
}
