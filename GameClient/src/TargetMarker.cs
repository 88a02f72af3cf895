using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Paints the current target with a translucent ring on the ground: a rim at the outer edge
    /// and a faint disc under it, in the target's colour. It repaints what the selection says and
    /// hides the moment there is nothing to follow.
    /// </summary>
    [RequireComponent(typeof(Targeting))]
    public sealed class TargetMarker : MonoBehaviour
    {
        /// <summary>Faint tint under the rim.</summary>
        private const float GlowAlpha = 0.32f;

        /// <summary>No inner glow.</summary>
        private const float GlowInnerAlpha = 0f;

        /// <summary>Near-opaque rim.</summary>
        private const float RimAlpha = 0.9f;

        /// <summary>
        /// Rim thickness as a fraction of the target's radius, so the rim is the same fraction of
        /// every selectable thing.
        /// </summary>
        private const float RimFraction = 0.12f;

        /// <summary>Never thinner than this, so the smallest target still reads.</summary>
        private const float MinRimWidth = 0.08f;

        /// <summary>How far past an entity's body the ring sits.</summary>
        private const float BodyMargin = 0.3f;

        /// <summary>Ring radius for a ground item, which has no body.</summary>
        private const float GroundItemRadius = 0.45f;

        /// <summary>Ring radius for any other target.</summary>
        private const float PlacementRadius = 0.6f;

        private SimRunner _runner;
        private Targeting _targeting;
        private EntityRenderer _entities;
        private GroundItemRenderer _groundItems;

        private Transform _root;
        private GroundSector _glow;
        private GroundSector _rim;

        // ---------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------

        /// <summary>Caches references and builds both sectors once.</summary>
        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _targeting = GetComponent<Targeting>();

            // Parented to this holder, so the sectors live and die with it.
            _root = new GameObject("TargetMarker").transform;
            // Local transform kept, so the ring is placed by its own positions and not offset by
            // the holder's.
            _root.SetParent(transform, false);

            // The glow is the disc; the rim is the edge.
            _glow = new GroundSector("TargetGlow", Color.white, _root, 0f, 0f);
            // The glow starts at radius 0 and fills the disc; the rim's ring is cut later by its
            // inner radius in Draw.
            _rim = new GroundSector("TargetRim", Color.white, _root, 0.01f, 1f);

            Hide();
        }

        // ---------------------------------------------------------------
        // Frame update
        // ---------------------------------------------------------------

        /// <summary>
        /// Follows whatever the selection is AFTER this frame's snapshot landed, and hides
        /// the moment there is nothing to follow.
        /// </summary>
        /// <remarks>
        /// Nothing remembers a position: <see cref="GameCore.Selection"/> resolves its target's
        /// position every frame.
        /// </remarks>
        private void LateUpdate()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            // The marker is hidden while the intro panel is up as well as when there is no ready
            // client.
            if (client == null || !client.IsReady || CharacterIntroPanel.IsShowing)
            {
                Hide();
                return;
            }

            var selection = _targeting.Selected;
            if (selection == null || !selection.HasTarget)
            {
                Hide();
                return;
            }

            var target = selection.Target;
            // Target is passed by ref, so the selection can update it while resolving; a failure
            // hides the ring instead of drawing at a stale spot.
            if (!Selection.TryGetPosition(client, Entities(), GroundItems(), ref target, out var position))
            {
                Hide();
                return;
            }

            Measure(client, in target, out var radius, out var colour);
            // Collision is passed so the sectors are built against the ground they lie on.
            Draw(position.ToUnity(), radius, colour, _runner.Collision);
        }

        /// <summary>
        /// How big this target is, and what colour it is drawn in.
        /// </summary>
        /// <remarks>
        /// An entity's ring sits a margin past its body, in its nameplate colour; a ground item
        /// and any other target get a fixed radius in the neutral colour.
        /// </remarks>
        private void Measure(WorldClient client, in InteractTarget target, out float radius, out Color colour)
        {
            switch (target.Kind)
            {
                case TargetKind.Entity:
                    var entities = Entities();
                    if (entities != null && entities.TryGet(target.Id, out var entity))
                    {
                        // A margin past the body, so the ring shows outside it.
                        var body = entity.Def != null ? entity.Def.Body.Radius : BodySize.Player.Radius;
                        radius = body + BodyMargin;
                        colour = Nameplates.EntityColour(client, target.Id, in entity);
                        return;
                    }
                    // Ring kept at player size in the neutral colour for the frame the entity has
                    // vanished but is still selected.
                    radius = BodySize.Player.Radius + BodyMargin; // Gone this frame; the next selection read clears it.
                    colour = UnplatedColour;
                    return;

                case TargetKind.GroundItem:
                    radius = GroundItemRadius;
                    colour = UnplatedColour;
                    return;

                default:
                    radius = PlacementRadius;
                    colour = UnplatedColour;
                    return;
            }
        }

        /// <summary>
        /// Sizes both sectors to the target and builds them at its feet.
        /// </summary>
        private void Draw(Vector3 feet, float radius, Color colour, CollisionWorld collision)
        {
            // Rim width is 12% of the radius but never under 0.08; a 0.5 radius gives 0.08, a 2.0
            // radius gives 0.24.
            var width = Mathf.Max(MinRimWidth, radius * RimFraction);

            // Colour channels come from the target and only alpha differs, so the disc and rim
            // always share one hue.
            _glow.SetColour(new Color(colour.r, colour.g, colour.b, GlowAlpha));
            _rim.SetColour(new Color(colour.r, colour.g, colour.b, RimAlpha));

            _glow.Rebuild(feet, 0f, radius, Mathf.PI, feet.y, collision, 0f);
            // The inner radius of radius − width leaves only the outer band, drawn over the glow
            // disc.
            _rim.Rebuild(feet, 0f, radius, Mathf.PI, feet.y, collision, radius - width);

            _glow.SetActive(true);
            _rim.SetActive(true);
        }

        private void Hide()
        {
            // Both are hidden together, so neither half of the ring shows alone.
            _glow.SetActive(false);
            _rim.SetActive(false);
        }

        /// <summary>Lazily caches the entity renderer, which sits on the same bootstrap but wires up after this script's Awake might run.</summary>
        private EntityTable Entities()
        {
            if (_entities == null)
            {
                _entities = GetComponent<EntityRenderer>();
            }
            // Null while the renderer is absent; Selection and Measure get null and not a throw.
            return _entities != null ? _entities.Table : null;
        }

        /// <summary>Lazily caches the ground-item renderer for the same reason <see cref="Entities"/> caches its own.</summary>
        private GroundItemTable GroundItems()
        {
            if (_groundItems == null)
            {
                _groundItems = GetComponent<GroundItemRenderer>();
            }
            return _groundItems != null ? _groundItems.Table : null;
        }

        /// <summary>A neutral warm white for targets with no nameplate colour.</summary>
        private static readonly Color UnplatedColour = new Color(1.00f, 0.96f, 0.88f);
    }
}
