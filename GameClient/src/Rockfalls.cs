using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Draws the rocks that enemies drop on a target: hanging over the target while the cast runs,
    /// falling when the server says so, then resting on the ground and sinking into it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Rockfalls : MonoBehaviour
    {
        /// <summary>How far above its target's head the rock hangs.</summary>
        private const float HoverAboveHead = 1.1f;

        /// <summary>Scale applied to the rock prefab's own scale.</summary>
        private const float RockScale = 0.5f;

        /// <summary>How long the rock takes to grow to full size.</summary>
        private const float GrowSeconds = 0.35f;

        /// <summary>How long it takes to shrink back into nothing once it is called off.</summary>
        private const float ShrinkSeconds = 0.25f;

        /// <summary>
        /// How long the rock hangs at its target's head once the cast has finished, waiting to be
        /// told where it will fall, before it is called off.
        /// </summary>
        private const float WaitForDropSeconds = 0.5f;

        /// <summary>How long the rock rests on the ground after landing, before it sinks in.</summary>
        private const float RestSeconds = 1.2f;

        /// <summary>How long it takes to sink into the ground once it has rested.</summary>
        private const float SinkSeconds = 0.6f;

        /// <summary>Degrees per second while it hangs over its target.</summary>
        private const float SpinDegreesPerSecond = 40f;

        /// <summary>
        /// Life of a rock: Following while its caster winds up, then Waiting or Shrinking when the
        /// cast ends; Falling on a drop message, then Resting, after which it sinks and is removed;
        /// Shrinking also ends in removal.
        /// </summary>
        private enum State
        {
            Following,
            Waiting,
            Falling,
            Resting,
            Shrinking,
        }

        /// <summary>One rock from the instant there is a place to put it until its graphic is gone.</summary>
        private sealed class Rock
        {
            /// <summary>
            /// The entity casting the rockfall; together with Phase it is how a drop message finds
            /// its rock.
            /// </summary>
            public int EntityId;

            /// <summary>The entity aimed at, from the casting telegraph.  0 when the drop arrived without a cast.</summary>
            public int Target;

            /// <summary>
            /// Picks the prefab, material and sound folder for this rock.
            /// </summary>
            public EntitySpecial Special;

            /// <summary>The area's radius, in metres.  0 for a point-target area.</summary>
            public float Radius;

            /// <summary>
            /// Null when the special has no prefab; every placement step then does nothing.
            /// </summary>
            public GameObject Picture;
            /// <summary>
            /// The prefab's scale times RockScale, which Place multiplies by the grow or shrink
            /// factor.
            /// </summary>
            public Vector3 BaseScale;

            /// <summary>Offset from the transform's pivot to the rock's visible centre, in its own space.</summary>
            public Vector3 CentreOffset;

            /// <summary>Half the rock's own height once measured.</summary>
            public float HalfHeight;

            /// <summary>
            /// Ground ring showing the area; hidden on landing, destroyed on release.
            /// </summary>
            public GroundSector Ring;
            public State Phase;
            /// <summary>
            /// Seconds in the current phase; reset to 0 on every change of Phase, since each phase
            /// times itself from it.
            /// </summary>
            public float Age;
            /// <summary>
            /// Per-rock source for the cast sound, so it can be stopped on its own when this rock
            /// lands or is called off.
            /// </summary>
            public AudioSource CastVoice;

            /// <summary>Where it hangs while the ring grows and while it waits to be dropped.</summary>
            public Vector3 Hang;

            /// <summary>Where its target is standing.</summary>
            public Vector3 Feet;

            /// <summary>Where it will come to rest, once it has landed.</summary>
            public Vector3 To;

            /// <summary>How many seconds it takes to fall - published by the server, as a tick count.</summary>
            public float FallSeconds;
        }

        /// <summary>
        /// Several rocks may share an EntityId at once, but only one per phase, because Find is
        /// looked up by entity and phase.
        /// </summary>
        private readonly List<Rock> _rocks = new List<Rock>();

        /// <summary>Scratch: which entities are still casting this frame, so an unbroken cast keeps its rock.</summary>
        private readonly HashSet<int> _casting = new HashSet<int>();

        /// <summary>
        /// These caches also keep null or empty results, so a missing resource is looked up once
        /// per special.
        /// </summary>
        private readonly Dictionary<EntitySpecial, GameObject> _prefabs = new Dictionary<EntitySpecial, GameObject>();
        private readonly Dictionary<EntitySpecial, Material> _materials = new Dictionary<EntitySpecial, Material>();
        private readonly Dictionary<EntitySpecial, AudioClip[]> _castSounds = new Dictionary<EntitySpecial, AudioClip[]>();
        private readonly Dictionary<EntitySpecial, AudioClip[]> _landingSounds = new Dictionary<EntitySpecial, AudioClip[]>();

        /// <summary>Ring colour while the rock follows its target.</summary>
        private static readonly Color Following = new Color(0.62f, 0.22f, 1f, 0.30f);

        /// <summary>Ring colour once the drop is committed, so the area reads as the danger.</summary>
        private static readonly Color Dropping = new Color(1f, 0.45f, 0.2f, 0.45f);

        /// <summary>
        /// One shared source for every landing sound; it is kept for this component's whole life.
        /// </summary>
        private AudioSource _landingVoice;
        private SimRunner _runner;
        private EntityRenderer _entities;

        private void Awake()
        {
            // Both may be missing; Update then releases everything rather than drawing.
            _runner = GetComponent<SimRunner>();
            _entities = GetComponent<EntityRenderer>();
            _landingVoice = GameAudio.NewSource(gameObject, AudioChannel.Effects, 1f);
        }

        private void Update()
        {
            // Without a ready client or renderer, all rocks and their graphics are dropped at
            // once.
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady || _entities == null)
            {
                ReleaseAll();
                return;
            }

            CollisionWorld collision = _runner.Collision;
            float deltaSeconds = Time.deltaTime;

            // Casts before drops, so a drop arriving on the same frame the cast is first seen
            // still finds the Following rock rather than hanging a new one.
            FollowCasts(collision);
            TakeDrops(client);

            // Walked backwards so RemoveAt does not skip the next rock.
            for (int i = _rocks.Count - 1; i >= 0; i--)
            {
                Rock rock = _rocks[i];
                // Age grows before Advance, so a phase just started by FollowCasts or TakeDrops
                // has already seen one frame's time when first drawn.
                rock.Age += deltaSeconds;
                if (!Advance(rock, collision, deltaSeconds))
                {
                    Release(rock);
                    _rocks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// One rock over the target of every entity that is casting a rockfall, and the instant
        /// one of them stops, the rock either shrinks away (the cast was broken) or waits for its
        /// drop message (the cast ran its course).
        /// </summary>
        private void FollowCasts(CollisionWorld collision)
        {
            // Refilled every frame; a rock whose caster is absent from it has stopped casting.
            _casting.Clear();

            IReadOnlyList<int> ids = _entities.Table.Ids;
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                // Only wind-ups of specials that land at a place, with a known target, get a rock.
                if (!_entities.TryGetWindUp(id, out float _, out EntitySpecial special, out float radius) ||
                    !EntitySpecials.LandsAtAPlace(special) ||
                    !_entities.TryGetWindUpTarget(id, out int target))
                {
                    continue;
                }

                _casting.Add(id);
                // An existing Following rock is kept, so an unbroken cast does not spawn a new
                // rock each frame.
                if (Find(id, State.Following) != null)
                {
                    continue;
                }

                Rock rock = Begin(id, target, special, radius);
                StartCastSound(rock);
                _rocks.Add(rock);
            }

            for (int i = 0; i < _rocks.Count; i++)
            {
                Rock rock = _rocks[i];
                if (rock.Phase != State.Following || _casting.Contains(rock.EntityId))
                {
                    continue;
                }

                // An interruption short of the full cast means it was broken: the rock shrinks
                // away without falling.
                if (_entities.TryGetInterrupted(rock.EntityId, out EntitySpecial _, out float secondsAgo) && secondsAgo < 1f)
                {
                    rock.Phase = State.Shrinking;
                }
                else
                {
                    // It ran its full course but no drop message arrived yet - the server still
                    // decides when the rock lands - so it waits a moment at its target's head.
                    rock.Phase = State.Waiting;
                }

                // Restarts the clock for the Waiting or Shrinking phase.
                rock.Age = 0f;
            }
        }

        /// <summary>
        /// Turns each drop message into a falling rock: the one following or waiting for that
        /// entity, or a new one hung over the drop point when there is none.
        /// </summary>
        private void TakeDrops(WorldClient client)
        {
            EntityImpactMessage impact;
            // Every queued drop is taken this frame, oldest first.
            while (client.TryDequeueEntityImpact(out impact))
            {
                EntitySpecial special = (EntitySpecial)impact.Special;
                Vector3 position = impact.Position.ToUnity();
                // Ticks are 0.05 s each, floored at 0.05 s so Advance never divides by zero; e.g.
                // 12 ticks falls in 0.6 s, 0 ticks in 0.05 s.
                float fallSeconds = Mathf.Max(0.05f, impact.FallTicks * SimConstants.TickDelta);

                // A Following rock is preferred over a Waiting one for the same entity.
                Rock rock = Find(impact.EntityId, State.Following) ?? Find(impact.EntityId, State.Waiting);
                if (rock == null)
                {
                    // No cast was seen for this drop, e.g. one that began before this client
                    // joined: hang a new rock above the drop point.
                    rock = Begin(impact.EntityId, 0, special, impact.Radius);
                    // Hung at a player's head height above the drop point, as no target's height
                    // is known.
                    rock.Hang = position + Vector3.up * (BodySize.Player.Height + HoverAboveHead);
                    _rocks.Add(rock);
                }

                // The server's radius replaces the one taken from the wind-up.
                rock.Radius = impact.Radius;
                rock.Phase = State.Falling;
                rock.Age = 0f;
                rock.FallSeconds = fallSeconds;

                // Falls on its target while the target is still there; otherwise on the drop point.
                if (rock.Target == 0 || !_runner.TryGetWardrobe(rock.Target, out _))
                {
                    // Otherwise Feet keeps the target's last place and Advance keeps updating it
                    // while it falls.
                    rock.Feet = position;
                }

                // Ring is null only if construction did not set it; the colour marks the committed
                // drop.
                rock.Ring?.SetColour(Dropping);
            }
        }

        /// <summary>Moves one rock one frame along; false the frame it is finished with.</summary>
        private bool Advance(Rock rock, CollisionWorld collision, float deltaSeconds)
        {
            switch (rock.Phase)
            {
                case State.Following:
                    // If the target is gone the rock stays at its last Hang and Feet.
                    if (_runner.TryGetWardrobe(rock.Target, out BodyPieces wardrobe) && wardrobe != null)
                    {
                        rock.Feet = wardrobe.transform.position;
                        rock.Hang = rock.Feet + Vector3.up * (BodySize.Player.Height + HoverAboveHead);
                    }

                    // Grows from nothing to full size over GrowSeconds while it follows.
                    float grown = Mathf.Clamp01(rock.Age / GrowSeconds);
                    // e.g. 0.175 s into the cast the rock is at half size.
                    Place(rock, rock.Hang, grown, spin: true);
                    DrawRing(rock, rock.Feet, collision);
                    return true;

                case State.Waiting:
                    Place(rock, rock.Hang, 1f, spin: true);
                    DrawRing(rock, rock.Feet, collision);
                    // No drop within WaitForDropSeconds means none is coming: the rock is called
                    // off.
                    if (rock.Age >= WaitForDropSeconds)
                    {
                        rock.Phase = State.Shrinking;
                        rock.Age = 0f;
                    }

                    return true;

                case State.Falling:
                    // The rock tracks a moving target until it lands.
                    if (rock.Target != 0 && _runner.TryGetWardrobe(rock.Target, out BodyPieces wardrobeFalling) && wardrobeFalling != null)
                    {
                        rock.Feet = wardrobeFalling.transform.position;
                    }

                    // Ease-in, so it accelerates towards the ground rather than drifting down -
                    // and it takes however many seconds the server says it does.
                    float t = Mathf.Clamp01(rock.Age / rock.FallSeconds);
                    // Height above the feet runs from head height down to HalfHeight, so the
                    // rock's bottom ends on the ground; with t squared it covers only a quarter of
                    // the way by half time.
                    float drop = Mathf.Lerp(BodySize.Player.Height + HoverAboveHead, rock.HalfHeight, t * t);
                    Place(rock, rock.Feet + Vector3.up * drop, 1f, spin: false);
                    DrawRing(rock, rock.Feet, collision);
                    if (t >= 1f)
                    {
                        rock.Phase = State.Resting;
                        rock.Age = 0f;
                        // Rest point fixed at landing; the rock no longer follows the target.
                        rock.To = rock.Feet + Vector3.up * rock.HalfHeight;
                        HideRing(rock);
                        StopCastSound(rock);
                        PlayLandingSound(rock.Special, rock.Feet);
                    }

                    return true;

                case State.Resting:
                    // 0 until RestSeconds, then 0..1 over SinkSeconds; e.g. 1.5 s in gives 0.5.
                    float sunk = Mathf.Clamp01((rock.Age - RestSeconds) / SinkSeconds);
                    // Sinks by its full height, so by the end its top is at ground level.
                    Place(rock, rock.To + Vector3.down * (rock.HalfHeight * 2f * sunk), 1f, spin: false);
                    // Finished 1.8 s after landing.
                    return rock.Age < RestSeconds + SinkSeconds;

                // Shrinking: runs every frame, but hiding and stopping already done does nothing
                // again.
                default:
                    HideRing(rock);
                    StopCastSound(rock);
                    float smaller = 1f - Mathf.Clamp01(rock.Age / ShrinkSeconds);
                    Place(rock, rock.Hang, smaller, spin: false);
                    // Removed once size reaches 0, ShrinkSeconds after shrinking began.
                    return smaller > 0f;
            }
        }

        private Rock Begin(int entityId, int target, EntitySpecial special, float radius)
        {
            Rock rock = new Rock
            {
                EntityId = entityId,
                Target = target,
                Special = special,
                Radius = radius,
                Phase = State.Following,
                Ring = new GroundSector("Rockfall", Following, transform, extraLift: 0f),
            };

            GameObject prefab = PrefabFor(special);
            if (prefab != null)
            {
                // Parented here so its graphics go with this component's object.
                rock.Picture = Instantiate(prefab, transform);

                // The rock is only a picture; the simulation owns all collision.
                foreach (Collider collider in rock.Picture.GetComponentsInChildren<Collider>())
                {
                    Destroy(collider);
                }

                // The prefab's own scale is kept, only halved.
                rock.BaseScale = rock.Picture.transform.localScale * RockScale;
                rock.Picture.transform.localScale = rock.BaseScale;
                rock.Picture.transform.localPosition = Vector3.zero;

                Dress(rock.Picture, MaterialFor(special));
                // Measured after scaling, so HalfHeight and CentreOffset are at full size.
                Measure(rock);
            }

            return rock;
        }

        /// <summary>
        /// The rock's combined renderer bounds: the offset from its pivot to its visible centre,
        /// in its own space, and its half height.
        /// </summary>
        private static void Measure(Rock rock)
        {
            // No renderers: a 0.5 half height stands in so the fall still ends above the ground.
            Renderer[] renderers = rock.Picture.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                rock.CentreOffset = Vector3.zero;
                rock.HalfHeight = 0.5f;
                return;
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            Transform transform = rock.Picture.transform;
            // Kept in local space so Place can reapply it after scaling and spinning.
            rock.CentreOffset = transform.InverseTransformVector(bounds.center - transform.position);
            // At least 0.05 so a flat mesh still rests above its feet.
            rock.HalfHeight = Mathf.Max(0.05f, bounds.extents.y);
        }

        /// <summary>Scales the rock and puts its visible centre at the given point, spinning it if asked.</summary>
        private void Place(Rock rock, Vector3 centre, float size, bool spin)
        {
            if (rock.Picture == null)
            {
                return;
            }

            Transform transform = rock.Picture.transform;
            // Never quite zero, so the transform never gets a zero scale.
            transform.localScale = rock.BaseScale * Mathf.Max(0.001f, size);
            if (spin)
            {
                transform.Rotate(Vector3.up, SpinDegreesPerSecond * Time.deltaTime, Space.World);
            }

            // The offset is in the rock's own space, so it follows its scale and turn.
            transform.position = centre - transform.TransformVector(rock.CentreOffset);
        }

        /// <summary>How wide the band marking where the rocks land is, in metres.</summary>
        private const float RingWidth = 0.4f;

        private static void DrawRing(Rock rock, Vector3 feet, CollisionWorld collision)
        {
            // A point-target area (radius 0) draws no ring.
            if (rock.Ring == null || collision == null || rock.Radius <= 0f)
            {
                return;
            }

            rock.Ring.SetActive(true);
            // A half arc of pi makes a full circle around the feet.
            rock.Ring.Rebuild(feet, yawRadians: 0f, radius: rock.Radius, halfArcRadians: Mathf.PI, feetY: feet.y, collision,
                innerRadius: Mathf.Max(0f, rock.Radius - RingWidth));
        }

        private static void HideRing(Rock rock)
        {
            rock.Ring?.SetActive(false);
        }

        private Rock Find(int entityId, State phase)
        {
            for (int i = 0; i < _rocks.Count; i++)
            {
                if (_rocks[i].EntityId == entityId && _rocks[i].Phase == phase)
                {
                    return _rocks[i];
                }
            }

            return null;
        }

        private GameObject PrefabFor(EntitySpecial special)
        {
            if (_prefabs.TryGetValue(special, out GameObject cached))
            {
                return cached;
            }

            string path = EntitySpecials.PrefabPath(special);
            GameObject prefab = string.IsNullOrEmpty(path) ? null : Resources.Load<GameObject>(path);
            _prefabs[special] = prefab;
            return prefab;
        }

        private void ReleaseAll()
        {
            for (int i = 0; i < _rocks.Count; i++)
            {
                Release(_rocks[i]);
            }

            _rocks.Clear();
        }

        /// <summary>Every slot of every renderer gets the one material, and no renderer casts a shadow.</summary>
        private static void Dress(GameObject picture, Material material)
        {
            if (material == null)
            {
                return;
            }

            Renderer[] renderers = picture.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // A fresh array is needed: editing the returned sharedMaterials copy would not
                // change the renderer.
                Material[] shared = new Material[renderers[i].sharedMaterials.Length];
                for (int slot = 0; slot < shared.Length; slot++)
                {
                    shared[slot] = material;
                }

                renderers[i].sharedMaterials = shared;
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private Material MaterialFor(EntitySpecial special)
        {
            if (_materials.TryGetValue(special, out Material cached))
            {
                return cached;
            }

            string prefabPath = EntitySpecials.PrefabPath(special);
            // The material is found beside the prefab path with "Material" appended.
            Material material = string.IsNullOrEmpty(prefabPath) ? null : Resources.Load<Material>(prefabPath + "Material");
            _materials[special] = material;
            return material;
        }

        /// <summary>
        /// Plays one of the special's cast clips on a source of this rock's own, at a volume for
        /// where its target stands; the landing sound plays later on the shared source.
        /// </summary>
        private void StartCastSound(Rock rock)
        {
            AudioClip[] clips = SoundsFor(rock.Special, false);
            // A special without cast clips plays nothing and gets no voice.
            if (clips.Length == 0)
            {
                return;
            }

            // Untargeted rocks are heard from this component's position.
            Vector3 at = _runner.TryGetWardrobe(rock.Target, out BodyPieces wardrobe) && wardrobe != null
                ? wardrobe.transform.position
                : transform.position;
            float volume = CombatAudio.VolumeAt(_runner.LocalBody, at);
            // Out of earshot when it starts: no source is made, and it is not retried later.
            if (volume <= 0f)
            {
                return;
            }

            GameObject holder = new GameObject("RockfallVoice");
            holder.transform.SetParent(transform, false);
            rock.CastVoice = GameAudio.NewSource(holder, AudioChannel.Effects, volume);
            rock.CastVoice.clip = clips[Random.Range(0, clips.Length)];
            rock.CastVoice.Play();
        }

        private static void StopCastSound(Rock rock)
        {
            if (rock.CastVoice != null)
            {
                // The whole holder goes, since each voice has its own.
                Destroy(rock.CastVoice.gameObject);
                rock.CastVoice = null;
            }
        }

        private void PlayLandingSound(EntitySpecial special, Vector3 at)
        {
            AudioClip[] clips = SoundsFor(special, landing: true);
            if (clips.Length == 0 || _landingVoice == null)
            {
                return;
            }

            float volume = CombatAudio.VolumeAt(_runner.LocalBody, at);
            if (volume > 0f)
            {
                _landingVoice.PlayOneShot(clips[Random.Range(0, clips.Length)], volume);
            }
        }

        /// <summary>
        /// All clips in the special's sound folder: one whose name ends in _End is a landing
        /// sound, the rest play under the cast.
        /// </summary>
        private AudioClip[] SoundsFor(EntitySpecial special, bool landing)
        {
            // Both lists are filled in one pass, so either cache answers later calls.
            if ((landing ? _landingSounds : _castSounds).TryGetValue(special, out AudioClip[] cached))
            {
                return cached;
            }

            List<AudioClip> casting = new List<AudioClip>();
            List<AudioClip> falling = new List<AudioClip>();
            string path = EntitySpecials.SoundPath(special);
            if (!string.IsNullOrEmpty(path))
            {
                AudioClip[] clips = Resources.LoadAll<AudioClip>(path);
                for (int i = 0; i < clips.Length; i++)
                {
                    (clips[i].name.EndsWith("_End", System.StringComparison.OrdinalIgnoreCase) ? falling : casting).Add(clips[i]);
                }
            }

            _castSounds[special] = casting.ToArray();
            _landingSounds[special] = falling.ToArray();
            return landing ? _landingSounds[special] : _castSounds[special];
        }

        private static void Release(Rock rock)
        {
            StopCastSound(rock);
            if (rock.Picture != null)
            {
                Destroy(rock.Picture);
            }

            // The ring's root object carries its graphics and must be destroyed with the rock.
            if (rock.Ring != null && rock.Ring.Root != null)
            {
                Destroy(rock.Ring.Root);
            }
        }
    }
}
