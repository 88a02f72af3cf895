/*
 * Turns an icon path into a texture and keeps one result per path in a static dictionary. It
 * prefers a Sprite asset's texture and falls back to a plain Texture2D at the same path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient;

// Ability icons are loaded lazily from Resources by path and cached.
public static class AbilityIcons
{
    private static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D Load(string iconPath)
    {
        if (string.IsNullOrEmpty(iconPath))
        {
            return null;
        }
        if (Cache.TryGetValue(iconPath, out var cached))
        {
            return cached;
        }

        var sprite = Resources.Load<Sprite>(iconPath);
        var texture = sprite != null ? sprite.texture : Resources.Load<Texture2D>(iconPath);
        if (texture == null)
        {
            Debug.LogWarning($"Ability icon '{iconPath}' is not under any Resources folder in " +
                             $"this build. Re-bake content, or move the sprite.");
        }
        // Misses are stored as null too, so each bad path warns once and later calls return null
        // from the cache.
        Cache[iconPath] = texture;
        return texture;
    }
}
