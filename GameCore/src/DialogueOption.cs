using System.Text;

namespace GameCore
{
    public sealed class DialogueOption
    {
        public uint Id { get; }
        public string Text { get; }
        public int TargetNodeId { get; }
        public DialogueCondition Condition { get; }
        public DialogueOutcome Outcome { get; }

        public DialogueOption(string text, int targetNodeId,
            DialogueCondition condition = default, DialogueOutcome outcome = default)
        {
            Text = text ?? string.Empty;
            TargetNodeId = targetNodeId;
            Condition = condition;
            Outcome = outcome;
            // The id comes from the text alone, so two options with the same text on one node
            // share an id and TryGetOption returns the first.
            Id = ComputeId(Text);
        }

        /// <summary>
        /// The option's identity: FNV-1a 64 of its UTF-8 text folded to 32 bits. Never 0 — 0 in a save field means absent.
        /// </summary>
        public static uint ComputeId(string text)
        {
            ulong h = Fnv1a.Hash(Encoding.UTF8.GetBytes(text ?? string.Empty), 14695981039346656037ul);
            uint id = (uint)(h ^ (h >> 32));
            // A fold that lands on 0 is moved to 1, keeping 0 free to mean absent.
            return id != 0 ? id : 1u;
        }
    }
}
