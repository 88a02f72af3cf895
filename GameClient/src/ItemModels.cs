using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Where a ground-dropped item comes from: the model its definition points at, or
    /// failing that its icon standing upright, or failing that a placeholder lozenge a
    /// little smaller than an icon so it reads as unfinished art rather than as one.
    /// </summary>
    internal static class ItemModels
    {
        /// <summary>World height of a ground-dropped item's icon quad.</summary>
        public const float IconHeight = 0.25f;

        /// <summary>Width and height of a ground-dropped item's icon quad.</summary>
        public const float IconSize = 0.4f;

        /// <summary>The placeholder's size, for an item with no art at all.</summary>
        public const float PlaceholderSize = 0.25f;

        /// <summary>
        /// Build the ground-item object for a definition: its authored model when the
        /// definition names one and it exists in this build, else its 2D icon on a
        /// billboard, else the placeholder lozenge.
        ///
        /// <paramref name="billboard"/> comes back null for a model and for the
        /// placeholder; only the icon faces the camera.
        /// </summary>
        public static GameObject Create(ItemDef def, out Transform billboard)
        {
            billboard = null;

            // The model first, and allowed to miss: a definition may name a model this
            // build has not got yet, and the icon is where it lands until it arrives.
            var modelKey = def != null ? def.GroundPrefabKey : string.Empty;
            // An empty key, including the one a null definition gives, skips straight to the icon.
            if (modelKey.Length > 0)
            {
                var prefab = Resources.Load<GameObject>(modelKey);
                if (prefab != null)
                {
                    // A fresh instance every call; the caller owns it and the prefab itself is
                    // never handed out.
                    return Object.Instantiate(prefab);
                }
                // Once per key, because it is a content gap rather than a per-frame fact.
                if (Warned.Add(modelKey))
                {
                    Debug.LogWarning(
                        $"Item '{def.Key}' names ground prefab '{modelKey}', which is not under any " +
                        "Resources folder in this build. Re-bake content, or move the prefab.");
                }
            }

            // Reaches ItemIcons, which warns once about a missing icon, so a definition missing
            // both warns for each.
            var icon = ItemIcons.TextureOf(def);
            // No art at all. The lozenge exists so an item is still visibly present
            // rather than gone.
            if (icon == null)
            {
                // Returns with billboard still null, as the summary promises.
                return Avatars.CreateGroundCube("ItemPlaceholder", PlaceholderSize);
            }

            return Avatars.CreateBillboard(NameOf(def), icon, IconSize, IconSize, IconHeight, out billboard);
        }

        /// <summary>
        /// The pool key for a definition's ground object: the model Create would load,
        /// else the numeric id.
        /// </summary>
        public static string PoolKey(ItemDef def, int itemId)
        {
            var modelKey = def != null ? def.GroundPrefabKey : string.Empty;
            // Must follow the same choice Create makes, or a pooled object for one definition
            // could be reused for another: items sharing a model share a pool, and the rest are
            // keyed by id.
            if (modelKey.Length > 0 && Resources.Load<GameObject>(modelKey) != null)
            {
                return modelKey;
            }
            // The leading '#' keeps an id key distinct from a model path, which is read from a
            // Resources folder and so is not expected to start with '#'.
            return $"#{itemId}";
        }

        private static string NameOf(ItemDef def) => def != null ? $"ItemIcon_{def.Key}" : "ItemIcon";

        /// <summary>Models already reported missing, so the warning is once per key.</summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
    }
}
