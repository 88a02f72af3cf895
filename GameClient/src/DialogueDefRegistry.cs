using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The stable-integer record of every conversation, persisted in save files.
    /// </summary>
    /// <remarks>
    /// A dialogue's save is the integer from <see cref="DialogueDefAsset.Id"/>, and an integer
    /// names whatever it named on the day it was written. Sorting could keep that true while
    /// nobody added a conversation, and this keeps it true when somebody does — so an id must be
    /// written down before the first save that depends on it, and this is where it is written.
    ///
    /// Append-only: a new conversation gets the next number and an existing row is never edited.
    /// The file exists so that renaming the asset cannot silently change what an id refers to.
    /// </remarks>
    [CreateAssetMenu(menuName = "Glimgoria/Dialogue Registry", fileName = "DialogueDefRegistry")]
    public class DialogueDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/DialogueDefRegistry.asset";

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, "
               + "and do not delete rows for assets you have removed.")]
        [SerializeField] private List<Entry> entries = new List<Entry>();
        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;
            [Tooltip("The key it was assigned to, kept so the ledger reads as a record rather than as a column of integers.")]
            public string Key;
            [Tooltip("The asset itself, or empty if it has since been deleted. A missing one is not an error — the id stays retired either way.")]
            public DialogueDefAsset Asset;
        }

        public IReadOnlyList<Entry> Entries => entries;

        public bool TryGetId(string key, out int id)
        {
            if (!string.IsNullOrWhiteSpace(key))
                foreach (var entry in entries)
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    {
                        id = entry.Id;
                        return true;
                    }
            id = 0;
            return false;
        }

        /// <summary>Returns the id for an asset's key, recording a new one if it has none.</summary>
        public bool EnsureId(DialogueDefAsset asset)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.Key)) return false;
            if (TryGetId(asset.Key, out _)) return RefreshEntry(asset);

            entries.Add(new Entry { Id = nextId++, Key = asset.Key, Asset = asset });
            return true;
        }

        public List<string> Problems()
        {
            var problems = new List<string>();
            var idToKey = new Dictionary<int, string>();
            var keys = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var entry in entries)
            {
                if (entry.Id <= 0)
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                else
                {
                    if (entry.Id >= nextId)
                        problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out "
                                   + $"({nextId}). The next assignment would collide with it.");

                    if (!string.IsNullOrWhiteSpace(entry.Key))
                    {
                        if (keys.TryGetValue(entry.Key, out int existing))
                            problems.Add($"'{entry.Key}' is recorded twice, as id {existing} and id "
                                       + $"{entry.Id}. Only the first would ever be found.");
                        else keys.Add(entry.Key, entry.Id);
                    }

                    if (idToKey.TryGetValue(entry.Id, out string other))
                        problems.Add($"Id {entry.Id} is recorded for both '{other}' and '{entry.Key}'.");
                    else idToKey.Add(entry.Id, entry.Key);
                }
            }

            return problems;
        }

        private bool RefreshEntry(DialogueDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Key, asset.Key, StringComparison.Ordinal))
                {
                    if (entries[i].Asset != asset)
                    {
                        var updated = entries[i];
                        updated.Asset = asset;
                        entries[i] = updated;
                        return true;
                    }
                    return false;
                }
            return false;
        }
    }
}
