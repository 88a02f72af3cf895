using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The entities the server has told this client about, fed by the spawn,
    /// despawn, station, strike and health messages the client queues.
    /// </summary>
    public sealed class EntityTable
    {
        private readonly Dictionary<int, Known> _known = new Dictionary<int, Known>();
        private readonly List<int> _ids = new List<int>();
        private readonly Dictionary<int, StationKit> _kits = new Dictionary<int, StationKit>();
        private readonly Dictionary<int, (int Count, int Capacity)> _fills = new Dictionary<int, (int Count, int Capacity)>();
        private readonly Dictionary<int, Hit> _hits = new Dictionary<int, Hit>();
        private readonly Dictionary<int, Strike> _strikes = new Dictionary<int, Strike>();
        private readonly List<int> _faded = new List<int>();
        private double _clock;
        private WorldClient _drainedFor;

        /// <summary>A damage number lingers this long before it rises free.</summary>
        public const double HitNoticeSeconds = 1.2;

        /// <summary>
        /// The client's view of one entity: its id, its def and its last
        /// known health.
        /// </summary>
        /// <remarks>
        /// `Def` is `null` for a def id the client's own set does not hold.
        /// </remarks>
        public readonly struct Known
        {
            public Known(int entityId, int defId, EntityDef def, int health)
            {
                EntityId = entityId;
                DefId = defId;
                Def = def;
                Health = health;
            }

            public int EntityId { get; }
            public int DefId { get; }
            public EntityDef Def { get; }

            /// <summary>The def's display name. Empty on a `null` def.</summary>
            public string DisplayName => Def == null ? string.Empty : Def.DisplayName;
            public int Health { get; }

            /// <summary>
            /// The ceiling the bar is scaled to; `0` when the def has none.
            /// </summary>
            public int MaxHealth => Def?.Combat?.MaxHealth ?? 0;

            /// <summary>Whether the bar has a ceiling to scale to at all; without one only the exact number shows.</summary>
            public bool HasHealth => MaxHealth > 0;
        }

        /// <summary>
        /// One damage event, kept for a moment so its number can still draw.
        /// `Sequence` tells readings taken the same instant apart.
        /// </summary>
        public readonly struct Hit
        {
            internal Hit(int amount, double atClock, int sequence)
            {
                Amount = amount;
                AtClock = atClock;
                Sequence = sequence;
            }

            public int Amount { get; }
            internal double AtClock { get; }
            public int Sequence { get; }
        }

        /// <summary>
        /// The last blow an entity landed.
        /// </summary>
        public readonly struct Strike
        {
            internal Strike(AttackAnimation animation, int count, int target, int travelTicks)
            {
                Animation = animation;
                Count = count;
                Target = target;
                TravelTicks = travelTicks;
            }

            /// <summary>The player struck.</summary>
            public int Target { get; }

            /// <summary>Ticks the blow takes landing; `0` for a strike on contact.</summary>
            public int TravelTicks { get; }

            /// <summary>The swing the blow was dealt with.</summary>
            public AttackAnimation Animation { get; }

            /// <summary>How many blows the entity has landed while known; a change marks a new blow.</summary>
            public int Count { get; }
        }

        /// <summary>
        /// The number of damage events seen so far. Health the client never
        /// saw change is never counted.
        /// </summary>
        public int HitCount { get; private set; }

        /// <summary>The live entity ids, in the order the server introduced them.</summary>
        public IReadOnlyList<int> Ids => _ids;

        public int Count => _ids.Count;

        /// <summary>
        /// Folds this frame's arrivals and departures in; call once per tick.
        /// <paramref name="elapsedSeconds"/> is the interval the clock ran
        /// alongside, so damage numbers rise and fade in wall time.
        /// </summary>
        public void Poll(WorldClient client, double elapsedSeconds)
        {
            // The clock advances before anything else, so a hit recorded this tick is stamped with
            // the new time and ExpireHits at the end measures it as zero seconds old.
            _clock += elapsedSeconds;

            // Forget the old world the moment a different client shows up,
            // so the first roster never overlaps the last.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Clear();
            }
            if (client == null) return;

            // Defs are read once per poll; a spawn whose def id the set lacks still enters the
            // table with a null def.
            EntityDefSet defs = client.EntityDefs;
            while (client.TryDequeueEntitySpawn(out var spawn))
            {
                var list = spawn.Entities;
                if (list != null)
                    for (int i = 0; i < list.Length; i++) Add(list[i], defs);
            }
            // Despawns drain after spawns, so an entity spawned and despawned in the same poll
            // ends up gone.
            while (client.TryDequeueEntityDespawn(out var gone))
            {
                var ids = gone.EntityIds;
                if (ids != null)
                    for (int i = 0; i < ids.Length; i++) Remove(ids[i]);
            }
            // Station kits and fills for an entity not yet known are dropped rather than held, so
            // they must arrive after its spawn has been polled.
            while (client.TryDequeueStationKit(out var kit))
            {
                if (_known.ContainsKey(kit.EntityId)) _kits[kit.EntityId] = kit.Kit;
            }
            while (client.TryDequeueStationFill(out var fill))
            {
                if (_known.ContainsKey(fill.EntityId)) _fills[fill.EntityId] = (fill.Count, fill.Capacity);
            }
            while (client.TryDequeueEntityStrike(out var strike))
            {
                Struck(strike.EntityId, strike.Animation, strike.Target, strike.TravelTicks);
            }
            // Health drains last, after strikes, and only an entity still known after this poll's
            // despawns takes a new value.
            while (client.TryDequeueEntityHealth(out var health))
            {
                var deltas = health.Entities;
                if (deltas != null)
                    for (int i = 0; i < deltas.Length; i++)
                        SetHealth(deltas[i].EntityId, deltas[i].Health);
            }
            // Expiry runs after the health messages, so a hit refreshed this poll survives at
            // least HitNoticeSeconds from now.
            ExpireHits();
        }

        public bool TryGet(int entityId, out Known known) => _known.TryGetValue(entityId, out known);

        /// <summary>
        /// The station kit the server last reported for the entity, or
        /// `StationKit.Default` when none was reported.
        /// </summary>
        public StationKit KitOf(int entityId) =>
            _kits.TryGetValue(entityId, out var kit) ? kit : StationKit.Default;

        /// <summary>The fill the server last reported for the entity.</summary>
        public bool TryGetFill(int entityId, out int count, out int capacity)
        {
            if (_fills.TryGetValue(entityId, out var fill))
            {
                count = fill.Count;
                capacity = fill.Capacity;
                return true;
            }
            count = capacity = 0;
            return false;
        }

        /// <summary>The last blow an entity landed this session, if it struck at all.</summary>
        public bool TryGetStrike(int entityId, out Strike strike) => _strikes.TryGetValue(entityId, out strike);

        /// <summary>
        /// The last damage event for <paramref name="entityId"/>, and how long
        /// ago the client heard of it, while it still reads as fresh; `false`
        /// once it has had its moment.
        /// </summary>
        public bool TryGetHit(int entityId, out Hit hit, out float secondsAgo)
        {
            if (!_hits.TryGetValue(entityId, out hit))
            {
                secondsAgo = 0;
                return false;
            }
            // A hit is removed once it reaches HitNoticeSeconds, so between polls secondsAgo stays
            // below 1.2 plus the last interval.
            secondsAgo = (float)(_clock - hit.AtClock);
            return true;
        }

        /// <summary>
        /// Clear leaves HitCount and the clock running, so Hit.Sequence keeps growing across a
        /// change of client.
        /// </summary>
        public void Clear()
        {
            _known.Clear();
            _ids.Clear();
            _kits.Clear();
            _fills.Clear();
            _hits.Clear();
            _strikes.Clear();
        }

        private void Add(in EntitySpawn spawn, EntityDefSet defs)
        {
            // Id 0 names nothing, so it never enters the table.
            if (spawn.EntityId == 0) return;

            // A def the set cannot name still shows, nameless and without a bar.
            defs.TryGet(spawn.DefId, out EntityDef def);
            var known = new Known(spawn.EntityId, spawn.DefId, def, spawn.Health);
            // A repeated spawn for a known id replaces its entry but keeps its original place in
            // Ids.
            if (!_known.ContainsKey(spawn.EntityId)) _ids.Add(spawn.EntityId);
            _known[spawn.EntityId] = known;
        }

        private void SetHealth(int entityId, int health)
        {
            if (!_known.TryGetValue(entityId, out Known known)) return;

            // Only a loss is a hit; a heal (or the same value resent) takes no number.
            int loss = known.Health - health;
            if (loss > 0)
            {
                HitCount++;
                // HitCount doubles as the sequence, so the first hit is 1 and every later one is
                // strictly larger, even when two share a clock value.
                _hits[entityId] = new Hit(loss, _clock, HitCount);
            }

            // Health is stored as given, even above the def's MaxHealth or below zero.
            _known[entityId] = new Known(known.EntityId, known.DefId, known.Def, health);
        }

        // The count tells two blows with otherwise equal fields apart.
        private void Struck(int entityId, AttackAnimation animation, int target, int travelTicks)
        {
            if (animation == AttackAnimation.None || !_known.ContainsKey(entityId)) return;
            // With no prior strike, TryGetValue leaves the default, so the first blow gets Count
            // 1.
            _strikes.TryGetValue(entityId, out Strike prior);
            _strikes[entityId] = new Strike(animation, prior.Count + 1, target, travelTicks);
        }

        private void Remove(int entityId)
        {
            // The order list is only touched when the entity was known; the side tables are
            // cleared either way.
            if (_known.Remove(entityId)) _ids.Remove(entityId);
            _kits.Remove(entityId);
            _fills.Remove(entityId);
            _strikes.Remove(entityId);
            _hits.Remove(entityId);
        }

        private void ExpireHits()
        {
            if (_hits.Count == 0) return;
            // Keys go into a reused list first because removing from a Dictionary while
            // enumerating it would throw.
            _faded.Clear();
            foreach (var pair in _hits)
                if (_clock - pair.Value.AtClock >= HitNoticeSeconds) _faded.Add(pair.Key);
            for (int i = 0; i < _faded.Count; i++) _hits.Remove(_faded[i]);
        }
    }
}
