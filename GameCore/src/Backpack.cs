using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The own player's bag, and what just went into it.
    /// </summary>
    /// <remarks>
    /// Presentation state only — nothing here decides a drop or grants an item.
    /// Two edges:
    /// <list type="number">
    /// <item><see cref="Own"/> — what the server says is there now.</item>
    /// <item><see cref="Pickups"/> — what has just arrived, for the banners to
    /// name, with how long each has left on screen.</item>
    /// </list>
    /// Pickups are worked out by comparing successive inventory messages.
    /// </remarks>
    public sealed class Backpack
    {
        public const double PickupSeconds = 4d;

        public Inventory Own { get; private set; } = new Inventory();

        public IReadOnlyList<Pickup> Pickups => _pickups;

        private readonly List<Pickup> _pickups = new List<Pickup>();
        private readonly List<int> _diffIds = new List<int>();
        private int _serial;

        private WorldClient _drainedFor;
        private bool _hasBaseline;
        private double _clock;

        /// <summary>Seconds left on a pickup, for the banner's countdown.</summary>
        public double SecondsLeft(in Pickup pickup) => pickup.ExpiresAt - _clock;

        /// <summary>Call once per frame. Drops pending pickups when pointed at a new link.</summary>
        public void Update(WorldClient client, double elapsedSeconds)
        {
            _clock += elapsedSeconds;

            // A different client, null included, drops pending pickups, but the baseline is kept,
            // so the next bag is still compared with the old one.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                _pickups.Clear();
            }

            // The clock advances even with no client, so pickups from before stay timed by the
            // same clock.
            if (client == null) return;

            while (client.TryDequeueInventory(out var message))
            {
                Apply(in message);
            }

            // Runs after new messages, so a pickup refreshed this frame gets its full four
            // seconds.
            ExpirePickups();
        }

        /// <summary>
        /// What occupies the tile under the cursor, or nothing.
        /// </summary>
        public bool TryGetSlot(WorldClient client, int slot, out ItemStack stack, out ItemDef def)
        {
            def = null;
            stack = Own.At(slot);
            if (stack.IsEmpty) return false;

            // The slot is reported as occupied even when the catalogue lacks the item; def stays
            // null then.
            client?.Items.TryGet(stack.ItemId, out def);
            return true;
        }

        private void Apply(in InventoryMessage message)
        {
            // Each message is a full snapshot; the new bag is built fresh instead of patched.
            var updated = new Inventory();
            var slots = message.Slots;
            if (slots != null)
            {
                for (var i = 0; i < slots.Length; i++)
                {
                    updated.Load(slots[i].Slot, slots[i].ItemId, slots[i].Quantity);
                }
            }

            // The first message is the whole bag as it stood, not a gain —
            // banners for it would say the player picked up everything they
            // have ever owned.
            if (_hasBaseline)
            {
                NotePickups(Own, updated);
            }
            _hasBaseline = true;
            Own = updated;
        }

        private void NotePickups(Inventory before, Inventory after)
        {
            // Which kinds the new bag holds, in first-seen order (ascending
            // slot) so two new stacks in one message appear in a fixed order.
            _diffIds.Clear();
            // Assumes thirty bag slots; slots past 29 are never checked for gains.
            for (var i = 0; i < Inventory.SlotCount; i++)
            {
                var stack = after.At(i);
                if (stack.IsEmpty) continue;
                if (!_diffIds.Contains(stack.ItemId)) _diffIds.Add(stack.ItemId);
            }

            for (var k = 0; k < _diffIds.Count; k++)
            {
                var itemId = _diffIds[k];
                // Compared by total per item, so moving a stack between slots is not a gain.
                var gained = after.CountOf(itemId) - before.CountOf(itemId);
                if (gained <= 0) continue;

                var existing = IndexOfPickup(itemId);
                // A repeat gain of the same item adds to the existing banner and restarts its four
                // seconds.
                if (existing >= 0)
                {
                    var pickup = _pickups[existing];
                    pickup.Quantity += gained;
                    pickup.ExpiresAt = _clock + PickupSeconds;
                    _pickups[existing] = pickup;
                }
                else
                {
                    _pickups.Add(new Pickup
                    {
                        ItemId = itemId, Quantity = gained,
                        Serial = ++_serial, ExpiresAt = _clock + PickupSeconds,
                    });
                }
            }
        }

        private int IndexOfPickup(int itemId)
        {
            for (var i = 0; i < _pickups.Count; i++)
            {
                if (_pickups[i].ItemId == itemId) return i;
            }
            return -1;
        }

        private void ExpirePickups()
        {
            // Iterates backward so RemoveAt does not skip the entry after each removal.
            for (var i = _pickups.Count - 1; i >= 0; i--)
            {
                if (_clock >= _pickups[i].ExpiresAt) _pickups.RemoveAt(i);
            }
        }

        public struct Pickup
        {
            public int ItemId;
            public int Quantity;

            /// <summary>
            /// Breaks an exact tie of expiry in the banners' stacking order.
            /// </summary>
            public int Serial;

            internal double ExpiresAt;
        }
    }
}
