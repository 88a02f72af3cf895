using UnityEngine;
using GameCore;

namespace GameClient
{
    /// <description>
    /// Scenery an author places in the world on their account of a quest: the bucket on its step, the
    /// stream diverted in it, the gate present only until it is opened. It shows over its span of the
    /// client's current journal and nothing else.
    ///
    /// Attached to a hand placed GameObject, whose prefab carries the mesh, collider and animation —
    /// nothing here moves.
    /// </description>
    [AddComponentMenu("Glimgoria/Quest Scenery")]
    [DisallowMultipleComponent]
    public sealed class QuestSceneryView : MonoBehaviour
    {
        [Tooltip("The quest this scenery belongs to.")]
        [SerializeField] private QuestDefAsset quest;

        [Tooltip("The step it appears on, by label. Empty: the moment the quest is taken on.")]
        [SerializeField] private string shownFrom = "";

        [Tooltip("The last step it is there for, by label. It goes once the player is past this step, " +
                 "on whichever road they take out of it. Empty: until the quest is complete.")]
        [SerializeField] private string shownThrough = "";

        private SimRunner _runner;
        private QuestJournalPanel _journalPanel;
        private Renderer[] _renderers;
        private bool[] _authoredOn;
        private WorldClient _clientSeen;
        private int _serialSeen = int.MinValue;
        /// <summary>
        /// Starts true so that the Show(false) in Awake actually runs and switches the renderers
        /// off.
        /// </summary>
        private bool _shown = true;

        private void Awake()
        {
            // Inactive children are included, so a renderer under a child switched off at author
            // time is still tracked.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _authoredOn = new bool[_renderers.Length];
            
            for (int i = 0; i < _renderers.Length; i++)
            {
                // Each renderer's authored state is captured before anything here touches it; Show
                // never enables one that was off here.
                _authoredOn[i] = _renderers[i].enabled;
            }
            
            Show(false); // The client's journal is empty until it has been sent down.
        }

        private void Update()
        {
            if (_runner == null)
            {
                _runner = FindAnyObjectByType<SimRunner>();
                _journalPanel = _runner != null ? _runner.GetComponent<QuestJournalPanel>() : null;
            }

            var client   = _runner != null ? _runner.ActiveClient : null;
            var journal  = _journalPanel != null ? _journalPanel.Journal : null;
            int serial = (journal != null) ? journal.Serial : -1;
                
            // Only a change of client or journal serial re-decides; an unchanged journal costs one
            // comparison a frame.
            if (client == _clientSeen && serial == _serialSeen) return;

            _clientSeen = client;
            _serialSeen = serial;
            // No client or no journal counts as hidden, as does a quest the client does not know
            // by key.
            Show(client != null && journal != null && Decide(client, journal));
        }

        private bool Decide(WorldClient client, QuestJournal journal)
        {
            if (quest == null || string.IsNullOrEmpty(quest.Key) || !client.Quests.TryGetByKey(quest.Key, out var def)) return false;

            return def.IsWithin(journal.StepOf(def.Id),
                StepId(shownFrom), StepId(shownThrough));
        }

        private static uint StepId(string label)
        {
            // Blank or whitespace labels become 0, which IsWithin is given as the open end of the
            // span.
            return string.IsNullOrWhiteSpace(label) ? 0u : QuestStep.ComputeId(label);
        }

        /// <description>
        /// An object the quest adds may be authored with its renderers switched off entirely — a prop
        /// nobody ever sees, off and costing nothing — so this can never so much as switch a renderer on
        /// for an object that never meant to be drawn. It turns off what is on: when the player passes
        /// the step or abandons the quest, back to nothing.
        /// </description>
        private void Show(bool shown)
        {
            // Repeated calls with the same state are skipped, so renderers are not rewritten every
            // frame.
            if (shown == _shown) return;

            _shown = shown;
            
            for (int i = 0; i < _renderers.Length; i++)
            {
                // A renderer destroyed since Awake is skipped rather than touched.
                if (_renderers[i] != null)
                    _renderers[i].enabled = shown && _authoredOn[i];
            }
        }
    }
}
