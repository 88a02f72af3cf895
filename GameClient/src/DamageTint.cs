using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Tints a rendered thing to show it has just been hit, and fades the tint back out over a short while.
    /// </summary>
    /// <remarks>
    /// <para>This leaves <c>sharedMaterial</c> untouched and drives a <see cref="MaterialPropertyBlock"/> instead (writing a
    /// renderer's own <c>material</c> would clone it, and enough of these strung together would be a lot of materials the
    /// client never intended to have).</para>
    ///
    /// <para>A body's renderers are left in charge of their own colour: the colour bound at the time is remembered, and set
    /// back when the tint fades, rather than being assumed to be white, since a recoloured printed body keeps its paint
    /// either side of a hit.</para>
    /// </remarks>
    internal sealed class DamageTint
    {
        private static MaterialPropertyBlock _block;

        public const float Seconds = 0.35f;
        public static readonly Color Damage = new Color(1f, 0.15f, 0.10f);

        /// <summary>The colour of a wind-up a target is holding up at you.</summary>
        public static readonly Color WindUp = new Color(0.15f, 0.45f, 1f);
        public static readonly Color Taunt = new Color(1f, 0.85f, 0.10f);

        /// <summary>
        /// Both names are written, covering shaders that use _BaseColor and those that use _Color.
        /// </summary>
        private static readonly int BaseColourId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColourId = Shader.PropertyToID("_Color");

        private Renderer[] _renderers;
        private Color[] _original;
        private bool _tinted;

        /// <summary>The tint at full strength, out of 1, for callers that hold it for a while rather than fading it off on a timer.</summary>
        public void Set(float amount)
        {
            Set(amount, Damage);
        }

        /// <summary>Remembers every renderer under <paramref name="root"/> and its current colour, as the one the tint returns to.</summary>
        public void Bind(GameObject root)
        {
            // A rebind starts untinted, so a later Set(0) on the new renderers does not clear
            // blocks it never set.
            _tinted = false;

            if (root == null)
            {
                _renderers = System.Array.Empty<Renderer>();
                _original = System.Array.Empty<Color>();
                return;
            }

            _renderers = root.GetComponentsInChildren<Renderer>(includeInactive: true);
            _original = new Color[_renderers.Length];

            for (int i = 0; i < _renderers.Length; i++)
            {
                Material material = _renderers[i].sharedMaterial;
                // Either name is used if the material has one, and white otherwise. A missing
                // material is also taken as white.
                _original[i] = material == null ? Color.white :
                    (material.HasProperty(BaseColourId) ? material.GetColor(BaseColourId) :
                    (material.HasProperty(ColourId) ? material.GetColor(ColourId) : Color.white));
            }
        }

        /// <summary>Whether <see cref="Bind"/> has been called against anything, however much of it turned out to have renderers.</summary>
        public bool IsBound { get { return _renderers != null; } }

        /// <summary><paramref name="secondsAgo"/> past the last blow: the fresher the blow, the redder; nothing once the timer is out.</summary>
        public void Fade(float secondsAgo)
        {
            Set(secondsAgo < Seconds ? 1f - secondsAgo / Seconds : 0f);
        }

        /// <summary>How strong the tint is, out of 1. Zero (or below) puts the renderers back exactly as Bind found them.</summary>
        public void Set(float amount, Color colour)
        {
            // Does nothing until Bind has been called.
            if (_renderers == null) return;

            if (amount <= 0f)
            {
                if (_tinted)
                {
                    _tinted = false;
                    for (int i = 0; i < _renderers.Length; i++)
                    {
                        // Clearing the whole block also drops any other block values on that
                        // renderer.
                        if (_renderers[i] != null) _renderers[i].SetPropertyBlock(null);
                    }
                }

                return;
            }

            _tinted = true;
            // One block is shared by every instance. This is workable because each renderer's own
            // block is read into it before it is written back.
            if (_block == null) _block = new MaterialPropertyBlock();

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer renderer = _renderers[i];
                if (renderer == null) continue;

                // amount 1 gives the pure tint colour; 0.5 gives halfway between the bound colour
                // and the tint.
                Color tint = Color.Lerp(_original[i], colour, amount);
                renderer.GetPropertyBlock(_block);
                _block.SetColor(BaseColourId, tint);
                _block.SetColor(ColourId, tint);
                renderer.SetPropertyBlock(_block);
            }
        }
    }
}
