using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The bank the server last said was in effect, and the fact of having spoken to one.
    /// </summary>
    /// <remarks>
    /// Presentation state only — nothing here decides a deposit or a refusal.
    /// Every bank message replaces the whole state: <see cref="IsOpen"/>, the
    /// banker and the entries. <see cref="LastEnd"/> keeps the reason a
    /// session ended for a few seconds afterwards, so the notice names its cause.
    /// </remarks>
    public sealed class BankSession
    {
        /// <summary>How long a refusal stays on screen once the window has gone.</summary>
        public const double NoticeSeconds = 3.0;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Who the last message named as the banker.
        /// </summary>
        public InteractTarget Banker { get; private set; }

        /// <summary>
        /// Why the last session ended, or <see cref="BankEnd.None"/> while it
        /// is open, after a plain close, or once the notice has lapsed.
        /// </summary>
        public BankEnd LastEnd { get; private set; }

        public IReadOnlyList<Entry> Entries => _entries;
        public int UsedSlots => _entries.Count;

        private readonly List<Entry> _entries = new List<Entry>();

        private WorldClient _drainedFor;
        private double _clock;
        private double _noticeExpiresAt;

        /// <summary>Call once per frame. Resets when pointed at a new link.</summary>
        public void Update(WorldClient client, double elapsedSeconds)
        {
            _clock += elapsedSeconds;

            // A change of link, null included, clears everything before any message is read.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Reset();
            }

            if (client == null) return;

            while (client.TryDequeueBank(out var message))
            {
                Apply(client, in message);
            }

            // A latched cause is a notice, not a fact: it lapses on its own.
            if (LastEnd != BankEnd.None && _clock >= _noticeExpiresAt)
            {
                // Lapses on the frame the clock reaches the expiry, about three seconds after the
                // message.
                LastEnd = BankEnd.None;
            }
        }

        private void Apply(WorldClient client, in BankMessage message)
        {
            // Each message replaces open state, banker and entries as a whole, nothing is merged.
            IsOpen = message.IsOpen;
            Banker = message.Banker;

            // A plain close is no news; any other reason is kept as a notice.
            if (message.Reason != BankEnd.None && message.Reason != BankEnd.Closed)
            {
                LastEnd = message.Reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = BankEnd.None;
                _noticeExpiresAt = 0d;
            }

            _entries.Clear();
            var slots = message.Slots;
            if (slots != null)
            {
                for (var i = 0; i < slots.Length; i++)
                {
                    // An unknown item keeps its entry with a null definition.
                    client.Items.TryGet(slots[i].ItemId, out var def);
                    _entries.Add(new Entry(slots[i].Slot, slots[i].ItemId, slots[i].Quantity, def));
                }
            }
            // Entries are kept in slot order whatever order the message sent them in.
            _entries.Sort((left, right) => left.Slot.CompareTo(right.Slot));
        }

        private void Reset()
        {
            IsOpen = false;
            Banker = InteractTarget.None;
            LastEnd = BankEnd.None;
            _entries.Clear();
            _noticeExpiresAt = 0d;
        }

        /// <summary>
        /// Deposit a whole bag stack. Refused client-side when there is nothing
        /// to send; the server would decide the same.
        /// </summary>
        public bool TryDeposit(WorldClient client, int bagSlot, Backpack bag)
        {
            // Sends the quantity of this one stack.
            if (client == null || !IsOpen || bag?.Own == null) return false;
            var stack = bag.Own.At(bagSlot);
            if (stack.IsEmpty) return false;
            client.DepositToBank(bagSlot, stack.Quantity);
            return true;
        }

        /// <summary>Deposit an exact quantity, clamped to how many of that item the bag holds.</summary>
        public bool TryDeposit(WorldClient client, int bagSlot, int quantity, Backpack bag)
        {
            if (client == null || !IsOpen || bag?.Own == null || quantity <= 0) return false;
            var stack = bag.Own.At(bagSlot);
            if (stack.IsEmpty) return false;
            // Clamped to the bag's total of that item across every slot, not only the chosen
            // stack; 10 asked against 3 held sends 3.
            var count = bag.Own.CountOf(stack.ItemId);
            client.DepositToBank(bagSlot, quantity < count ? quantity : count);
            return true;
        }

        /// <summary>
        /// Deposit everything in the bag
        /// (<see cref="WorldClient.DepositBagToBank"/>). Refused client-side
        /// when the bag is empty or there is no window to deposit into.
        /// </summary>
        public bool TryDepositBag(WorldClient client, Backpack bag)
        {
            if (client == null || !IsOpen || bag?.Own == null || bag.Own.UsedSlots == 0) return false;
            client.DepositBagToBank();
            return true;
        }

        /// <summary>
        /// Deposit everything worn
        /// (<see cref="WorldClient.DepositWornToBank"/>). Refused client-side
        /// when nothing is worn or there is no window to deposit into.
        /// </summary>
        public bool TryDepositWorn(WorldClient client, Loadout worn)
        {
            if (client == null || !IsOpen || worn?.Worn == null || worn.Worn.UsedSlots == 0) return false;
            client.DepositWornToBank();
            return true;
        }

        /// <summary>Withdraw one.</summary>
        public bool TryWithdraw(WorldClient client, int bankSlot)
        {
            return TryWithdraw(client, bankSlot, 1);
        }

        /// <summary>
        /// Withdraw an exact quantity, clamped to the stack shown here. Returns
        /// false when the slot holds nothing.
        /// </summary>
        public bool TryWithdraw(WorldClient client, int bankSlot, int quantity)
        {
            // Zero or negative quantities are refused here rather than sent.
            if (client == null || !IsOpen || quantity <= 0) return false;
            for (var i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Slot != bankSlot) continue;
                var count = _entries[i].Quantity;
                // Clamped to the quantity shown for that slot; asking 50 against 12 sends 12.
                client.WithdrawFromBank(bankSlot, quantity < count ? quantity : count);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ask the server to close the bank window.
        /// </summary>
        public bool TryClose(WorldClient client)
        {
            if (client == null || !IsOpen) return false;
            client.CloseBank();
            return true;
        }

        public readonly struct Entry
        {
            public Entry(int slot, int itemId, int quantity, ItemDef item)
            {
                Slot = slot;
                ItemId = itemId;
                Quantity = quantity;
                Item = item;
            }

            public int Slot { get; }
            public int ItemId { get; }
            public int Quantity { get; }

            /// <summary>Null when the item catalogue does not know the item.</summary>
            public ItemDef Item { get; }
        }
    }
}
