using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// What server-validated emotes have been SEEN, in first-seen order: one row per character id, showing the emote and the LATEST count — key character id, value
    /// (emote, count), and a repeat updates that value rather than adding a key. Holds NO WORLD, so a test can drive a connected WorldClient and read the result.
    /// </summary>
    public sealed class EmoteLog
    {
        /// <summary>The client whose queue is being read. A different client empties the log.</summary>
        WorldClient _drainedFor;
        /// <summary>
        /// The dictionary and the list must hold the same ids. Poll and Forget change them
        /// together.
        /// </summary>
        readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
        readonly List<int> _characters = new List<int>();

        /// <summary>The order each character id first arrived — what a label list indexes by, so a label keeps its slot while its own count ticks up.</summary>
        public IReadOnlyList<int> Characters => _characters;

        /// <summary>Drains the client's player-emote messages into the log (keyed on the character id). Call once per display update.</summary>
        public void Poll(WorldClient client)
        {
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                _entries.Clear();
                _characters.Clear();
            }

            if (client == null) return;

            while (client.TryDequeuePlayerEmote(out PlayerEmoteMessage message))
            {
                // Unknown ids are dropped before any row is made, so they never take an order slot
                // or a count.
                if (!Emotes.IsDefined(message.Emote)) continue;   // a byte the catalogue does not know — drop it
                // A new character id is appended once, on first sight; repeats keep their slot.
                if (!_entries.TryGetValue(message.CharacterId, out Entry previous)) _characters.Add(message.CharacterId);
                // On the first sight previous is default, so its Count is 0 and the new count
                // starts at 1.
                _entries[message.CharacterId] = new Entry(message.Emote, message.Value, previous.Count + 1);
            }
        }

        /// <summary>The emote for a player keyed on the character id, or false.</summary>
        public bool TryGet(int characterId, out Entry entry) => _entries.TryGetValue(characterId, out entry);

        /// <summary>Forget one character: drop it from the keyed entry map AND the order list together, so the two stay in step.</summary>
        public void Forget(int characterId)
        {
            // List removal is linear, and it runs only when the id was actually present.
            if (_entries.Remove(characterId)) _characters.Remove(characterId);
        }

        /// <summary>A character's latest emote: the emote, its integer value, and how many have been seen for them.</summary>
        public readonly struct Entry
        {
            internal Entry(EmoteId emote, int value, int count)
            {
                Emote = emote;
                Value = value;
                Count = count;
            }

            public EmoteId Emote { get; }
            public int Value { get; }
            public int Count { get; }
        }
    }
}
