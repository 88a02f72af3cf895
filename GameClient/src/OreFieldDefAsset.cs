/*
 * Defines an ore field in the editor and turns it into the core OreFieldDef that the simulation
 * reads. Each row pairs a gather vein with a draw weight and a per-person share. Validate checks
 * the rows, the count and the timing. ToCoreDef then drops empty rows and converts the average
 * stay from seconds into ticks. The field offers no interaction options of its own.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// An area whose veins move around inside it: it holds a few veins at once on
    /// its spots and moves each on to another spot after a while.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Interactable/Ore Field", fileName = "NewOreField")]
    public class OreFieldDefAsset : InteractableDefAsset
    {
        /// <summary>
        /// Passed to the core def unchanged; Validate only rejects values below 1 and does not
        /// compare this against the number of spots.
        /// </summary>
        [Tooltip("How many of this field's spots hold a vein at once. Fewer than the field has"
            + " spots, or the veins have nowhere new to move to — the server says so at startup.")]
        [SerializeField] private int liveAtOnce = 3;

        [Tooltip("How long a vein stays on its spot before it moves to another, on average, in"
            + " seconds. Each stay is a quarter either side of this, so veins dealt together do"
            + " not move together. Anybody mining one when it moves is stopped and told.")]
        [SerializeField] private float staySeconds = 180f;

        [Tooltip("What this field deals. At least one.")]
        [SerializeField] private List<VeinRow> veins = new();

        public override InteractableBehaviour Behaviour => InteractableBehaviour.OreField;

        /// <summary>
        /// One shared empty array, so every read of Options returns the same instance without
        /// allocating.
        /// </summary>
        static readonly InteractionOption[] Nothing = new InteractionOption[0];
        public override IReadOnlyList<InteractionOption> Options => Nothing;
        protected override bool OffersNothingOnPurpose => true;

        public IReadOnlyList<VeinRow> Veins => veins;

        /// <summary>The first dealt vein, for a caller wanting one place to stand on this field.</summary>
        public GatherDefAsset FirstVein
        {
            get
            {
                // Rows are scanned in order, skipping null rows and rows with no vein: rows [null,
                // {vein = none}, {copper}] give copper, and a list with no usable row gives null.
                for (int i = 0; i < veins.Count; i++)
                    if (veins[i] != null && veins[i].vein != null) return veins[i].vein;
                return null;
            }
        }

        public override InteractableDef ToCoreDef()
        {
            // The capacity is an upper bound, since skipped rows add nothing.
            var entries = new List<OreFieldVein>(veins.Count);
            for (int i = 0; i < veins.Count; i++)
            {
                var row = veins[i];
                // Skipping empty rows here lets an asset that would fail Validate still convert;
                // the entries array is then shorter than the row list.
                if (row == null || row.vein == null) continue;
                entries.Add(new OreFieldVein(row.vein.Id, row.weight, row.share));
            }

            // At a tick rate of 20, the default 180 s becomes 3600 ticks. Max(1) keeps a tiny
            // positive stay from rounding down to zero, as 0.01 s would (0.2 rounds to 0, raised
            // to 1).
            int stay = Mathf.Max(1, Mathf.RoundToInt(staySeconds * SimConstants.TickRate));

            return new OreFieldDef(Id, Key, DisplayName, entries.ToArray(), liveAtOnce, stay);
        }

        public override string Validate()
        {
            // Base errors are reported first, so the field checks only run on a def the base
            // accepts.
            string error = base.Validate();
            if (error != null) return error;

            if (!Requirement().IsEmpty || !QuestGate().IsEmpty)
                return "has a level or quest requirement, which a field cannot use — a spot is whatever"
                    + " vein is dealt to it, and the vein's own requirement is the one asked. Put it on"
                    + " the vein.";

            if (veins.Count == 0) return "deals nothing. Add at least one vein.";
            // The cap is 16 rows, counted before empty rows are dropped, so empty rows count
            // toward it.
            if (veins.Count > 16)
                return $"deals {veins.Count} veins, and a field may deal at most {16}.";

            // Only the first bad row is reported, numbered from 1 to match what the inspector
            // shows.
            for (int i = 0; i < veins.Count; i++)
            {
                var row = veins[i];
                if (row == null || row.vein == null)
                    return $"has an empty row {i + 1}. Pick a vein or remove the row.";

                string name = row.vein.DisplayName;
                if (row.vein.Id <= 0)
                    return $"deals '{row.vein.name}', which has no id yet. Run"
                        + " Glimgoria > Assign Missing Definition Ids.";

                // A vein with a still-fishing Spot set is rejected outright, whatever its other
                // fields hold.
                if (row.vein.Spot != null)
                    return $"deals '{name}', which is a still-fishing place and not a vein you stand at.";

                if (row.weight < 1)
                    return $"deals '{name}' at weight {row.weight}, so it would never be dealt. "
                        + "Use 1 or more, or remove the row.";
                if (row.share < 1)
                    return $"gives each person a share of {row.share} of '{name}', so nobody could mine it. "
                        + "Use 1 or more.";
            }

            // These checks run only after every row passes, so a row error hides a bad liveAtOnce
            // or stay.
            if (liveAtOnce < 1)
                return $"holds {liveAtOnce} veins at once, so it would deal nothing. Use 1 or more.";
            if (staySeconds <= 0f)
                return $"moves its veins on every {staySeconds}s, which would be every tick. "
                    + "Give it a real stay.";

            return null;
        }

        /// <summary>
        /// One vein a field may deal, with the two numbers its draw and its take are about: how
        /// often against the others and how many each person gets from one of these before it is
        /// dry for them.
        /// </summary>
        [System.Serializable]
        public class VeinRow
        {
            [Tooltip("The vein: a Gather spot whose skill is Mining — what it pays, how often,"
                + " which pickaxe and which level are all on its own page. It needs a Look there,"
                + " which is what appears at the spot.")]
            public GatherDefAsset vein;

            [Tooltip("How often this vein is dealt against the others here. Copper at 3 beside"
                + " tin at 1 is dealt three times as often.")]
            public int weight = 1;

            [Tooltip("How many payouts each person takes from one of these before it is dry for them. It stays"
                + " full for everybody else, and a vein dealt again is a full share. A deeper field can deal the"
                + " same vein holding more.")]
            public int share = 5;
        }
    }
}
