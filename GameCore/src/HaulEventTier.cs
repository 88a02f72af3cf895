namespace GameCore
{
    /// <summary>
    /// One road event a haul can run into, with its weight among the shoal's events and, for an
    /// Ambush, the creature that springs it.
    /// </summary>
    public readonly struct HaulEventTier
    {
        public HaulEventTier(HaulEvent kind, int weight, int entityDefId)
        {
            Kind = kind;
            Weight = weight;
            EntityDefId = entityDefId;
        }

        public HaulEvent Kind { get; }

        /// <summary>Relative odds; zero or less is never picked.</summary>
        public int Weight { get; }

        /// <summary>The Ambush creature's definition; 0 for none.</summary>
        public int EntityDefId { get; }
    }
}
