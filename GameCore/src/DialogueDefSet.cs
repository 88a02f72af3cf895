/*
 * Indexes dialogue definitions by id and keeps a copy sorted by ascending id. Construction rejects
 * the whole array if any entry is null, has an id below 1, or repeats an id. TryGet answers by id,
 * while Count and At walk the sorted copy by position.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Every dialogue of a game, indexed once, in id order. Immutable after construction; every query only reads.
    /// </summary>
    public sealed class DialogueDefSet
    {
        public static readonly DialogueDefSet Empty = new DialogueDefSet(Array.Empty<DialogueDef>());

        private readonly Dictionary<int, DialogueDef> _byId;
        private readonly DialogueDef[] _ordered;

        public DialogueDefSet(DialogueDef[] defs)
        {
            // A null array gives a set with no dialogues rather than an exception.
            defs = defs ?? Array.Empty<DialogueDef>();

            _byId = new Dictionary<int, DialogueDef>(defs.Length);
            foreach (var def in defs)
            {
                if (def == null)
                    throw new ArgumentException("Dialogue set holds a null definition.", nameof(defs));
                if (def.Id <= 0)
                    throw new ArgumentException(
                        $"Dialogue '{def.Key}' has id {def.Id}; ids are assigned by the registry and start at 1.", nameof(defs));
                if (_byId.ContainsKey(def.Id))
                    throw new ArgumentException(
                        $"Dialogues '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. " +
                        "Ids are assigned once and never reused — the registry asset has been edited by hand.", nameof(defs));
                _byId.Add(def.Id, def);
            }

            _ordered = new DialogueDef[defs.Length];
            // Sorting a copy leaves the caller's array in its given order, so input ids 3, 1, 2
            // make At(0) return id 1.
            Array.Copy(defs, _ordered, defs.Length);
            Array.Sort(_ordered, static (a, b) => a.Id.CompareTo(b.Id));
        }

        public int Count => _ordered.Length;

        public DialogueDef At(int index) => _ordered[index];

        public bool TryGet(int dialogueId, out DialogueDef def) => _byId.TryGetValue(dialogueId, out def);
    }
}
