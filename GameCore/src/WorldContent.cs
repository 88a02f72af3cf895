using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Immutable bundle of static, per-map content: collision, interactable placements, entity
/// spawners, the player's arrival pose, the walkable map perimeter, campsites and fish-cover
/// volumes. Immutable, so it is safe to share and hand around without copying.
/// <see cref="ContentHash"/> is a digest over the whole bundle so a client can verify it
/// loaded the identical content. <see cref="Empty"/> (<see cref="CollisionWorld.Flat"/>
/// surface, nothing placed, no arrival pose) is the default "this match has no map content".
/// </summary>
public sealed class WorldContent
{
    private readonly FishCover[] _fishCovers;
    private readonly CollisionVolume[] _bounds;

    /// <summary>
    /// Each shorter constructor passes the empty or null default for the next part down the chain,
    /// so all of them end in the full constructor.
    /// </summary>
    public WorldContent(CollisionWorld collision, InteractableSet interactables)
        : this(collision, interactables, EntitySpawnerSet.Empty) { }

    public WorldContent(CollisionWorld collision, InteractableSet interactables, EntitySpawnerSet spawners)
        : this(collision, interactables, spawners, null) { }

    public WorldContent(CollisionWorld collision, InteractableSet interactables, EntitySpawnerSet spawners, Vector3? playerSpawn)
        : this(collision, interactables, spawners, playerSpawn, null) { }

    public WorldContent(CollisionWorld collision, InteractableSet interactables, EntitySpawnerSet spawners, Vector3? playerSpawn, CollisionVolume[]? bounds)
        : this(collision, interactables, spawners, playerSpawn, bounds, null) { }

    public WorldContent(CollisionWorld collision, InteractableSet interactables, EntitySpawnerSet spawners, Vector3? playerSpawn, CollisionVolume[]? bounds, CampSet? camps)
        : this(collision, interactables, spawners, playerSpawn, bounds, camps, null) { }

    public WorldContent(CollisionWorld collision, InteractableSet interactables, EntitySpawnerSet spawners, Vector3? playerSpawn, CollisionVolume[]? bounds, CampSet? camps, FishCover[]? fishCovers)
    {
        // Collision is the only required part; every other part falls back to an empty set or
        // array, so null never reaches a reader.
        Collision = collision ?? throw new ArgumentNullException(nameof(collision));
        Interactables = interactables ?? InteractableSet.Empty;
        Spawners = spawners ?? EntitySpawnerSet.Empty;
        PlayerSpawn = playerSpawn;
        _bounds = bounds ?? Array.Empty<CollisionVolume>();
        Camps = camps ?? CampSet.Empty;
        _fishCovers = fishCovers ?? Array.Empty<FishCover>();
        // The hash is computed last, after every field is set, because it reads this instance;
        // moving it earlier would digest nulls or empty defaults.
        ContentHash = CollisionData.ComputeHash(this);
    }

    public CollisionWorld Collision { get; }
    public InteractableSet Interactables { get; }

    /// <summary>Fish-cover volumes shipped alongside the rest of the map content.</summary>
    public int FishCoverCount => _fishCovers.Length;
    /// <summary>
    /// The index is not checked here; out of range throws IndexOutOfRangeException from the array.
    /// </summary>
    public FishCover GetFishCover(int index) => _fishCovers[index];

    /// <summary>
    /// Player-campsite volumes (see <see cref="CampSet"/>), shipped alongside the rest of
    /// the map content.
    /// </summary>
    public CampSet Camps { get; }
    public EntitySpawnerSet Spawners { get; }
    public Vector3? PlayerSpawn { get; }

    /// <summary>Number of walkable map-perimeter volumes; 0 means the map has no
    /// boundary at all.</summary>
    public int BoundsCount => _bounds.Length;
    public CollisionVolume GetBounds(int index) => _bounds[index];

    public bool HasBounds => _bounds.Length != 0;

    /// <summary>
    /// True when the ground column at this XZ lies within any walkable boundary volume
    /// (<see cref="CollisionVolume.ContainsPoint"/>); the vertical extent is ignored.
    /// With no bounds at all the world is considered unbounded and every position qualifies.
    /// </summary>
    public bool IsWithinBounds(float x, float z)
    {
        // An empty perimeter means unbounded, so every position passes; this is different from
        // bounds that exist but contain nothing.
        if (_bounds.Length == 0)
            return true;
        // A position only needs to fall in one volume, so overlapping or disjoint volumes both
        // work and the first hit ends the scan.
        for (int i = 0; i < _bounds.Length; i++)
        {
            if (_bounds[i].ContainsPoint(x, z))
                return true;
        }
        return false;
    }

    /// <summary>Digest over the collision surface and all placements.</summary>
    public ulong ContentHash { get; }

    /// <summary>
    /// Built through the three-argument constructor, so it has no arrival pose, no bounds, no camps
    /// and no fish cover, and its hash is fixed once at type initialization.
    /// </summary>
    public static readonly WorldContent Empty = new WorldContent(
        CollisionWorld.Flat, InteractableSet.Empty, EntitySpawnerSet.Empty);
}
