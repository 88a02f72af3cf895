using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// What the client knows of the shop it has open: which one, who keeps it, why it last
    /// refused or closed, and what it has for sale.
    /// </summary>
    public sealed class ShopSession
    {
        /// <summary>
        /// How long a reason stays on the notice line before it is taken away, in seconds.
        /// </summary>
        public const double NoticeSeconds = 3.0;

        /// <summary>
        /// The name the open shop trades under, or the empty string when none is open.
        /// </summary>
        public string DisplayName { get; private set; } = string.Empty;

        /// <summary>
        /// The shop the window holds, or no shop when zero — and, because zero is not a shop,
        /// when no connection has sent a word.
        /// </summary>
        public int ShopId { get; private set; }

        /// <summary>
        /// The keeper the window is dealing with.
        /// </summary>
        public InteractTarget Keeper { get; private set; }

        /// <summary>
        /// Why the server last refused a deal, for the notice line. None when there is
        /// nothing to say.
        /// </summary>
        public ShopEnd LastEnd { get; private set; }

        /// <summary>
        /// Whether a shop is open.
        /// </summary>
        public bool IsOpen { get { return ShopId != 0; } }

        /// <summary>
        /// The item the open shop takes as money, or null when no shop is open or this client
        /// does not know the currency.
        /// </summary>
        public ItemDef Currency { get; private set; }

        /// <summary>
        /// What the open shop has for sale, each line with a price above zero.
        /// </summary>
        public IReadOnlyList<StockEntry> Stock { get { return _stock; } }

        private readonly List<StockEntry> _stock = new List<StockEntry>();

        /// <summary>
        /// The client this session last read from; a different one resets the session so no shop
        /// carries over between connections.
        /// </summary>
        private WorldClient _drainedFor;
        private double _clock;
        private double _noticeExpiresAt;

        /// <param name="elapsedSeconds">
        /// The frame time, spent only on how long a notice stays.
        /// </param>
        public void Update(WorldClient client, double elapsedSeconds)
        {
            // The clock advances before the reset and the queue drain, so a notice set in this
            // update expires NoticeSeconds from now.
            _clock += elapsedSeconds;

            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Reset();
            }

            if (client == null)
            {
                return;
            }

            ShopMessage reply;
            // Every queued reply is applied in order, and each one replaces the whole state, so
            // the last one wins.
            while (client.TryDequeueShop(out reply))
            {
                Apply(client, in reply);
            }

            if (LastEnd != ShopEnd.None && _clock >= _noticeExpiresAt)
            {
                LastEnd = ShopEnd.None;
            }
        }

        private void Apply(WorldClient client, in ShopMessage message)
        {
            // Every reply carries the whole shop state, so Id and Keeper are taken as given even
            // when the reply is a refusal.
            ShopId = message.ShopId;
            Keeper = message.Keeper;

            // A reply with no reason, or one that closes the window, is not a refusal and
            // not worth a line on the window.
            if (message.Reason != ShopEnd.None && message.Reason != ShopEnd.Closed)
            {
                LastEnd = message.Reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = ShopEnd.None;
                _noticeExpiresAt = 0.0;
            }

            // The derived fields are cleared before being rebuilt, so an unknown shop leaves the
            // window open with no name, currency or stock.
            _stock.Clear();
            DisplayName = string.Empty;
            Currency = null;
            if (ShopId == 0)
            {
                return;
            }

            ShopDef shop;
            if (!client.Shops.TryGet(ShopId, out shop))
            {
                // A shop this client was never shown: nothing to draw from.
                return;
            }

            DisplayName = shop.DisplayName;
            ItemDef currency;
            // An unknown currency leaves Currency null, and CurrencyHeld then reports zero, so
            // nothing can be bought.
            if (client.Items.TryGet(shop.CurrencyItemId, out currency))
            {
                Currency = currency;
            }

            for (int i = 0; i < shop.StockCount; i++)
            {
                ItemDef item;
                if (!client.Items.TryGet(shop.StockAt(i), out item))
                {
                    continue;
                }
                int price = ShopRules.BuyPrice(item, shop);
                // Items the shop cannot sell get a price of zero and are left off the list.
                if (price > 0)
                {
                    _stock.Add(new StockEntry(item, price));
                }
            }
        }

        private void Reset()
        {
            ShopId = 0;
            Keeper = InteractTarget.None;
            LastEnd = ShopEnd.None;
            DisplayName = string.Empty;
            Currency = null;
            _stock.Clear();
            _noticeExpiresAt = 0.0;
        }

        /// <summary>
        /// How much of the open shop's currency the bag holds.
        /// </summary>
        public int CurrencyHeld(Backpack bag)
        {
            if (Currency == null || bag?.Own == null)
            {
                return 0;
            }
            return bag.Own.CountOf(Currency.Id);
        }

        public bool CanAfford(in StockEntry entry, Backpack bag)
        {
            return entry.Item != null && CurrencyHeld(bag) >= entry.Price;
        }

        /// <summary>
        /// What the whole stack in <paramref name="bagSlot"/> fetches from the open shop, or
        /// zero when it fetches nothing.
        /// </summary>
        public int SellPriceOf(int bagSlot, Backpack bag, WorldClient client)
        {
            ShopDef shop;
            if (!IsOpen || bag?.Own == null || client == null || !client.Shops.TryGet(ShopId, out shop))
            {
                return 0;
            }

            // The sell price covers the full stack in the slot, not a single item.
            ItemStack stack = bag.Own.At(bagSlot);
            ItemDef item;
            if (stack.IsEmpty || !client.Items.TryGet(stack.ItemId, out item))
            {
                return 0;
            }

            long price = ShopRules.SellPrice(item, shop, stack.Quantity);
            // The long total is capped at int.MaxValue rather than wrapping; e.g. a value of 3
            // billion shows as 2,147,483,647.
            return price > int.MaxValue ? int.MaxValue : (int)price;
        }

        public bool TryBuy(WorldClient client, in StockEntry entry, Backpack bag)
        {
            if (client == null || !IsOpen || entry.Item == null || !CanAfford(in entry, bag))
            {
                return false;
            }
            // This only sends the request; stock and coin change when the server replies.
            client.BuyFromShop(entry.Item.Id);
            return true;
        }

        public bool TrySell(WorldClient client, int bagSlot, Backpack bag)
        {
            if (client == null || !IsOpen || SellPriceOf(bagSlot, bag, client) <= 0)
            {
                return false;
            }
            client.SellToShop(bagSlot);
            return true;
        }

        public bool TryClose(WorldClient client)
        {
            if (client == null || !IsOpen)
            {
                return false;
            }
            client.CloseShop();
            return true;
        }

        /// <summary>
        /// One line of stock and what it costs.
        /// </summary>
        public readonly struct StockEntry
        {
            public StockEntry(ItemDef item, int price)
            {
                Item = item;
                Price = price;
            }

            /// <summary>
            /// The item this line sells.
            /// </summary>
            public ItemDef Item { get; }

            /// <summary>
            /// Its net price — never below one while an item is stocked.
            /// </summary>
            public int Price { get; }
        }
    }
}
