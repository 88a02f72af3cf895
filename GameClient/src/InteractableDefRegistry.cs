using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The owner of interactable ids. There is one of these in the project, and
    /// it is the only place a numeric id is ever written down.
    ///
    /// Everything else refers to an asset. The server's database and the wire
    /// carry the number, but a designer never types one: assets are assigned
    /// from here and the assignment is then frozen into <c>id</c> on the asset,
    /// so the number cannot change underneath a database that already refers
    /// to it.
    ///
    /// Append only, and never reuse a number: a deleted asset's id stays in
    /// the ledger forever. Reusing one would let saved data keep working while
    /// silently meaning a different sort of fishing spot.
    /// </summary>
    [CreateAssetMenu(menuName = Menu.Root + "Interactable/Definition Registry",
                     fileName = "InteractableDefRegistry")]
    public class InteractableDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/InteractableDefRegistry.asset";

        [System.Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the " +
                     "asset is gone.")]
            public int Id;

            [Tooltip("The key it was assigned to, kept so the ledger reads as " +
                     "a record rather than as a column of integers.")]
            public string Key;

            [Tooltip("The asset itself, or empty if it has since been deleted. " +
                     "A missing one is not an error — the id stays retired " +
                     "either way.")]
            public InteractableDefAsset Asset;
        }

        [Tooltip("Every id ever handed out. Append only — do not edit or " +
                 "reorder this by hand, and do not delete rows for assets you " +
                 "have removed.")]
        [SerializeField] private List<Entry> entries = new List<Entry>();

        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>
        /// Gives an unregistered asset its id, and keeps the ledger current.
        ///
        /// An asset that already has an id is recorded at that number: a new
        /// entry if the ledger has none for it, or the entry repointed at it if
        /// the entry's asset is gone. An asset whose number the ledger holds for
        /// a different asset that still exists — a duplicate — is given a new
        /// id instead. Returns true when anything changed.
        /// </summary>
        public bool EnsureId(InteractableDefAsset asset)
        {
            if (asset == null) return false;
            if (asset.Id > 0) return RefreshEntry(asset);
            return Assign(asset);
        }

        private bool Assign(InteractableDefAsset asset)
        {
            int assigned = nextId++;
            asset.AssignId(assigned);
            entries.Add(new Entry { Id = assigned, Key = asset.Key, Asset = asset });
            return true;
        }

        /// <summary>
        /// The ledger's own inconsistencies: ids below 1, ids at or beyond the
        /// next one to hand out, and ids recorded twice.
        /// </summary>
        public List<string> Problems()
        {
            var problems = new List<string>();
            var claims = new Dictionary<int, string>();
            foreach (Entry entry in entries)
            {
                if (entry.Id <= 0)
                {
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                    continue;
                }

                if (entry.Id >= nextId)
                {
                    problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to " +
                                 $"hand out ({nextId}). The next assignment would collide with it.");
                }

                if (claims.TryGetValue(entry.Id, out string first))
                {
                    problems.Add($"Id {entry.Id} is recorded for both '{first}' and '{entry.Key}'.");
                    continue;
                }
                claims.Add(entry.Id, entry.Key);
            }

            return problems;
        }

        private bool RefreshEntry(InteractableDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id) continue;

                if (entries[i].Key == asset.Key && entries[i].Asset == asset) return false;

                // The entry belongs to another asset that still exists — which
                // is what duplicating produces, since the copy takes the
                // source's id along with everything else. The copy gets a
                // number of its own.
                if (entries[i].Asset != null && entries[i].Asset != asset)
                    return Assign(asset);

                Entry claimed = entries[i];
                claimed.Key = asset.Key;
                claimed.Asset = asset;
                entries[i] = claimed;
                return true;
            }

            entries.Add(new Entry { Id = asset.Id, Key = asset.Key, Asset = asset });
            if (asset.Id >= nextId) nextId = asset.Id + 1;
            return true;
        }
    }
}
