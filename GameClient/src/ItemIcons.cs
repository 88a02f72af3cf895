using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Item artwork, kept in one place so every caller that shows an item gets the same
    /// sprite for the same definition.
    ///
    /// The art is named by the definition's icon key, a path under a Resources folder.
    /// </summary>
    public static class ItemIcons
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>
        /// The sprite this definition points at, or null for one without art. Loaded once
        /// from the path the definition names and kept.
        /// </summary>
        public static Sprite Of(ItemDef def)
        {
            // A null or empty key never reaches the cache or Resources, so the cache holds only
            // keys some definition actually named.
            if (def == null || def.IconKey.Length == 0)
            {
                return null;
            }
            if (Cache.TryGetValue(def.IconKey, out var cached))
            {
                return cached;
            }

            var sprite = Resources.Load<Sprite>(def.IconKey);
            if (sprite == null)
            {
                // Worth a line rather than none: a definition naming a sprite that is not
                // there renders as a placeholder, which reads as the item being missing
                // rather than its art being in the wrong place.
                Debug.LogWarning(
                    $"Item '{def.Key}' names icon '{def.IconKey}', which is not under any " +
                    "Resources folder in this build. Re-bake content, or move the sprite.");
            }
            // A missing sprite is cached as null too, so a bad path is looked up and warned about
            // once rather than on every call.
            Cache[def.IconKey] = sprite;
            return sprite;
        }

        /// <summary>The sprite's texture, for callers that draw textures rather than sprites.</summary>
        public static Texture TextureOf(ItemDef def)
        {
            // Goes through Of so the texture shares its cache and its one-time warning.
            var sprite = Of(def);
            return sprite != null ? sprite.texture : null;
        }
    }
}
