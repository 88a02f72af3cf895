using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    // The authoring ledger of StationPartDefAsset ids: every id ever handed out, and the next one.
    [CreateAssetMenu(menuName = "Prividor/Fishing/Station Part Registry", fileName = "StationPartDefRegistry")]
    public class StationPartDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/StationPartDefRegistry.asset";

        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;
            [Tooltip("The key it was assigned to, kept so the ledger reads as a record rather than as a column of integers.")]
            public string Key;
            [Tooltip("The asset itself, or empty if it has since been deleted. A missing one is not an "
                     + "error — the id stays retired either way.")]
            public StationPartDefAsset Asset;
        }

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, and do not "
                 + "delete rows for assets you have removed.")]
        [SerializeField] private List<Entry> entries = new List<Entry>();
        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        public IReadOnlyList<Entry> Entries => entries;

        // The asset's id if it has one, otherwise the next free for it. False when nothing changed, so
        // an open asset is not left dirty over an assignment that already existed.
        public bool EnsureId(StationPartDefAsset asset)
        {
            if (asset == null)
            {
                return false;
            }

            if (asset.Id > 0)
            {
                return RefreshEntry(asset);
            }

            return Assign(asset);
        }

        private bool Assign(StationPartDefAsset asset)
        {
            int assigned = nextId++;
            asset.AssignId(assigned);
            entries.Add(new Entry { Id = assigned, Key = asset.Key, Asset = asset });
            return true;
        }

        public List<string> Problems()
        {
            List<string> problems = new List<string>();
            Dictionary<int, string> seen = new Dictionary<int, string>();
            foreach (Entry entry in entries)
            {
                if (entry.Id <= 0)
                {
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                    continue;
                }

                if (entry.Id >= nextId)
                {
                    problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out "
                        + $"({nextId}). The next assignment would collide with it.");
                }

                if (seen.TryGetValue(entry.Id, out string earlier))
                {
                    problems.Add($"Id {entry.Id} is recorded for both '{earlier}' and '{entry.Key}'.");
                }
                else
                {
                    seen.Add(entry.Id, entry.Key);
                }
            }

            return problems;
        }

        // Brings the ledger row of an asset that already has an id up to date: a copy whose id another
        // live asset holds gets a fresh id, and an id the ledger never saw is recorded.
        private bool RefreshEntry(StationPartDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id)
                {
                    continue;
                }

                if (entries[i].Key == asset.Key && entries[i].Asset == asset)
                {
                    return false;
                }

                if (entries[i].Asset != null && entries[i].Asset != asset)
                {
                    // Another live asset already holds this id, so this one is a duplicated copy.
                    return Assign(asset);
                }

                Entry updated = entries[i];
                updated.Key = asset.Key;
                updated.Asset = asset;
                entries[i] = updated;
                return true;
            }

            entries.Add(new Entry { Id = asset.Id, Key = asset.Key, Asset = asset });
            if (asset.Id >= nextId)
            {
                nextId = asset.Id + 1;
            }

            return true;
        }
    }
}
