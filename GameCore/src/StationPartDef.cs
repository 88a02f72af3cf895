namespace GameCore
{
    /// <summary>
    /// One part the outfitter can fit to a fishing station in place of the standard one, and the
    /// skill level it asks for.
    /// </summary>
    public sealed class StationPartDef
    {
        public StationPartDef(int id, string key, string displayName, StationPartSlot slot,
            SkillRequirement requires, string prefabKey)
        {
            Id = id;
            Key = key ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Slot = slot;
            Requires = requires;
            PrefabKey = prefabKey ?? string.Empty;
        }

        public int Id { get; }
        public string Key { get; }
        public string DisplayName { get; }
        public StationPartSlot Slot { get; }

        /// <summary>What the fitting character's skills must have reached.</summary>
        public SkillRequirement Requires { get; }

        public string PrefabKey { get; }
    }
}
