using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// What the server has told this client is lying on the ground.
///
/// Spawn messages add items and despawn messages remove them. The table
/// keeps every id it was sent, in the order each was first heard of.
/// </summary>
public sealed class GroundItemTable
{
    /// <summary>
    /// Keyed by ground item id; every key here also appears once in _ids, and Add and Remove keep
    /// the two in step.
    /// </summary>
    private readonly Dictionary<int, Known> _known = new Dictionary<int, Known>();
    private readonly List<int> _ids = new List<int>();
    /// <summary>
    /// The client the table was last drained for; compared by reference so a new client object,
    /// even an equal one, clears the table.
    /// </summary>
    private WorldClient _drainedFor;

    /// <summary>Ground item ids in the order they were first heard of.</summary>
    public IReadOnlyList<int> Ids => _ids;
    public int Count => _ids.Count;

    /// <summary>
    /// Drain the feed into this table. A change of client clears the table
    /// first, which is how a reconnect leaves no stale items behind.
    /// </summary>
    public void Poll(WorldClient client)
    {
        // Runs when the client becomes null too, so dropping the client empties the table.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            Clear();
        }

        if (client == null)
        {
            return;
        }

        ItemDefSet defs = client.Items;
        // Spawns are drained before despawns, so an item spawned and despawned within one poll
        // ends up absent.
        while (client.TryDequeueGroundItemSpawn(out GroundItemSpawnMessage msg))
        {
            GroundItemSpawn[] spawns = msg.Items;
            // A message without an item array adds nothing and is skipped.
            if (spawns == null)
            {
                continue;
            }
            for (int i = 0; i < spawns.Length; i++)
            {
                Add(spawns[i], defs);
            }
        }
        while (client.TryDequeueGroundItemDespawn(out GroundItemDespawnMessage msg))
        {
            int[] ids = msg.GroundItemIds;
            if (ids == null)
            {
                continue;
            }
            for (int i = 0; i < ids.Length; i++)
            {
                Remove(ids[i]);
            }
        }
    }

    public bool TryGet(int groundItemId, out Known known)
        => _known.TryGetValue(groundItemId, out known);

    /// <summary>
    /// The nearest heard-of ground item within two units of
    /// <paramref name="position"/>. False, with a zero id and an infinite
    /// distance, when there is none.
    /// </summary>
    public bool TryFindNearest(Vector3 position, out int groundItemId,
        out float distanceSquared)
    {
        groundItemId = 0;
        distanceSquared = float.PositiveInfinity;
        // Two units squared: the search radius is compared against squared distances to avoid a
        // square root per item.
        float sphereSqr = 2f * 2f;
        for (int i = 0; i < _ids.Count; i++)
        {
            if (!_known.TryGetValue(_ids[i], out Known known))
            {
                continue;
            }
            float distance = Vector3.DistanceSquared(known.Position, position);
            // Strictly less keeps the first item in heard-of order when two are equally near.
            if (distance <= sphereSqr && distance < distanceSquared)
            {
                distanceSquared = distance;
                groundItemId = known.GroundItemId;
            }
        }
        // Success is judged by the id, which is why Add refuses an id of zero.
        return groundItemId != 0;
    }

    public void Clear()
    {
        _known.Clear();
        _ids.Clear();
    }

    private void Add(in GroundItemSpawn spawn, ItemDefSet defs)
    {
        // Zero is the "none found" id in TryFindNearest, so an item with that id is never stored.
        if (spawn.GroundItemId == 0)
        {
            return;
        }

        // The lookup result is ignored; an unknown item id leaves def null and the spawn is still
        // stored.
        defs.TryGet(spawn.ItemId, out ItemDef def);
        var known = new Known(spawn.GroundItemId, spawn.ItemId, spawn.Quantity,
            spawn.Position, def);
        // A repeat spawn for a known id replaces its data but keeps its original place in the
        // order.
        if (!_known.ContainsKey(spawn.GroundItemId))
        {
            _ids.Add(spawn.GroundItemId);
        }
        _known[spawn.GroundItemId] = known;
    }

    private void Remove(int groundItemId)
    {
        // Only ids that were known are removed from the list, so unknown or repeated despawns cost
        // no list scan.
        if (_known.Remove(groundItemId))
        {
            // List removal is linear in the number of items.
            _ids.Remove(groundItemId);
        }
    }

    /// <summary>
    /// One heard-of ground item. <see cref="Def"/> is null when this client
    /// has no definition for the item; the spawn is kept either way.
    /// </summary>
    public readonly struct Known
    {
        public Known(int groundItemId, int itemId, int quantity,
            Vector3 position, ItemDef def)
        {
            GroundItemId = groundItemId;
            ItemId = itemId;
            Quantity = quantity;
            Position = position;
            Def = def;
        }

        public int GroundItemId { get; }
        public int ItemId { get; }
        public int Quantity { get; }
        public Vector3 Position { get; }
        public ItemDef Def { get; }
        /// <summary>
        /// Never null: an item without a definition shows an empty name.
        /// </summary>
        public string DisplayName => Def == null ? string.Empty : Def.DisplayName;
    }
}
