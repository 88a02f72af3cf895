using System.Collections.Generic;
using GameCore;

namespace GameClient
{
    /// <summary>
    /// What a delivery is worth, said in words.
    ///
    /// Turns the value of a delivery into lines a panel can set out in rows: what each
    /// pile is worth, the bonus a haul carried, and the total the barrel delivers.
    ///
    /// The numbers are worked out in GameCore already. This file holds only
    /// the wording of them.
    /// </summary>
    public static class DeliveryText
    {
        /// <summary>"100 Fishing XP" for one skill, "120 XP" where the delivery earned
        /// in more than one; empty when it earned nothing.</summary>
        public static string Worth(IReadOnlyList<SkillXp> earned)
        {
            if (earned == null || earned.Count == 0)
            {
                return string.Empty;
            }

            var total = 0;
            for (var i = 0; i < earned.Count; i++)
            {
                total += earned[i].Xp;
            }

            // Entries can cancel or be negative, so a list that sums to nothing or less reads as
            // worth nothing rather than "0 XP".
            if (total <= 0)
            {
                return string.Empty;
            }

            // The skill is named only when there is exactly one entry; two entries of the same
            // skill still read as plain "XP".
            return earned.Count == 1
                ? $"{total:N0} {Skill.DisplayName(earned[0].Skill)} XP"
                : $"{total:N0} XP";
        }

        /// <summary>"Delivers 120 XP"; empty when the delivery is worth nothing.</summary>
        public static string Delivers(IReadOnlyList<SkillXp> earned)
        {
            var worth = Worth(earned);
            return worth.Length == 0 ? string.Empty : $"Delivers {worth}";
        }

        /// <summary>
        /// What one pile is worth, once split however many ways. Empty when the item
        /// is worth nothing. Built from DeliveryRules.TryValueOf so this and what the run
        /// will settle can never disagree about an item's price.
        /// </summary>
        public static string WorthOf(ItemDef item, int quantity, int sharers)
        {
            if (!DeliveryRules.TryValueOf(item, quantity, out var skill, out var total))
            {
                return string.Empty;
            }

            return $"{ShareRules.ShareOf(total, sharers):N0} {Skill.DisplayName(skill)} XP";
        }

        /// <summary>
        /// The account, as the panel sets it out: one row per pile, a catch total when
        /// more than one pile is valued, one for any bonus, then the total the barrel
        /// pays — and, only when split, the share a player carries home.
        ///
        /// Fills the list it is handed rather than returning one.
        /// </summary>
        public static void Rows(IReadOnlyList<StationStorageSession.Entry> piles,
                                IReadOnlyList<SkillXp> barrelWorth, IReadOnlyList<SkillXp> share,
                                int bonusPermille, HaulEvent bonusKind, int sharers, List<Row> into)
        {
            if (into == null)
            {
                return;
            }

            // Cleared before anything else, so a null piles list leaves an empty account rather
            // than the last one shown.
            into.Clear();
            if (piles == null)
            {
                return;
            }

            var straightXp = 0;
            var straightFish = 0;
            var valued = 0;
            for (var i = 0; i < piles.Count; i++)
            {
                var pile = piles[i];
                // A pile whose item is not loaded still gets a row, labelled by its id.
                var name = pile.Item != null ? pile.Item.DisplayName : $"Item {pile.ItemId}?";

                // Priced per single item so the working column can show "quantity x each"; 5 fish
                // at 20 reads "5 x 20" and 100.
                if (!DeliveryRules.TryValueOf(pile.Item, 1, out _, out var perOne))
                {
                    // Carried in and counted, but not worth an XP line.
                    into.Add(new Row(RowKind.Pile, name, $"{pile.Quantity:N0}", "—"));
                    continue;
                }

                // Multiplied in int, so a very large pile times a high price can overflow without
                // a check.
                var xp = perOne * pile.Quantity;
                straightXp += xp;
                straightFish += pile.Quantity;
                valued++;
                into.Add(new Row(RowKind.Pile, name, $"{pile.Quantity:N0} x {perOne:N0}", $"{xp:N0}"));
            }

            // The barrel total comes from the worth handed in, not from the piles summed here; the
            // bonus row is the gap between the two.
            var total = Total(barrelWorth);

            // The collapsed line for what the valued piles came to between them.
            // Only when there is more than one pile to collapse — with one, its own row
            // already said it.
            if (valued > 1)
            {
                into.Add(new Row(RowKind.Catch, "Catch", $"{straightFish:N0} fish", $"{straightXp:N0}"));
            }

            // Shown only when the handed-in total really exceeds the piles' sum, so a bonus that
            // added nothing gets no row.
            if (bonusPermille > 0 && total > straightXp)
            {
                into.Add(new Row(RowKind.Bonus, LabelOf(bonusKind),
                                 Multiplier(bonusPermille), $"+{total - straightXp:N0}"));
            }

            into.Add(new Row(RowKind.Barrel, "Delivers", UnitOf(barrelWorth), $"{total:N0}"));

            // A lone deliverer has no share row; the barrel row already is their whole take.
            if (sharers > 1)
            {
                into.Add(new Row(RowKind.Share, "Your share", $"{sharers:N0} ways",
                                 $"{Total(share):N0}"));
            }
        }

        private static string LabelOf(HaulEvent kind) => kind switch
        {
            HaulEvent.Ambush => "Ambush defeated",
            HaulEvent.Blessing => "Blessed",
            _ => "On the road"
        };

        /// <summary>
        /// Permille on top of one; 250 shows as "x1.25", 500 as "x1.5", trailing zeros dropped.
        /// </summary>
        private static string Multiplier(int bonusPermille) =>
            $"x{(1000 + bonusPermille) / 1000f:0.##}";

        private static string UnitOf(IReadOnlyList<SkillXp> earned)
        {
            // Same naming rule as Worth: one entry names its skill, anything else is plain XP.
            return earned != null && earned.Count == 1
                ? $"{Skill.DisplayName(earned[0].Skill)} XP"
                : "XP";
        }

        private static int Total(IReadOnlyList<SkillXp> earned)
        {
            if (earned == null)
            {
                return 0;
            }

            var total = 0;
            for (var i = 0; i < earned.Count; i++)
            {
                total += earned[i].Xp;
            }

            return total;
        }

        /// <summary>
        /// One line of the account, already cut into its three columns.
        /// </summary>
        public readonly struct Row
        {
            public readonly RowKind Kind;
            public readonly string Label;
            public readonly string Working;
            public readonly string Figure;

            public Row(RowKind kind, string label, string working, string figure)
            {
                Kind = kind;
                Label = label;
                Working = working;
                Figure = figure;
            }
        }

        public enum RowKind
        {
            /// <summary>One pile, at the value of its item.</summary>
            Pile,
            /// <summary>The valued piles summed together.</summary>
            Catch,
            /// <summary>A haul bonus on top of the piles' value.</summary>
            Bonus,
            /// <summary>The sum the barrel pays.</summary>
            Barrel,
            /// <summary>The player's own share of it, when split.</summary>
            Share
        }
    }
}
