/*
 * Holds one line of a dialogue with its text and its options, and finds an option by the id its
 * text hashes to.
 */
namespace GameCore
{
    public sealed class DialogueNode
    {
        private readonly DialogueOption[] _options;

        public bool Shared { get; }

        public int Id { get; }
        public string Text { get; }
        public int OptionCount => _options.Length;

        public DialogueNode(int id, string text, DialogueOption[] options, bool shared = false)
        {
            Id = id;
            Text = text ?? string.Empty;
            _options = options ?? System.Array.Empty<DialogueOption>();
            Shared = shared;
        }

        public DialogueOption OptionAt(int index) => _options[index];

        public bool TryGetOption(uint optionId, out DialogueOption option)
        {
            // Id 0 means absent and no option has it. When two options share the same text, the
            // earlier one wins.
            if (optionId != 0)
                for (int i = 0; i < _options.Length; i++)
                    if (_options[i].Id == optionId) { option = _options[i]; return true; }
            option = null;
            return false;
        }
    }
}
