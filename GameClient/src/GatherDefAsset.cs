using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Something a character works at to gain a skill: a vein, a patch of reeds.
    ///
    /// No gameplay-meaning class of any of these exists — there is no
    /// MiningSpot, nothing that knows what a pickaxe is. What differs between
    /// one asset and the next is which skill it pays, how much, and how often.
    /// Making a herb patch is an asset, not a code change.
    /// </summary>
    [CreateAssetMenu(menuName = Menu.Root + "Interactable/Gather",
                     fileName = "NewGatherDef")]
    public class GatherDefAsset : InteractableDefAsset
    {
        [Tooltip("Which skill the experience lands in.")]
        [SerializeField] private SkillId skill = SkillId.Fishing;

        [Tooltip("How much experience, per payout.")]
        [SerializeField] private int xp = 1;

        [Tooltip("Seconds between payouts. Converted to ticks at bake time, " +
                 "because the server counts in the simulation's clock — a " +
                 "stuttering server then pays out exactly what a smooth one does.")]
        [SerializeField] private float intervalSeconds = 2f;

        [Tooltip("What a payout produces, or none for experience alone. " +
                 "Leaving it empty is a supported thing to author rather than " +
                 "an unfinished asset — it is exactly how every gather spot " +
                 "behaved before items existed.")]
        [SerializeField] private ItemDefAsset yieldItem;

        [Tooltip("How many of it, per payout. Ignored when there is no yield.")]
        [SerializeField] private int yieldQuantity = 1;

        [Header("Tool")]
        [Tooltip("The kind of tool you must have — worn, or in your bag — to " +
                 "work here: Pickaxe for a vein, Fishing Rod for a fishing " +
                 "spot. ANY piece of that kind does; which kind a piece is " +
                 "comes off its gear class. Asked when you press the key and " +
                 "again every tick, so putting it away stops you, and one " +
                 "from the bag is drawn in the hand while you work. None for " +
                 "bare hands.")]
        [SerializeField] private ToolKind requiredToolKind;

        [Header("Still fishing")]
        [Tooltip("The ripples on the water that show where the fish are — a " +
                 "Fishing Spot entity. Set, and this place becomes a " +
                 "still-fishing spot that MOVES: one spot is kept on the water " +
                 "somewhere inside the placement's circle, people fish AT it " +
                 "with the cast and the float, and it moves on after the stay " +
                 "below. The placement itself then offers nothing — it is only " +
                 "the area. Empty is a gather place you stand at, which is how " +
                 "every one behaved before still fishing.")]
        [SerializeField] private FishingSpotDefAsset spot;

        [Tooltip("How long a spot stays in one place before it moves on, on " +
                 "average, in seconds. Each stay is a quarter either side of " +
                 "this, so two spots do not move together. Ignored without a spot.")]
        [SerializeField] private float spotStaySeconds = 90f;

        [Header("Dealt by an ore field")]
        [Tooltip("What this looks like when an ore field deals it to a spot " +
                 "in a cave — the vein's model or prefab, under a Resources " +
                 "folder. It appears at the spot, turned the way the spot is " +
                 "turned. Only needed for a vein an ore field deals: one " +
                 "placed in the scene by hand is its own picture, and a " +
                 "field refuses a vein without one.")]
        [SerializeField] private GameObject look;

        [Tooltip("What the vein turns into on YOUR screen once you have taken " +
                 "your share of it — the plain rock the vein was made from — " +
                 "under a Resources folder. Everybody else still sees the Look " +
                 "until they have had theirs. Empty, and an emptied vein simply " +
                 "disappears for you.")]
        [SerializeField] private GameObject emptiedLook;

        public override InteractableBehaviour Behaviour =>
            InteractableBehaviour.Gather;
        private static readonly InteractionOption[] None = System.Array.Empty<InteractionOption>();
        private static readonly InteractionOption[] GatherOnly = { InteractionOption.Gather };
        /// <summary>
        /// With a spot the placement offers no verbs of its own; its options come from the spot it
        /// keeps on the water, which is why OffersNothingOnPurpose matches this test.
        /// </summary>
        public override IReadOnlyList<InteractionOption> Options =>
            spot != null ? None : GatherOnly;
        // A still-fishing place is allowed to be empty: it is the area the
        // spot roams inside, and works without a yield of its own. Every
        // other gather needs the base's answer and says what is missing.
        protected override bool OffersNothingOnPurpose => spot != null;

        /// <summary>The ripple marker, or none for a place you stand at.</summary>
        public FishingSpotDefAsset Spot => spot;

        // Asset references, not registry ids: the look is a client decision,
        // and the server never asks this asset anything.
        public GameObject Look => look;
        /// <summary>
        /// Always empty, so the client falls back to the picture its kind always shows even when
        /// Look is set.
        /// </summary>
        public string LookKey => string.Empty;
        protected override string ClientLookKey() => LookKey;
        public GameObject EmptiedLook => emptiedLook;
        /// <summary>
        /// Always empty, which the client reads as nothing drawn once emptied.
        /// </summary>
        public string EmptiedLookKey => string.Empty;
        protected override string ClientEmptiedLookKey() => EmptiedLookKey;

        /// <summary>What a payout produces, or null for experience alone.</summary>
        public ItemDefAsset Yield => yieldItem;

        // Zero means nothing; the core's GatherDef reads zero id the same way
        // and quantity zero with it, so an asset with no yield serialises
        // exactly as one always has.
        public override InteractableDef ToCoreDef()
        {
            // Zero stands for no yield, so the quantity below is sent as zero with it and a stale
            // authored quantity never reaches the core.
            int yieldId = yieldItem != null ? yieldItem.Id : 0;
            // Zero likewise means no spot, and forces the stay below to zero; a still-fishing
            // place is recognised only by a non-zero spot id.
            int spotId = spot != null ? spot.Id : 0;
            return new GatherDef(Id, Key, DisplayName, OptionArray(), skill, xp, IntervalTicks(),
                                 yieldId,
                                 yieldId != 0 ? yieldQuantity : 0,
                                 Requirement(), QuestGate(),
                                 spotId,
                                 // Converted at bake, like the payout's interval: the
                                 // server counts in ticks.
                                 spotId != 0
                                     ? Mathf.Max(1, Mathf.RoundToInt(spotStaySeconds * SimConstants.TickRate))
                                     : 0,
                                 requiredToolKind);
        }

        /// <summary>What can be caught here: the yield, when there is one.</summary>
        protected override Catchable[] ClientCatchables() =>
            Catchable.Of(yieldItem != null ? yieldItem.Id : 0);

        /// <summary>
        /// Twenty ticks to the second, rounded and held at one or more: 2s gives 40 ticks, 0.01s
        /// gives 1 rather than 0, so a payout never fires every tick by rounding.
        /// </summary>
        private int IntervalTicks() =>
            Mathf.Max(1, Mathf.RoundToInt(intervalSeconds * SimConstants.TickRate));

        public override string Validate()
        {
            // The shared checks come first, so a missing key or id is reported before anything
            // specific to gathering.
            string basics = base.Validate();
            if (basics != null) return basics;

            if (skill == SkillId.None)
                return "pays no skill. Pick one, or it earns nothing.";
            if (xp <= 0)
                return $"pays {xp} XP, so standing at it does nothing a player can see.";
            // A zero or negative interval would be clamped to one tick at bake, paying every tick;
            // refused here instead.
            if (intervalSeconds <= 0f)
                return $"pays every {intervalSeconds}s, which would be every tick. " +
                       "Give it a real interval.";
            // An item with no id would bake as zero, which reads as no yield at all and silently
            // drops the item.
            if (yieldItem != null && yieldItem.Id <= 0)
                return $"yields '{yieldItem.name}', which has no id yet. Run " +
                       "Glimgoria > Assign Missing Definition Ids.";
            if (yieldItem != null && yieldQuantity < 1)
                return $"yields {yieldQuantity} of '{yieldItem.DisplayName}', which is " +
                       "nothing. Give it a real quantity, or clear the yield to pay " +
                       "experience alone.";
            // Same as the yield: a spot without an id bakes as zero and the place stops being a
            // still-fishing spot.
            if (spot != null && spot.Id <= 0)
                return $"shows '{spot.name}', which has no id yet. Run " +
                       "Glimgoria > Assign Missing Definition Ids.";
            // Checked only with a spot, because the stay is ignored without one.
            if (spot != null && spotStaySeconds <= 0f)
                return $"moves its spot on every {spotStaySeconds}s, which would be " +
                       "every tick. Give it a real stay.";

            // Null means the asset can be baked.
            return null;
        }
    }
}
