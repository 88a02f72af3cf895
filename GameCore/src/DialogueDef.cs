namespace GameCore
{
    public sealed class DialogueDef
    {
        private readonly DialogueNode[] _nodes;
        private readonly DialogueEntryRule[] _entry;

        public int Id { get; }
        public string Key { get; }
        public int NodeCount => _nodes.Length;

        public DialogueDef(int id, string key, DialogueNode[] nodes, DialogueEntryRule[] entry = null)
        {
            Id = id;
            Key = key ?? string.Empty;
            _nodes = nodes ?? System.Array.Empty<DialogueNode>();
            _entry = entry ?? System.Array.Empty<DialogueEntryRule>();
        }

        public DialogueNode NodeAt(int index) => _nodes[index];

        /// <summary>Alternative beginnings, tried in order when a conversation with this NPC starts.</summary>
        public int EntryCount => _entry.Length;

        public DialogueEntryRule EntryAt(int index) => _entry[index];

        /// <summary>
        /// An asset with no nodes reports root 0, which no registered node id uses.
        /// </summary>
        public int RootNodeId => _nodes.Length > 0 ? _nodes[0].Id : 0;

        /// <summary>
        /// The node a visit to this NPC begins at: the first <see cref="DialogueEntryRule"/> whose condition
        /// <paramref name="holds"/> accepts and whose node this asset holds, or <see cref="RootNodeId"/> when none does.
        /// </summary>
        public int RootNodeFor(System.Func<DialogueCondition, bool> holds)
        {
            // A null predicate skips every entry rule and starts at the root.
            for (int e = 0; holds != null && e < _entry.Length; e++)
                if (holds(_entry[e].When) && TryGetNode(_entry[e].NodeId, out _))
                    return _entry[e].NodeId;
            return RootNodeId;
        }

        public bool TryGetNode(int nodeId, out DialogueNode node)
        {
            // Fast path for the usual numbering where node id n sits at index n-1; any other
            // layout falls back to a linear scan.
            int index = nodeId - 1;
            if (index >= 0 && index < _nodes.Length && _nodes[index].Id == nodeId)
            {
                node = _nodes[index];
                return true;
            }

            for (int i = 0; i < _nodes.Length; i++)
                if (_nodes[i].Id == nodeId) { node = _nodes[i]; return true; }

            node = null;
            return false;
        }
    }
}
