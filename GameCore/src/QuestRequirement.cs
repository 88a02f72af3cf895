using System;

namespace GameCore
{
    /// <summary>
    /// A requirement that a quest has reached (or passed) a given step.
    /// </summary>
    /// <remarks>
    /// A requirement is evaluated against a quest's progress as a whole rather
    /// than against one step: it holds once the quest has reached or passed
    /// that step, along the parent edges of the quest. The check is
    /// <see cref="QuestDef.IsAtOrPast"/>, not the step's index in the quest
    /// order, which on a quest that forks is no measure of anything.
    /// </remarks>
    public readonly struct QuestRequirement : IEquatable<QuestRequirement>
    {
        public QuestRequirement(int questId, uint stepId)
        {
            // A non-positive quest id collapses to the empty requirement, and its step is then
            // forced to 0.
            QuestId = questId <= 0 ? 0 : questId;
            StepId = QuestId == 0 ? 0u : stepId;
        }

        /// <summary>
        /// 0 = no requirement. Otherwise the quest whose progress is read.
        /// </summary>
        public int QuestId { get; }

        /// <summary>
        /// The step the quest must have reached or passed.
        /// </summary>
        public uint StepId { get; }

        public static QuestRequirement None => default;

        public bool IsEmpty => QuestId == 0;

        /// <summary>
        /// Whether the quest has reached (or been played past) that step. A
        /// quest that cannot be resolved, or that the player has not accepted,
        /// reads as unmet.
        /// </summary>
        public bool IsMet(QuestLog log, QuestDefSet quests)
        {
            if (IsEmpty)
            {
                // An empty requirement always holds.
                return true;
            }
            if (log == null || quests == null || !quests.TryGet(QuestId, out var quest))
            {
                return false;
            }
            if (!log.TryGet(QuestId, out var progress))
            {
                return false;
            }
            // Met when either the furthest mark reached or the current step is
            // at or past the required one.
            return quest.IsAtOrPast(progress.Reached, StepId) || quest.IsAtOrPast(progress.Step, StepId);
        }

        public bool Equals(QuestRequirement other) => QuestId == other.QuestId && StepId == other.StepId;
        public override bool Equals(object obj) => obj is QuestRequirement o && Equals(o);
        /// <summary>
        /// Equality and the hash use the same two fields, so equal requirements hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(QuestId, StepId);
        public static bool operator ==(QuestRequirement left, QuestRequirement right) => left.Equals(right);
        public static bool operator !=(QuestRequirement left, QuestRequirement right) => !left.Equals(right);
    }
}
