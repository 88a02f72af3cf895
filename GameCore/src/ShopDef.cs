using System;

namespace GameCore
{
    /// <summary>
    /// One shop: who it is seen as, what passes as money, and what it has for sale.
    /// </summary>
    public sealed class ShopDef
    {
        /// <summary>
        /// What a <see cref="Markup"/> of 100 means: an item sells for what it is
        /// worth.
        /// </summary>
        public const int MarkupAtValue = 100;

        private readonly int[] _stock;

        public ShopDef(int id, string key, string displayName, int currencyItemId, int markup, int[] stock)
        {
            Id = id;
            Key = key ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            CurrencyItemId = currencyItemId;
            // A markup of zero or below means a neutral shop rather than free goods.
            Markup = markup > 0 ? markup : MarkupAtValue;
            _stock = stock ?? Array.Empty<int>();
        }

        /// <summary>
        /// The id the registry assigned, starting at 1: it names the shop on the wire.
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// The stable key, as others reference it.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// What the player sees: &quot;Pelt Buyer&quot;, not &quot;shop-pelt-buyer&quot;.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// The item that passes as money, by its item id.
        /// </summary>
        public int CurrencyItemId { get; }

        /// <summary>
        /// What a player pays, as a percent of what an item is worth. At
        /// <see cref="MarkupAtValue"/> a shop is neutral.
        /// </summary>
        public int Markup { get; }

        /// <summary>
        /// How many items this shop can be asked for at all.
        /// </summary>
        public int StockCount { get { return _stock.Length; } }

        /// <summary>
        /// The item id of one line of stock, in registry order.
        /// </summary>
        public int StockAt(int index)
        {
            return _stock[index];
        }

        /// <summary>
        /// Whether an item is ever for sale, by the item's id.
        /// </summary>
        public bool Stocks(int itemId)
        {
            // Non-positive ids are never stocked, even if the list holds one.
            if (itemId <= 0)
            {
                return false;
            }
            for (int i = 0; i < _stock.Length; i++)
            {
                if (_stock[i] == itemId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
