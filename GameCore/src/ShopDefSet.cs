/*
 * Checks a batch of shop definitions when it is built, then offers lookup by id and iteration in
 * ascending id order. A null array is treated as empty. A null entry, an id below 1 or a repeated
 * id throws ArgumentException, so every set that does get built has unique positive ids.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Every <see cref="ShopDef"/> the client knows, keyed by id.
    /// </summary>
    public sealed class ShopDefSet
    {
        /// <summary>
        /// A set holding no shop.
        /// </summary>
        public static readonly ShopDefSet Empty = new ShopDefSet(Array.Empty<ShopDef>());

        private readonly Dictionary<int, ShopDef> _byId;
        private readonly ShopDef[] _ordered;

        public ShopDefSet(ShopDef[] defs)
        {
            defs = defs ?? Array.Empty<ShopDef>();
            _byId = new Dictionary<int, ShopDef>(defs.Length);
            foreach (ShopDef def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Shop set holds a null definition.", nameof(defs));
                }
                if (def.Id <= 0)
                {
                    throw new ArgumentException($"Shop '{def.Key}' has id {def.Id}; ids are assigned by the registry and start at 1.", nameof(defs));
                }
                // When an id repeats, the first definition with it is the one named in the message
                // beside the new one.
                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException(
                        $"Shops '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                        nameof(defs));
                }
                _byId.Add(def.Id, def);
            }

            // The sort works on a copy, so the caller's array keeps its order. At then indexes by
            // id no matter how the input was arranged.
            _ordered = new ShopDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));
        }

        /// <summary>
        /// How many shops the set holds.
        /// </summary>
        public int Count { get { return _ordered.Length; } }

        /// <summary>
        /// The definition at <paramref name="index"/> in id order.
        /// </summary>
        public ShopDef At(int index)
        {
            // An index outside 0 to Count - 1 throws as any array access does.
            return _ordered[index];
        }

        public bool TryGet(int shopId, out ShopDef def)
        {
            // An unknown id returns false with def set to null.
            return _byId.TryGetValue(shopId, out def);
        }
    }
}
