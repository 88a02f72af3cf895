using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Where a player is in a quest.
    /// </summary>
    public struct QuestProgress
    {
        /// <summary>
        /// The step the quest is on now - <see cref="uint.MaxValue"/> once it
        /// is done.
        /// </summary>
        public uint Step;

        /// <summary>The count kept for <see cref="Step"/>; never negative.</summary>
        public int Count;

        /// <summary>
        /// The furthest mark the player has reached - kept across later moves
        /// unless a new one is given, and <see cref="uint.MaxValue"/> once the
        /// quest has been finished.
        /// </summary>
        public uint Reached;

        /// <summary>The quest stands on <see cref="uint.MaxValue"/>: it is done.</summary>
        public bool IsDone => Step == uint.MaxValue;

        /// <summary>
        /// The quest has been played through at least once, whether or not a
        /// new attempt is in flight now.
        /// </summary>
        public bool HasFinished => Reached == uint.MaxValue;
    }

    /// <summary>
    /// The player's progress through quests, keyed by <see cref="QuestDef.Id"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="IsDirty"/> is set by every change made through
    /// <see cref="Set"/> and cleared by <see cref="MarkClean"/>.
    /// </remarks>
    public sealed class QuestLog
    {
        private readonly Dictionary<int, QuestProgress> _quests;

        public QuestLog()
        {
            _quests = new Dictionary<int, QuestProgress>();
        }

        private QuestLog(Dictionary<int, QuestProgress> quests, bool dirty)
        {
            _quests = quests;
            IsDirty = dirty;
        }

        public bool IsDirty { get; private set; }

        public int Count => _quests.Count;

        /// <summary>
        /// Replaces the record wholesale, or with <c>step = 0</c> removes it -
        /// for restoring state, so it does not mark the log dirty.
        /// </summary>
        public void Load(int questId, uint step, int count, uint reached = 0u)
        {
            // Ids of 0 or below are never stored; the call is ignored.
            if (questId <= 0)
            {
                return;
            }
            if (step == 0u)
            {
                _quests.Remove(questId);
                return;
            }
            // A done quest or a missing mark records Reached as the step itself, so Reached is
            // never 0 for a stored record.
            _quests[questId] = new QuestProgress
            {
                Step = step,
                Count = count < 0 ? 0 : count,
                Reached = step == uint.MaxValue || reached == 0u ? step : reached,
            };
        }

        /// <summary>
        /// Moves a quest to a step, or with <c>step = 0</c> forgets it. When
        /// no <c>reached</c> mark is given, the one already held is kept. The
        /// log is marked dirty only when something changed.
        /// </summary>
        public void Set(int questId, uint step, int count = 0, uint reached = 0u)
        {
            if (questId <= 0)
            {
                return;
            }

            if (step == 0u)
            {
                if (_quests.Remove(questId))
                {
                    IsDirty = true;
                }
                return;
            }

            var had = _quests.TryGetValue(questId, out var before);
            // Reached follows this order: done always wins, then an explicit mark, then the held
            // mark, then the step. Example: moving from step 5 with Reached 9 to step 6 with no
            // mark keeps Reached at 9.
            var now = new QuestProgress
            {
                Step = step,
                Count = count < 0 ? 0 : count,
                Reached =
                    step == uint.MaxValue ? step
                    : reached != 0u ? reached
                    : had && before.Reached != 0u ? before.Reached
                    : step,
            };
            // A record identical to the old one leaves IsDirty untouched.
            if (had && before.Step == now.Step && before.Count == now.Count && before.Reached == now.Reached)
            {
                return;
            }
            _quests[questId] = now;
            IsDirty = true;
        }

        /// <summary>
        /// What the player has reached in a quest, or false if they have not
        /// accepted it.
        /// </summary>
        public bool TryGet(int questId, out QuestProgress progress) => _quests.TryGetValue(questId, out progress);

        /// <summary>
        /// The step a quest is on, or 0 if the player has not accepted it.
        /// </summary>
        public uint StepOf(int questId)
            => _quests.TryGetValue(questId, out var progress) ? progress.Step : 0u;

        /// <summary>Whether the player has finished this quest.</summary>
        public bool IsDone(int questId) => StepOf(questId) == uint.MaxValue;

        /// <summary>
        /// Whether the quest has been played through at least once - see
        /// <see cref="QuestProgress.HasFinished"/>.
        /// </summary>
        public bool HasFinished(int questId)
            => _quests.TryGetValue(questId, out var progress) && progress.HasFinished;

        /// <summary>
        /// Whether the player is playing a quest over: they have finished it
        /// before, and are on another attempt now.
        /// </summary>
        public bool IsReplaying(int questId)
            => _quests.TryGetValue(questId, out var progress) && progress.HasFinished && !progress.IsDone;

        /// <summary>Whether the player is on this step of this quest.</summary>
        public bool IsOn(int questId, uint stepId)
            => stepId != 0u && stepId != uint.MaxValue && StepOf(questId) == stepId;

        /// <summary>
        /// Fills <paramref name="into"/> with every quest in the log, sorted
        /// by quest id.
        /// </summary>
        public void CopyTo(List<QuestLogEntry> into)
        {
            // Dictionary order is unspecified, hence the sort below.
            into.Clear();
            foreach (var pair in _quests)
            {
                into.Add(new QuestLogEntry
                {
                    QuestId = pair.Key,
                    Step = pair.Value.Step,
                    Count = pair.Value.Count,
                    Reached = pair.Value.Reached,
                });
            }
            into.Sort((a, b) => a.QuestId.CompareTo(b.QuestId));
        }

        public void MarkClean() => IsDirty = false;

        /// <summary>
        /// A shallow copy of the dictionary is enough because QuestProgress is a struct. Changes to
        /// the clone do not reach this log.
        /// </summary>
        public QuestLog Clone() => new QuestLog(new Dictionary<int, QuestProgress>(_quests), IsDirty);
    }
}
