namespace GameCore
{
    /// <summary>
    /// The in-memory result of parsing a dialogue file, with no engine type in it and no registry ids applied yet.
    /// </summary>
    public sealed class ParsedDialogue
    {
        /// <summary>
        /// Null arrays become empty ones, so consumers can index Nodes and Entry without null
        /// checks.
        /// </summary>
        public ParsedDialogue(string key, ParsedNode[] nodes, ParsedEntryRule[] entry = null)
        {
            Key = key ?? string.Empty;
            Nodes = nodes ?? System.Array.Empty<ParsedNode>();
            Entry = entry ?? System.Array.Empty<ParsedEntryRule>();
        }

        public string Key { get; }
        public ParsedNode[] Nodes { get; }

        /// <summary>
        /// The file's alternative beginnings in script order (see <see cref="DialogueEntryRule"/>). Empty in a file
        /// that begins at its first line.
        /// </summary>
        public ParsedEntryRule[] Entry { get; }
    }

    /// <summary>
    /// One syntax fault: the line it was found on and what was wrong with it. Carries no filename.
    /// </summary>
    public readonly struct ParseError
    {
        /// <summary>
        /// Null text or message becomes empty so ToString and display never meet null.
        /// </summary>
        public ParseError(int line, string text, string message)
        {
            Line = line;
            Text = text ?? string.Empty;
            Message = message ?? string.Empty;
        }

        /// <summary>One-based line number in the source text; <c>0</c> for a fault with no single line to point at.</summary>
        public int Line { get; }

        /// <summary>The line's text.</summary>
        public string Text { get; }

        /// <summary>What was wrong, in a sentence a designer can act on.</summary>
        public string Message { get; }

        public override string ToString()
            => Line > 0 ? $"line {Line}: {Message}" : Message;
    }
}
