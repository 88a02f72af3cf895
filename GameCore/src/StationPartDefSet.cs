using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Every station part, indexed two ways.
    /// </summary>
    public sealed class StationPartDefSet
    {
        private readonly Dictionary<int, StationPartDef> _byId;
        private readonly StationPartDef[] _ordered;
        private readonly Dictionary<StationPartSlot, StationPartDef[]> _bySlot;

        public StationPartDefSet(StationPartDef[] defs)
        {
            // A null array is treated as an empty catalogue, which is how Empty is built.
            defs = defs ?? Array.Empty<StationPartDef>();

            _byId = new Dictionary<int, StationPartDef>(defs.Length);
            foreach (var def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Station part set holds a null definition.", nameof(defs));
                }
                // Id 0 is the standard part, which has no definition.
                if (def.Id <= 0)
                {
                    throw new ArgumentException(
                        $"Station part '{def.Key}' has id {def.Id}; ids are assigned by the " +
                        "registry and start at 1.", nameof(defs));
                }
                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException(
                        $"Station parts '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                        nameof(defs));
                }
                _byId.Add(def.Id, def);
            }

            // A copy, so sorting here never reorders the caller's array.
            _ordered = new StationPartDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));

            // Grouped in id order; a slot with no parts has no entry, and ForSlot gives it an empty
            // array.
            var bySlot = new Dictionary<StationPartSlot, List<StationPartDef>>();
            foreach (var def in _ordered)
            {
                if (!bySlot.TryGetValue(def.Slot, out var inSlot)) bySlot.Add(def.Slot, inSlot = new List<StationPartDef>());
                inSlot.Add(def);
            }
            _bySlot = new Dictionary<StationPartSlot, StationPartDef[]>(bySlot.Count);
            foreach (var pair in bySlot) _bySlot.Add(pair.Key, pair.Value.ToArray());
        }

        public static readonly StationPartDefSet Empty = new StationPartDefSet(Array.Empty<StationPartDef>());

        public int Count => _ordered.Length;

        /// <summary>
        /// The part at <paramref name="index"/> of the by-id order.
        /// </summary>
        public StationPartDef At(int index) => _ordered[index];

        public bool TryGet(int partId, out StationPartDef def) => _byId.TryGetValue(partId, out def);

        /// <summary>The parts of a slot, in id order; never null.</summary>
        public StationPartDef[] ForSlot(StationPartSlot slot)
            => _bySlot.TryGetValue(slot, out var parts) ? parts : Array.Empty<StationPartDef>();
    }
}
