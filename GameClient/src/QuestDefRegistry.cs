using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    // The keys quest assets are saved under, given ids once: once an id is handed out it is never
    // reassigned or reused, because the same number is in quest logs and saves.
    //
    // The ledger is a record rather than a list: deleting an asset retires its id rather than
    // freeing it.
    //
    // Kept in a ScriptableObject, so a project with no registry simply has no ids yet. If the
    // registry asset itself is lost, ids are handed out again from 1, with the table empty.
    [CreateAssetMenu(menuName = "Prividor/Quest Registry", fileName = "QuestDefRegistry")]
    public class QuestDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/QuestDefRegistry.asset";

        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;
            [Tooltip("The key it was assigned to, kept so the ledger reads as a record rather than as a column of integers.")]
            public string Key;
            [Tooltip("The asset itself, or empty if it has since been deleted. A missing one is not an error — the id stays retired either way.")]
            public QuestDefAsset Asset;
        }

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, and do not delete rows for assets you have removed.")]
        [SerializeField] private List<Entry> entries = new List<Entry>();

        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        public IReadOnlyList<Entry> Entries => entries;

        // The id a key was assigned, without handing one out.
        public bool TryGetId(string key, out int id)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                foreach (Entry entry in entries)
                {
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal)) { id = entry.Id; return true; }
                }
            }
            id = 0;
            return false;
        }

        // The id a key was assigned, handing one out if this is the first time it has been asked
        // about — an already assigned asset keeps its id. Returns whether anything changed, so a
        // caller that saves at the end knows whether it has to.
        public bool EnsureId(QuestDefAsset asset)
        {
            if (asset == null || string.IsNullOrWhiteSpace(asset.Key)) return false;

            if (TryGetId(asset.Key, out int id)) return RefreshEntry(asset);

            entries.Add(new Entry { Id = nextId++, Key = asset.Key, Asset = asset });
            return true;
        }

        // What is wrong with the ledger as it stands — a registry carrying a duplicate would send
        // new entries to numbers something else already has.
        public List<string> Problems()
        {
            var problems = new List<string>();
            var seenIds = new Dictionary<int, string>();
            var seenKeys = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (Entry entry in entries)
            {
                if (entry.Id <= 0)
                {
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                    continue;
                }
                // Not merely a duplicate: an id at or past this is one that has not been handed out
                // yet, and the next EnsureId would give that asset a number something else already
                // has.
                if (entry.Id >= nextId)
                {
                    problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out " +
                        $"({nextId}). The next assignment would collide with it.");
                }
                if (!string.IsNullOrWhiteSpace(entry.Key))
                {
                    if (seenKeys.TryGetValue(entry.Key, out int other))
                        problems.Add($"'{entry.Key}' is recorded twice, as id {other} and id " +
                            $"{entry.Id}. Only the first would ever be found.");
                    else seenKeys.Add(entry.Key, entry.Id);
                }
                if (seenIds.TryGetValue(entry.Id, out string key))
                    problems.Add($"Id {entry.Id} is recorded for both '{key}' and '{entry.Key}'.");
                else
                    seenIds.Add(entry.Id, entry.Key);
            }
            return problems;
        }

        bool RefreshEntry(QuestDefAsset asset)
        {
            for (int index = 0; index < entries.Count; index++)
            {
                if (!string.Equals(entries[index].Key, asset.Key, StringComparison.Ordinal)) continue;
                if (entries[index].Asset == asset) return false;
                Entry entry = entries[index];
                entry.Asset = asset;
                entries[index] = entry;
                return true;
            }
            return false;
        }
    }
}
