using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// What the local player is doing with dialogue.
    ///
    /// This holds NO WORLD. It drains the client's dialogue messages and remembers what is on screen, so a test can drive a connected
    /// <see cref="WorldClient"/>, read <see cref="Text"/> and <see cref="Options"/>, answer by calling <see cref="WorldClient.ChooseDialogue"/>,
    /// and assert on the next node that came back.
    /// </summary>
    public sealed class DialogueSession
    {
        /// <summary>
        /// How long the notice of why a conversation ended stays. Seconds, not ticks.
        /// </summary>
        public const double NoticeSeconds = 3;

        /// <summary>
        /// The client whose queue is being drained. A different client starts the session over.
        /// </summary>
        WorldClient _drainedFor;

        DialogueDef _def;
        double _clock;
        double _noticeExpiresAt;
        readonly List<DialogueOption> _options = new List<DialogueOption>();

        /// <summary>The content id of the conversation on screen, or 0 when none.</summary>
        public int DialogueId { get; private set; }

        /// <summary>The node id on screen. Zero between conversations.</summary>
        public int NodeId { get; private set; }

        /// <summary>Who has been talked <b>to</b>.</summary>
        public InteractTarget Speaker { get; private set; }

        /// <summary>The character id choosing for the node on screen, or 0 when it is this player's to choose.</summary>
        public int Chooser { get; private set; }

        /// <summary>Whether the node on screen is a shared one.</summary>
        public bool CurrentNodeShared { get; private set; }

        /// <summary>Why the last conversation ended; <see cref="DialogueEnd.None"/> while one is open, after an ordinary end, and once a notice expires.</summary>
        public DialogueEnd LastEnd { get; private set; }

        /// <summary>Whether the player is in a conversation at all.</summary>
        public bool IsTalking => NodeId != 0;

        /// <summary>Whether the node on screen is someone else's — show it, and offer nothing.</summary>
        public bool IsListening => NodeId != 0 && Chooser != 0;

        /// <summary>
        /// The options of the current node, in content order, regardless of whether <c>condition</c> says each is pickable.
        /// </summary>
        public IReadOnlyList<DialogueOption> Options => _options;

        /// <summary>
        /// The text of the node on screen. Empty between conversations.
        /// </summary>
        public string Text { get; private set; } = string.Empty;

        /// <summary>
        /// Drains <paramref name="client"/>'s dialogue messages in order and moves the notice clock. Call once per frame.
        /// </summary>
        public void Update(WorldClient client, double elapsedSeconds)
        {
            // The clock advances before anything else, so a notice raised by a message drained
            // this frame is timed from this frame's clock.
            _clock += elapsedSeconds;

            // A new client, or null, wipes everything shown, so nothing from the old client's
            // conversation lingers on screen.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Reset();
            }

            // After a reset to null the session stays empty until a client is given again.
            if (client == null) return;

            // Messages are applied in arrival order and each overwrites the last, so only the
            // newest node stays on screen.
            while (client.TryDequeueDialogue(out DialogueMessage message))
            {
                Apply(client, message);
            }

            // The expiry check runs after draining, so a notice raised this frame lasts the full
            // NoticeSeconds. For example, raised at clock 10 it clears on the first Update with
            // the clock at 13 or later.
            if (LastEnd != DialogueEnd.None && _clock >= _noticeExpiresAt) LastEnd = DialogueEnd.None;
        }

        /// <summary>
        /// Applies one message: the conversation, the node, the notice, and the node's text and options from the content library.
        /// </summary>
        void Apply(WorldClient client, in DialogueMessage message)
        {
            DialogueId = message.DialogueId;
            NodeId = message.NodeId;
            Speaker = message.Speaker;
            Chooser = message.Chooser;

            // Only unusual ends leave a notice; None and an ordinary Ended both clear it at once.
            if (message.Reason != DialogueEnd.None && message.Reason != DialogueEnd.Ended)
            {
                LastEnd = message.Reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = DialogueEnd.None;
                _noticeExpiresAt = 0;
            }

            // The node's text, options and definition are cleared before the lookup, so a node the
            // content library lacks shows as empty text with no options rather than the previous
            // node.
            _options.Clear();
            Text = string.Empty;
            CurrentNodeShared = false;
            _def = null;
            // Node 0 means no conversation is open, so there is nothing to look up.
            if (NodeId == 0) return;

            // The definition is kept only when both the dialogue and the node resolve;
            // LeadsIntoStory depends on that.
            if (client.Dialogues.TryGet(DialogueId, out DialogueDef def) && def.TryGetNode(NodeId, out DialogueNode node))
            {
                _def = def;
                Text = node.Text;
                CurrentNodeShared = node.Shared;

                for (int i = 0; i < node.OptionCount; i++) _options.Add(node.OptionAt(i));
            }
        }

        void Reset()
        {
            DialogueId = 0;
            NodeId = 0;
            Speaker = InteractTarget.None;
            Chooser = 0;
            CurrentNodeShared = false;
            LastEnd = DialogueEnd.None;
            Text = string.Empty;
            _options.Clear();
            _noticeExpiresAt = 0;
            _def = null;
        }

        /// <summary>
        /// Whether <paramref name="option"/> leads from a node that is not shared into one that is. Answered locally from the content this client holds.
        /// </summary>
        public bool LeadsIntoStory(DialogueOption option)
        {
            // A target of 0 never counts. Nor does any option taken while already on a shared
            // node, because only a move from unshared to shared qualifies.
            return option != null
                   && !CurrentNodeShared
                   && _def != null
                   && option.TargetNodeId != 0
                   && _def.TryGetNode(option.TargetNodeId, out DialogueNode target)
                   && target.Shared;
        }

        // ---- Picking --------------------------------------------------------

        /// <summary>
        /// Whether this player's own <paramref name="option"/> is pickable: its condition is met.
        /// </summary>
        public bool CanPick(DialogueOption option, SkillBook skills, Backpack bag, Loadout worn)
            => Judge(option, skills, bag, worn, null, null) == ConditionVerdict.Met;

        /// <summary>The quest-aware form.</summary>
        public bool CanPick(DialogueOption option, SkillBook skills, Backpack bag, Loadout worn,
            QuestJournal quests, QuestDefSet questDefs)
            => Judge(option, skills, bag, worn, quests, questDefs) == ConditionVerdict.Met;

        /// <summary>
        /// This player's verdict on <paramref name="option"/>'s condition; <see cref="ConditionVerdict.Hidden"/> for no option.
        /// </summary>
        public ConditionVerdict Judge(DialogueOption option, SkillBook skills, Backpack bag, Loadout worn,
            QuestJournal quests, QuestDefSet questDefs)
        {
            if (option == null) return ConditionVerdict.Hidden;
            DialogueCondition condition = option.Condition;
            // Missing player components pass through as null, and the quest-less CanPick passes
            // null quests; each condition judges them as they come.
            return condition.Judge(skills?.Own, bag?.Own, worn?.Worn, quests?.Log, questDefs);
        }

        /// <summary>
        /// The options to draw — every current option whose verdict is not <see cref="ConditionVerdict.Hidden"/>.
        /// </summary>
        /// <param name="into">Cleared, then filled — the caller keeps it and reuses it.</param>
        public void Drawn(SkillBook skills, Backpack bag, Loadout worn, QuestJournal quests, QuestDefSet questDefs,
            List<DialogueOption> into)
        {
            // The list is cleared even when no option is current, so the caller never draws a
            // stale set.
            into.Clear();
            for (int i = 0; i < _options.Count; i++)
            {
                DialogueOption option = _options[i];
                // A condition that is unmet but not Hidden is still drawn, only not pickable.
                if (Judge(option, skills, bag, worn, quests, questDefs) != ConditionVerdict.Hidden) into.Add(option);
            }
        }

        /// <summary>
        /// This form judges with no quest data.
        /// </summary>
        public bool TryPick(WorldClient client, DialogueOption option, SkillBook skills, Backpack bag, Loadout worn)
            => TryPick(client, option, skills, bag, worn, quests: null, questDefs: null);

        public bool TryPick(WorldClient client, DialogueOption option, SkillBook skills, Backpack bag, Loadout worn,
            QuestJournal quests, QuestDefSet questDefs)
        {
            // Picking is refused while listening, because the node on screen belongs to someone
            // else to choose.
            if (client == null || !IsTalking || IsListening) return false;
            if (!CanPick(option, skills, bag, worn, quests, questDefs)) return false;

            // Only the node id and option id are sent; the session state changes only when the
            // server's next message comes back.
            client.ChooseDialogue(NodeId, option.Id);
            return true;
        }

        /// <summary>Asks to close the conversation.</summary>
        public bool TryClose(WorldClient client)
        {
            if (client == null || !IsTalking) return false;
            // Node 0 with option 0 is the close request.
            client.ChooseDialogue(0, 0);
            return true;
        }
    }
}
