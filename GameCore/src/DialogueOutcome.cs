namespace GameCore
{
    /// <summary>
    /// An outcome packed like a condition: kind plus up to three ints whose meaning depends on
    /// kind; default is None.
    /// </summary>
    public struct DialogueOutcome
    {
        public DialogueOutcomeKind Kind;
        public int A;
        public int B;
        public int C;

        public static DialogueOutcome None => default;

        public static DialogueOutcome GrantXp(SkillId skill, int amount)
            => new DialogueOutcome { Kind = DialogueOutcomeKind.GrantXp, A = (byte)skill, B = amount };

        public static DialogueOutcome GrantItem(int itemId, int quantity)
            => new DialogueOutcome { Kind = DialogueOutcomeKind.GrantItem, A = itemId, B = quantity };

        public static DialogueOutcome OpenShop(int shopId)
            => new DialogueOutcome { Kind = DialogueOutcomeKind.OpenShop, A = shopId };

        public static DialogueOutcome OpenWardrobe()
            => new DialogueOutcome { Kind = DialogueOutcomeKind.OpenWardrobe };

        public static DialogueOutcome OpenBank()
            => new DialogueOutcome { Kind = DialogueOutcomeKind.OpenBank };

        public static DialogueOutcome OpenOutfitter()
            => new DialogueOutcome { Kind = DialogueOutcomeKind.OpenOutfitter };

        public static DialogueOutcome StartQuest(int questId)
            => new DialogueOutcome { Kind = DialogueOutcomeKind.StartQuest, A = questId };

        /// <summary>
        /// A dialogue line that moves a quest along: the quest, the step the line sits under, and the resolution
        /// <paramref name="exit"/> it speaks to; <c>0</c> when it names none.
        /// </summary>
        public static DialogueOutcome AdvanceQuest(int questId, uint stepId, uint exit = 0)
            => new DialogueOutcome { Kind = DialogueOutcomeKind.AdvanceQuest, A = questId, B = (int)stepId, C = (int)exit };

        /// <summary>The step an <c>AdvanceQuest</c> is held to; 0 on any other outcome.</summary>
        public uint QuestStep => (uint)B;

        /// <summary>The resolution an <c>AdvanceQuest</c> speaks to; 0 on any other outcome.</summary>
        public uint QuestExit => (uint)C;

        /// <summary>
        /// Only a grant of at least one item needs a free slot; a zero or negative grant never asks
        /// for room.
        /// </summary>
        public bool NeedsInventoryRoom
            => Kind == DialogueOutcomeKind.GrantItem && B > 0;
    }
}
