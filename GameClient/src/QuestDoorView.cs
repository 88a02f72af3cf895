using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Lets a locked door show whether its quest has reached the step that opens it.
    /// Attach next to <see cref="InteractableAuthoring"/> on a door whose definition has a quest
    /// gate, with the leaf assigned.
    ///
    /// It renders a fact the server already decided: it reads
    /// <see cref="QuestJournalPanel"/>'s cached journal and decides again only when its serial changes.
    ///
    /// The leaf is the only thing it turns: the frame stays where the authored prefab puts it, so
    /// what this adds is the state of the door, not a second copy of the model.
    /// </summary>
    [AddComponentMenu("Glimgoria/Quest Door")]
    [RequireComponent(typeof(InteractableAuthoring))]
    public sealed class QuestDoorView : MonoBehaviour
    {
        [Tooltip("The part that swings — usually the leaf, a child of the frame. Left empty, this"
            + " object's own transform swings, which is right for a prop whose pivot is the hinge.")]
        [SerializeField] private Transform leaf;

        [Tooltip("How the leaf turns when open, as Euler degrees added to its authored rotation."
            + " A door hinged on its left edge opens with about (0, -100, 0).")]
        [SerializeField] private Vector3 openEuler = new Vector3(0f, -100f, 0f);

        [Tooltip("Seconds the swing takes. 0 snaps.")]
        [SerializeField] private float swingSeconds = 0.6f;

        [Tooltip("Whether the leaf is drawn open while nobody is signed in — the login scene's"
            + " camera, the character screen. Off, so a shut door is what a new player first sees.")]
        [SerializeField] private bool openWithNoWorld;

        private SimRunner _runner;
        private QuestJournalPanel _journal;
        private InteractableAuthoring _authoring;

        private Quaternion _closed;
        private Quaternion _open;
        private float _blend;
        private bool _isOpen;
        private int _serialSeen = -1;

        private void Awake()
        {
            _authoring = GetComponent<InteractableAuthoring>();
            var t = Swung;
            // The closed pose is whatever rotation the leaf was authored with; open is that pose
            // turned by openEuler in local space.
            _closed = t.localRotation;
            _open = _closed * Quaternion.Euler(openEuler);
        }

        private Transform Swung => leaf != null ? leaf : transform;

        private void Update()
        {
            if (_runner == null)
            {
                // The runner search repeats each frame until one is found, which covers a scene
                // where the runner loads after the door.
                _runner = FindAnyObjectByType<SimRunner>();
                _journal = _runner != null ? _runner.GetComponent<QuestJournalPanel>() : null;
            }
            var client = _runner != null ? _runner.ActiveClient : null;

            if (client == null) { _serialSeen = -1; _isOpen = false; }
            else _isOpen = Decide(client);

            float target = (client == null ? openWithNoWorld : _isOpen) ? 1f : 0f;
            // The blend moves at 1/swingSeconds per second, so a 0.6s swing covers 0 to 1 in 0.6s.
            // If the door reverses mid-swing, it turns back from where it is.
            _blend = swingSeconds <= 0f ? target : Mathf.MoveTowards(_blend, target, Time.deltaTime / swingSeconds);
            Swung.localRotation = Quaternion.Slerp(_closed, _open, _blend);
        }

        private bool Decide(WorldClient client)
        {
            // The panel's cached copy is refreshed on a cadence rather than on every read — so
            // compare the serial it already keeps and re-evaluate only when a new one says
            // something has changed.
            var journal = _journal != null ? _journal.Journal : null;
            int serial = journal != null ? journal.Serial : -1;
            // An unchanged serial keeps the last decision. A missing journal gives serial -1,
            // which equals the starting value, so on first use it keeps the current _isOpen, which
            // starts closed.
            if (serial == _serialSeen) return _isOpen;
            _serialSeen = serial;

            var def = _authoring.Definition;
            // A definition unknown to the client reads as shut.
            if (def == null || !client.Defs.TryGet(def.Id, out var runtimeDef)) return false;

            var gate = runtimeDef.RequiresQuest;
            return gate.IsMet(journal?.Log, client.Quests);
        }
    }
}
