namespace GameCore
{
    /// <summary>
    /// A resource spot you work for items: mine a rock, chop a tree, and the like. Based off
    /// <see cref="InteractableDef"/>. Each cycle takes <see cref="IntervalTicks"/>; when one completes and the
    /// (optional) skill requirement holds, the player is given <see cref="ItemQuantity"/> of
    /// <see cref="ItemId"/> and earns <see cref="Xp"/> of <see cref="Skill"/>.
    /// </summary>
    public sealed class GatherDef : InteractableDef
    {
        /// <summary>0 for a spot that stays put; otherwise the id of the spot it moves to.</summary>
        public int SpotDefId { get; }

        /// <summary>If non-zero, the number of ticks the player stays at the spot.</summary>
        public int SpotStayTicks { get; }

        /// <summary>None if any tool can be used; otherwise a <see cref="GameCore.ToolKind">ToolKind</see>
        /// to determine which tools can be used at this spot.</summary>
        public ToolKind RequiredTool { get; }

        /// <summary>True if <see cref="SpotDefId"/> is non-zero.</summary>
        public bool Moves => SpotDefId != 0;

        /// <summary>
        /// The skill that earns Xp each completed cycle, and the skill checked against the optional
        /// requirement.
        /// </summary>
        public SkillId Skill { get; }
        public int Xp { get; }
        /// <summary>
        /// Length of one gathering cycle; the item and Xp are given only once a full cycle
        /// completes.
        /// </summary>
        public int IntervalTicks { get; }
        /// <summary>
        /// Also passed to the base as the only catchable item, so a gather spot yields just this
        /// one item.
        /// </summary>
        public int ItemId { get; }
        public int ItemQuantity { get; }

        /// <summary>
        /// Behaviour is always Gather; the last two base arguments are always null here.
        /// </summary>
        public GatherDef(int id, string key, string displayName, InteractionOption[] options,
            SkillId skill, int xp, int intervalTicks, int itemId, int itemQuantity,
            SkillRequirement requires = default, QuestRequirement requiresQuest = default,
            int spotDefId = 0, int spotStayTicks = 0, ToolKind requiredTool = ToolKind.None)
            : base(id, key, displayName, InteractableBehaviour.Gather, options, requires, requiresQuest,
                   Catchable.Of(itemId), null, null)
        {
            // Copies every argument without checks, so zero or negative values pass through as
            // given.
            Skill = skill;
            Xp = xp;
            IntervalTicks = intervalTicks;
            ItemId = itemId;
            ItemQuantity = itemQuantity;
            SpotDefId = spotDefId;
            SpotStayTicks = spotStayTicks;
            RequiredTool = requiredTool;
        }
    }
}
