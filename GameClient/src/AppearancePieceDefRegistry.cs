using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    // Assets/Content/AppearancePieceDefRegistry.asset — the book of record for
    // wardrobe garments' numeric ids, kept by the editor.
    //
    // Append only: a piece's number, once handed out, is never changed or
    // reused.
    [CreateAssetMenu(menuName = "Glimgoria/Appearance Piece Registry",
        fileName = "AppearancePieceDefRegistry")]
    public class AppearancePieceDefRegistry : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;

            [Tooltip("The key it was assigned to, kept so the ledger reads as a record "
                + "rather than as a column of integers.")]
            public string Key;

            [Tooltip("The asset itself, or empty if it has since been deleted. A missing "
                + "one is not an error — the id stays retired either way.")]
            public AppearancePieceDefAsset Asset;
        }

        public const string AssetPath
            = "Assets/Content/AppearancePieceDefRegistry.asset";

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder "
            + "this by hand, and do not delete rows for assets you have removed.")]
        [SerializeField] private List<Entry> entries
            = new List<Entry>();

        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        public IReadOnlyList<Entry> Entries => entries;

        // Gives an asset its id if it does not have one, and refreshes the book's
        // record of it if it does. Returns true if anything changed and the
        // caller should save.
        //
        // An asset that already carries a number keeps it, so renaming the key
        // or moving the file cannot renumber it and cannot free its number for
        // reuse.
        public bool EnsureId(AppearancePieceDefAsset asset)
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

        private bool Assign(AppearancePieceDefAsset asset)
        {
            int assigned = nextId++;
            asset.AssignId(assigned);

            entries.Add(new Entry
            {
                Id = assigned,
                Key = asset.Key,
                Asset = asset
            });

            return true;
        }

        // Every inconsistency in the ledger itself: ids below 1, ids at or past
        // the next id to hand out, and ids recorded twice.
        public List<string> Problems()
        {
            var result = new List<string>();
            var seen = new Dictionary<int, string>();

            foreach (Entry entry in entries)
            {
                if (entry.Id <= 0)
                {
                    result.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                    continue;
                }

                if (entry.Id >= nextId)
                {
                    result.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out "
                        + $"({nextId}). The next assignment would collide with it.");
                }

                if (seen.TryGetValue(entry.Id, out string other))
                {
                    result.Add($"Id {entry.Id} is recorded for both '{other}' and '{entry.Key}'.");
                    continue;
                }

                seen.Add(entry.Id, entry.Key);
            }

            return result;
        }

        private bool RefreshEntry(AppearancePieceDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id)
                {
                    continue;
                }

                if (entries[i].Key == asset.Key
                    && entries[i].Asset == asset)
                {
                    return false;
                }

                // Another asset already owns this number. Keep the number with
                // whichever asset is already booked under it and issue a new
                // one to this one.
                if (entries[i].Asset != null
                    && entries[i].Asset != asset)
                {
                    return Assign(asset);
                }

                Entry updated = entries[i];
                updated.Key = asset.Key;
                updated.Asset = asset;
                entries[i] = updated;

                return true;
            }

            entries.Add(new Entry
            {
                Id = asset.Id,
                Key = asset.Key,
                Asset = asset
            });

            if (asset.Id >= nextId)
            {
                nextId = asset.Id + 1;
            }

            return true;
        }
    }
}
