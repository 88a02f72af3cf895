using System;
using GameCore;
using UnityEngine;

namespace GameClient
{
    [RequireComponent(typeof(SimRunner))]
    public class InteractionPrompt : MonoBehaviour
    {
        const float FootGap = 6f;
        const float PromptWidth = 240f;
        const float LineHeight = 20f;
        // Lifts the strike above the foot prompt: that one hangs below the anchor, and both sharing
        // a point would overdraw each other exactly when one of them is the thing you need to read.
        const float StrikeLift = 30f;
        const float StrikeHeight = 28f;
        const int StrikeFontSize = 20;

        SimRunner _runner;
        Camera _camera;
        EntityRenderer _entities;
        GroundItemRenderer _groundItems;
        Targeting _targeting;
        readonly InteractionState _interaction = new InteractionState();

        // Where it stands and what it intends, for one frame. Drawn in OnGUI — which Unity runs after
        // LateUpdate every frame, so there is nothing to fall behind by.
        bool _hasPrompt;
        bool _promptIsStrike;
        Vector2 _promptAnchor;
        string _promptText;
        InteractTarget _pondFor;
        string _pondName;
        GUIStyle _promptStyle;
        GUIStyle _strikeStyle;
        GUIStyle _statusStyle;

        // Whether we were fishing last frame, and what we said about it when the session ended.
        // Kept apart from the hint so a new one pressed while you watch a catch replaces it at once.
        bool _wasFishing;
        string _fishingNotice;
        float _fishingNoticeUntil;
        DeliveryPanel _delivery;

        // The key the status line offers with — what "[E] to stop" and the fishing hints press —
        // so a rebind is what it says rather than what it once was. Recomputed each draw (cheap).
        static string InteractKeyLabel => Keybinds.Label(Keybinds.KeyFor(KeyAction.Interact));

        public bool IsInteracting => _interaction.IsInteracting;

        /// <summary>Why the session last ended, for things that gate on a job being done — the robe
        /// fitting is the current one.</summary>
        public InteractionEnd LastEnd => _interaction.LastEnd;

        /// <summary>
        /// The runner is a required component, so every later use of _runner assumes this lookup
        /// found one.
        /// </summary>
        void Awake() => _runner = GetComponent<SimRunner>();

        void Update()
        {
            // The interaction state advances before any early return below, so a session can still
            // time out or end while a panel is open or the client is not ready.
            var client = _runner.ActiveClient;
            _interaction.Update(client, Time.deltaTime);
            // Runs every frame for the same reason: a fishing session that ends behind an open
            // panel still leaves its notice.
            NoticeFishingEnded();

            if (client == null || !client.IsReady) return;
            // Any open panel or text field owns the key, so an Interact press there must never
            // also act on the world.
            if (GameHud.IsCapturingInput || ChatPanel.IsTyping || DialoguePanel.IsOpen
                || ShopPanel.IsOpen || WardrobePanel.IsOpen || OutfitterPanel.IsOpen || BankPanel.IsOpen || StationPanel.IsOpen
                || DeliveryPanel.IsOpen || CraftingPanel.IsOpen) return;

            if (!Keybinds.Down(KeyAction.Interact)) return;

            // While fishing, the key pressed is another cast: it reaches the line itself.
            if (_runner.Fishing.IsFishing) { client.CastLine(); return; }

            // Both this and LateUpdate resolve through the same call, so the key presses exactly
            // what the drawn prompt named.
            if (_interaction.TryResolveKeyPress(client, Entities(), GroundItems(), Selected(),
                out var target, out var option))
            {
                // A deliverable resolves like an overhead pick, not like walking up to the thing:
                // the key opens the picker you stop a step away from, where a stand-in would do.
                var delivery = ResolveDelivery();
                if (delivery != null && delivery.TryOpenFor(target, option)) return;

                client.Interact(target, option);
            }
        }

        void NoticeFishingEnded()
        {
            var session = _runner.Fishing;
            var fishing = session != null && session.IsFishing;
            // Only the falling edge, fishing last frame and not now, posts a notice; a reason with
            // no sentence leaves the previous notice as it was.
            if (_wasFishing && !fishing)
            {
                var sentence = FishingEndSentence(session.LastEnd);
                if (sentence != null)
                {
                    _fishingNotice = sentence;
                    // The notice shows for four seconds of game time from the frame the session
                    // ended.
                    _fishingNoticeUntil = Time.time + 4f;
                }
            }
            // Any live session cancels a pending notice, so an old ending never shows over a new
            // cast.
            if (fishing) _fishingNoticeUntil = 0f;
            _wasFishing = fishing;
        }

