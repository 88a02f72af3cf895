/*
 * Draws ground sectors under entities and casting players: a faint extent at full reach and a
 * brighter fill whose radius is the reach times a progress in 0..1. Each LateUpdate walks the
 * entity table, where a wind-up gives that progress directly and a sustained special gives how far
 * round its pulse it is. Entities that no longer qualify lose their marker, and ids that left the
 * table are released through the stale list. DrawCasts then turns queued player-cast messages into
 * countdowns keyed by character id and draws their markers. Markers of both kinds come from one
 * pool and are hidden, not destroyed, when released.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Ground cones under entities that are winding up or sustaining a special, and under players
    /// casting a ground-cone ability: a faint full extent, and over it a brighter fill that grows
    /// with the wind-up, the pulse or the cast.
    /// </summary>
    [RequireComponent(typeof(EntityRenderer))]
    public sealed class SpecialTelegraph : MonoBehaviour
    {
        /// <summary>The full extent: the area an entity's wind-up can land on this frame.</summary>
        private static readonly Color ExtentColour = new Color(0.15f, 0.45f, 1f, 0.18f);

        /// <summary>How full it is right now, over the top of the extent it stays behind.</summary>
        private static readonly Color FillColour = new Color(0.35f, 0.7f, 1f, 0.5f);

        /// <summary>Colours for a sustained special, filling once per pulse.</summary>
        private static readonly Color LiveExtentColour = new Color(1f, 0.25f, 0.15f, 0.22f);
        private static readonly Color LiveFillColour = new Color(1f, 0.35f, 0.2f, 0.4f);

        /// <summary>Colours for a player's ground-cone cast.</summary>
        private static readonly Color CastExtentColour = new Color(1f, 0.6f, 0.15f, 0.18f);
        private static readonly Color CastFillColour = new Color(1f, 0.75f, 0.3f, 0.5f);

        private EntityRenderer _entities;
        private SimRunner _runner;
        /// <summary>
        /// Parent of every sector this component builds.
        /// </summary>
        private Transform _root;

        /// <summary>
        /// A pair of sectors drawn over the same point: Extent at the full radius, Fill at the
        /// partial one.
        /// </summary>
        private sealed class Marker
        {
            public GroundSector Extent;
            public GroundSector Fill;
        }

        /// <summary>One cast somebody has told us is winding up, and how much of it is left.</summary>
        private sealed class Cast
        {
            /// <summary>
            /// Counted down by frame time; TotalSeconds stays fixed so progress can be worked out
            /// against it.
            /// </summary>
            public float SecondsLeft;
            public float TotalSeconds;
            public AbilityId Ability;
            public float Reach;
        }

        /// <summary>
        /// Entity markers and player-cast markers live in separate maps, so releasing one kind
        /// never touches the other.
        /// </summary>
        private readonly Dictionary<int, Marker> _markers = new Dictionary<int, Marker>();
        private readonly Dictionary<int, Marker> _castMarkers = new Dictionary<int, Marker>();
        private readonly Dictionary<int, Cast> _casts = new Dictionary<int, Cast>();
        /// <summary>
        /// Shared scratch list; every method that fills it clears it before and after use.
        /// </summary>
        private readonly List<int> _stale = new List<int>();
        /// <summary>
        /// Casts cannot be removed from _casts while it is being enumerated, so finished ids are
        /// gathered here and removed afterwards.
        /// </summary>
        private readonly List<int> _finished = new List<int>();
        /// <summary>
        /// Released markers of either kind; Acquire re-colours each one it hands out.
        /// </summary>
        private readonly Stack<Marker> _pool = new Stack<Marker>();

        private void Awake()
        {
            _entities = GetComponent<EntityRenderer>();
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("Telegraphs").transform;
            _root.SetParent(transform, false);
        }

        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady)
            {
                HideAll();
                return;
            }

            CollisionWorld collision = _runner.Collision;

            _stale.Clear();
            _stale.AddRange(_markers.Keys);

            foreach (int id in _entities.Table.Ids)
            {
                // Struck off for every id still in the table; one that fails the checks below is
                // released inside the loop instead.
                _stale.Remove(id);

                bool live = false;
                if (!_entities.TryGetWindUp(id, out float progress, out EntitySpecial special, out float reach))
                {
                    // No wind-up: a sustained special fills once per pulse instead.
                    live = _entities.TryGetSustained(id, out special, out reach, out float secondsLeft, out float totalSeconds);
                    // Neither a wind-up nor a sustained special: progress is 0 and live stays
                    // false.
                    progress = live ? PulseProgress(special, totalSeconds - secondsLeft) : 0f;
                }

                // Any failed check releases this entity's marker at once, so a special without a
                // ground cone, an unknown entity or one without a render state shows nothing.
                if (special == EntitySpecial.None || !EntitySpecials.HasGroundCone(special) ||
                    !_entities.Table.TryGet(id, out EntityTable.Known known) ||
                    !client.TryGetEntityRenderState(id, out System.Numerics.Vector3 renderPosition, out float renderYawRadians))
                {
                    Release(id, _markers);
                    continue;
                }

                // The entity's own body when it has a definition, otherwise a player body.
                BodySize targetBody = known.Def != null ? known.Def.Body : BodySize.Player;
                float distance = CombatRules.ReachBetween(reach, in targetBody, in BodySize.Player);
                float halfArc = EntitySpecials.HalfArcRadians(special);

                Marker marker = Acquire(id);
                Vector3 point = renderPosition.ToUnity();
                marker.Extent.SetColour(live ? LiveExtentColour : ExtentColour);
                marker.Fill.SetColour(live ? LiveFillColour : FillColour);
                // Both sectors share the render position and yaw; with distance 6 and progress
                // 0.25 the fill reaches 1.5 inside the 6-metre extent.
                marker.Extent.Rebuild(point, renderYawRadians, distance, halfArc, renderPosition.Y, collision, 0f);
                marker.Fill.Rebuild(point, renderYawRadians, distance * progress, halfArc, renderPosition.Y, collision, 0f);
                marker.Extent.SetActive(true);
                marker.Fill.SetActive(true);
            }

            for (int i = 0; i < _stale.Count; i++)
            {
                Release(_stale[i], _markers);
            }

            _stale.Clear();

            // Player casts are drawn after the entity markers every frame, whether or not any
            // entity has a marker.
            DrawCasts(client, collision);
        }

        /// <summary>
        /// How far round a special's own pulse the entity now is, in 0..1, counted from the
        /// special's start.
        /// </summary>
        private static float PulseProgress(EntitySpecial special, float elapsedSeconds)
        {
            // With a 2 s period and 4.5 s elapsed, Repeat gives 0.5 and progress is 0.25; a period
            // of zero or less gives 1, so the fill covers the whole extent.
            float period = EntitySpecials.PulseTicks(special) * SimConstants.TickDelta;
            return period <= 0f ? 1f : Mathf.Repeat(elapsedSeconds, period) / period;
        }

        /// <summary>
        /// One marker per player cast the server reported, filling from nothing up to the
        /// ability's reach over the ability's own cast time.
        /// </summary>
        private void DrawCasts(WorldClient client, CollisionWorld collision)
        {
            PlayerCastMessage cast;
            while (client.TryDequeuePlayerCast(out cast))
            {
                float castSeconds = cast.CastTicks * SimConstants.TickDelta;
                // A cast with no cast time is never drawn.
                if (castSeconds <= 0f)
                {
                    continue;
                }

                // A new message for the same character replaces its earlier countdown.
                _casts[cast.CharacterId] = new Cast
                {
                    SecondsLeft = castSeconds,
                    TotalSeconds = castSeconds,
                    Ability = (AbilityId)cast.Ability,
                    Reach = cast.Reach,
                };
            }

            // With no countdowns left, every cast marker is released.
            if (_casts.Count == 0)
            {
                ReleaseAllCasts();
                return;
            }

            _stale.Clear();
            _stale.AddRange(_castMarkers.Keys);

            _finished.Clear();
            foreach (KeyValuePair<int, Cast> pair in _casts)
            {
                int characterId = pair.Key;
                Cast info = pair.Value;

                // Counted down before drawing, so a cast that runs out this frame is not drawn
                // again.
                info.SecondsLeft -= Time.deltaTime;
                if (info.SecondsLeft <= 0f)
                {
                    _finished.Add(characterId);
                    continue;
                }

                // The countdown keeps running for a cast without a ground cone or a visible
                // caster, but that caster's marker stays stale and is released below.
                if (!Abilities.HasGroundCone(info.Ability) ||
                    !TryGetCasterRenderState(client, characterId, out System.Numerics.Vector3 point,
                        out float yaw))
                {
                    continue;
                }

                _stale.Remove(characterId);

                float distance = CombatRules.ReachBetween(info.Reach, in BodySize.Player, in BodySize.Player);
                float halfArc = Abilities.HalfArcRadians(info.Ability);
                // With 2 s total and 0.5 s left, progress is 0.75.
                float progress = Mathf.Clamp01(1f - info.SecondsLeft / info.TotalSeconds);

                Marker marker = Acquire(characterId, _castMarkers, CastExtentColour, CastFillColour);
                Vector3 unityPoint = point.ToUnity();
                marker.Extent.Rebuild(unityPoint, yaw, distance, halfArc, point.Y, collision, 0f);
                marker.Fill.Rebuild(unityPoint, yaw, distance * progress, halfArc, point.Y, collision, 0f);
                marker.Extent.SetActive(true);
                marker.Fill.SetActive(true);
            }

            for (int i = 0; i < _finished.Count; i++)
            {
                _casts.Remove(_finished[i]);
            }

            _finished.Clear();

            for (int i = 0; i < _stale.Count; i++)
            {
                Release(_stale[i], _castMarkers);
            }

            _stale.Clear();
        }

        /// <summary>The local player's predicted position and yaw, or a remote player's rendered one.</summary>
        private static bool TryGetCasterRenderState(WorldClient client, int characterId, out System.Numerics.Vector3 position, out float yawRadians)
        {
            // Remote players use their rendered state; the local player takes its yaw from the
            // predicted state and discards the yaw of its local render state.
            if (characterId != client.CharacterId)
            {
                return client.TryGetRemoteRenderState(characterId, out position, out yawRadians);
            }

            yawRadians = client.PredictedState.Yaw * 9.58738e-05f;
            return client.TryGetLocalRenderState(out position, out _);
        }

        /// <summary>
        /// An existing marker is returned unchanged; a pooled or new one gets this kind's colours,
        /// since a pooled marker may carry the other kind's.
        /// </summary>
        private Marker Acquire(int id, Dictionary<int, Marker> into, Color extent, Color fill)
        {
            if (into.TryGetValue(id, out Marker marker))
            {
                return marker;
            }

            marker = _pool.Count > 0 ? _pool.Pop() : new Marker
            {
                Extent = new GroundSector("Telegraph", extent, _root, 0f, 1f),
                Fill = new GroundSector("Fill", fill, _root, 0.01f, 1f),
            };
            marker.Extent.SetColour(extent);
            marker.Fill.SetColour(fill);
            into[id] = marker;
            return marker;
        }

        private Marker Acquire(int entityId)
        {
            return Acquire(entityId, _markers, ExtentColour, FillColour);
        }

        /// <summary>
        /// Hides both sectors and pools the marker, so its objects are reused rather than rebuilt.
        /// </summary>
        private void Release(int id, Dictionary<int, Marker> from)
        {
            if (!from.TryGetValue(id, out Marker marker))
            {
                return;
            }

            marker.Extent.SetActive(false);
            marker.Fill.SetActive(false);
            from.Remove(id);
            _pool.Push(marker);
        }

        private void ReleaseAllCasts()
        {
            if (_castMarkers.Count == 0)
            {
                return;
            }

            _stale.Clear();
            _stale.AddRange(_castMarkers.Keys);
            for (int i = 0; i < _stale.Count; i++)
            {
                Release(_stale[i], _castMarkers);
            }

            _stale.Clear();
        }

        private void HideAll()
        {
            // Pending countdowns are dropped too, so casts queued before the client went away do
            // not come back when it returns.
            _casts.Clear();

            if (_markers.Count == 0 && _castMarkers.Count == 0)
            {
                return;
            }

            _stale.Clear();
            _stale.AddRange(_markers.Keys);
            for (int i = 0; i < _stale.Count; i++)
            {
                Release(_stale[i], _markers);
            }

            _stale.Clear();
            ReleaseAllCasts();
        }
    }
}
