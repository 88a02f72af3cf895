/*
 * An authored fishing shoal that the Inspector edits, Validate checks and ToCoreDef turns into a
 * runtime FishingDef. Three row lists (rarer catches, finds, road events) live as nested
 * serializable classes, and the build methods turn each into a core table. An absent reference
 * becomes id 0, and a list with no usable rows becomes a null table. Validate reports the first
 * problem it finds, including some that ToCoreDef would otherwise pass over in silence, such as a
 * row whose item has no id.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A fishing shoal as a Unity asset: the skill and experience it pays, its
    /// ordinary catch, the rarer fish and the finds that can come up on the line,
    /// the station pitched there, the tool it needs, and what can happen to
    /// somebody hauling its barrel away. Baked into a FishingDef.
    /// </summary>
    [CreateAssetMenu(menuName = "Prividor/Interactable/Fishing Shoal", fileName = "NewFishingDef")]
    public class FishingDefAsset : InteractableDefAsset
    {
        [Tooltip("Which skill the experience lands in.")]
        [SerializeField]
        private SkillId skill = SkillId.Fishing;

        [Tooltip("Experience for a perfect catch — one reeled in without touching anything. A reel that went badly pays a fraction of this, down to a tenth. Note this is per fish landed, where a gather spot's is per interval, so it is worth a great deal more than one of those.")]
        [SerializeField]
        private int xp = 40;

        [Tooltip("What a landed fish produces, or none for experience alone. Leaving it empty is a supported thing to author rather than an unfinished asset — it is what lets a shoal be played before anybody has drawn a fish.")]
        [SerializeField]
        private ItemDefAsset catchItem;

        [Tooltip("How many of it, per catch. Ignored when there is no catch item.")]
        [SerializeField]
        private int catchQuantity = 1;

        [Tooltip("The kind of tool you must have to fish here — Fishing Rod, worn or in the bag. ANY piece of that kind does (which kind a piece is comes off its gear class), and one in the bag is drawn in the hand for the session. None is a supported thing to author and makes a shoal anybody can fish bare-handed.")]
        [SerializeField]
        private ToolKind requiredToolKind;

        [Tooltip("What somebody hauling this camp's barrel is drawn carrying. Must be an appearance piece authored for the Carried garment. Leaving it empty is a supported thing to author and makes the barrel invisible — hauling still works, which is deliberate: a missing model must never be why a mechanic will not run.")]
        [SerializeField]
        private AppearancePieceDefAsset carriedPiece;

        [Tooltip("How often a haul out of this shoal meets ANYTHING on the road, as a percentage. 0 means deliveries out of here are never interrupted; 100 means every single one is. This decides only HOW OFTEN — what it meets is the list below, and the two are separate so that making a pond busier does not re-balance its mix.")]
        [Range(0, 100)]
        [SerializeField]
        private int eventChancePercent;

        [Tooltip("WHAT can happen to somebody hauling this camp's barrel, and how often each comes up against the others. The weights are relative — Ambush 3 against Blessing 1 is three times in four — so adding a row does not mean re-typing the others. Leave the list empty (or the chance above at 0) for a shoal whose road is quiet.\n\nThe KINDS are compiled in and the LIST is yours: two shoals can both have ambushes with different creatures, or one can be blessed only. What each event does — how many goblins, how far the shrine stands, what each pays — is in FishingRules, so retuning an event is a rebuild and choosing which a pond has is a bake.")]
        [SerializeField]
        private HaulEventRow[] roadEvents;

        [Tooltip("The RARER fish this shoal can land, beside the ordinary catch above. Each row is rolled against a chance out of 1000, and a quick strike makes every row likelier. A miss falls through to the ordinary catch, so a shoal always lands something. A row behind a level the striker has not reached is skipped, and its chance goes to the ordinary catch too. Leave it empty for a shoal that only ever pays its ordinary catch.")]
        [SerializeField]
        private CatchTierRow[] rarerCatches;

        [Tooltip("Things that are NOT fish that can come up on the line — trinkets and treasures to sell. Each row is rolled at the strike against a chance out of 1000, before the fish: a hit goes straight into the bag (or onto the bank at your feet if the bag is full), pays a tenth of this shoal's XP, and the line stays in the water for the next bite. A miss is a fish as usual. A quick strike does NOT make these likelier. A row behind a level is skipped below it. Leave empty for a shoal where every bite is a fish. Give the items a Value, or no shop will buy them.")]
        [SerializeField]
        private FindRow[] finds;

        /// <summary>
        /// Row caps that Validate enforces on the authored arrays. ToCoreDef does not clamp to
        /// them.
        /// </summary>
        private const int MaxRarerCatches = 16;
        private const int MaxRoadEvents = 4;
        private const int MaxFinds = 16;

        /// <summary>
        /// Fixes which interaction behaviour this asset reports.
        /// </summary>
        public override InteractableBehaviour Behaviour => InteractableBehaviour.Fish;

        /// <summary>
        /// One shared array reused by every instance, so Options allocates nothing. A shoal offers
        /// only SetUp, and fishing itself happens at the pitched station.
        /// </summary>
        private static readonly InteractionOption[] SetUpOnly =
        {
            InteractionOption.SetUp,
        };

        public override System.Collections.Generic.IReadOnlyList<InteractionOption> Options => SetUpOnly;

        [Tooltip("What gets pitched here when somebody sets up — the fishing station they then fish at. Leaving it empty is a supported thing to author and makes a shoal nobody can set up at, which is reasonable while the model is being made.")]
        [SerializeField]
        private FishingStationDefAsset station;

        public FishingStationDefAsset Station => station;

        public ItemDefAsset Catch => catchItem;

        public IReadOnlyList<FindRow> Finds => finds;

        public IReadOnlyList<CatchTierRow> RarerCatches => rarerCatches;

        public IReadOnlyList<HaulEventRow> RoadEvents => roadEvents;

        public override InteractableDef ToCoreDef()
        {
            // Every missing reference collapses to id 0 here, so the core def never holds a Unity
            // object.
            int catchId = catchItem != null ? catchItem.Id : 0;
            // The quantity follows the id rather than the field, so an empty catch never carries a
            // count. For example, no catch item with catchQuantity 3 gives catchId 0 and quantity
            // 0.
            int quantity = catchId != 0 ? catchQuantity : 0;
            int stationId = station != null ? station.Id : 0;
            CatchTable catches = BuildCatches();
            int carriedId = carriedPiece != null ? carriedPiece.Id : 0;

            // Stays null unless at least one non-null row survives. A null list, an empty list and
            // a list of only null slots all reach the core the same way.
            HaulEventTable events = null;
            if (roadEvents != null && roadEvents.Length != 0)
            {
                var tiers = new List<HaulEventTier>(roadEvents.Length);
                foreach (var row in roadEvents)
                {
                    // Null slots can come from an array the Inspector has grown but not filled.
                    if (row == null) continue;
                    // An Ambush with no creature is still added here, with creature id 0. Validate
                    // is what rejects it.
                    int creatureId = row.Creature != null ? row.Creature.Id : 0;
                    // Rows with weight 0 are kept as tiers. Switching them off is left to the core
                    // table's weighting.
                    tiers.Add(new HaulEventTier(row.Kind, row.Weight, creatureId));
                }

                if (tiers.Count > 0)
                    events = new HaulEventTable(tiers.ToArray());
            }

            // The percentage is carried out of 1000.
            int eventChance = eventChancePercent * 10;

            // Argument order must match the FishingDef constructor. The finds table is built on
            // the spot and goes last.
            var def = new FishingDef(
                Id,
                Key,
                DisplayName,
                OptionArray(),
                skill,
                xp,
                catchId,
                quantity,
                stationId,
                catches,
                requiredToolKind,
                carriedId,
                Requirement(),
                eventChance,
                events,
                QuestGate(),
                BuildFinds());

            return def;
        }

        /// <summary>
        /// Builds the finds table with the same row filter as BuildCatches. Every find is stored as
        /// an Ordinary-grade, ByRarity tier, because a find row has no temperament or grade of its
        /// own.
        /// </summary>
        private CatchTable BuildFinds()
        {
            if (finds == null || finds.Length == 0) return null;

            var tiers = new List<CatchTier>(finds.Length);
            foreach (var row in finds)
            {
                // Rows without an item, or whose item has no id yet, are dropped silently.
                // Validate reports the second case but not the first.
                if (row?.Item == null || row.Item.Id <= 0) continue;
                // A level of 0 or below becomes SkillRequirement.None. Any positive level is tied
                // to this shoal's own skill, not a skill of the row's choosing.
                var requirement = row.RequiresLevel > 0
                    ? new SkillRequirement(skill, row.RequiresLevel)
                    : SkillRequirement.None;
                tiers.Add(new CatchTier(row.Item.Id, row.Chance, row.Quantity, requirement,
                    FishTemperamentKind.ByRarity, FishGrade.Ordinary));
            }

            // Returns null rather than an empty table when no row survives.
            return tiers.Count > 0 ? new CatchTable(tiers.ToArray()) : null;
        }

        /// <summary>
        /// Turns the rarer-catch rows into a CatchTable, or null. ToCoreDef and ClientCatchables
        /// both call it, so each call builds a fresh table.
        /// </summary>
        private CatchTable BuildCatches()
        {
            if (rarerCatches == null || rarerCatches.Length == 0) return null;

            var tiers = new List<CatchTier>(rarerCatches.Length);
            foreach (var row in rarerCatches)
            {
                // Same filter as BuildFinds: rows with a null item or an unassigned id are left
                // out.
                if (row?.Item == null || row.Item.Id <= 0) continue;
                var requirement = row.RequiresLevel > 0
                    ? new SkillRequirement(skill, row.RequiresLevel)
                    : SkillRequirement.None;
                // Unlike finds, each rarer row passes its own temperament and grade through.
                tiers.Add(new CatchTier(row.Item.Id, row.Chance, row.Quantity, requirement, row.Fights, row.Grade));
            }

            return tiers.Count > 0 ? new CatchTable(tiers.ToArray()) : null;
        }

        /// <summary>
        /// Gives the client the ordinary catch and the rarer table only. Finds are not passed in,
        /// which matches the find tooltip's note that finds stay off the compendium.
        /// </summary>
        protected override Catchable[] ClientCatchables() =>
            Catchable.Of(catchItem != null ? catchItem.Id : 0, BuildCatches());

        /// <summary>
        /// Checks the road events and returns the first problem as a message, or null when they are
        /// fine.
        /// </summary>
        private string ValidateRoadEvents()
        {
            // The count check runs before the rows are read, so an oversized list is reported even
            // if its rows are fine.
            if (roadEvents != null && roadEvents.Length > MaxRoadEvents)
                return $"names {roadEvents.Length} things that can happen on its road; the file " +
                       $"holds {MaxRoadEvents}.";

            // Counts rows that can actually come up, meaning a weight above 0. Negative weights
            // have already been rejected above.
            int live = 0;
            if (roadEvents != null)
            {
                foreach (var row in roadEvents)
                {
                    if (row == null) continue;

                    if (row.Weight < 0)
                        return $"gives its {row.Kind} a weight of {row.Weight}. Weights are relative and " +
                               "cannot be negative — use 0 to switch a row off.";

                    // Creature checks apply only to Ambush rows, since any other kind ignores the
                    // creature.
                    if (row.Kind == HaulEvent.Ambush)
                    {
                        if (row.Creature == null)
                            return "has an Ambush on its road with no creature, so it can never happen and " +
                                   "the shoal's other events come up in its place. Pick a creature, or delete the row.";
                        if (row.Creature.Id <= 0)
                            return $"is ambushed by '{row.Creature.name}', which has no id yet. Run Prividor > " +
                                   "Assign Missing Definition Ids.";
                        // A creature with an id but no combat data passes the two checks above, so
                        // this is checked separately.
                        if (row.Creature.Combat == null)
                            return $"is ambushed by '{row.Creature.DisplayName}', which has no combat parameters, " +
                                   "so it would walk up and stand there. Give it health and damage, or pick something that fights.";
                    }

                    if (row.Weight > 0) live++;
                }
            }

            // A chance with no live row is refused. Weights only become meaningful once some row
            // is above 0. The reverse case, live rows with a 0% chance, is allowed and simply
            // never fires.
            if (eventChancePercent > 0 && live == 0)
                return $"meets something on the road {eventChancePercent}% of the time and lists " +
                       "nothing that can happen, so every one of those hauls does nothing. Add an event, " +
                       "give one a weight above 0, or set the chance to 0.";

            return null;
        }

        /// <summary>
        /// Checks run in a fixed order: base, skill and XP, references, road, rarer catches, then
        /// finds. The first failure wins, so fixing one message can reveal the next.
        /// </summary>
        public override string Validate()
        {
            // The base class's own checks come first, and its message is passed on unchanged.
            string basic = base.Validate();
            if (basic != null) return basic;

            if (skill == SkillId.None)
                return "pays no skill. Pick one, or landing a fish earns nothing.";
            if (xp <= 0)
                return $"pays {xp} XP for a perfect catch, so reeling one in does nothing a " +
                       "player can see.";
            // A catch item that has an id but a quantity of 0 or less fails the next check, not
            // this one.
            if (catchItem != null && catchItem.Id <= 0)
                return $"lands '{catchItem.name}', which has no id yet. Run Prividor > " +
                       "Assign Missing Definition Ids.";
            if (catchItem != null && catchQuantity < 1)
                return $"lands {catchQuantity} of '{catchItem.DisplayName}', which is nothing. " +
                       "Give it a real quantity, or clear the catch to pay experience alone.";
            if (station != null && station.Id <= 0)
                return $"pitches '{station.name}', which has no id yet. Run Prividor > " +
                       "Assign Missing Definition Ids.";
            if (carriedPiece != null && carriedPiece.Id <= 0)
                return $"is hauled as '{carriedPiece.name}', which has no id yet. Run Prividor > " +
                       "Assign Missing Definition Ids.";
            // Runs after the id check, so a piece missing both an id and the right slot reports
            // the id first.
            if (carriedPiece != null && carriedPiece.Slot != AppearanceSlot.Carried)
                return $"is hauled as '{carriedPiece.DisplayName}', which is authored for the " +
                       $"{AppearanceSlots.Label(carriedPiece.Slot)} garment rather than Carried. A piece in " +
                       "the wrong garment is refused at runtime and draws nothing.";

            string road = ValidateRoadEvents();
            if (road != null) return road;

            if (rarerCatches != null)
            {
                if (rarerCatches.Length > MaxRarerCatches)
                    return $"names {rarerCatches.Length} rarer fish; the file holds {MaxRarerCatches}.";

                // Sums only the rows that have an item. Rows with a null item add nothing and are
                // skipped without complaint.
                int total = 0;
                foreach (var row in rarerCatches)
                {
                    if (row?.Item == null) continue;

                    if (row.Item.Id <= 0)
                        return $"lands '{row.Item.name}', which has no id yet. Run Prividor > " +
                               "Assign Missing Definition Ids.";
                    // Each chance must be from 0 to 1000. The sum across rows is checked after the
                    // loop.
                    if (row.Chance < 0 || row.Chance > 1000)
                        return $"gives '{row.Item.DisplayName}' a chance of {row.Chance}, which is " +
                               "not out of 1000.";
                    if (row.Quantity < 1)
                        return $"lands {row.Quantity} of '{row.Item.DisplayName}', which is nothing.";
                    // XpCurve.MaxLevel sets the limit, although the message names 100 directly.
                    if (row.RequiresLevel > XpCurve.MaxLevel)
                        return $"puts '{row.Item.DisplayName}' behind level {row.RequiresLevel}, " +
                               "past the last level there is (100).";
                    // Grade is checked through its byte value, so a number that maps to no defined
                    // grade is caught here.
                    if (!FishGrades.IsDefined((byte)row.Grade))
                        return $"grades '{row.Item.DisplayName}' as {(byte)row.Grade}, which is not a grade.";

                    total += row.Chance;
                }

                // A total of exactly 1000 passes here. For example, 600 plus 400 is accepted for
                // rarer fish, while the same totals are refused for finds, whose limit is checked
                // with >=.
                if (total > 1000)
                    return $"gives its rarer fish {total} chances out of 1000 between them, so its " +
                           "ordinary catch can never come up. Lower them, or make one of them the ordinary catch.";
            }

            // Finds are validated last, and their result is the final answer.
            return ValidateFinds();
        }

        /// <summary>
        /// Checks the find rows and returns the first problem as a message, or null. A null array
        /// passes.
        /// </summary>
        private string ValidateFinds()
        {
            if (finds == null) return null;

            if (finds.Length > MaxFinds)
                return $"names {finds.Length} things that can come up on the line; the file holds " +
                       $"{MaxFinds}.";

            int total = 0;
            foreach (var row in finds)
            {
                if (row?.Item == null) continue;

                if (row.Item.Id <= 0)
                    return $"finds '{row.Item.name}', which has no id yet. Run Prividor > " +
                           "Assign Missing Definition Ids.";
                if (row.Chance < 0 || row.Chance > 1000)
                    return $"gives the find '{row.Item.DisplayName}' a chance of {row.Chance}, which is " +
                           "not out of 1000.";
                // Finds are capped at byte.MaxValue (255) as well as needing at least 1. Rarer
                // catches have only the lower bound.
                if (row.Quantity < 1 || row.Quantity > byte.MaxValue)
                    return $"finds {row.Quantity} of '{row.Item.DisplayName}'; it must be 1 to " +
                           $"{byte.MaxValue}.";
                if (row.RequiresLevel > XpCurve.MaxLevel)
                    return $"puts the find '{row.Item.DisplayName}' behind level {row.RequiresLevel}, " +
                           "past the last level there is (100).";

                total += row.Chance;
            }

            // Any total of 1000 or more is refused, so at least one chance in 1000 is always left
            // for a fish.
            if (total >= 1000)
                return $"gives its finds {total} chances out of 1000 between them, so no strike would " +
                       "ever be a fish. Lower them.";

            return null;
        }

        /// <summary>
        /// One authored find. BuildFinds takes only the item, level, chance and quantity from it.
        /// </summary>
        [System.Serializable]
        public sealed class FindRow
        {
            [Tooltip("The trinket. Any item; it is sold like any other, at its Value.")]
            public ItemDefAsset Item;

            /// <summary>
            /// Min(0) constrains only the Inspector. Validate checks the upper bound against
            /// XpCurve.MaxLevel.
            /// </summary>
            [Tooltip("The level, in this shoal's skill, the player STRIKING needs before this can come up. 0 is everybody. Finds are not listed in the compendium, so nothing tells a player this level exists — it is a surprise.")]
            [Min(0)]
            public int RequiresLevel;

            [Tooltip("How often, out of 1000 strikes. 50 is one bite in twenty. The rows add up, and whatever is left over is a fish.")]
            public int Chance = 30;

            [Tooltip("How many of it.")]
            public int Quantity = 1;
        }

        /// <summary>
        /// One authored rarer fish. Unlike a find, it also carries how the fish fights and its
        /// grade.
        /// </summary>
        [System.Serializable]
        public sealed class CatchTierRow
        {
            [Tooltip("The fish.")]
            public ItemDefAsset Item;

            [Tooltip("The level, in this shoal's skill, the player STRIKING needs before this fish can bite for them. 0 is everybody. Below it the row is skipped and its chance goes to the ordinary catch, so unlocking a fish takes its share off the common one. The compendium lists the fish under this level.")]
            [Min(0)]
            public int RequiresLevel;

            [Tooltip("How it fights. By Rarity fights by how rare it is in this list (the commonest row Strong, the next Darter, the rest Monster). Pick one when the list holds more than one kind of fish, or rarity stops meaning how hard ONE fish fights.")]
            public FishTemperamentKind Fights;

            [Tooltip("How fine a fish this is, which is what a fishing rod's bonus reads: Fine and Pristine get a rod's whole bonus, Trophy only a tenth of it (so it stays special), and Ordinary none — use Ordinary for a second species' common fish, which is not a better fish just because it is in this list.")]
            public FishGrade Grade;

            [Tooltip("How often, out of 1000, before luck. 1 is a one-in-a-thousand catch; 1000 would be every time. Note the rows are rolled against one number, so the chances add up — if they total 1000 the ordinary catch never comes up.")]
            public int Chance = 10;

            [Tooltip("How many of it.")]
            public int Quantity = 1;
        }

        /// <summary>
        /// One authored road event. Its weight is set against the other rows, and how often any
        /// event fires at all is set separately by eventChancePercent.
        /// </summary>
        [System.Serializable]
        public sealed class HaulEventRow
        {
            [Tooltip("WHICH CREATURE, for an Ambush row. Ignored on every other kind. An Ambush row with this empty cannot happen at all and is skipped, so the shoal's other rows come up instead — it is not an error, but it is almost certainly not what you meant.")]
            public EntityDefAsset Creature;

            [Tooltip("Which event. Ambush sends creatures after the carrier and pays more for killing them; Blessing puts a ring of light on the road that pays for walking through it.")]
            public HaulEvent Kind = HaulEvent.Blessing;

            [Tooltip("How often this comes up against the OTHER rows on this shoal. Relative, not a percentage — 3 against 1 is three times in four. Set it to 0 to switch a row off while you are tuning, which is supported and costs nothing.")]
            public int Weight = 1;
        }
    }
}