        /// <summary>
        /// Null means the ending needs no explanation, and no notice is posted for it.
        /// </summary>
        static string FishingEndSentence(InteractionEnd reason) => reason switch
        {
            InteractionEnd.OutOfRange => "You went too far from your line, and it came loose.",
            InteractionEnd.Unavailable => "Your fishing camp is gone.",
            // Said simply: overflow is a server behaviour, and this says what you can do about it.
            InteractionEnd.StorageFull => "Your camp's barrel is full.",
            // Nearly always right: the fish went deeper on their own, whilst you waited.
            InteractionEnd.SpotMoved => "The fish have moved on. Look for the ripples nearby.",
            _ => null,
        };

        DeliveryPanel ResolveDelivery()
        {
            // Cached lazily; a missing panel stays null and the press falls through to a plain
            // interact.
            if (_delivery == null) _delivery = GetComponent<DeliveryPanel>();
            return _delivery;
        }

        /// <summary>What the key would press on, for the approach latch to re-resolve.</summary>
        EntityTable Entities()
        {
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        GroundItemTable GroundItems()
        {
            if (_groundItems == null) _groundItems = GetComponent<GroundItemRenderer>();
            return _groundItems != null ? _groundItems.Table : null;
        }

        Selection Selected()
        {
            if (_targeting == null) _targeting = GetComponent<Targeting>();
            return _targeting != null ? _targeting.Selected : null;
        }

        // Update() stops and latches on a pick up one frame; drawing where it stood then, one
        // frame later, is what put the hint under the ground while everything else lagged behind
        // it. LateUpdate runs after every Update() of the frame, including Targeting's, so the
        // pick being drawn here is the one that decided it.
        void LateUpdate()
        {
            // Cleared first so every early return below leaves no prompt from an earlier frame.
            _hasPrompt = false;
            _promptIsStrike = false;

            var client = _runner.ActiveClient;
            if (client == null || !client.IsReady) return;

            var fishing = _runner.Fishing;
            if (fishing != null && fishing.IsFishing)
            {
                // The one prompt while waiting on a fish: it lands on the thing you act on, where
                // the status line at the bottom of the screen has to be read away from the fight.
                if (fishing.Phase == FishingPhase.Take) PromptTheStrike();
                return;
            }

            // No prompt while a session runs or a panel is open, which matches the key being
            // swallowed in Update.
            if (_interaction.IsInteracting || DialoguePanel.IsOpen || ShopPanel.IsOpen || WardrobePanel.IsOpen || OutfitterPanel.IsOpen
                || BankPanel.IsOpen || StationPanel.IsOpen || DeliveryPanel.IsOpen || CraftingPanel.IsOpen) return;

            if (!_interaction.TryResolveKeyPress(client, Entities(), GroundItems(), Selected(),
                out var target, out var option)) return;

            // No prompt at a distance: pressing the key then walks you the rest of the way and
            // says so in the status line on arrival. Naming the verb a screen early, from across
            // a clearing is exactly the kind of instruction to avoid.
            if (!InteractionState.IsInRange(client, GroundItems(), target)) return;

            if (!TryDescribe(client, target, option, out var position, out var label)) return;

            var camera = ResolveCamera();
            if (camera == null) return;

            Vector3 screen = camera.WorldToScreenPoint(position);
            // A point behind the camera still projects to x and y, mirrored, so it must be dropped
            // rather than drawn.
            if (screen.z <= 0f) return; // behind the camera has no sensible screen position
            _hasPrompt = true;
            // IMGUI measures y from the top and screen space from the bottom. With a 1080-pixel
            // screen and a point at y 300, the prompt's top sits at 1080 - 300 + 6 = 786.
            _promptAnchor = new Vector2(screen.x, Screen.height - screen.y + FootGap);
            _promptText = label;
        }

        void PromptTheStrike()
        {
            var line = _runner.LocalLine;
            Camera camera = ResolveCamera();
            if (line == null || camera == null) return;
            if (!line.TryGetBobber(out Vector3 world)) return;

            Vector3 screen = camera.WorldToScreenPoint(world);
            if (screen.z <= 0f) return;

            _hasPrompt = true;
            _promptIsStrike = true;
            // The strike is lifted above the bobber, while the foot prompt hangs below its anchor.
            _promptAnchor = new Vector2(screen.x, Screen.height - screen.y - StrikeLift);
            _promptText = $"[{InteractKeyLabel}] Strike!";
        }

        bool TryDescribe(WorldClient client, InteractTarget target, InteractionOption option,
            out Vector3 position, out string label)
        {
            position = default;
            label = null;
            switch (target.Kind)
            {
                case TargetKind.GroundItem:
                {
                    var table = GroundItems();
                    if (table == null || !table.TryGet(target.Id, out var item)) return false;
                    position = item.Position.ToUnity();
                    // A stack of more than one shows its count, for example "Pick up: Coins x12";
                    // an item with no definition gets the verb alone.
                    string noun = item.Def == null ? null
                        : item.Quantity > 1 ? $"{item.DisplayName} x{item.Quantity}" : item.DisplayName;
                    label = noun == null
                        ? $"[{InteractKeyLabel}] {InteractionOptions.Verb(option)}"
                        : $"[{InteractKeyLabel}] {InteractionOptions.Verb(option)}: {noun}";
                    return true;
                }
                case TargetKind.Entity:
                {
                    var table = Entities();
                    if (table == null || !table.TryGet(target.Id, out var entity) || entity.Def == null
                        || !client.TryGetEntityRenderState(target.Id, out var at, out _)) return false;
                    position = at.ToUnity();
                    label = $"[{InteractKeyLabel}] {InteractionOptions.Verb(option)}: {entity.DisplayName}";
                    return true;
                }
                // Anything not a ground item or entity is looked up as a placed interactable.
                default:
                {
                    if (!client.TryGetPlacementDef(target.Id, out var placement, out var def)) return false;
                    position = placement.Position.ToUnity();
                    // Standing on *our* camp reads as opening it: the pond you just fished is within
                    // its reach, and "Cast line" there is not what the key will do.
                    var verb = option == InteractionOption.SetUp
                        && def.Behaviour == InteractableBehaviour.Fish && OurCampStandsIn(client, placement)
                        ? InteractionOption.Fish : option;
                    label = $"[{InteractKeyLabel}] {InteractionOptions.Verb(verb)}: {def.DisplayName}";
                    return true;
                }
            }
        }

        bool OurCampStandsIn(WorldClient client, Interactable pond)
        {
            // With no fishing session, None fails the Entity check below, so the camp is treated
            // as absent.
            var mine = _runner.Fishing != null ? _runner.Fishing.LastStation : InteractTarget.None;
            var entities = Entities();
            if (mine.Kind == TargetKind.Entity && entities != null && entities.TryGet(mine.Id, out _)
                && client.TryGetEntityRenderState(mine.Id, out var at, out _))
                return pond.DistanceSquaredTo(at) <= pond.Radius * pond.Radius;
            return false;
        }

        void OnGUI()
        {
            // The creation flow is a screen of its own, and the scene behind it would otherwise
            // keep offering verbs — and the key would press one on whatever you are standing near.
            if (CharacterIntroPanel.IsShowing) return;
            var client = _runner.ActiveClient;
            if (client == null || !client.IsReady) return;
            EnsureStyles();

            if (_hasPrompt)
                DrawShadowed(new Rect(_promptAnchor.x - PromptWidth / 2f, _promptAnchor.y, PromptWidth,
                    _promptIsStrike ? StrikeHeight : LineHeight),
                    _promptText, _promptIsStrike ? _strikeStyle : _promptStyle);
            // The status line draws even without a prompt, so refusals still show while nothing is
            // targeted.
            DrawStatus(client);
        }

        void DrawStatus(WorldClient client)
        {
            string status = null;
            // An active session's progress line takes precedence over any earlier refusal reason.
            if (_interaction.IsInteracting
                && client.TryGetPlacementDef(_interaction.ActiveId, out _, out var def))
            {
                status = $"{InteractionOptions.Verb(_interaction.ActiveOption)}: {def.DisplayName}…  ({InteractKeyLabel} to stop)";
            }
            else switch (_interaction.LastEnd)
            {
                case InteractionEnd.OutOfRange:
                    status = _interaction.LastEndWasRunning ? "You moved too far away." : "You are too far away.";
                    break;
                case InteractionEnd.Unavailable: status = "You cannot use that."; break;
                case InteractionEnd.InventoryFull: status = "Your bag is full."; break;
                case InteractionEnd.AlreadyBuilt: status = "You already have a fishing station."; break;
                case InteractionEnd.NotYours: status = "That station belongs to another party."; break;
                case InteractionEnd.NeedsTool:
                    // The tool is inferred from the last option asked: Pick means a pickaxe, and
                    // anything else is treated as fishing.
                    status = client.LastAskedOption == InteractionOption.Mine ? "You need a pickaxe." : "You need a fishing rod.";
                    break;
                case InteractionEnd.NeedsLevel: status = DescribeLevelRefusal(client); break;
                case InteractionEnd.NeedsQuest: status = DescribeQuestRefusal(client); break;
                case InteractionEnd.NoShare: status = "There is no share in this chest for you."; break;

                case InteractionEnd.HandsFull: status = StationPanel.Refusal(InteractionEnd.HandsFull); break;
                case InteractionEnd.StorageFull: status = "Your camp's barrel is full. Haul it to a collector."; break;

                case InteractionEnd.NoWater: status = "There is no water close enough to cast into."; break;
                case InteractionEnd.TurnedAway: status = "You're not facing it any more."; break;
                case InteractionEnd.MinedOut: status = "You've mined all you can from this vein. Find another."; break;
                case InteractionEnd.SpotMoved:
                    status = "The vein crumbled away. Look for another."; break;
            }

            // A session the player stopped themselves — moving off shore, dropping the rod — says
            // where the fish were, not that something went wrong.
            if (status == null && _runner.Fishing != null && _runner.Fishing.IsFishing)
                status = FishingStatus(client, _runner.Fishing);

            // The reason the last session stopped, while the player's hands are free for it.
            if (status == null && Time.time < _fishingNoticeUntil) status = _fishingNotice;
            if (status == null) return;
            // Centred horizontally and placed at 72% of screen height, clear of the foot prompt.
            DrawShadowed(new Rect((Screen.width - PromptWidth) / 2f, Screen.height * 0.72f, PromptWidth, LineHeight),
                status, _statusStyle);
        }

        string FishingStatus(WorldClient client, FishingSession session)
        {
            if (session.Phase == FishingPhase.Still)
            {
                string spot = SpotName(session);
                return (spot != null ? $"Fishing: {spot}…" : "Fishing…") + "  (move or Esc to stop)";
            }
            string name = PondName(client, session);
            string head = name != null ? $"Fishing: {name}…" : "Fishing…";

            // What there is to do now is SPACE's line to say — and SPACE is what the Strength bar is
            // about, so worded here it would describe a key that is not the core mechanic at all.
            bool inAction = session.Phase == FishingPhase.Bite || session.Phase == FishingPhase.Pull;
            // Outside casting and reeling, the line also tells the player how to stop.
            return inAction ? head : head + "  (Esc to stop)";
        }

        string SpotName(FishingSession session)
        {
            var entities = Entities();
            return session.Station.Kind == TargetKind.Entity && entities != null
                && entities.TryGet(session.Station.Id, out var station) && !string.IsNullOrEmpty(station.DisplayName)
                ? station.DisplayName : null;
        }

        string PondName(WorldClient client, FishingSession session)
        {
            var standingOn = session.Station;
            // The name is cached per station, so the interactable scan below runs only when the
            // station changes. A failed lookup returns null without caching, so it is retried on
            // the next draw.
            if (standingOn.Equals(_pondFor)) return _pondName;

            if (standingOn.Kind != TargetKind.Entity
                || !client.TryGetEntityRenderState(standingOn.Id, out var at, out _)) return null;

            _pondFor = standingOn;
            _pondName = null;
            // Found where it is, never named by what it happens to be.
            InteractableSet set = client.Interactables;
            for (int i = 0; i < set.Count; i++)
            {
                Interactable candidate = set.At(i);
                if (!client.Defs.TryGet(candidate.DefId, out var def)) continue;
                if (def.Behaviour != InteractableBehaviour.Fish) continue;
                // The first fishing spot whose radius covers the station gives the name, so where
                // spots overlap, the order of the set decides.
                if (candidate.DistanceSquaredTo(at) <= candidate.Radius * candidate.Radius)
                {
                    _pondName = def.DisplayName;
                    break;
                }
            }
            return _pondName;
        }

        string DescribeLevelRefusal(WorldClient client)
        {
            // Say which skill and how far you have to go — the refusal is only useful if it does.
            if (!_interaction.TryGetTarget(client, out _, out _, out var def) || def == null
                || def.Requires.IsEmpty)
                return "You are not skilled enough to use that.";
            return $"You need {Skill.DisplayName(def.Requires.Skill)} level {def.Requires.Level}.";
        }

        string DescribeQuestRefusal(WorldClient client)
        {
            // Says which part of the errand is still ahead — never less, never a sigil.
            if (!_interaction.TryGetTarget(client, out _, out _, out var def) || def == null)
                return "It is locked.";

            var journal = GetComponent<QuestJournalPanel>();
            var bag = GetComponent<InventoryPanel>();
            QuestJournal known = journal != null ? journal.Journal : null;
            Inventory own = bag != null && bag.Bag != null ? bag.Bag.Own : null;
            if (known != null && TryDescribeMissingKey(client, known, own, def, out string specific)) return specific;

            if (!def.RequiresQuest.IsEmpty && client.Quests.TryGet(def.RequiresQuest.QuestId, out var quest))
                return $"Locked. You have not come far enough in {quest.Name}.";
            return "It is locked.";
        }

        static bool TryDescribeMissingKey(WorldClient client, QuestJournal journal, Inventory bag,
            InteractableDef def, out string text)
        {
            text = null;
            foreach (var logged in journal.Entries)
            {
                // uint.MaxValue in Step is skipped here, the same as a step the quest data cannot
                // resolve.
                if (logged.Step == uint.MaxValue || !client.Quests.TryGet(logged.QuestId, out var quest)
                    || !quest.TryGetStep(logged.Step, out var step)) continue;
                if (step.Objective != QuestObjectiveKind.Use || step.TargetId != def.Id
                    || !step.RequiresCarrying) continue;

                // A missing bag counts as carrying nothing, so it is reported as short of the
                // required item.
                if (bag == null || bag.CountOf(step.CarriedItemId) < step.CarriedCount)
                {
                    string itemName = client.Items.TryGet(step.CarriedItemId, out var item)
                        ? item.DisplayName : "a key";
                    text = step.CarriedCount > 1
                        ? $"You need {step.CarriedCount} of {itemName}." : $"You need {itemName}.";
                    return true;
                }
            }
            return false;
        }

        static void DrawShadowed(Rect rect, string text, GUIStyle style)
        {
            // Centring is worked out from the rect's own width, so a line wider than the few
            // labels this once used runs to both sides of its point — the chat panel's strip
            // lost its left alert glyph exactly that way. Widen rather than spill.
            float wanted = style.CalcSize(new GUIContent(text)).x;
            // For example, a 300-wide line in a 240 rect moves 30 left and becomes 300 wide,
            // staying centred on the same point.
            if (wanted > rect.width) { rect.x -= (wanted - rect.width) / 2f; rect.width = wanted; }

            Color previous = GUI.contentColor;
            // The shadow is drawn first, one pixel down and to the right in 70% black, so the real
            // text lands on top of it.
            GUI.contentColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.contentColor = previous;
            GUI.Label(rect, text, style);
        }

        void EnsureStyles()
        {
            // All three styles are built together, so one null check covers them. It runs inside
            // OnGUI because GUI.skin is only available there.
            if (_promptStyle != null) return;
            _promptStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                richText = false,
                fontStyle = FontStyle.Bold,
            };
            // Deliberately a size, not a colour: every absolutely-sized colour in the HUD reads
            // against the scene AND the field panel at once, so it is easy to miss in one of the
            // two of Glimgoria's unlit biomes.
            _strikeStyle = new GUIStyle(_promptStyle) { fontSize = StrikeFontSize };
            _statusStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
                richText = false,
            };
        }

        Camera ResolveCamera()
        {
            // Camera.main is looked up again whenever the cached camera has been destroyed or was
            // never found.
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }
    }
}
