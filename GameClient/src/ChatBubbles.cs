using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// Chat above the head — a small bordered box drawn above a player, with a
    /// tail pointing down at them. Each bubble is a small retained structure of
    /// visual elements on a UI Toolkit layer of the shell; its text and position
    /// are written only when they change, and bubbles that go quiet are kept on a
    /// free list for reuse.
    /// </summary>
    public sealed class ChatBubbles : MonoBehaviour
    {
        /// <summary>No bubble is drawn for a head farther from the camera than this.</summary>
        private const float MaxDistance = 60f;

        // Added to the two units the anchor sits above the feet.
        private const float Headroom = 0.35f;

        /// <summary>
        /// Lift past the nameplate, in screen points, on top of the nameplate's own
        /// measured height where it can be measured.
        /// </summary>
        private const float NameplateClearance = 12f;

        private SimRunner _runner;
        private Camera _camera;
        private Nameplates _plates;

        /// <summary>
        /// The live bubbles, by character id, and the free list the dead ones
        /// rest on — so a crowd of talkers reuses its visuals instead of
        /// churning them.
        /// </summary>
        private readonly Dictionary<int, BubbleView> _active = new Dictionary<int, BubbleView>();
        private readonly Stack<BubbleView> _free = new Stack<BubbleView>();

        /// <summary>Who has a bubble this frame, so the rest can be wound down.</summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly List<int> _remoteIds = new List<int>();
        private readonly List<int> _stale = new List<int>();

        public static ChatBubbles Instance { get; private set; }

        private void Awake()
        {
            // Only one instance may draw; a second would put a second bubble
            // over every head.
            if (Instance != null && Instance != this)
            {
                Debug.LogError(
                    "There is already a ChatBubbles in this scene, on '" + Instance.name + "'. " +
                    "Bubbles no longer need a scene object — they are drawn in UI Toolkit and " +
                    "SimRunner attaches this — so delete the old BubbleLayer object under UICanvas " +
                    "along with the Bubble prefab it pointed at. This one has switched itself off " +
                    "rather than draw a second bubble over every head.",
                    this);
                enabled = false;
                return;
            }
            Instance = this;
            _runner = GetComponent<SimRunner>();
            // Falls back to any runner in the scene when this object carries none.
            if (_runner == null) _runner = FindAnyObjectByType<SimRunner>();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Places a bubble over every remote player with something to say, and
        /// over the local player, then winds down the rest.
        /// </summary>
        private void LateUpdate()
        {
            // Cleared first so any bubble not placed this frame, including all of them when the
            // client is not ready, is wound down by Recycle.
            _seen.Clear();

            var client = _runner != null ? _runner.ActiveClient : null;
            var chatter = ChatPanel.Instance;
            var cam = ResolveCamera();
            var shell = UiShell.Instance;
            if (client != null && client.IsReady && chatter != null && cam != null && shell != null
                && EnsureLayer(shell))
            {
                // Filled into a kept list so gathering ids allocates nothing per frame.
                client.GetRemoteCharacterIds(_remoteIds);
                foreach (var id in _remoteIds)
                {
                    if (!chatter.TryGetBubble(id, out string text)) continue;
                    if (!client.TryGetRemoteRenderState(id, out var pos, out _)) continue;
                    Place(shell, cam, id, text, pos.ToUnity());
                }

                // The local player is not among the remote ids, so it is placed on its own.
                if (chatter.TryGetBubble(client.CharacterId, out string own)
                    && client.TryGetLocalRenderPosition(out var localPos))
                    Place(shell, cam, client.CharacterId, own, localPos.ToUnity());
            }

            Recycle();
        }

        // ------------------------------------------------------------------
        // Placement. UI Toolkit wants panel points, the math wants a GUI
        // point, so the one conversion this module owns happens here.
        // ------------------------------------------------------------------

        private void Place(UiShell shell, Camera camera, int characterId, string text, Vector3 feet)
        {
            var anchor = feet + Vector3.up * (2f + Headroom);
            // Compared squared to skip a square root: 60 units becomes 3600.
            if ((anchor - camera.transform.position).sqrMagnitude > MaxDistance * MaxDistance) return;

            var screen = camera.WorldToScreenPoint(anchor); // Screen space: y from the bottom
            // A zero or negative depth means the head is at or behind the camera, where the
            // projected point would be mirrored onto the screen.
            if (screen.z <= 0f) return;

            // Lift the bubble clear of the nameplate, then convert to GUI points
            // (y from the top) for the shell.
            var clearance = NameplateClearance;
            var plates = Plates();
            if (plates != null && plates.TryMeasure(camera, anchor, out var footprint))
                clearance += footprint.TopAboveAnchor;

            // Screen y runs from the bottom and GUI y from the top; at a 1080-high screen, a head
            // at y 700 with 12 clearance lands at 1080 − 712 = 368.
            var guiPoint = new Vector2(screen.x, Screen.height - (screen.y + clearance));
            // A point the shell can't map is skipped, so the id is not marked seen and its bubble
            // is wound down this frame.
            if (!shell.TryGetPanelPoint(guiPoint, out var panelPoint)) return;

            var view = Acquire(characterId);
            view.SetText(text);
            view.MoveTo(panelPoint);
            _seen.Add(characterId);
        }

        private BubbleView Acquire(int characterId)
        {
            if (_active.TryGetValue(characterId, out var view)) return view;
            // A reused view keeps its old text cache, so SetText still writes if the new talker
            // says something different.
            view = _free.Count > 0 ? _free.Pop() : Build();
            view.Show(true);
            _active.Add(characterId, view);
            return view;
        }

        private BubbleView Build()
        {
            // The anchor is the element that moves: translate is set in panel
            // pixels, so the bubble is placed exactly where the math put it.
            var anchor = new VisualElement { pickingMode = PickingMode.Ignore };
            anchor.AddToClassList("bubble-anchor");

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("bubble");

            var text = UiShell.NewLabel("bubble__text");

            var tail = new VisualElement { pickingMode = PickingMode.Ignore };
            tail.AddToClassList("bubble__tail");

            body.Add(text);
            body.Add(tail);
            anchor.Add(body);
            // Built on the current layer, so EnsureLayer must have succeeded this frame before any
            // Acquire.
            _layer.Add(anchor);
            return new BubbleView(anchor, text);
        }

        private void Recycle()
        {
            // Not _active.Keys directly: Remove() during that enumeration throws.
            _stale.Clear();
            foreach (var pair in _active)
                if (!_seen.Contains(pair.Key)) _stale.Add(pair.Key);

            // Hidden, not removed, so a talker that speaks again reuses the same elements without
            // rebuilding them.
            foreach (int id in _stale)
            {
                var view = _active[id];
                _active.Remove(id);
                view.Show(false);
                _free.Push(view);
            }
        }

        // ------------------------------------------------------------------
        // Layer lifetime — the shell survives disconnect and reconnect, the
        // tree under it does not.
        // ------------------------------------------------------------------

        private VisualElement _layer;

        private bool EnsureLayer(UiShell shell)
        {
            if (_layer != null && _layer.panel != null) return true;

            // New tree, so every visual it used to hold is gone — forget the free
            // list rather than hand a dead one back out.
            _layer = shell.AttachLayer(LayerClass);
            if (_layer == null) return false;
            // The old views belonged to the lost tree, so both maps are dropped and new bubbles
            // are built on the new layer.
            _active.Clear();
            _free.Clear();
            return true;
        }

        private const string LayerClass = "bubble-layer";
        // ------------------------------------------------------------------
        // Borrowed modules.
        // ------------------------------------------------------------------

        private Nameplates Plates()
        {
            if (_plates == null) _plates = GetComponent<Nameplates>();
            return _plates;
        }

        private Camera ResolveCamera()
        {
            // Camera.main is looked up only when the cached one is gone, since that lookup
            // searches the scene.
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }

        /// <summary>One bubble's elements, and the text last written to it.</summary>
        private sealed class BubbleView
        {
            public readonly VisualElement Anchor;
            private readonly Label _label;
            private string _shown;

            public BubbleView(VisualElement anchor, Label label)
            {
                Anchor = anchor;
                _label = label;
            }

            public void SetText(string text)
            {
                // Avoids a label write, and a text re-measure, every frame for a bubble whose
                // words are unchanged.
                if (_shown == text) return;
                _shown = text;
                _label.text = text;
            }

            public void MoveTo(Vector2 panelPoint)
            {
                // A translate moves the anchor without a layout pass, which matters when every
                // bubble moves each frame.
                Anchor.style.translate = new Translate(panelPoint.x, panelPoint.y);
            }

            public void Show(bool visible)
            {
                Anchor.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }
    }
}
