namespace GameCore
{
    /// <summary>
    /// One wardrobe garment: which slot it fills, which bodies it is cut for, and the prefab each
    /// body draws. Gear and NPCs reach a piece by id; the tailor offers only those marked for it.
    /// </summary>
    public sealed class AppearancePieceDef
    {
        public AppearancePieceDef(int id, string key, string displayName, AppearanceSlot slot, string prefabKey,
            bool offeredByTailor, PieceCut cut, string femalePrefabKey)
        {
            Id = id;
            Key = key ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Slot = slot;
            PrefabKey = prefabKey ?? string.Empty;
            OfferedByTailor = offeredByTailor;
            Cut = cut;
            FemalePrefabKey = femalePrefabKey ?? string.Empty;
        }

        public int Id { get; }
        public string Key { get; }
        public string DisplayName { get; }
        public AppearanceSlot Slot { get; }

        /// <summary>What the male body draws, or, for a held piece, what every body draws.</summary>
        public string PrefabKey { get; }

        /// <summary>What the female body draws; empty when it draws nothing.</summary>
        public string FemalePrefabKey { get; }

        public bool OfferedByTailor { get; }
        public PieceCut Cut { get; }

        public bool IsCutFor(BodyType body) => BodyTypes.IsCutFor(Cut, body);

        /// <summary>
        /// The prefab this body draws. A held piece hangs off a bone both rigs share, so it has one
        /// prefab for every body; a worn one has no fallback from one body to the other.
        /// </summary>
        public string PrefabKeyFor(BodyType body)
            => body == BodyType.Female && !AppearanceSlots.IsHeld(Slot) ? FemalePrefabKey : PrefabKey;
    }
}
