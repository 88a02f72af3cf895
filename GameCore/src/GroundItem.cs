using System.Numerics;

namespace GameCore;

/// <summary>
/// A dropped stack on the ground, as a value — the whole of what the world knows about one.
/// </summary>
public readonly struct GroundItem
{
    /// <summary>
    /// Internal, so only code in this assembly can create one; GroundItemWorld assigns the id.
    /// </summary>
    internal GroundItem(int id, int itemId, int quantity, Vector3 position, int ownerCharacterId, int ownerPartyId, uint publicAtTick, uint despawnAtTick)
    {
        Id = id;
        ItemId = itemId;
        Quantity = quantity;
        Position = position;
        OwnerCharacterId = ownerCharacterId;
        OwnerPartyId = ownerPartyId;
        PublicAtTick = publicAtTick;
        DespawnAtTick = despawnAtTick;
    }

    /// <summary>The nonzero handle a claim names, unique across everything ever dropped.</summary>
    public int Id { get; }

    /// <summary>The <b>definition id</b> of what lies there.</summary>
    public int ItemId { get; }

    /// <summary>How many lie there.</summary>
    public int Quantity { get; }

    /// <summary>Where it lies — fixed at the drop.</summary>
    public Vector3 Position { get; }

    /// <summary>The character the loot is private to while the window is open; zero when nobody's is.</summary>
    public int OwnerCharacterId { get; }

    /// <summary>The owner's party; zero when there is none.</summary>
    public int OwnerPartyId { get; }

    /// <summary>The first tick the stack is public.</summary>
    public uint PublicAtTick { get; }

    /// <summary>When it ceases to exist.</summary>
    public uint DespawnAtTick { get; }

    /// <summary>Whether the stack is still a stack.</summary>
    public bool IsEmpty => Id == 0 || ItemId == 0 || Quantity <= 0;

    /// <summary>Whether the public transition has not yet happened as of the tick asked.</summary>
    public bool IsPrivateAt(uint tick) => tick < PublicAtTick;
}
