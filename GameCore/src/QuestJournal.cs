using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The player's quest log as the game shows it - the rows last received
    /// from the client, with a <see cref="QuestLog"/> kept in step with them.
    /// </summary>
    public sealed class QuestJournal
    {
        /// <summary>The rows, in the order received, ready to draw.</summary>
        public IReadOnlyList<QuestLogEntry> Entries => _entries;

        /// <summary>
        /// The progress this journal keeps in step with its rows - the store
        /// a panel asks through to decide where on a quest the player is.
        /// </summary>
        public QuestLog Log => _log;

        /// <summary>
        /// Bumped on every applied snapshot and every clear, so a panel
        /// tracking it redraws once per change rather than once per frame.
        /// </summary>
        public int Serial { get; private set; }

        /// <summary>Drains pending log messages from the client into this journal.</summary>
        public void Poll(WorldClient client)
        {
            if (client == null)
            {
                return;
            }

            // Every snapshot is applied in order, and only the last one's rows survive.
            while (client.TryDequeueQuestLog(out var message))
            {
                Apply(in message);
            }
        }

        /// <summary>
        /// Drops the current state — the journal's own rows and the progress
        /// kept alongside them.
        /// </summary>
        public void Clear()
        {
            // An empty journal does not bump Serial, so a redundant clear causes no redraw.
            if (_entries.Count == 0)
            {
                return;
            }

            for (var i = 0; i < _entries.Count; i++)
            {
                // Step 0 removes the record from the log, which keeps it matched with the rows.
                _log.Load(_entries[i].QuestId, 0u, 0, 0u);
            }
            _entries.Clear();
            Serial++;
        }

        private void Apply(in QuestLogMessage message)
        {
            // Replacing rather than merging: a quest missing from the snapshot
            // must give its row back rather than linger.
            for (var i = 0; i < _entries.Count; i++)
            {
                // Only quests this journal loaded are removed. Load does not mark the log dirty,
                // so these swaps are never reported as player changes.
                _log.Load(_entries[i].QuestId, 0u, 0, 0u);
            }
            _entries.Clear();

            var rows = message.Entries;
            for (var i = 0; rows != null && i < rows.Length; i++)
            {
                _entries.Add(rows[i]);

                // Kept alongside the rows, not derived from them - a body can
                // ask what step a quest is on without its panel being the one
                // that happens to be open.
                _log.Load(rows[i].QuestId, rows[i].Step, rows[i].Count, rows[i].Reached);
            }
            // Bumped even when the snapshot equals the current rows.
            Serial++;
        }

        /// <summary>
        /// What the player has reached in a quest, or false if it is not in
        /// the journal.
        /// </summary>
        public bool TryGet(int questId, out QuestProgress progress)
            => _log.TryGet(questId, out progress);

        /// <summary>
        /// The step a quest is on for the player, or 0 if it is not in the
        /// journal.
        /// </summary>
        public uint StepOf(int questId) => _log.StepOf(questId);

        private readonly List<QuestLogEntry> _entries = new List<QuestLogEntry>();
        private readonly QuestLog _log = new QuestLog();
    }
}
