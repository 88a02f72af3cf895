using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// A field's spots as they currently read, keyed by the server's
/// <c>PlacementId</c> from each <see cref="VeinMessage"/>.
///
/// A dictionary, deliberately: spots appear and vanish as veins cycle.
///
/// Serial counts every change this table absorbs, so a reader holding a
/// serial knows whether anything changed since it read it.
/// </summary>
public sealed class VeinTable
{
    private readonly Dictionary<int, Entry> _bySpot = new();

    /// <summary>How many changes this table has absorbed.</summary>
    public int Serial { get; private set; }

    /// <summary>How many spots are on record — both the mined-out and the workable.</summary>
    public int Count => _bySpot.Count;

    /// <summary>Records one spot's picture — an emptying or a respawn — overwriting whatever was there.</summary>
    public void Apply(in VeinMessage message)
    {
        // Vein id 0 clears the spot rather than storing a zero entry, so TryGetVein never reports
        // a dealt spot with def 0.
        if (message.VeinDefId == 0)
        {
            // Nothing dealt — prior truth no longer holds, so a stale lookup
            // surfaces no affordance.
            if (_bySpot.Remove(message.PlacementId)) Serial++;
            return;
        }
        _bySpot[message.PlacementId] = new Entry
        {
            VeinDefId = message.VeinDefId,
            MinedOut = message.MinedOut,
        };
        // Serial moves on every overwrite, even one that stores identical values.
        Serial++;
    }

    /// <summary>
    /// Whether a spot is dealt and what it is dealt as — an emptied vein's spot
    /// returns true with <paramref name="minedOut"/> set.
    /// </summary>
    /// <param name="placementId">The spot's placement id.</param>
    /// <param name="veinDefId">The vein's def, 0 when the spot is not dealt.</param>
    /// <param name="minedOut">Whether the spot's vein is mined out.</param>
    public bool TryGetVein(int placementId, out int veinDefId, out bool minedOut)
    {
        if (_bySpot.TryGetValue(placementId, out Entry entry))
        {
            veinDefId = entry.VeinDefId;
            minedOut = entry.MinedOut;
            return true;
        }
        veinDefId = 0;
        minedOut = false;
        return false;
    }

    /// <summary>
    /// The vein worth walking to and working — dealt and not mined out.
    /// </summary>
    /// <param name="placementId">The spot's placement id.</param>
    /// <param name="veinDefId">The vein's def, 0 unless this returns true.</param>
    public bool TryGetWorkable(int placementId, out int veinDefId)
    {
        // A mined-out spot returns true from TryGetVein, so veinDefId is reset here to keep the
        // promise that it is 0 on false.
        if (TryGetVein(placementId, out veinDefId, out bool minedOut) && !minedOut)
            return true;
        veinDefId = 0;
        return false;
    }

    private struct Entry
    {
        public int VeinDefId;
        public bool MinedOut;
    }
}
