using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The click-to-target layer. One click on the world picks a thing: an entity, an item on the
    /// ground, or a world-interactable. A label then names it over its head.
    ///
    /// Who is selected lives in <see cref="Selection"/>, and so does everything that names it. The
    /// pick itself is done here. Every candidate is tested the same way: it must be within reach, and
    /// it must be near the cursor on screen. Any row that cannot be resolved is passed over, so a bad
    /// pick is a miss, never a wrong target.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class Targeting : MonoBehaviour
    {
        // The pick is done in SCREEN space. The candidate under the cursor is the one whose centre is
        // nearest the cursor, within this many pixels. That way a sprawling model is no harder to hit
        // than a small one.
        private const float PickRadiusPixels = 60f;

        // How far from the player, in world units, a candidate may be and still be picked.
        private const float PickRange = 30f;

        private const float LineHeight = 18f;
        private const float FrameWidth = 200f;

        // The breath left between the top of a body and its name.
        private const float NameGap = 0.35f;

        private SimRunner _runner;
        private Camera _camera;
        private EntityRenderer _entities;
        private GroundItemRenderer _groundItems;

        private bool _hasLabel;
        private Vector2 _labelAnchor;
        private string _label;
        private GUIStyle _labelStyle;

        /// <summary>The current selection.</summary>
        public GameCore.Selection Selected => _selection;

        private void Awake() => _runner = GetComponent<SimRunner>();

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            EntityTable entities = Entities();
            // Selection is polled before the readiness check, so it can catch up even on frames
            // when no click or key is handled.
            _selection.Poll(client, entities, GroundItems());

            if (client == null || !client.IsReady) return;

            // A click into the UI belongs to the UI, so a click on a HUD control is not also a world click.
            if (GameHud.IsCapturingInput) return;

            // Typing is answered before any key binding, so a chat line never triggers one.
            if (ChatPanel.IsTyping) return;

            // An open panel holds the keys: Escape closing it must not also clear the target.
            bool panelOpen = DialoguePanel.IsOpen || ShopPanel.IsOpen || WardrobePanel.IsOpen || OutfitterPanel.IsOpen
                || BankPanel.IsOpen || StationPanel.IsOpen || TradePanel.IsOpen
                || CraftingPanel.IsOpen;

            if (!panelOpen && Keybinds.Down(KeyAction.NextTarget))
            {
                // Cycling ends the frame, so the same frame never also clears or re-picks the
                // target.
                _selection.TryCycle(client, entities);
                return;
            }
            if (!panelOpen && !_runner.Fishing.IsFishing && !ContextMenuPlacement.IsAnyUp && Input.GetKeyDown(KeyCode.Escape))
            {
                _selection.Clear();
                return;
            }

            // A drag is the camera's business, a click is ours.
            if (Input.GetMouseButtonUp(0) && !_runner.LeftClickWentToTheCamera
                && !_runner.LeftPressWentToAPanel && !AbilityAim.OwnsLeftButton)
            {
                InteractTarget picked = PickAtCursor();
                // A click that hits nothing hands over InteractTarget.None, so clicking empty
                // ground replaces the current selection.
                _selection.Select(ref picked);
            }
        }

        /// <summary>
        /// Returns what the cursor is over. Candidates are entities, ground items and
        /// world-interactables. Each one must be within reach. Among those, the one whose centre is
        /// nearest the cursor on screen wins.
        ///
        /// If two candidates are equally near, the one tested first wins. Entities are tested first,
        /// then ground items, then interactables.
        /// </summary>
        public InteractTarget PickAtCursor()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady) return InteractTarget.None;

            EntityTable entities = Entities();
            Camera camera = ResolveCamera();
            if (camera == null) return InteractTarget.None;

            Vector3 cursor = Input.mousePosition;
            Vector3 self = client.PredictedState.Position.ToUnity();
            InteractTarget best = InteractTarget.None;
            // Seeding the best distance with the radius means anything at or beyond 60 pixels
            // never wins, and nothing in range leaves None.
            float bestPixels = PickRadiusPixels;

            if (entities != null)
            {
                // An id that no longer resolves, or has no render state yet, is skipped rather
                // than aimed at a stale spot.
                for (int i = 0; i < entities.Ids.Count; i++)
                {
                    int id = entities.Ids[i];
                    if (!entities.TryGet(id, out EntityTable.Known known)) continue;
                    if (!client.TryGetEntityRenderState(id, out System.Numerics.Vector3 at, out _)) continue;

                    // Aim at the middle of the body, because a click lands on the model, not at its feet.
                    // The def gives the body's height. A body without a def is aimed at 1m up.
                    float heightOffset = known.Def != null ? known.Def.Body.Height * 0.5f : 1f;
                    Consider(camera, cursor, self, at.ToUnity() + Vector3.up * heightOffset, InteractTarget.Entity(id), ref best, ref bestPixels);
                }
            }

            // Ground items: aimed at the small cube lying just above the ground.
            GroundItemTable groundItems = GroundItems();
            if (groundItems != null)
            {
                for (int i = 0; i < groundItems.Ids.Count; i++)
                {
                    if (!groundItems.TryGet(groundItems.Ids[i], out GroundItemTable.Known known)) continue;
                    Consider(camera, cursor, self, known.Position.ToUnity() + Vector3.up * 0.25f,
                        InteractTarget.GroundItem(known.GroundItemId), ref best, ref bestPixels);
                }
            }

            // World interactables: the objects placed in the world.
            InteractableSet interactables = client.Interactables;
            // Interactable ids run from 1 to Count inclusive; an id that does not resolve is
            // skipped.
            for (int id = 1; id <= interactables.Count; id++)
            {
                if (!interactables.TryGet(id, out Interactable interactable)) continue;

                // A place is not a thing you pick, so a click near one does not land on it.
                if (Selection.IsAPlace(client, id, ref interactable)) continue;

                Consider(camera, cursor, self, interactable.Position.ToUnity() + Vector3.up * 0.5f,
                    InteractTarget.Placement(id), ref best, ref bestPixels);
            }

            return best;
        }

        private static void Consider(Camera camera, Vector3 cursor, Vector3 self, Vector3 at,
            in InteractTarget candidate, ref InteractTarget best, ref float bestPixels)
        {
            // Squared distances avoid a square root: with a 30 unit reach, anything past 900
            // squared units is out.
            if ((at - self).sqrMagnitude > PickRange * PickRange) return;

            Vector3 screen = camera.WorldToScreenPoint(at);
            // A point behind the camera still projects to x and y on screen, so a z at or below
            // zero is rejected before the pixel test.
            if (screen.z <= 0f) return;

            float pixels = Vector2.Distance(new Vector2(screen.x, screen.y), new Vector2(cursor.x, cursor.y));
            // The test is strictly less, so on a tie the earlier candidate stays; that keeps
            // entities ahead of items and interactables.
            if (pixels >= bestPixels) return;

            bestPixels = pixels;
            best = candidate;
        }

        private void LateUpdate()
        {
            // The label is dropped at the start of each frame, so any early return below leaves
            // nothing drawn.
            _hasLabel = false;

            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady || !_selection.HasTarget) return;
            // A place is the action menu's target and nothing else. It has no name to show and no spot
            // to hang a label over, so nothing drawn here applies to it.
            if (_selection.Target.Kind == TargetKind.Placement) return;

            Camera camera = ResolveCamera();
            if (camera == null) return;

            // Where the selection is, asked through Selection, so this label and the HUD agree on it.
            InteractTarget target = _selection.Target;
            if (!Selection.TryGetPosition(client, Entities(), GroundItems(), ref target,
                    out System.Numerics.Vector3 at)) return;

            // The target is re-read from the selection before each use, because the position and
            // name calls take it by ref.
            target = _selection.Target;
            Vector3 level = at.ToUnity()
                + Vector3.up * NameHeight(in target);
            Vector3 screen = camera.WorldToScreenPoint(level);
            // A name point behind the camera draws nothing rather than a mirrored label.
            if (screen.z <= 0f) return;

            _hasLabel = true;
            // GUI space has y running down from the top, screen space up from the bottom, hence
            // the flip.
            _labelAnchor = new Vector2(screen.x, Screen.height - screen.y);
            target = _selection.Target;
            _label = Selection.NameOf(client, Entities(), GroundItems(), ref target);
        }

        /// <summary>
        /// The height at which an entity's name is drawn. The label is centred on the point it is
        /// given, so the point sits above the body rather than at its middle.
        ///
        /// It is the body's height plus a small gap. A body without a def uses the player's height.
        /// </summary>
        public static float EntityNameHeight(in EntityTable.Known known) =>
            (known.Def != null ? known.Def.Body.Height : BodySize.Player.Height) + NameGap;

        /// <summary>
        /// Entity heights follow the body, with the player's height plus the gap as a fallback when
        /// the entity no longer resolves. Other kinds take fixed heights.
        /// </summary>
        private float NameHeight(in InteractTarget target)
        {
            EntityTable entities;
            EntityTable.Known known;
            switch (target.Kind)
            {
                case TargetKind.Entity:
                    entities = Entities();
                    return entities != null && entities.TryGet(target.Id, out known)
                        ? EntityNameHeight(in known) : BodySize.Player.Height + NameGap;
                case TargetKind.GroundItem:
                    return GroundItemNameHeight;
            }
            // Any kind not matched above, places included, lands here; LateUpdate returns before
            // reaching this for a place.
            return PlacementNameHeight;
        }

        public const float NameLineHeight = 18f;

        // Where a ground item's name is drawn, just above its cube.
        private const float GroundItemNameHeight = 0.6f;

        // One height for every world-interactable.
        private const float PlacementNameHeight = 2.2f;

        private void OnGUI()
        {
            // Nothing is drawn while the character intro is up.
            if (CharacterIntroPanel.IsShowing) return;
            if (!_hasLabel) return;

            EnsureStyles();

            // An empty name draws nothing, even while a label is held.
            if (!string.IsNullOrEmpty(_label))
                DrawShadowed(new Rect(_labelAnchor.x - FrameWidth * 0.5f, _labelAnchor.y,
                    FrameWidth, LineHeight), _label, _labelStyle);
        }

        private EntityTable Entities()
        {
            // Renderers are looked up lazily and kept, so a missing one is retried on each call
            // until it turns up.
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        private GroundItemTable GroundItems()
        {
            if (_groundItems == null) _groundItems = GetComponent<GroundItemRenderer>();
            return _groundItems != null ? _groundItems.Table : null;
        }

        private static void DrawShadowed(Rect rect, string text, GUIStyle style)
        {
            // Text wider than the frame widens it about its centre, rather than hanging off one edge.
            float textWidth = style.CalcSize(new GUIContent(text)).x;
            if (textWidth > rect.width)
            {
                // Widening about the centre: text 260 wide in a 200 frame moves x left by 30 and
                // sets the width to 260.
                rect.x -= (textWidth - rect.width) * 0.5f;
                rect.width = textWidth;
            }

            // The shadow is drawn first, one pixel down and right, so the real text lands on top
            // of it; the prior colour is restored so other GUI drawing keeps its own colour.
            Color prior = GUI.contentColor;
            GUI.contentColor = new Color(0, 0, 0, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.contentColor = prior;
            GUI.Label(rect, text, style);
        }

        private void EnsureStyles()
        {
            // A GUIStyle is built from GUI.skin, which is only usable inside OnGUI, so it is made
            // there once and kept.
            if (_labelStyle != null) return;
            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = false,
                fontStyle = FontStyle.Bold,
            };
        }

        private Camera ResolveCamera()
        {
            // Camera.main is looked up again only while nothing is cached or the cached camera has
            // been destroyed.
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }

        private readonly Selection _selection = new Selection();
    }
}
