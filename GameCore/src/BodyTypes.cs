using System;

namespace GameCore
{
    /// <summary>
    /// The bodies a character can be drawn with.
    /// </summary>
    /// <remarks>
    /// Each body's prefab lives at a fixed client path keyed only by this enum's name.
    /// </remarks>
    public static class BodyTypes
    {
        /// <summary>In the order the wardrobe cycles through them.</summary>
        public static readonly BodyType[] All =
        {
            BodyType.Male,
            BodyType.Female,
        };

        public static int Count => All.Length;

        /// <summary>
        /// Whether a piece of this cut is worn on the body: a unisex piece on every body, a male or
        /// female one on that body alone.
        /// </summary>
        public static bool IsCutFor(PieceCut cut, BodyType body) => cut switch
        {
            PieceCut.Unisex => true,
            PieceCut.Male   => body == BodyType.Male,
            PieceCut.Female => body == BodyType.Female,
            _               => false,
        };

        /// <summary>The human-readable caption for a body, for the build view.</summary>
        public static string Label(BodyType body) => body switch
        {
            BodyType.Male   => "Male",
            BodyType.Female => "Female",
            _               => string.Empty,
        };

        /// <summary>
        /// The body prefab, under any <c>Resources</c> folder. One per body, named by the enum
        /// value.
        /// </summary>
        public static string PrefabPath(BodyType body) => "Bodies/" + body;

        /// <summary>
        /// The body whose prefab path this is, for an entity drawn with a shared character body.
        /// </summary>
        public static bool TryFromPrefabPath(string prefabKey, out BodyType body)
        {
            foreach (var candidate in All)
            {
                if (string.Equals(prefabKey, PrefabPath(candidate), StringComparison.Ordinal))
                {
                    body = candidate;
                    return true;
                }
            }
            body = default;
            return false;
        }
    }
}
