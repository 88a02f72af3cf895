using System;

namespace GameCore
{
    /// <summary>
    /// One world a client can switch between: a stable id and a display name
    /// for the menu (the world's identity, not the process behind it — that
    /// goes stale the moment the fleet grows), an
    /// address and port to reach it, and — measured by the menu, not shared —
    /// how many players are currently in it. <see cref="Population"/> is -1
    /// while still measuring, so the menu can print something without numbers.
    /// </summary>
    [Serializable]
    public struct WorldInfo
    {
        public string Id;
        public string DisplayName;
        public string Address;
        public int Port;
        public int Population;
        /// <summary>False while the roster says a number can't yet be trusted —
        /// the same distinction the platform lists draw between "not answering"
        /// and "empty", and not yet measured at
        /// all. Separate from <see cref="Population"/>, not overloaded on it.
        /// </summary>
        public bool PopulationKnown;

        /// <summary>
        /// The population if the roster knows one, <c>null</c> otherwise: close
        /// is not the same as 0 players, and the menu should show which it has
        /// rather than printing a number measured a few seconds ago as though
        /// it were settled.
        /// </summary>
        public int? KnownPopulation =>
            PopulationKnown && Population >= 0 ? Population : (int?)null;

        /// <summary>
        /// Falls back to id and endpoint when there is no display name.
        /// </summary>
        public override string ToString() =>
            !string.IsNullOrEmpty(DisplayName)
                ? DisplayName
                : $"{Id} ({Address}:{Port})";
    }
}
