using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// Skill artwork — one <see cref="Sprite"/> per <see cref="SkillId"/>, loaded lazily from
    /// Resources and cached.
    /// </summary>
    public static class SkillIcons
    {
        /// <summary>
        /// Where the artwork lives under Resources/. One file per skill, named exactly as the enum
        /// constant — <see cref="PathFor"/> is the whole of the convention.
        /// </summary>
        public const string Folder = "SkillIcons";

        /// <summary>The artwork's Resources path. Centralised so the drop-in convention lives in one place.</summary>
        public static string PathFor(SkillId skill) => $"{Folder}/{skill}";

        /// <summary>
        /// Holds misses as well as hits: a skill with no artwork caches null, so Resources is
        /// searched once per skill, not once per frame.
        /// </summary>
        private static readonly Dictionary<SkillId, Sprite> Cache = new Dictionary<SkillId, Sprite>();

        /// <summary>
        /// The artwork for <paramref name="skill"/>, or null when there is none — every consumer
        /// has a letter to fall back on.
        /// </summary>
        /// <remarks>
        /// When no sprite loads under the path, a sprite is built from the texture under the same
        /// path, 1-to-1 with its pixels.
        /// </remarks>
        public static Sprite Of(SkillId skill)
        {
            // TryGetValue rather than a null check, because a cached null is a real answer meaning
            // "no artwork".
            if (Cache.TryGetValue(skill, out var hit))
            {
                return hit;
            }
            var path = PathFor(skill);
            // A texture imported as a sprite loads here; a plain texture gives null and falls
            // through to the loose-texture path.
            var sprite = Resources.Load<Sprite>(path);
            if (sprite == null)
            {
                sprite = FromLooseTexture(path);
            }
            // Stored whether or not anything loaded, so a later call returns the same sprite
            // object instead of building a new one from the texture each time.
            Cache[skill] = sprite;
            return sprite;
        }

        /// <summary>
        /// The rect covers the whole texture and the pivot is its centre, so a 64×64 texture
        /// becomes a 64×64 sprite centred on its middle.
        /// </summary>
        private static Sprite FromLooseTexture(string path)
        {
            var texture = Resources.Load<Texture2D>(path);
            return texture == null
                ? null
                : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Shows <paramref name="skill"/> in a well: the artwork when there is any, otherwise the
        /// first letter on the chip colour.
        /// </summary>
        public static void Apply(SkillId skill, VisualElement well, VisualElement icon, Label initial)
        {
            var art = Of(skill);
            var none = art == null;
            if (well != null)
            {
                // With artwork the well's colour is cleared to the stylesheet's, so the chip
                // colour never shows around the art.
                well.style.backgroundColor = none ? new StyleColor(ChipColour(skill)) : new StyleColor(StyleKeyword.Null);
            }
            if (icon != null)
            {
                // The image is cleared as well as hidden, so a well that loses its art shows no
                // stale sprite.
                icon.style.backgroundImage = none ? new StyleBackground(StyleKeyword.None) : new StyleBackground(art);
                icon.style.display = none ? DisplayStyle.None : DisplayStyle.Flex;
            }
            if (initial != null)
            {
                // The letter is emptied when art shows, so only one of the two is ever visible.
                initial.text = none ? Initial(skill) : string.Empty;
                initial.style.display = none ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>The letter a well shows when there is no artwork. One place decides it.</summary>
        public static string Initial(SkillId skill)
        {
            var name = Skill.DisplayName(skill);
            // An empty or null display name shows "?" instead of throwing on Substring.
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1);
        }

        /// <summary>The well's colour when there is no artwork yet. The original palette, kept as the fallback.</summary>
        public static Color ChipColour(SkillId skill) => skill switch
        {
            SkillId.Attack => new Color(0.78f, 0.28f, 0.28f),
            SkillId.Constitution => new Color(0.25f, 0.6f, 0.72f),
            SkillId.Mining => new Color(0.56f, 0.51f, 0.46f),
            SkillId.Tending => new Color(0.62f, 0.68f, 0.3f),
            SkillId.Arcana => new Color(0.5f, 0.58f, 0.66f),
            SkillId.Fishing => new Color(0.78f, 0.36f, 0.64f),
            _ => Color.HSVToRGB(((int)skill * 0.618034f) % 1f, 0.45f, 0.72f),
        };

        /// <summary>
        /// The BAR's colour, which carries the per-skill identity.
        /// </summary>
        public static Color BarColour(SkillId skill) => skill switch
        {
            SkillId.Attack => Hex(0xA1, 0x2A, 0x2A),
            SkillId.Constitution => Hex(0x1F, 0x7A, 0x93),
            SkillId.Mining => Hex(0x6B, 0x5E, 0x52),
            SkillId.Tending => Hex(0x6A, 0x7A, 0x1E),
            SkillId.Arcana => Hex(0x4A, 0x5C, 0x70),
            SkillId.Fishing => Hex(0x95, 0x2E, 0x7A),
            _ => FallbackBar(skill),
        };

        /// <summary>The bar colour for a skill with no palette entry here — derived, so a new SkillId reads as itself.</summary>
        private static Color FallbackBar(SkillId skill)
        {
            // Value is discarded; only hue and saturation carry over from the chip.
            Color.RGBToHSV(ChipColour(skill), out var h, out var s, out _);
            // Saturation is raised by 0.25 and capped at 1, and value is fixed at 0.6, so a
            // derived bar is always darker and stronger than its chip; chip saturation 0.45 gives
            // 0.7.
            return Color.HSVToRGB(h, Mathf.Min(1f, s + 0.25f), 0.6f);
        }

        /// <summary>The progress fill's light colour per skill.</summary>
        public static Color LightColour(SkillId skill) => skill switch
        {
            SkillId.Attack => Hex(0xFF, 0x8A, 0x78),
            SkillId.Constitution => Hex(0x7F, 0xE0, 0xF2),
            SkillId.Mining => Hex(0xD8, 0xC8, 0xB8),
            SkillId.Tending => Hex(0xDA, 0xEE, 0x8A),
            SkillId.Arcana => Hex(0xC4, 0xD6, 0xEA),
            SkillId.Fishing => Hex(0xFF, 0x9C, 0xE0),
            // A skill added without a palette entry must still draw: the chip's hue, at full brightness.
            _ => FallbackLight(skill),
        };

        /// <summary>The lighter colour for a skill with no palette entry here — derived, so a new SkillId reads as itself.</summary>
        private static Color FallbackLight(SkillId skill)
        {
            // Only the hue is kept, so every derived light colour has the same saturation and
            // brightness whatever the chip's.
            Color.RGBToHSV(ChipColour(skill), out var h, out _, out _);
            return Color.HSVToRGB(h, 0.45f, 1f);
        }

        /// <summary>The light colour, lifted most of the way toward white.</summary>
        public static Color FlashColour(SkillId skill) => Color.Lerp(LightColour(skill), Color.white, 0.62f);

        /// <summary>
        /// Takes 0–255 channels with alpha left at 1; 0xA1 becomes 161 / 255 ≈ 0.63.
        /// </summary>
        private static Color Hex(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);
    }
}
