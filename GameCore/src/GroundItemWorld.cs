using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Whatever is lying on the ground — dropped loot, private to its owner for a while and then public, until it despawns.
/// </summary>
public sealed class GroundItemWorld
{
    /// <summary>
    /// How long a drop stays private to its owner, in ticks.
    /// </summary>
    public const int PrivateTicks = 1200;

    /// <summary>
    /// How long a drop lies on the ground before it despawns, in ticks.
    /// </summary>
    public const int LifetimeTicks = 3600;

    private readonly CollisionWorld _collision;

    /// <summary>
    /// The last tick stepped; a stack reports going public once, when its public tick falls after
    /// this and at or before the current one.
    /// </summary>
    private uint _sweptThrough;

    private readonly List<int> _ids = new List<int>();
    private readonly Dictionary<int, GroundItem> _items = new Dictionary<int, GroundItem>();
    private readonly List<int> _spawned = new List<int>();
    private readonly List<int> _despawned = new List<int>();
    private readonly List<int> _wentPublic = new List<int>();

    /// <summary>
    /// Ids start at 1 so zero can mean no item.
    /// </summary>
    private int _nextId = 1;

    public GroundItemWorld(CollisionWorld collision) => _collision = collision ?? throw new ArgumentNullException(nameof(collision));

    /// <summary>How many items are on the ground.</summary>
    public int Count => _ids.Count;

    /// <summary>True when something has been <b>queued for churn since the last drain</b> — a spawn, a removal, or a stack gone public.</summary>
    public bool HasChurn => _spawned.Count > 0 || _despawned.Count > 0 || _wentPublic.Count > 0;

    /// <summary>
    /// Puts a stack on the ground, settled onto the collision below the drop point.
    /// </summary>
    /// <param name="stack">What to drop.</param>
    /// <param name="position">The drop point; its height is re-settled against the collision.</param>
    /// <param name="ownerCharacterId">The character the loot is private to; zero for nobody.</param>
    /// <param name="ownerPartyId">The owner's party; zero for none.</param>
    /// <param name="tick">Which tick this is.</param>
    /// <returns>The dropped item, or an empty one for an empty stack.</returns>
    public GroundItem Drop(in ItemStack stack, Vector3 position, int ownerCharacterId, int ownerPartyId, uint tick)
    {
        if (stack.IsEmpty) return default;

        // Only the height is replaced, by the collision support below the point; X and Z are kept.
        Vector3 place = new Vector3(position.X, _collision.SupportHeightAt(position.X, position.Z, position.Y), position.Z);
        // Ticks are unsigned and can wrap; a drop at tick 100 goes public at 1300 and despawns at
        // 3700.
        GroundItem item = new GroundItem(id: _nextId++, itemId: stack.ItemId, stack.Quantity, place, ownerCharacterId, ownerPartyId,
            publicAtTick: tick + (uint)PrivateTicks, despawnAtTick: tick + (uint)LifetimeTicks);

        _ids.Add(item.Id);
        _items.Add(item.Id, item);
        _spawned.Add(item.Id);

        return item;
    }

    /// <summary>Removes one for a claim. False if it was already gone.</summary>
    public bool TryTake(int id, out GroundItem item)
    {
        if (!_items.TryGetValue(id, out item)) { item = default; return false; }

        _items.Remove(id);
        _ids.Remove(id);
        // A stack taken before its spawn was drained is simply dropped from the spawn queue, so a
        // consumer never sees it come or go.
        if (!_spawned.Remove(id)) _despawned.Add(id);    // a spawn never reported needs no despawn reported either
        // A transition not yet drained is withdrawn so a removed stack is not reported as gone
        // public.
        _wentPublic.Remove(id);

        return true;
    }

    /// <summary>Read-only lookup, for a claim that needs the stack's owner before it takes it.</summary>
    public bool TryGet(int id, out GroundItem item) => _items.TryGetValue(id, out item);

    /// <summary>
    /// The whole list of ids on the ground.
    /// </summary>
    public void CopyIds(List<int> results)
    {
        results.Clear();
        results.AddRange(_ids);
    }

    /// <summary>
    /// One step's worth of churn — call once per step. Expires what is due and marks what has
    /// since gone public.
    /// </summary>
    public void Step(uint tick)
    {
        // Backwards, so a removal does not shift an item not yet examined.
        for (int i = _ids.Count - 1; i >= 0; i--)
        {
            GroundItem item = _items[_ids[i]];

            // Despawn is checked first, so a stack due to expire is removed without also reporting
            // it as gone public.
            if (tick >= item.DespawnAtTick) { TryTake(item.Id, out _); continue; }

            // Went public since the last tick stepped.
            if (item.PublicAtTick > _sweptThrough && item.PublicAtTick <= tick) _wentPublic.Add(item.Id);
        }

        _sweptThrough = tick;
    }

    /// <summary>
    /// Hands over and clears what changed — spawns, despawns and transitions held apart.
    /// </summary>
    public void DrainChurn(List<int> spawned, List<int> despawned, List<int> wentPublic)
    {
        // Each caller list is cleared and refilled, then the internal queue cleared, so each
        // change is handed over exactly once.
        spawned.Clear(); spawned.AddRange(_spawned);
        _spawned.Clear();
        despawned.Clear(); despawned.AddRange(_despawned);
        _despawned.Clear();
        wentPublic.Clear(); wentPublic.AddRange(_wentPublic);
        _wentPublic.Clear();
    }
}
