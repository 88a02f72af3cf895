namespace GameCore
{
    /// <summary>
    /// An object the player can collect at, accepting a <see cref="SkillId"/>.
    /// </summary>
    public sealed class CollectDef : InteractableDef
    {
        /// <summary>
        /// Behaviour is always Collect, and the base gets no catchables, so this spot gives no
        /// items of its own.
        /// </summary>
        public CollectDef(int id, string key, string displayName, InteractionOption[] options,
            SkillId accepts, SkillRequirement requires = default, QuestRequirement requiresQuest = default)
            : base(id, key, displayName, InteractableBehaviour.Collect, options, requires, requiresQuest, null, null, null) => Accepts = accepts;

        /// <summary>
        /// The skill this collection point accepts.
        /// </summary>
        public SkillId Accepts { get; }
    }
}
