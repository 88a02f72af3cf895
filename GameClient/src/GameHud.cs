/*
 * Each frame this recomputes a static flag that tells other code the player's input is taken by a
 * menu or screen, handles Escape, and posts a notice when fatigue begins; OnGUI then draws the
 * breath and fatigue bars from the active client's state. Escape runs a short-circuit chain of Try
 * methods on sibling components and opens the menu only when none of them closed anything.
 * Everything reads through the SimRunner fetched in Awake, which supplies the active client, the
 * session and fishing state. Switching worlds and logging out go through the runner's session and
 * then close the menu.
 */
using GameCore;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GameClient
{
    /// <summary>
    /// The game's top-level state surface: in-game menu (Esc), world switching, logout, quit,
    /// the breath and fatigue bars, and the fatigue notice.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Taken from the core rules so the bars divide by the same limits the simulation uses.
        /// </summary>
        private const int BreathMaxTicks = SimConstants.MaxBreathTicks;
        private const int FatigueGraceTicks = FatigueRules.GraceTicks;
        private const int TicksPerSecond = SimConstants.TickRate;

        private SimRunner _runner;
        private bool _menuOpen;
        /// <summary>
        /// Holds last frame's IsTyping, so an Escape that ends typing is not also taken as a menu
        /// press on the frame typing stops.
        /// </summary>
        private bool _wasTyping;
        /// <summary>
        /// Edge memory, so the fatigue notice is posted once when fatigue starts rather than every
        /// frame it lasts.
        /// </summary>
        private bool _wasFatigued;

        /// <summary>True while the in-game menu is open, the login screen is up, or the character
        /// intro is showing.</summary>
        public static bool IsCapturingInput { get; private set; }

        public bool IsMenuOpen => _menuOpen;

        private static bool IsTyping => ChatPanel.IsTyping || FeedbackPanel.IsTyping || SettingsPanel.IsListening;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void Start()
        {
            DisableUiKeyboardNavigation();
        }

        /// <summary>
        /// Switches off the event system's keyboard navigation, so the keyboard stays with the
        /// character until the player asks for the interface.
        /// </summary>
        private static void DisableUiKeyboardNavigation()
        {
            EventSystem world = EventSystem.current;
            if (world == null)
            {
                Debug.LogWarning("GameHud: no EventSystem in the world scene, so UI Toolkit is running its own input — which navigates the UI with WASD and cannot be switched off from here. Expect the chat box to take the keyboard after a click on any window. Put the EventSystem back (an InputSystemUIInputModule on it) and this switches navigation off itself.");
                return;
            }

            if (!world.sendNavigationEvents)
            {
                return; // Already off.
            }

            world.sendNavigationEvents = false;
            Debug.Log("GameHud: EventSystem keyboard navigation switched off. In the world the keyboard belongs to the character; the UI takes it only by Enter or a click on a text box.");
        }

        private void Update()
        {
            UpdateMenuToggle();
            UpdateFatigueNotice();
        }

        private void UpdateFatigueNotice()
        {
            WorldClient client = _runner.ActiveClient;
            // Counts as fatigued only with a ready client and a positive tick count; a missing or
            // unready client reads as not fatigued.
            bool fatigued = client != null && client.IsReady && client.FatigueTicks > 0;
            // Posts only on the false-to-true change; without a NotificationPanel the change is
            // still recorded below, so no notice arrives late.
            if (fatigued && !_wasFatigued && NotificationPanel.Instance != null)
            {
                NotificationPanel.Instance.Post("You are leaving the world. Turn back.");
            }

            _wasFatigued = fatigued;
        }

        private void UpdateMenuToggle()
        {
            // Set before the null-client return below, so the login screen and intro still capture
            // input when no client is active.
            IsCapturingInput = _menuOpen || AtLoginScreen || CharacterIntroPanel.IsShowing;

            // With no active client the menu is forced shut and the typing memory cleared, so a
            // later client starts with neither.
            if (_runner.ActiveClient == null)
            {
                CloseMenu();
                _wasTyping = false;
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape) && !IsTyping && !_wasTyping)
            {
                PressEscape();
            }

            _wasTyping = IsTyping;
        }

        /// <summary>One layer peels per press: open menu → aiming → context menu → top window →
        /// fishing → fight → open the menu.</summary>
        public void PressEscape()
        {
            if (_menuOpen)
            {
                CloseMenu();
                return;
            }

            // Short-circuit order means one layer closes per press: aiming while a shop is open
            // takes a press to cancel aiming, another to close the shop, and a third to open the
            // menu.
            if (TryCancelAiming() || TryCloseContextMenu() || TryCloseTopWindow() || TryLeaveFishing() || TryLeaveFight())
            {
                return;
            }

            _menuOpen = true;
        }

        private bool TryCloseContextMenu()
        {
            RightClickMenu menu = GetComponent<RightClickMenu>();
            InventoryPanel inventory = GetComponent<InventoryPanel>();
            // The right-click menu is tried first; the inventory's own menu closes only when there
            // was no right-click menu to close.
            return (menu != null && menu.TryClose())
                || (inventory != null && inventory.TryCloseMenu());
        }

        private bool TryCancelAiming()
        {
            if (!AbilityAim.IsAiming)
            {
                return false;
            }

            GetComponent<AbilityAim>()?.Cancel();
            return true;
        }

        private bool TryLeaveFishing()
        {
            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady || !_runner.Fishing.IsFishing)
            {
                return false;
            }

            // Returning false here lets the press fall through to the fight check and then to
            // opening the menu.
            if (_runner.Fishing.Phase == FishingPhase.Pull || _runner.Fishing.Phase == FishingPhase.Circle)
            {
                return false; // can't reel in a fight or a catch
            }

            // Held in a local because Interact takes the target by ref.
            var none = InteractTarget.None;
            client.Interact(ref none, InteractionOption.None); // toggles off fishing
            return true;
        }

        private bool TryLeaveFight()
        {
            WorldClient client = _runner.ActiveClient;
            CombatHud hud = GetComponent<CombatHud>();
            if (client == null || !client.IsReady || hud == null || !hud.Combat.IsFighting)
            {
                return false;
            }

            var none = InteractTarget.None;
            // Ability 1 with no target is sent and the press counts as used whenever the combat
            // HUD reports a fight.
            client.ActivateAbility(1, ref none);
            return true;
        }

        private bool TryCloseTopWindow()
        {
            ShopPanel shop = GetComponent<ShopPanel>();
            WardrobePanel wardrobe = GetComponent<WardrobePanel>();
            OutfitterPanel outfitter = GetComponent<OutfitterPanel>();
            BankPanel bank = GetComponent<BankPanel>();
            TradePanel trade = GetComponent<TradePanel>();
            StationPanel station = GetComponent<StationPanel>();
            CraftingPanel craft = GetComponent<CraftingPanel>();
            DeliveryPanel delivery = GetComponent<DeliveryPanel>();
            ReadingPanel reading = GetComponent<ReadingPanel>();
            GearMenuPanel gearMenu = GetComponent<GearMenuPanel>();
            EmoteWheel emotes = GetComponent<EmoteWheel>();
            DialoguePanel dialogue = GetComponent<DialoguePanel>();
            // The order of this chain sets which window closes first; the first one that reports a
            // close ends the press.
            return (shop != null && shop.TryClose())
                || (wardrobe != null && wardrobe.TryClose())
                || (outfitter != null && outfitter.TryClose())
                || (bank != null && bank.TryClose())
                || (trade != null && trade.TryClose())
                || (station != null && station.TryClose())
                || (craft != null && craft.TryClose())
                || (delivery != null && delivery.TryClose())
                || (reading != null && reading.TryClose())
                || (gearMenu != null && gearMenu.TryClose())
                || (emotes != null && emotes.TryClose())
                || (dialogue != null && dialogue.TryClose());
        }

        public void CloseMenu()
        {
            _menuOpen = false;
        }

        public void SwitchTo(in WorldInfo world)
        {
            _runner.Session.SwitchTo(in world);
            CloseMenu();
        }

        public void LogOut()
        {
            _runner.Session.Logout();
            // Accounts may be null, so the sign-out is skipped, but the session logout above still
            // runs.
            _runner.Accounts?.SignOut();
            CloseMenu();
        }

        /// <summary>Delegates to <see cref="GameExit.Quit"/>, so every quit path in the game does the
        /// same thing.</summary>
        public void Quit()
        {
            GameExit.Quit();
        }

        private void OnDisable()
        {
            // The flag is static, so it is cleared here to keep other readers from staying blocked
            // after this component stops.
            IsCapturingInput = false;
        }

        private void OnGUI()
        {
            if (CharacterIntroPanel.IsShowing)
            {
                return; // an in-world screen would sit on top of the intro camera
            }

            if (!_runner.IsRemote)
            {
                GUI.Label(new Rect(10, 96, 400, 20), "In-Process Host — single world, no server");
            }

            DrawBreath();
            DrawFatigue();
        }

        private void DrawBreath()
        {
            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady)
            {
                return;
            }

            int breathTicks = client.PredictedState.BreathTicks;
            // A full breath hides the bar, so it appears only once breath starts to run down.
            if (breathTicks >= BreathMaxTicks)
            {
                return;
            }

            // Seconds are floored by integer division: with a tick rate of 20, 59 ticks shows
            // "Breath 2s" and 19 ticks shows "Breath 0s" until the count reaches zero and "Out of
            // air" appears.
            float fraction = breathTicks / (float)BreathMaxTicks;
            Rect bar = new Rect(Screen.width / 2f - 100f, Screen.height - 60f, 200f, 18f);
            GUI.Box(bar, GUIContent.none);
            GUI.Box(new Rect(bar.x, bar.y, bar.width * fraction, bar.height), GUIContent.none);
            GUI.Label(new Rect(bar.x, bar.y - 18f, bar.width, 18f), breathTicks > 0 ? $"Breath {breathTicks / TicksPerSecond}s" : "Out of air");
        }

        private void DrawFatigue()
        {
            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady || client.FatigueTicks <= 0)
            {
                return;
            }

            // Fatigue seconds round up instead: with a tick rate of 20, 21 ticks left gives
            // (21+19)/20 = 2s and 20 ticks gives 1s, so "Exhausted" shows only at zero.
            int graceRemaining = GameCore.FatigueRules.GraceRemaining(client.FatigueTicks);
            float fraction = graceRemaining / (float)FatigueGraceTicks;
            Rect bar = new Rect(Screen.width / 2f - 100f, Screen.height - 100f, 200f, 18f);
            GUI.Box(bar, GUIContent.none);
            GUI.Box(new Rect(bar.x, bar.y, bar.width * fraction, bar.height), GUIContent.none);
            GUI.Label(new Rect(bar.x, bar.y - 18f, bar.width, 18f), graceRemaining > 0 ? $"Fatigue {(graceRemaining + TicksPerSecond - 1) / TicksPerSecond}s" : "Exhausted");
        }

        private bool AtLoginScreen
        {
            get
            {
                // The in-process host has no login screen, and a remote runner without a session
                // counts as not at one.
                if (!_runner.IsRemote || _runner.Session == null)
                {
                    return false;
                }

                var status = _runner.Session.State;
                return status == WorldSession.Status.Offline || status == WorldSession.Status.Failed;
            }
        }
    }
}
