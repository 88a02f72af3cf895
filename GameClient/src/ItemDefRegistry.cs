using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The ledger of every id ever handed out to an <see cref="ItemDefAsset"/>.
    ///
    /// An id baked from an asset's position in a list renumbers every row
    /// after an insertion and says nothing about it, and the characters, wallets and definition
    /// files that still carry the old numbers meet another item's meaning. An id assigned
    /// here is recorded here and never changes again — not when another asset is added,
    /// removed or moved — because the files on each side of the wire disagree until they
    /// update together, and a number that shifted under them would be the same quiet, wrong
    /// answer.
    ///
    /// The fields are private and serialised only so that the inspector will hold the values
    /// across an editor restart. They are deliberately not exposed: nothing outside this class
    /// should be able to load an old value over a new one.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Item Registry", fileName = "ItemDefRegistry")]
    public class ItemDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/ItemDefRegistry.asset";

        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;
            [Tooltip("The key it was assigned to, kept so the ledger reads as a record " +
                     "rather than as a column of integers.")]
            public string Key;
            [Tooltip("The asset itself, or empty if it has since been deleted. " +
                     "A missing one is not an error — the id stays retired either way, and " +
                     "characters may well still be carrying it.")]
            public ItemDefAsset Asset;
        }

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, " +
                 "and do not delete rows for assets you have removed.")]
        [SerializeField] private List<Entry> entries = new();

        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>Assigns an id to a new asset, or refreshes the key recorded for an old one.</summary>
        public bool EnsureId(ItemDefAsset asset)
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

        private bool Assign(ItemDefAsset asset)
        {
            var next = nextId++;
            asset.AssignId(next);
            entries.Add(new Entry { Id = next, Key = asset.Key, Asset = asset });
            return true;
        }

        public List<string> Problems()
        {
            var problems = new List<string>();
            var seen = new Dictionary<int, string>();

            foreach (var entry in entries)
            {
                if (entry.Id <= 0)
                {
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                    continue;
                }

                if (entry.Id >= nextId)
                {
                    problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out " +
                                 $"({nextId}). The next assignment would collide with it.");
                }

                if (seen.TryGetValue(entry.Id, out var other))
                {
                    problems.Add($"Id {entry.Id} is recorded for both '{other}' and '{entry.Key}'.");
                    continue;
                }

                seen.Add(entry.Id, entry.Key);
            }

            return problems;
        }

        private bool RefreshEntry(ItemDefAsset asset)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id)
                {
                    continue;
                }

                if (entries[i].Key == asset.Key && entries[i].Asset == asset)
                {
                    return false;
                }

                // Two assets carrying one id means one of them was duplicated. The duplicate is
                // the one that cannot keep its identity, so it is the one that moves on to a new id.
                if (entries[i].Asset != null && entries[i].Asset != asset)
                {
                    return Assign(asset);
                }

                var entry = entries[i];
                entry.Key = asset.Key;
                entry.Asset = asset;
                entries[i] = entry;
                return true;
            }

            // The asset carries an id the ledger has not seen — it was moved between files, or
            // the ledger was only ever a subset. Record it; otherwise a later assignment could
            // hand the same number to something else.
            entries.Add(new Entry { Id = asset.Id, Key = asset.Key, Asset = asset });
            if (asset.Id >= nextId)
            {
                nextId = asset.Id + 1;
            }

            return true;
        }
    }
}
