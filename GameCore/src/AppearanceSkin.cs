using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The names the skin switch keys off.
    /// </summary>
    public static class AppearanceSkin
    {
        /// <summary>
        /// The head, which is neither worn nor a region any garment fades.
        /// </summary>
        public const string Head = "Head";

        /// <summary>
        /// The material token a body garment (not the head) draws under a skin
        /// tone.
        /// </summary>
        public const string GarmentToken = "Skin";

        /// <summary>
        /// Every mesh the skin switch recolours — the four body regions plus
        /// <see cref="Head"/> — built fresh each call.
        /// </summary>
        public static string[] BodyMeshes()
        {
            // Four regions plus the head, so five names in slot order with the head last.
            var regions = AppearanceRegions.All();
            var meshes = new List<string>(regions.Length + 1);
            meshes.AddRange(regions);
            meshes.Add(Head);
            return meshes.ToArray();
        }
    }
}
