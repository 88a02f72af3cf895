namespace GameCore
{
    /// <summary>
    /// The client's end of the outfitter's booth: whether it is open, what kit it
    /// shows, and why it last ended.
    ///
    /// The station is its own session rather than a field on another booth's, so
    /// no other booth's reply can retract it (or the other way).
    /// </summary>
    public sealed class OutfitterSession
    {
        /// <summary>How long a refusal is worth reading for.</summary>
        public const double NoticeSeconds = 3.0;

        private WorldClient _drainedFor;
        private double _clock;
        private double _noticeExpiresAt;

        public bool IsOpen { get; private set; }
        public InteractTarget Outfitter { get; private set; }
        public StationKit Kit { get; private set; }
        public OutfitterEnd LastEnd { get; private set; }

        public void Update(WorldClient client, double elapsedSeconds)
        {
            _clock += elapsedSeconds;

            // A new or null client wipes the booth, so an old connection's open station or refusal
            // can't be left on show.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Reset();
            }
            if (client == null) return;

            // Every queued message is applied in order and only the last one shows, since each
            // overwrites the whole state.
            while (client.TryDequeueOutfitter(out var message))
                Apply(in message);

            // Checked after the drain so a refusal that just came in gets its full three seconds.
            if (LastEnd != OutfitterEnd.None && _clock >= _noticeExpiresAt)
                LastEnd = OutfitterEnd.None;
        }

        private void Apply(in OutfitterMessage message)
        {
            IsOpen = message.IsOpen;
            Outfitter = message.Outfitter;
            // A closed booth shows the default kit, not the last one it was sent.
            Kit = message.IsOpen ? message.Kit : StationKit.Default;

            // An ordinary close or no reason clears any notice that is up; only a refusal starts a
            // new one.
            if (message.Reason != OutfitterEnd.None && message.Reason != OutfitterEnd.Closed)
            {
                LastEnd = message.Reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = OutfitterEnd.None;
                _noticeExpiresAt = 0;
            }
        }

        private void Reset()
        {
            IsOpen = false;
            Outfitter = InteractTarget.None;
            Kit = StationKit.Default;
            LastEnd = OutfitterEnd.None;
            _noticeExpiresAt = 0;
        }

        // ---- the picker: only what this character may point at ----
        //
        // ONE set of helpers for every movable part; each takes the slot it
        // is asked about.
        //
        // Handed the client and not its catalogue: the catalogue belongs to
        // whoever connected, the picker to whoever is standing at the booth.

        /// <summary>How many parts of this slot this character may equip: the standard part, and every part whose requirement is met.</summary>
        public static int OptionCount(WorldClient client, StationPartSlot slot, SkillSet skills)
            => 1 + CountUnlocked(client, slot, skills);

        /// <summary>
        /// The part id behind discrete index <paramref name="index"/> of this slot's
        /// catalogue entries this character has met (0 = the standard part).
        /// </summary>
        public static int OptionAt(WorldClient client, StationPartSlot slot, SkillSet skills, int index)
        {
            // Index 0 and anything negative give the standard part, id 0.
            if (client == null || index <= 0) return 0;
            var entries = client.StationParts.ForSlot(slot);
            int found = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                if (!entries[i].Requires.IsMet(skills)) continue;
                // Indexes count only met entries, in catalogue order, starting at 1 for the first
                // met one.
                if (++found == index) return entries[i].Id;
            }
            return 0;
        }

        /// <summary>The discrete index that part <paramref name="partId"/> of this slot sorts to, or 0 when it is 0 or not met.</summary>
        public static int IndexOf(WorldClient client, StationPartSlot slot, SkillSet skills, int partId)
        {
            if (client == null || partId == 0) return 0;
            var entries = client.StationParts.ForSlot(slot);
            int found = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                if (!entries[i].Requires.IsMet(skills)) continue;
                // An id whose requirement isn't met gives 0, so cycling from a part you no longer
                // qualify for starts from the standard one.
                if (entries[i].Id == partId) return found + 1;
                found++;
            }
            return 0;
        }

        /// <summary>How many catalogue entries of this slot this character has not yet met.</summary>
        public static int CountLocked(WorldClient client, StationPartSlot slot, SkillSet skills)
        {
            if (client == null) return 0;
            return client.StationParts.ForSlot(slot).Length - CountUnlocked(client, slot, skills);
        }

        /// <summary>Catalogue entry <paramref name="index"/> of this slot's locked ones (0-based, catalogue order), or null.</summary>
        public static StationPartDef LockedForSlot(WorldClient client, StationPartSlot slot, SkillSet skills, int index)
        {
            if (client == null || index < 0) return null;
            var entries = client.StationParts.ForSlot(slot);
            int found = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].Requires.IsMet(skills)) continue;
                if (found == index) return entries[i];
                found++;
            }
            return null;
        }

        private static int CountUnlocked(WorldClient client, StationPartSlot slot, SkillSet skills)
        {
            if (client == null) return 0;
            var entries = client.StationParts.ForSlot(slot);
            int n = 0;
            for (int i = 0; i < entries.Length; i++)
                if (entries[i].Requires.IsMet(skills)) n++;
            return n;
        }

        /// <summary>Ask for the next/previous part of this slot. One request, wrapping around the options.</summary>
        public bool TryCycle(WorldClient client, StationPartSlot slot, SkillSet skills, int direction)
        {
            if (client == null || !IsOpen || direction == 0) return false;

            int count = OptionCount(client, slot, skills);
            if (count <= 1) return false;

            int current = IndexOf(client, slot, skills, Kit.PartOf(slot));
            int step = direction > 0 ? 1 : -1;
            // The double modulo keeps it non-negative: going back from 0 with 3 options gives 2.
            int next = ((current + step) % count + count) % count;

            // Only a request; Kit changes when the booth's reply comes back through Update.
            client.SetStationPart(slot, OptionAt(client, slot, skills, next));
            return true;
        }

        /// <summary>The word that names what you are wearing, for the station's sign.</summary>
        public static string LabelFor(WorldClient client, StationPartSlot slot, in StationKit kit)
        {
            int partId = kit.PartOf(slot);
            // An unknown id or one from another slot reads as Standard rather than a wrong name.
            if (client != null && partId != 0
                && client.StationParts.TryGet(partId, out var part) && part.Slot == slot)
                return part.DisplayName;
            return "Standard";
        }

        public bool TryClose(WorldClient client)
        {
            if (client == null || !IsOpen) return false;
            client.CloseOutfitter();
            return true;
        }
    }
}
