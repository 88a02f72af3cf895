using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The permanent record of entity ids.
    ///
    /// Content travels between server and client by number — every message says
    /// <c>defId</c>, not a name, because a thousand sightings of a kobold should not
    /// each carry <c>"basic.kobold"</c> — and those numbers come from ScriptableObject
    /// assets rather than being typed into code.
    ///
    /// That is only safe if a number, once it has meant something, always means the
    /// same thing. An asset's GUID is the other way round: <b>it decides</b>. Delete
    /// the file and create another one in its place, or restore the old file beside a
    /// new one, and the new asset carries a different GUID — and so, through
    /// <see cref="EntityDefAsset.OnValidate"/>, a different id. The id carrier for a
    /// <c>FormerlySerializedAs</c> to hang off never enters into it, because the GUID
    /// path never consults it.
    ///
    /// So the numbers are kept here instead, in an asset that only ever grows. It
    /// records, for every id ever handed out, which key it went with — whether or not
    /// that asset still exists — and <see cref="EnsureId"/> checks it before it hands
    /// out a new number. An entry is kept even once its asset is deleted, because the
    /// number it retired is still out there: on a client that has met it, and on any
    /// wire that has carried it. Handing it out again would put two different creatures
    /// under one id, and every saved game and every patch that mentions that number
    /// would mean whichever of them happened to be built.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Definition Registry", fileName = "EntityDefRegistry")]
    public class EntityDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/EntityDefRegistry.asset";

        [SerializeField, Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, and do not delete rows for assets you have removed.")]
        private List<Entry> entries = new List<Entry>();

        [SerializeField, Tooltip("The next id to hand out. Only ever increases.")]
        private int nextId = 1;

        /// <summary>
        /// Given an asset, make sure its id is present and correct in the registry.
        /// Returns <c>true</c> when this corrected or assigned something.
        ///
        /// Nothing ever supplies an id by hand. A brand new asset is invisible to the
        /// one construct — that was the whole point of building the pipeline as assets
        /// — so a number cannot be typed into it the way a constructor could be given
        /// one, and an id is assigned here instead. An asset that already has one keeps
        /// it, and an asset whose file was deleted is still known about.
        /// </summary>
        ///
        /// <remarks>
        /// Called from <see cref="EntityDefAsset.OnValidate"/>, which is why it may
        /// assign rather than leave a placeholder: it does not run in a build, where
        /// nothing would write the number back.
        /// </remarks>
        public bool EnsureId(EntityDefAsset asset)
        {
            if (asset == null) { return false; }

            if (asset.Id > 0) { return RefreshEntry(asset); }

            return Assign(asset);
        }

        private bool Assign(EntityDefAsset asset)
        {
            int id = nextId++;
            asset.AssignId(id);
            entries.Add(new Entry { Id = id, Key = asset.Key, Asset = asset });
            return true;
        }

        /// <summary>
        /// The read-only side of the registry: its own problems, for the validator. Unlike
        /// <see cref="EnsureId"/> this changes nothing — it only notices states this asset must
        /// never be left in, such as an id at or beyond <c>nextId</c>, which would hand the same
        /// number out twice the next time an asset validates. The next assignment would
        /// otherwise say nothing until it had already happened.
        /// </summary>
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
                    problems.Add(
                        $"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out " +
                        $"({nextId}). The next assignment would collide with it.");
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

        private bool RefreshEntry(EntityDefAsset asset)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Id != asset.Id) { continue; }

                if (entries[i].Key == asset.Key && entries[i].Asset == asset) { return false; }

                // The id is recorded for a different asset as well — a deleted file restored from
                // Version Control arrives under a new GUID and gets this asset's old id back.
                // Taking it would leave that other asset still recording this number, so the next
                // one built would be handed it again: two creatures, one id, the situation this
                // registry exists to make impossible. The restored file is the one that must lose
                // its number, not the one that kept it.
                if (entries[i].Asset != null && entries[i].Asset != asset)
                {
                    return Assign(asset);
                }

                Entry entry = entries[i];
                entry.Key = asset.Key;
                entry.Asset = asset;
                entries[i] = entry;
                return true;
            }

            // An id the registry has no entry for. Record it anyway, since leaving it
            // unrecorded would let the next asset be handed the same number.
            entries.Add(new Entry { Id = asset.Id, Key = asset.Key, Asset = asset });
            if (asset.Id >= nextId) { nextId = asset.Id + 1; }
            return true;
        }

        [Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the asset is gone.")]
            public int Id;

            [Tooltip("The key it was assigned to, kept so the ledger reads as a record rather than as a column of integers.")]
            public string Key;

            [Tooltip("The asset itself, or empty if it has since been deleted. A missing one is not an error — the id stays retired either way.")]
            public EntityDefAsset Asset;
        }

        public IReadOnlyList<Entry> Entries => entries;
    }
}
