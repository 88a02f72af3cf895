using System;

namespace GameCore
{
    /// <summary>
    /// One authored entity kind — the counterpart of <see cref="InteractableDef"/>.
    /// <para>Options are stored in their AUTHORED order and addressed by INDEX.</para>
    /// </summary>
    public class EntityDef
    {
        private readonly InteractionOption[] _options;

        public EntityDef(
            int id,
            string key,
            string displayName,
            string prefabKey,
            InteractionOption[] options,
            EntityBehaviour behaviour = EntityBehaviour.Idle,
            BodySize? body = null,
            int dialogueId = 0,
            CombatDef combat = null,
            int respawnTicks = 0,
            Appearance appearance = default,
            string billboardKey = null,
            DropTable contents = null)
        {
            // An empty drop table is kept as no table at all.
            Contents = contents != null && contents.Count > 0 ? contents : null;
            // Null strings become empty, so readers never meet a null key or name.
            Id = id;
            Key = key ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            PrefabKey = prefabKey ?? string.Empty;
            BillboardKey = billboardKey ?? string.Empty;
            Behaviour = behaviour;
            // BodySize.Player is the default when no body size is given.
            Body = body ?? BodySize.Player;
            DialogueId = dialogueId;
            Combat = combat;
            Appearance = appearance;
            // A negative respawn is clamped to 0, meaning no respawn.
            RespawnTicks = respawnTicks < 0 ? 0 : respawnTicks;
            // A null options array becomes empty, so DefaultOption falls back to None.
            _options = options ?? Array.Empty<InteractionOption>();
        }

        /// <summary>What this entity drops when it dies, or null for none.</summary>
        public DropTable Contents { get; }

        /// <summary>What this entity does under attack and how much it stands up with — null for every kind that cannot be attacked.</summary>
        public CombatDef Combat { get; }

        /// <summary>The ticks a killed entity waits before it respawns; 0 = none. Never negative.</summary>
        public int RespawnTicks { get; }

        /// <summary>The content id of the dialogue a Talk presents, or 0 for a definition that can never be talked to.</summary>
        public int DialogueId { get; }

        /// <summary>Content id.</summary>
        public int Id { get; }

        /// <summary>Stable content key, e.g. "scarecrow" — assets and prefabs.</summary>
        public string Key { get; }

        /// <summary>Human-readable name shown in the HUD.</summary>
        public string DisplayName { get; }

        /// <summary>Resource-relative path of the entity's authored prefab.</summary>
        public string PrefabKey { get; }

        /// <summary>Optional billboard entry key. Empty when none applies.</summary>
        public string BillboardKey { get; }

        /// <summary>The entity's appearance.</summary>
        public Appearance Appearance { get; }

        /// <summary>What this entity DOES with no one to answer — <see cref="EntityBehaviour.Idle"/>, <see cref="EntityBehaviour.Wander"/>, or <see cref="EntityBehaviour.Roam"/>.</summary>
        public EntityBehaviour Behaviour { get; }

        /// <summary>The body size; <see cref="BodySize.Player"/> unless given.</summary>
        public BodySize Body { get; }

        /// <summary>How many options this entity offers.</summary>
        public int OptionCount => _options.Length;

        /// <summary>
        /// The option at an authored index.
        /// </summary>
        public InteractionOption OptionAt(int index) => _options[index];

        /// <summary>The default option — the first authored option, or <see cref="InteractionOption.None"/>.</summary>
        public InteractionOption DefaultOption =>
            _options.Length > 0 ? _options[0] : InteractionOption.None;

        /// <summary>Whether this definition offers a given option.</summary>
        public bool Offers(InteractionOption option)
        {
            // None is never offered, even if it appears among the authored options.
            if (option == InteractionOption.None)
            {
                return false;
            }

            for (var i = 0; i < _options.Length; i++)
            {
                if (_options[i] == option)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// A wandering or roaming definition.
    /// </summary>
    public sealed class WanderDef : EntityDef
    {
        public WanderDef(
            int id,
            string key,
            string displayName,
            string prefabKey,
            InteractionOption[] options,
            float roamRadius,
            int pauseTicksMin,
            int pauseTicksMax,
            BodySize? body = null,
            int dialogueId = 0,
            CombatDef combat = null,
            int respawnTicks = 0,
            Appearance appearance = default,
            string billboardKey = null,
            DropTable contents = null,
            bool roams = false)
            : base(
                id,
                key,
                displayName,
                prefabKey,
                options,
                roams ? EntityBehaviour.Roam : EntityBehaviour.Wander,
                body,
                dialogueId,
                combat,
                respawnTicks,
                appearance,
                billboardKey,
                contents)
        {
            // The radius and the pause bounds are stored as given, with no ordering or sign check.
            RoamRadius = roamRadius;
            PauseTicksMin = pauseTicksMin;
            PauseTicksMax = pauseTicksMax;
        }

        /// <summary>How far from its center the entity may drift.</summary>
        public float RoamRadius { get; }

        /// <summary>Whether this is <see cref="EntityBehaviour.Roam"/> rather than <see cref="EntityBehaviour.Wander"/>.</summary>
        public bool Roams => Behaviour == EntityBehaviour.Roam;

        /// <summary>Pause-duration floor, server ticks.</summary>
        public int PauseTicksMin { get; }

        /// <summary>Pause-duration ceiling, server ticks.</summary>
        public int PauseTicksMax { get; }
    }

    /// <summary>
    /// The ordered collection over every <see cref="EntityDef"/> definition, looked up by content id.
    /// </summary>
    public sealed class EntityDefSet
    {
        public static readonly EntityDefSet Empty = new EntityDefSet(Array.Empty<EntityDef>());

        private readonly System.Collections.Generic.Dictionary<int, EntityDef> _byId;
        private readonly EntityDef[] _ordered;

        /// <param name="defs">Every definition, in any order. Null is treated as empty. The set
        /// holds its own ascending-id order.</param>
        public EntityDefSet(EntityDef[] defs)
        {
            // An empty set is allowed. A null element, an id of 0 or below, and a duplicate id
            // each throw, naming the keys involved.
            defs = defs ?? Array.Empty<EntityDef>();
            _byId = new System.Collections.Generic.Dictionary<int, EntityDef>(defs.Length);
            foreach (var def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Entity definition set holds a null definition.", nameof(defs));
                }

                if (def.Id <= 0)
                {
                    throw new ArgumentException(
                        $"Entity definition '{def.Key}' has id {def.Id}; ids are assigned by the registry and start at 1.",
                        nameof(defs));
                }

                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException(
                        $"Entity definitions '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                        nameof(defs));
                }

                _byId.Add(def.Id, def);
            }

            // Sorting a copy leaves the caller's array in its order; At indexes by ascending id,
            // not by input order.
            _ordered = new EntityDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));
        }

        public int Count => _ordered.Length;

        public EntityDef At(int index) => _ordered[index];

        /// <summary>
        /// Resolves a content id.
        /// </summary>
        public bool TryGet(int defId, out EntityDef def) => _byId.TryGetValue(defId, out def);
    }
}
