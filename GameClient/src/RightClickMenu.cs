using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <description>
    /// Right clicking a remote player opens a four entry menu — Invite, Whisper, Trade and View Skills, in
    /// that order — by the cursor and out of the plate's way.
    ///
    /// The menu is an <see cref="UiShell"/> layer, opened at a <see cref="ContextMenuPlacement"/> spot and
    /// kept on the screen. Whether an entry would do anything is the core menu's to say (non local characters
    /// and, for Invite, strangers).
    /// </description>
    [RequireComponent(typeof (SimRunner))]
    public class RightClickMenu : MonoBehaviour
    {
        // How near the cursor a player has to be, in pixels, for the click to count as being on them.
        private const float PickRadiusPixels = 60f;

        // The class that marks the shared context menu layer.
        private const string LayerClass = "context-menu-layer";
        
        /// <summary>
        /// Only one of the player menu and the world menu is meant to be open at a time; TryOpen
        /// closes the other before opening either.
        /// </summary>
        private readonly PlayerMenu _menu = new PlayerMenu();
        private readonly WorldMenu _world = new WorldMenu();
        private readonly List<int> _remoteIds = new List<int>();

        private readonly ContextMenuPlacement _placement = new ContextMenuPlacement();
        /// <summary>
        /// -1 never matches a real option count, so the first Refresh after building the box always
        /// builds entries.
        /// </summary>
        private int _builtCount = -1;
        
        private SimRunner _runner;
        private Camera _camera;
        private PartyPanel _party;
        private Targeting _targeting;
        private EntityRenderer _entities;
        private GroundItemRenderer _groundItems;
        private DeliveryPanel _delivery;

        private DeliveryPanel ResolveDelivery()
        {
            if (_delivery == null) _delivery = GetComponent<DeliveryPanel>();
            return _delivery;
        }

        /// <description>
        /// Whether the pointer is over the menu that is up right now, so a click on it is not treated as
        /// a click on the world behind it.
        /// </description>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            var shell = UiShell.Instance;
            return shell != null && _menuBox != null && shell.WindowContains(_menuBox, guiPoint);
        }

        private VisualElement _layer;
        private VisualElement _menuBox;
        private Label _title;
        private Vector2 _anchor; // GUI space, from the click that opened it.
        private int _builtFor;
        private string _paintedTitle;
        private bool _shown;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            Show(false);
        }

        private void Update()
        {
            var client = _runner.ActiveClient;
            _menu.Update(client);
            _world.Update(client, Entities());

            // Menus are only opened or closed by input once the client is ready; otherwise Refresh
            // below hides the box.
            var ready = client is {IsReady: true};
            if (ready)
            {
                if (GameHud.IsCapturingInput || ChatPanel.IsTyping)
                {
                    // The menu goes when a panel has the keys.
                    CloseAll();
                }
                else
                {
                    // Any press outside the menu closes it, left or right.
                    if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                    {
                        // Checked on the press, before the right button's release opens a menu, so
                        // a right press elsewhere closes the old menu and the release can open a
                        // new one.
                        if (!ContainsPointer(GuiPointer())) CloseAll();
                    }

                    // A right release that rotated the camera, started on a panel, or belongs to
                    // ability aiming is not a request for a menu.
                    if (Input.GetMouseButtonUp(1) &&
                        !_runner.RightClickWentToTheCamera &&
                        !_runner.RightPressWentToAPanel &&
                        !AbilityAim.OwnsRightButton)
                    {
                        TryOpen(client);
                    }
                }
            }

            // Without the shell's layer there is nothing to draw into, so refreshing waits until
            // it exists.
            if (!EnsureLayer()) return;
            Refresh(ready);
        }

        private void TryOpen(WorldClient client)
        {
            var camera = ResolveCamera();
            if (camera == null) return;

            var cursor = Input.mousePosition;

            // 0 means no player was picked; a character id of 0 is never a pick.
            int pick = 0;
            // Each closer hit shrinks this, so the player nearest the cursor within 60 pixels
            // wins.
            float best = PickRadiusPixels;

            client.GetRemoteCharacterIds(_remoteIds);

            for (int i = 0; i < _remoteIds.Count; i++)
            {
                var id = _remoteIds[i];
                if (!client.TryGetName(id, out var name) || string.IsNullOrEmpty(name)) continue;
                if (!client.TryGetRemoteRenderState(id, out var position, out _)) continue;

                // At the capsule's chest, not its feet, so the pick is the body the cursor is over.
                var anchor = position.ToUnity() + Vector3.up;
                // Players more than 60 world units from the camera are not pickable, however near
                // on screen.
                if ((anchor - camera.transform.position).sqrMagnitude > 60f * 60f) continue;

                var onScreen = camera.WorldToScreenPoint(anchor);
                // A point behind the camera projects to a mirrored screen spot; z at or below 0
                // rules it out.
                if (onScreen.z <= 0f) continue;

                float d = Vector2.Distance(new Vector2(onScreen.x, onScreen.y), new Vector2(cursor.x, cursor.y));
                if (d >= best) continue;
                
                best = d;
                pick = id;
            }

            // Remembered in the shell's top left terms, which is what the popup is placed against.
            _anchor = new Vector2(cursor.x, Screen.height - cursor.y);

            if (pick != 0)
            {
                client.TryGetName(pick, out var name);
                _world.Close();
                _menu.Open(client, pick, name, InYourParty(pick));
                return;
            }

            // Not a player, so maybe a thing in the world — a tree, a rock, a shrine, a node
            var targeting = ResolveTargeting();
            var target = targeting != null ? targeting.PickAtCursor() : InteractTarget.None;
            _menu.Close();
            // The target is passed by ref, and a failed open leaves no world menu up.
            if (!_world.Open(client, Entities(), GroundItems(), ref target))
            {
                _world.Close();
            }
        }

        /// <description>
        /// Escape's question: an open menu is closed and is the thing closed, and the answer is
        /// whether there was one at all — so the same key does nothing while no menu is up and is
        /// free for every other panel to claim.
        /// </description>
        public bool TryClose()
        {
            // With no menu open the key is not consumed, and the caller can pass it to another
            // panel.
            if (!_menu.IsOpen && !_world.IsOpen) return false;

            CloseAll();
            Show(false);
            return true;
        }

        private void CloseAll()
        {
            _menu.Close();
            _world.Close();
        }

        private bool InYourParty(int characterId)
        {
            if (_party == null) _party = GetComponent<PartyPanel>();
            return _party != null && _party.Book.Contains(characterId);
        }

        /// <description>
        /// Joins the shared layer and builds the panel in it, once.
        /// </description>
        private bool EnsureLayer()
        {
            // A box still attached to a panel needs nothing; one detached, as when the shell
            // rebuilt, is built again.
            if (_menuBox is {panel: not null}) return true;

            var shell = UiShell.Instance;
            if (shell == null) return false;

            _layer = shell.AttachLayer(LayerClass);
            if (_layer == null) return false;

            _menuBox = new VisualElement {name = "player-menu"};
            _menuBox.AddToClassList("context-menu");
            _title = UiShell.NewLabel("context-menu__title");
            _menuBox.Add(_title);
            _layer.Add(_menuBox);

            _placement.Attach(_menuBox, _layer);
            // Reset so the next Refresh rebuilds the entries and repaints the title in the new
            // box.
            _builtFor = 0;
            _builtCount = -1;
            _paintedTitle = null;
            _shown = false;
            return true;
        }

        private void Refresh(bool ready)
        {
            if (!ready || (!_menu.IsOpen && !_world.IsOpen))
            {
                Show(false);
                return;
            }

            // The two pick ids never coincide — the world target's is negated — so either one tells
            // a fresh open from a continuing one.
            var target = _menu.IsOpen ? _menu.CharacterId : -_world.Target.Id;
            // A change in option count for the same target also rebuilds, so entries follow
            // options that appear or vanish while open.
            var entries = _menu.IsOpen ? _menu.Options.Count : _world.Options.Count;
            if (_builtFor != target || _builtCount != entries)
            {
                _builtFor = target;
                _builtCount = entries;
                BuildEntries();
            }

            SetText(_title, _menu.IsOpen ? _menu.Name : _world.Name, ref _paintedTitle);
            
            // Shown before placing, so the placement works on a displayed box.
            Show(true);
            Place();
            
            // The menu closes once the placement says the pointer has left it.
            if (_placement.PointerHasLeft())
            {
                CloseAll();
                Show(false);
            }
        }

        /// <description>
        /// Clears what the last target put there and adds one button per option, in card order.
        /// </description>
        private void BuildEntries()
        {
            for (int i = _menuBox.childCount - 1; i >= 0; i--)
            {
                // The title label is kept; everything else is an entry from the previous target.
                if (_menuBox.ElementAt(i) == _title) continue;
                _menuBox.RemoveAt(i);
            }

            for (int i = 0; i < _menu.Options.Count; i++)
            {
                var option = _menu.Options[i];
                // The option is copied to a loop local so each lambda captures its own value.
                NewEntry(Describe(option)).clicked += () => Choose(option);
            }

            for (int i = 0; i < _world.Options.Count; i++)
            {
                var verb = _world.Options[i];
                NewEntry(InteractionOptions.Verb(verb)).clicked += () => Choose(verb);
            }
        }

        /// <description>
        /// One button, in a type the stylesheet paints on its own — no font, size or colour is set in
        /// code, so it is the menu and every other verb menu's.
        /// </description>
        private Button NewEntry(string text)
        {
            var entry = new Button
            {
                text = text, 
                enableRichText = false
            };
            
            entry.AddToClassList("context-menu__entry");
            _menuBox.Add(entry);
            return entry;
        }

        private void Place()
        {
            var shell = UiShell.Instance;
            if (shell != null && shell.TryGetPanelPoint(_anchor, out var point))
            {
                _placement.Place(point);
            }
        }

        private static Vector2 GuiPointer()
        {
            var p = Input.mousePosition;
            return new Vector2(p.x, Screen.height - p.y);
        }

        private void Choose(PlayerOption option)
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            // A click on a stale button after the menu closed or the client dropped does nothing.
            if (client is not {IsReady: true} || !_menu.IsOpen) return;

            // Captured before the menu closes, because the name is gone once it does.
            int characterId = _menu.CharacterId;
            string name = _menu.Name;
            _menu.Close();

            switch (option)
            {
                case PlayerOption.Invite:
                    ChatPanel.AddSystemLine($"Inviting {name}...", ChatChannel.Party);
                    client.SendPartyAction(PartyAction.Invite, characterId);
                    break;

                case PlayerOption.Whisper:
                    // The chat line reads as though this player has just been named, and the next message
                    // sent goes to them alone.
                    ChatPanel.Instance?.BeginWhisper(name);
                    break;

                case PlayerOption.Trade:
                    ChatPanel.AddSystemLine($"Asking {name} to trade...");
                    client.SendTradeAction(TradeAction.Request, characterId);
                    break;

                case PlayerOption.ViewSkills:
                    SkillsPanel.Instance?.Inspect(characterId);
                    break;
            }
        }

        /// <description>
        /// Runs the option, or opens the panel for the asking of a verb on a thing — the one click that does
        /// both, since either way it is the verb to use on what was right clicked.
        /// </description>
        private void Choose(InteractionOption verb)
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client is not {IsReady: true} || !_world.IsOpen) return;

            var target = _world.Target;
            _world.Close();

            var delivery = ResolveDelivery();
            // Only when the delivery panel declines the verb is it sent straight to the client.
            if (delivery != null && delivery.TryOpenFor(in target, verb))
            {
                // The panel takes it from here: what is compatible with it, or that nothing is.
            }
            else
            {
                client.Interact(ref target, verb);
            }
        }

        private static string Describe(PlayerOption option)
        {
            switch (option)
            {
                case PlayerOption.Invite: return "Invite";
                case PlayerOption.Whisper: return "Whisper";
                case PlayerOption.Trade: return "Trade";
                case PlayerOption.ViewSkills: return "View Skills";
                default: return string.Empty;
            }
        }

        private void Show(bool visible)
        {
            // The placement's pointer tracking is forgotten on every hide, even when the box is
            // already hidden.
            if (!visible) _placement.Forget();
            if (_menuBox == null || _shown == visible) return;

            _shown = visible;
            _menuBox.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            // Writes only on change, so an unchanged title does not re-set the label text each
            // frame.
            if (element == null || value == last) return;
            element.text = value;
            last = value;
        }

        private Camera ResolveCamera()
        {
            // Camera.main is looked up only while the cached one is null, including after it is
            // destroyed.
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }

        private Targeting ResolveTargeting()
        {
            if (_targeting == null) _targeting = GetComponent<Targeting>();
            return _targeting;
        }

        private EntityTable Entities()
        {
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        private GroundItemTable GroundItems()
        {
            if (_groundItems == null) _groundItems = GetComponent<GroundItemRenderer>();
            return _groundItems != null ? _groundItems.Table : null;
        }
    }
}
