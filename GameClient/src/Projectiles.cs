using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Fires a projectile prefab for any swing or entity strike that names one, and nothing for one
    /// that does not, so with no prefab authored anywhere nothing changes at all.
    ///
    /// It reads the same <see cref="SwingLog"/> the body's wind-up already swings from, so what appears
    /// on screen is the deed rather than the player driving it. New deeds are picked up simply by being
    /// newer than the last one fired.
    ///
    /// The prefab is chosen through <see cref="AttackAnimations.ProjectilePath"/> and
    /// <see cref="Resources"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Projectiles : MonoBehaviour, Projectile.IAim
    {
        // References
        private SimRunner _runner;

        // State
        private readonly Dictionary<int, int> _fired = new Dictionary<int, int>();
        private readonly Dictionary<AttackAnimation, GameObject> _prefabs
            = new Dictionary<AttackAnimation, GameObject>();
        private WorldClient _readFor;
        private EntityRenderer _entities;
        private CharacterAim _characterAim;
        private readonly Dictionary<int, int> _firedByEntity = new Dictionary<int, int>();
        private readonly List<int> _forget = new List<int>();

        /// <summary>
        /// How far up a body, as a share of its height, a flight aims.
        /// </summary>
        private const float AimHeightShare = 0.55f;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _entities = GetComponent<EntityRenderer>();
            _characterAim = new CharacterAim(this);
        }

        /// <summary>
        /// Parts tried in order for where an entity's throw leaves its body.
        /// </summary>
        private static readonly string[] HandNames = { "Tip", "hand.R", "hand.L" };

        /// <summary>
        /// Fires for every character swing newer than the last one fired, then for entity strikes.
        /// The counters are reset whenever the active client changes, because two worlds can number
        /// their swings identically.
        /// </summary>
        private void LateUpdate()
        {
            if (_runner == null)
                return;

            var client = _runner.ActiveClient;
            if (!ReferenceEquals(client, _readFor))
            {
                _readFor = client;
                _fired.Clear();
                _firedByEntity.Clear();
            }

            if (client == null)
                return;

            var swings = _runner.Swings;
            var characters = swings.Characters;
            for (int i = 0; i < characters.Count; i++)
            {
                int characterId = characters[i];
                if (!swings.TryGet(characterId, out var swing))
                    continue;

                _fired.TryGetValue(characterId, out int last);
                if (last == swing.Count)
                    continue;

                // The swing is recorded before Fire, so a swing with no prefab or no target still
                // counts and is never retried. A missing entry reads as 0, so a swing whose count
                // is still 0 never fires.
                _fired[characterId] = swing.Count;
                Fire(client, characterId, swing);
            }

            // Entities that strike with a projectile are read the same way a character's swing is.
            FireEntityBolts(client);
        }

        /// <summary>
        /// Spawns a projectile for each new entity strike that has a flight and a target.
        /// </summary>
        private void FireEntityBolts(WorldClient client)
        {
            if (_entities == null)
                return;

            var table = _entities.Table;
            var ids = table.Ids;
            for (int i = 0; i < ids.Count; i++)
            {
                int entityId = ids[i];
                if (!table.TryGetStrike(entityId, out var strike))
                    continue;

                _firedByEntity.TryGetValue(entityId, out int last);
                if (last == strike.Count)
                    continue;

                // The strike is marked as seen before the flight and target checks, so a strike
                // without a flight is skipped once rather than rechecked every frame.
                _firedByEntity[entityId] = strike.Count;
                if (strike.TravelTicks <= 0 || strike.Target == 0)
                    continue;

                FireFromEntity(client, table, entityId, strike);
            }

            // Counters for entities no longer in the table are dropped once they pile up
            if (_firedByEntity.Count > table.Count + 32)
            {
                // Ids are gathered first because the dictionary can't be changed while its keys
                // are enumerated. With 100 entities, this scan runs only once more than 132
                // counters are held.
                _forget.Clear();
                foreach (int id in _firedByEntity.Keys)
                {
                    if (!table.TryGet(id, out _))
                        _forget.Add(id);
                }
                for (int i = 0; i < _forget.Count; i++)
                    _firedByEntity.Remove(_forget[i]);
            }
        }

        private void FireFromEntity(WorldClient client, EntityTable table, int entityId, in EntityTable.Strike strike)
        {
            var prefab = PrefabFor(strike.Animation);
            if (prefab == null)
                return;

            // Nothing to aim at, nothing to throw
            if (!_characterAim.TryAim(strike.Target, out _))
                return;

            if (!_entities.TryGetBody(entityId, out var body))
                return;

            // From the hand if the body has one, else from partway up the body
            var hand = FindDeep(body.transform, HandNames);
            var origin = hand != null
                ? hand.position
                : body.transform.position + Vector3.up * (HeightOf(table, entityId) * AimHeightShare);
            var instance = Instantiate(prefab, origin, body.transform.rotation);
            var projectile = instance.GetComponent<Projectile>();
            // A prefab without a Projectile gets one added with default settings.
            if (projectile == null)
                projectile = instance.AddComponent<Projectile>();

            float wait = AttackAnimations.WindUpTicks(strike.Animation) * SimConstants.TickDelta;

            // Asked every frame while the throw is held: it is dropped if the entity is gone, stunned,
            // or was cut since the throw began.
            var spawnedAt = Time.time;
            // Captures the table, the client and the spawn time, so only a cut after spawning
            // cancels the throw.
            bool StillHeld() => table.TryGet(entityId, out _)
                && !client.IsEntityStunned(entityId)
                && !_entities.WasCutSince(entityId, spawnedAt);

            // Entity strikes aim at a character through CharacterAim, while character swings aim
            // at entities through this class. The wind-up becomes the hold, and ticks convert at
            // 0.05 s each, so 10 travel ticks fly for 0.5 s.
            projectile.Launch(hand, _characterAim, strike.Target, strike.TravelTicks * SimConstants.TickDelta, wait, StillHeld);
        }

        /// <summary>
        /// What an entity's height is, in metres - its authored body height when it has a definition,
        /// and the player's measure otherwise.
        /// </summary>
        private static float HeightOf(EntityTable table, int entityId)
        {
            if (!table.TryGet(entityId, out var known) || known.Def == null)
                return BodySize.Player.Height;
            return known.Def.Body.Height;
        }

        /// <summary>Finds a descendant by exact name, trying the names in preference order.</summary>
        private static Transform FindDeep(Transform root, string[] names)
        {
            // Name order wins over depth, so a "Tip" anywhere beats a "hand.R" nearer the root.
            for (int i = 0; i < names.Length; i++)
            {
                var found = FindDeep(root, names[i]);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // Searches depth-first and includes the root itself. The first match in child order is
            // returned.
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void Fire(WorldClient client, int characterId, in SwingLog.Swing swing)
        {
            var prefab = PrefabFor(swing.Animation);
            if (prefab == null)
                return;

            // No destination, nothing to fly at: without one there is nothing to aim and nothing to hit.
            if (swing.Target.Kind != TargetKind.Entity || !TryAim(swing.Target.Id, out _))
                return;

            // From the weapon: a bolt that is not in the hand that was swung reads as wrong on its own.
            if (!_runner.TryGetWardrobe(characterId, out var wardrobe) || wardrobe == null)
                return;

            var from = wardrobe.TryGetHeldTip(out var tip) ? tip : wardrobe.transform;

            // The tip is handed to the flight, so it leaves from where the hand has got to rather than
            // from where it was drawn.
            var instance = UnityEngine.Object.Instantiate(prefab, from.position, from.rotation);
            var projectile = instance.GetComponent<Projectile>();
            if (projectile == null)
                projectile = instance.AddComponent<Projectile>();

            // There is no hold, so a character's bolt follows `from` only through the prefab's
            // launch delay.
            projectile.Launch(from, this, swing.Target.Id, swing.TravelTicks * SimConstants.TickDelta);
        }

        private GameObject PrefabFor(AttackAnimation animation)
        {
            if (_prefabs.TryGetValue(animation, out var cached))
                return cached;

            var path = AttackAnimations.ProjectilePath(animation);
            var loaded = string.IsNullOrEmpty(path) ? null : Resources.Load<GameObject>(path);
            // Nulls are cached too, so an animation with no path or no prefab reaches
            // Resources.Load at most once.
            _prefabs[animation] = loaded;
            return loaded;
        }

        /// <summary>Aims at an entity's render position, partway up its body.</summary>
        public bool TryAim(int entityId, out Vector3 point)
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            // Uses the render position, so the bolt meets the body where it is drawn.
            if (client != null && client.TryGetEntityRenderState(entityId, out var position, out _))
            {
                // Falls back to the player's height when the entity has no definition in the
                // table.
                float height = BodySize.Player.Height;
                if (_entities != null && _entities.Table.TryGet(entityId, out var known) && known.Def != null)
                    height = known.Def.Body.Height;
                point = position.ToUnity() + Vector3.up * (height * AimHeightShare);
                return true;
            }

            point = default;
            return false;
        }

        /// <summary>Aims at a character's body, partway up the player's height.</summary>
        private sealed class CharacterAim : Projectile.IAim
        {
            /// <summary>
            /// A second aim is needed because Projectiles itself already aims at entities by id.
            /// This one resolves ids as characters through the wardrobe.
            /// </summary>
            private readonly Projectiles _owner;
            public CharacterAim(Projectiles owner) { _owner = owner; }

            public bool TryAim(int characterId, out Vector3 point)
            {
                if (_owner._runner != null && _owner._runner.TryGetWardrobe(characterId, out var wardrobe)
                    && wardrobe != null)
                {
                    point = wardrobe.transform.position + Vector3.up * (BodySize.Player.Height * AimHeightShare);
                    return true;
                }

                point = default;
                return false;
            }
        }
    }
}
