namespace GameCore;

/// <summary>
/// The static placements in one zone, indexed by server-assigned Id, the same
/// way <see cref="EntityTable"/> holds entities but kept separate because
/// interactables are immutable for the zone's lifetime.
///
/// Indexed by Id, not by array position. Interactable Id N lives at index N-1.
/// This lets code resolve an Id without scanning the array and reference
/// interactables by the same integer the server uses on the wire.
/// </summary>
public sealed class InteractableSet
{
    /// <summary>The placement set with nothing in it — every lookup declines.</summary>
    public static readonly InteractableSet Empty = new(System.Array.Empty<Interactable>());

    private readonly Interactable[] _interactables;

    /// <summary>Wraps the given array; the set adopts it.</summary>
    public InteractableSet(Interactable[] interactables)
    {
        // The array is kept as given, so TryGet's rule that id N sits at index N-1 holds only if
        // the caller built it in that order.
        _interactables = interactables ?? System.Array.Empty<Interactable>();
    }

    /// <summary>How many interactables the set holds.</summary>
    public int Count => _interactables.Length;

    /// <summary>The i-th interactable by index, 0..Count. Index is NOT the same as Id.</summary>
    public Interactable At(int index) => _interactables[index];

    /// <summary>Resolves a server-assigned Id to the interactable. Returns false if id is out of range.</summary>
    public bool TryGet(int id, out Interactable interactable)
    {
        // Ids start at 1, so id 0 and negative ids fall below zero here and decline. For example,
        // id 3 reads index 2.
        int idx = id - 1;
        if (idx < 0 || idx >= _interactables.Length)
        {
            interactable = default;
            return false;
        }
        interactable = _interactables[idx];
        return true;
    }
}
