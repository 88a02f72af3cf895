/*
 * Indexes quest definitions by id and by key, ignoring letter case in keys, and keeps a copy
 * sorted by id for positional access. The constructor checks the whole input first and throws on a
 * null entry, an id below 1 or a repeated id, so later lookups can rely on unique positive ids.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The authored quest definitions, by id and by key.
    /// </summary>
    public sealed class QuestDefSet
    {
        /// <summary>
        /// Shared instance with no quests; nothing changes a set once it is built.
        /// </summary>
        public static readonly QuestDefSet Empty = new QuestDefSet(Array.Empty<QuestDef>());

        public QuestDefSet(QuestDef[] defs)
        {
            defs = defs ?? Array.Empty<QuestDef>();
            _byId = new Dictionary<int, QuestDef>(defs.Length);
            _byKey = new Dictionary<string, QuestDef>(defs.Length, StringComparer.OrdinalIgnoreCase);

            foreach (var def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Quest set holds a null definition.", nameof(defs));
                }
                if (def.Id <= 0)
                {
                    throw new ArgumentException(
                        $"Quest '{def.Key}' has id {def.Id}; ids are assigned by the registry and start at 1.",
                        nameof(defs));
                }
                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException(
                        $"Quests '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.",
                        nameof(defs));
                }
                _byId.Add(def.Id, def);

                // The first definition with a key wins.
                if (def.Key.Length > 0 && !_byKey.ContainsKey(def.Key))
                {
                    // An empty key is never indexed, and a later definition whose key differs from
                    // an earlier one only in letter case can be reached by id alone.
                    _byKey.Add(def.Key, def);
                }
            }

            _ordered = new QuestDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            // Sorting a copy leaves the caller's array order untouched, and because ids are unique
            // by now the order is fully determined: ids 3, 1, 2 read back through At as 1, 2, 3.
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));
        }

        public int Count => _ordered.Length;

        // Indexed access runs in id order regardless of asset order.
        public QuestDef At(int index) => _ordered[index];

        public bool TryGet(int questId, out QuestDef def) => _byId.TryGetValue(questId, out def);
        public bool TryGetByKey(string key, out QuestDef def)
        {
            if (string.IsNullOrEmpty(key))
            {
                def = null;
                return false;
            }
            return _byKey.TryGetValue(key, out def);
        }

        private readonly Dictionary<int, QuestDef> _byId;
        private readonly Dictionary<string, QuestDef> _byKey;
        private readonly QuestDef[] _ordered;
    }
}
