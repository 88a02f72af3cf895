namespace GameCore
{
    /// <summary>
    /// The prices and stock one shop trades at.
    /// </summary>
    public static class ShopRules
    {
        /// <summary>
        /// Whether an item fetches anything at all: only an item with a value above zero.
        /// </summary>
        public static bool CanSell(ItemDef item)
        {
            return item != null && item.Value > 0;
        }

        /// <summary>
        /// What one item of this kind fetches from this shop, in its currency.
        /// </summary>
        public static int SellPrice(ItemDef item, ShopDef shop)
        {
            // Markup does not touch selling: a shop pays an item's Value.
            if (!CanSell(item) || shop == null)
            {
                return 0;
            }
            return item.Value;
        }

        /// <summary>
        /// What a whole stack of <paramref name="quantity"/> fetches, in currency.
        /// </summary>
        public static long SellPrice(ItemDef item, ShopDef shop, int quantity)
        {
            if (quantity <= 0)
            {
                return 0;
            }
            // Widened to long before multiplying so a large stack cannot overflow; SellPriceOf
            // caps the result.
            return (long)SellPrice(item, shop) * quantity;
        }

        /// <summary>
        /// Whether this shop has this item for sale at all.
        /// </summary>
        public static bool CanBuy(ItemDef item, ShopDef shop)
        {
            return item != null && shop != null && item.Value > 0 && shop.Stocks(item.Id);
        }

        /// <summary>
        /// What one item of this kind costs here, rounded up.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Capped at <see cref="int.MaxValue"/> and never below one while the item is for sale.
        /// </para>
        /// <para>
        /// Rounded up rather than down, so a shop&#39;s markup is never lost to rounding.
        /// </para>
        /// </remarks>
        public static int BuyPrice(ItemDef item, ShopDef shop)
        {
            if (!CanBuy(item, shop))
            {
                return 0;
            }
            // Ceiling division: Value 7 at Markup 150 gives (1050 + 99) / 100 = 11, where plain
            // division would give 10.
            long price = ((long)item.Value * shop.Markup + ShopDef.MarkupAtValue - 1) / ShopDef.MarkupAtValue;
            if (price > int.MaxValue)
            {
                return int.MaxValue;
            }
            // A result below one is raised to one while the item is for sale.
            return price < 1 ? 1 : (int)price;
        }
    }
}
