namespace GameCore
{
    /// <summary>
    /// A water spot you work for fish. Based off <see cref="InteractableDef"/>, the same as a
    /// <see cref="GatherDef"/>.
    /// </summary>
    public sealed class FishingDef : InteractableDef
    {
        /// <summary>
        /// The skill credited with Xp for a catch here.
        /// </summary>
        public SkillId Skill { get; }
        public int Xp { get; }

        /// <summary>The staple fish this catches.</summary>
        public int ItemId { get; }
        /// <summary>
        /// How many of ItemId one catch gives.
        /// </summary>
        public int ItemQuantity { get; }

        /// <summary>
        /// Unlike SpotDefId on a gather spot, this is required and has no 0 default.
        /// </summary>
        public int StationDefId { get; }

        /// <summary>The rest of this spot's haul; see <see cref="CatchTable"/>. Null for none.</summary>
        public CatchTable Catches { get; }

        /// <summary>None if any tool can be cast with; otherwise a <see cref="GameCore.ToolKind">ToolKind</see>
        /// to determine which tools can be used here.</summary>
        public ToolKind RequiredTool { get; }

        /// <summary>0 for none.</summary>
        public int CarriedPieceId { get; }

        /// <summary>The per-mille chance of an event; 0 for none.</summary>
        public int EventChancePermille { get; }

        /// <summary>The events a haul can run into; see <see cref="HaulEventTable"/>. Null for none.</summary>
        public HaulEventTable Events { get; }

        /// <summary>A separate pool for collectible finds, in addition to <see cref="Catches"/>.
        /// Null for none.</summary>
        public CatchTable Finds { get; }

        /// <summary>
        /// Behaviour is always Fish, and the base gets ItemId together with Catches as the
        /// catchable set, so a null Catches leaves just the staple fish.
        /// </summary>
        public FishingDef(int id, string key, string displayName, InteractionOption[] options,
            SkillId skill, int xp, int itemId, int itemQuantity, int stationDefId,
            CatchTable catches = null, ToolKind requiredTool = ToolKind.None, int carriedPieceId = 0,
            SkillRequirement requires = default, int eventChancePermille = 0, HaulEventTable events = null,
            QuestRequirement requiresQuest = default, CatchTable finds = null)
            : base(id, key, displayName, InteractableBehaviour.Fish, options, requires, requiresQuest,
                   Catchable.Of(itemId, catches), null, null)
        {
            // Nothing is validated: EventChancePermille is stored as given, so 50 means a 5%
            // chance.
            Skill = skill;
            Xp = xp;
            ItemId = itemId;
            ItemQuantity = itemQuantity;
            StationDefId = stationDefId;
            Catches = catches;
            RequiredTool = requiredTool;
            CarriedPieceId = carriedPieceId;
            // Events may still be null while this is non-zero, because each is set on its own.
            EventChancePermille = eventChancePermille;
            Events = events;
            Finds = finds;
        }
    }
}
