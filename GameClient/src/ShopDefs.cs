using System.Collections.Generic;
using UnityEngine;
using GameCore;

namespace GameClient
{

    /// <summary>
    /// A merchant, authored: a markup, a currency and a list of stock. Its numeric id is handed out by
    /// <see cref="ShopDefRegistry"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Shop", fileName = "NewShop")]
    public class ShopDefAsset : ScriptableObject
    {
        [Tooltip("The authored identity, such as shop.general_store. Lower case, dotted, and stable — this " +
                 "is what a designer reads. The numeric id is assigned by the registry so that nobody ever " +
                 "types one.")]
        [SerializeField] private string key = "";

        [Tooltip("What goes at the top of the window — 'General Store', 'Fishmonger'.")]
        [SerializeField] private string displayName = "";

        [Tooltip("What this merchant charges, as a percentage of an item's value. 100 is at cost; 300 is " +
                 "triple. It applies to BUYING only — the shop always pays an item's plain value when you " +
                 "sell, so this number is the whole of the spread.")]
        [SerializeField] private int markupPercent = 100;

        [Tooltip("What is on the shelf. Stock is infinite, and every item here needs a value above 0 or it " +
                 "would be free. What the merchant will BUY is not listed here — it will take anything with " +
                 "a value above 0.")]
        [SerializeField] private List<ItemDefAsset> stock = new List<ItemDefAsset>();

        [Tooltip("What this merchant deals in. Coins, almost always. It must be a stackable item, or a " +
                 "player could only ever hold one coin per bag slot.")]
        [SerializeField] private ItemDefAsset currency;

        [SerializeField, HideInInspector] private int id;

        public int Id => id;
        public string Key => key;
        internal void AssignId(int assigned) => id = assigned;

        public ShopDef ToCoreDef()
        {
            var stockIds = new List<int>(stock.Count);
            foreach (var item in stock)
            {
                if (item != null && item.Id > 0) stockIds.Add(item.Id);
            }

            return new ShopDef(
                id, key, displayName,
                currency != null ? currency.Id : 0,
                markupPercent,
                stockIds.ToArray());
        }

        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "has no key. Give it something like 'shop.general_store'.";
            }

            if (id <= 0)
            {
                return "has no id. Run Glimgoria > Assign Missing Definition Ids, or re-create it from the " +
                       "Assets > Create menu.";
            }

            if (string.IsNullOrWhiteSpace(displayName))
                return "has no display name, so its window would open with a blank title.";

            if (currency == null)
                return "has no currency item, so nothing could be bought from it or sold to it.";

            if (!currency.Stackable)
                return $"trades in '{currency.name}', which is not stackable — a player could hold one " +
                       "coin per bag slot, so any price above 30 would be unpayable.";

            if (markupPercent <= 0)
                return $"has a markup of {markupPercent}%, which would make its stock free. " +
                       $"Use {100} for at-cost, or more for a margin.";

            if (stock.Count > 64)
                return $"stocks {stock.Count} items, more than the " +
                       $"{64} the definition file carries.";

            var seen = new HashSet<int>();
            for (int i = 0; i < stock.Count; i++)
            {
                var item = stock[i];
                if (item == null)
                    return $"has an empty row at position {i + 1} in its stock. Remove it, or " +
                           "point it at an item.";
                if (item.Id <= 0)
                    return $"stocks '{item.name}', which has no id. Run Glimgoria > Assign Missing " +
                           "Definition Ids.";
                if (item.Value <= 0)
                    return $"stocks '{item.name}', which has a value of 0 and would therefore be free. " +
                           "Give it a value, or take it off the shelf.";
                if (!seen.Add(item.Id))
                    return $"stocks '{item.name}' twice. Remove one of the rows.";
            }

            return null;
        }
    }

    /// <summary>
    /// Holds every <see cref="ShopDefAsset"/>, and is the only thing allowed to say what a shop's numeric id
    /// is. The same contract as <see cref="SkillDefRegistry"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Shop Registry", fileName = "ShopDefRegistry")]
    public class ShopDefRegistry : ScriptableObject
    {
        /// <summary>
        /// Where the asset is written.
        /// </summary>
        public const string AssetPath = "Assets/Content/ShopDefRegistry.asset";

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, and do not " +
                 "delete rows for assets you have removed.")]
        [SerializeField] private List<ShopDefRegistry.Entry> entries = new List<ShopDefRegistry.Entry>();

        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        [System.Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;

            [Tooltip("The key it was assigned to, kept so the ledger reads as a record rather than as a " +
                     "column of integers.")]
            public string Key;

            [Tooltip("The asset itself, or empty if it has since been deleted. A missing one is not an " +
                     "error — the id stays retired either way.")]
            public ShopDefAsset Asset;
        }

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>
        /// Gives <paramref name="asset"/> its id if it has none, and repairs the ledger if the asset was
        /// moved or its key was reworded since. Returns true when this wrote anything.
        /// </summary>
        public bool EnsureId(ShopDefAsset asset)
        {
            if (asset == null) return false;
            return asset.Id > 0 ? RefreshEntry(asset) : Assign(asset);
        }

        private bool Assign(ShopDefAsset asset)
        {
            int taken = nextId++;
            asset.AssignId(taken);
            entries.Add(new Entry {Id = taken, Key = asset.Key, Asset = asset});
            return true;
        }

        /// <summary>
        /// Everything wrong with the ledger itself, as sentences. Empty when it is sound.
        /// </summary>
        public List<string> Problems()
        {
            var problems = new List<string>();
            var ids = new Dictionary<int, string>();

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
                if (ids.TryGetValue(entry.Id, out var other))
                {
                    problems.Add($"Id {entry.Id} is recorded for both '{other}' and '{entry.Key}'.");
                    continue;
                }
                ids.Add(entry.Id, entry.Key);
            }

            return problems;
        }

        private bool RefreshEntry(ShopDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id) continue;
                if (entries[i].Key == asset.Key && entries[i].Asset == asset) return false;

                // The id has moved off an asset that still exists, which means it was duplicated.
                // The copy keeps its id, and a fresh one goes to whatever rides on it next.
                if (entries[i].Asset != null && entries[i].Asset != asset)
                {
                    return Assign(asset);
                }

                var moved = entries[i];
                moved.Key = asset.Key;
                moved.Asset = asset;
                entries[i] = moved;
                return true;
            }

            // An id at hand, but no row with it — the ledger was cleared. Re-record rather than mint a
            // new one, which would strand whatever saved game files still carry this one.
            entries.Add(new Entry {Id = asset.Id, Key = asset.Key, Asset = asset});
            if (asset.Id >= nextId) nextId = asset.Id + 1;
            return true;
        }
    }
}
