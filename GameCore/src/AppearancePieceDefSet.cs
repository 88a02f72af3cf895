/*
 * Builds a read-only catalogue of wearable piece definitions from an array, rejecting null
 * entries, ids below 1 and duplicate ids. It then keeps three views: a dictionary for lookup by
 * id, a copy sorted by ascending id for indexed access, and per-slot arrays of tailor-offered
 * pieces in that same id order. All views are built once in the constructor, and the query methods
 * only read them, with each id query going through TryGet.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Every wearable piece, indexed two ways.
    /// </summary>
    public sealed class AppearancePieceDefSet
    {
        private readonly Dictionary<int, AppearancePieceDef> _byId;
        private readonly AppearancePieceDef[] _ordered;
        /// <summary>
        /// Holds a key for every slot in AppearanceSlots.All, with an empty array where nothing is
        /// offered; OfferedForSlot returns an empty array for any slot not listed there.
        /// </summary>
        private readonly Dictionary<AppearanceSlot, AppearancePieceDef[]> _offeredBySlot;

        public AppearancePieceDefSet(AppearancePieceDef[] defs)
        {
            // A null array builds an empty set, the same as Empty.
            defs = defs ?? Array.Empty<AppearancePieceDef>();

            _byId = new Dictionary<int, AppearancePieceDef>(defs.Length);
            foreach (var def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Wardrobe set holds a null definition.", nameof(defs));
                }
                if (def.Id <= 0)
                {
                    throw new ArgumentException(
                        $"Wardrobe piece '{def.Key}' has id {def.Id}; ids are assigned by the " +
                        "registry and start at 1.", nameof(defs));
                }
                // Ids must be unique because _byId is keyed by id; the message names both pieces
                // that share it.
                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException(
                        $"Wardrobe pieces '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                        nameof(defs));
                }
                _byId.Add(def.Id, def);
            }

            _ordered = new AppearancePieceDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            // Sorting a copy leaves the caller's array untouched; for ids 3, 1, 2, At(0) returns
            // the piece with id 1.
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));

            _offeredBySlot = new Dictionary<AppearanceSlot, AppearancePieceDef[]>();
            foreach (var slot in AppearanceSlots.All)
            {
                var inSlot = new List<AppearancePieceDef>();
                foreach (var def in _ordered)
                {
                    // Filtering the already sorted copy keeps each slot's offer list in ascending
                    // id order without a second sort.
                    if (def.Slot == slot && def.OfferedByTailor) inSlot.Add(def);
                }
                _offeredBySlot.Add(slot, inSlot.ToArray());
            }
        }

        public static readonly AppearancePieceDefSet Empty =
            new AppearancePieceDefSet(Array.Empty<AppearancePieceDef>());

        public int Count => _ordered.Length;

        /// <summary>
        /// The piece at <paramref name="index"/> of the by-id order.
        /// </summary>
        public AppearancePieceDef At(int index) => _ordered[index];

        /// <summary>
        /// Ids of 0 and below are never stored, so they always return false.
        /// </summary>
        public bool TryGet(int pieceId, out AppearancePieceDef def) => _byId.TryGetValue(pieceId, out def);

        /// <summary>The pieces the tailor offers for a slot, in id order.</summary>
        public AppearancePieceDef[] OfferedForSlot(AppearanceSlot slot)
            => _offeredBySlot.TryGetValue(slot, out var offered) ? offered : Array.Empty<AppearancePieceDef>();

        /// <summary>
        /// Whether the id names a piece the tailor offers.
        /// </summary>
        public bool IsOfferedByTailor(int pieceId)
            => TryGet(pieceId, out var def) && def.OfferedByTailor;

        /// <summary>Whether the id names a piece cut for the body type.</summary>
        public bool IsCutFor(int pieceId, BodyType body)
            => TryGet(pieceId, out var def) && def.IsCutFor(body);

        /// <summary>Whether the id names a piece authored for the slot.</summary>
        public bool IsAuthoredFor(int pieceId, AppearanceSlot slot)
            => TryGet(pieceId, out var def) && def.Slot == slot;
    }
}
