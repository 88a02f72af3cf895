using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Drives a character's parts — stands beside the fisher that show which one has been
    /// reached. One component per body.
    /// </summary>
    /// <remarks>
    /// Child objects, not bone attachments, to start: the skeleton does not yet carry a
    /// separate hand and wrist apiece, and a stand beside the fisher needs no rig.
    /// Build changes never touch these objects, so TextureRefresh does not repaint them
    /// (recorded 2026-07-28).
    ///
    /// Don't move the tuck-in — the element stands in the fisher's hands, and a
    /// grip across the sleeve reads as a wound (recorded 2026-07-27).
    /// </remarks>
    public sealed class StationDressing : MonoBehaviour
    {
        private struct Region
        {
            public GameObject Standard;
            public GameObject Part;
            public int PartId;
        }

        /// <summary>Length of the bounce, in seconds.</summary>
        private const float BounceSeconds = 0.65f;
        /// <summary>Horizontal stretch and vertical squash of the first beat.</summary>
        private const float BounceStretch = 0.20f;
        /// <summary>Decay rate, per second.</summary>
        private const float BounceDamping = 7f;
        /// <summary>Radians per second of the sine inside the decay.</summary>
        private const float BounceWobble = 24f;

        private readonly Dictionary<StationPartSlot, Region> _regions =
            new Dictionary<StationPartSlot, Region>();

        private bool _bound;
        private WorldClient _appliedFor;
        /// <summary>
        /// -1 means no reading yet. The first ShowFill only records, so entering a mode never
        /// bounces.
        /// </summary>
        private int _fill = -1;

        /// <summary>The object being replayed, with its own scale — captured where the element is
        /// put BACK to full size, so the bounce cannot leave it where it was stopped.</summary>
        private Transform _bouncing;
        private Vector3 _bouncingScale;
        private float _bouncedAt;

        /// <summary>Adds the component, or returns the one already there.</summary>
        public static StationDressing Attach(GameObject body)
        {
            // A null body gives null, not a component.
            if (body == null) return null;
            var existing = body.GetComponent<StationDressing>();
            return existing != null ? existing : body.AddComponent<StationDressing>();
        }

        private void Bind()
        {
            // Bound once. A slot without a child named after it has a null standard, and is
            // handled throughout.
            if (_bound) return;
            _bound = true;
            foreach (var slot in StationPartSlots.All)
            {
                var standard = transform.Find(slot.ToString());
                _regions[slot] = new Region
                {
                    Standard = standard != null ? standard.gameObject : null,
                    Part = null,
                    PartId = 0,
                };
            }
        }

        /// <summary>Shows each slot at what the character's kit says about it.</summary>
        /// <remarks>
        /// Works BOTH ways (recorded 2026-07-28): a standing part with no catalogue key, or a
        /// key Resources does not hold, puts its region's STANDARD object back rather than
        /// hiding it. Otherwise emptying the Prefab Key field on a part row — the first thing a
        /// designer tries to make a standing part go — leaves the region empty and the part
        /// still invisible, with nothing to say why.
        /// </remarks>
        public void Apply(WorldClient client, in StationKit kit)
        {
            Bind();
            // A different client forces every slot to be worked out again, even where the part id
            // is unchanged.
            var plannedChanged = !ReferenceEquals(client, _appliedFor);
            if (plannedChanged)
            {
                // A new world's placements are laid out again at each one's home, so the change
                // must not arrive wound up and tick off on top of their new positions.
                StopBounce();
            }
            _appliedFor = client;

            foreach (var slot in StationPartSlots.All)
            {
                var region = _regions[slot];
                var part = kit.PartOf(slot);

                // A change-over is worked out only when the part is DIFFERENT (recorded
                // 2026-07-28): a designer's rebuild arrives at the same slot as the same part,
                // and tearing its instance down and bringing up a duplicate on every build
                // discarded its run-time state and read as a double exposure of the equipment.
                if (plannedChanged || region.PartId != part)
                {
                    if (region.Part != null)
                    {
                        Destroy(region.Part);
                        region.Part = null;
                    }
                    region.PartId = part;

                    GameObject prefab = null;
                    // A def filed under another slot, or with an empty key, falls back to the
                    // standard object, as does an unknown id or 0.
                    if (part != 0
                        && client != null
                        && client.StationParts.TryGet(part, out var def)
                        && def.Slot == slot
                        && def.PrefabKey.Length > 0)
                    {
                        prefab = Resources.Load<GameObject>(def.PrefabKey);
                    }

                    if (prefab == null)
                    {
                        // The standard object, with the transform it has always had: the
                        // fishers' hands are tuned to it, and a standing part that does not
                        // replace it still displays.
                        if (region.Standard != null) region.Standard.SetActive(true);
                    }
                    else
                    {
                        var standard = region.Standard != null ? region.Standard.transform : null;
                        // Whatever wore out belongs WITH the part: the sequence moves the standard
                        // object, so left running it would fight the instance put in its place.
                        StopBounce();
                        var instance = Instantiate(prefab, transform);
                        instance.name = $"Part_{slot}";
                        if (standard != null)
                        {
                            instance.transform.localPosition = standard.localPosition;
                            instance.transform.localRotation = standard.localRotation;
                            instance.transform.localScale = standard.localScale;
                            // Hidden only when an instance has taken its place. The fallback
                            // branch shows it again.
                            region.Standard.SetActive(false);
                        }
                        else
                        {
                            // No standard object to take the place of — the prefab's own
                            // transform is its own to say, with no offset added on top.
                            instance.transform.localPosition = Vector3.zero;
                            instance.transform.localRotation = Quaternion.identity;
                            instance.transform.localScale = Vector3.one;
                        }
                        region.Part = instance;
                    }

                    // Region is a struct, so the changes above count only once written back.
                    _regions[slot] = region;
                }
            }
        }

        /// <summary>
        /// Bounces the held part when the fish fills it — the stand shows that this mark caught
        /// something, and that the cast is half done.
        /// </summary>
        /// <remarks>
        /// "n" rather than a yes/no (2026-07-26): a caught fish is read where it CLIMBS, and
        /// climbing is when <see cref="FishingHudController"/> rebuilds its glyphs (recorded
        /// 2026-07-27).
        /// 2026-07-27 by eye: "the fish cards should bounce in, which they don't really —
        /// the tackle just appears."
        /// </remarks>
        public void ShowFill(int fill)
        {
            Bind();
            // An increase only: +1 is a fish caught, 0 and -1 are a cast and a land, and neither
            // is what a stand is paid in.
            if (_fill >= 0 && fill > _fill)
            {
                var region = _regions[StationPartSlot.Barrel];
                // The object actually in that hand — a standing part has its own and the stand
                // is standing side by side with the fisher, so this is what lands where she is
                // looking. The stand when no part replaces it.
                var charge = region.Part != null ? region.Part : region.Standard;
                // The hand slot may have neither object, in which case nothing bounces.
                if (charge != null)
                {
                    StopBounce();
                    _bouncing = charge.transform;
                    // The resting scale is captured so StopBounce can put it back exactly.
                    _bouncingScale = _bouncing.localScale;
                    _bouncedAt = Time.time;
                }
            }
            _fill = fill;
        }

        /// <summary>Body-local, ticking against the INSTANCE's own scale.</summary>
        private void LateUpdate()
        {
            if (_bouncing == null) return;
            var t = Time.time - _bouncedAt;
            if (t >= BounceSeconds)
            {
                StopBounce();
                return;
            }
            // The stretch decays, so the element arrives full size — the change reads as
            // something having happened TO it. Squash is volume-kept vertically: an element
            // that gets wider before it gets shorter is just growing.
            var wear = BounceStretch * Mathf.Exp(-BounceDamping * t) * Mathf.Sin(BounceWobble * t);
            _bouncing.localScale = Vector3.Scale(
                _bouncingScale,
                new Vector3(1f - wear * 0.5f, 1f + wear, 1f - wear * 0.5f));
        }

        private void StopBounce()
        {
            // The scale is restored before the reference is dropped, so an interrupted bounce
            // never leaves the object scaled.
            if (_bouncing != null) _bouncing.localScale = _bouncingScale;
            _bouncing = null;
        }

        /// <summary>Puts every slot back to its standard object at full size, so leaving a mode
        /// does not hand the element to the next reader scaled.</summary>
        public void Reset()
        {
            StopBounce();
            _fill = -1;
            // Before Bind there are no regions to restore.
            if (!_bound) return;
            foreach (var slot in StationPartSlots.All)
            {
                var region = _regions[slot];
                if (region.Part != null)
                {
                    Destroy(region.Part);
                    region.Part = null;
                }
                if (region.Standard != null) region.Standard.SetActive(true);
                region.PartId = 0;
                _regions[slot] = region;
            }
            // Cleared, so the next Apply treats any client as new and works out every slot again.
            _appliedFor = null;
        }
    }
}
