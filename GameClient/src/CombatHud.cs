using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The combat surface: the hotbar and the floating damage numbers. What your fight feels like, and what tells you it connected.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class CombatHud : MonoBehaviour
    {
        /// <summary>
        /// Nameplate em size that counts as scale 1; a plate measuring 30 pixels to the em draws
        /// numbers at twice size.
        /// </summary>
        private const float NominalEm = 15f;
        private const float RowWidth = 90f;
        private const float PromptWidth = 240f;
        private const float LineHeight = 20f;
        /// <summary>
        /// Both are built here and never replaced, so the Book and Combat properties always hand
        /// out the same objects.
        /// </summary>
        private readonly CombatState _combat = new CombatState();
        private readonly AbilityBook _abilities = new AbilityBook();

        private SimRunner _runner;
        private Camera _camera;
        private EntityRenderer _entities;
        private EquipmentPanel _equipment;
        private Targeting _targeting;
        private HudPanel _panel;
        private Nameplates _plates;
        private const string LayoutKeyPrefix = "hotbar.";
        /// <summary>
        /// The character whose hotbar layout is loaded. Empty means no character is known yet, and
        /// MoveAbility then saves nothing.
        /// </summary>
        private string _layoutFor = string.Empty;

        /// <summary>How many slot presses this CombatHud has resolved, by key or by the bar. The hotbar's tell that a press registered.</summary>
        public int PressCount { get; private set; }

        /// <summary>Why the last press was refused; <see cref="HotbarRefusal.None"/> if it was not.</summary>
        public HotbarRefusal LastRefusal { get; private set; }

        /// <summary>The slot the last press was on, 0 to 8. Negative until the first one.</summary>
        public int LastPressedSlot { get; private set; } = -1;
        private string _refusalLine;
        private float _refusalUntil;
        private const float RefusalLineSeconds = 2f;
        /// <summary>
        /// Frame stamp for the reach cache. -1 matches no real frame, so the first check always
        /// works the geometry out.
        /// </summary>
        private int _reachFrame = -1;
        private bool _reachKnown;
        private System.Numerics.Vector3 _reachFrom;
        private System.Numerics.Vector3 _reachTo;
        private BodySize _reachBody;
        private float _reachWeapon;

        private const float SplatRise = 18f;
        private const int SplatFontSize = 24;

        /// <summary>The height of a number's line, in nominal-size pixels.</summary>
        private const float SplatHeight = 38f;

        /// <summary>How far past its own size a number opens up before settling, as a fraction of it.</summary>
        private const float SplatPop = 0.6f;

        /// <summary>How long the pop takes, at the very start of a number's life.</summary>
        private const float SplatPopSeconds = 0.14f;

        /// <summary>How far a number is knocked off its line when it lands, in nominal-size pixels.</summary>
        private const float SplatShake = 4.5f;

        /// <summary>How long the shake lasts.</summary>
        private const float SplatShakeSeconds = 0.22f;

        /// <summary>How fast the shake turns, before it damps off.</summary>
        private const float SplatShakeHertz = 13f;

        /// <summary>
        /// Fraction of the own number's height kept clear above it.
        /// </summary>
        private const float OwnSplatHeadroom = 0.35f;
        private const float OwnSplatSideOffset = 40f;

        private readonly List<EntitySplat> _entitySplats = new List<EntitySplat>();
        private readonly BlowAttribution _attribution = new BlowAttribution();

        private struct EntitySplat
        {
            /// <summary>
            /// Screen.height minus the screen y, because IMGUI counts y down from the top and
            /// WorldToScreenPoint counts it up from the bottom.
            /// </summary>
            public Vector2 Anchor; // the bottom middle, in GUI pixels
            public float Scale;
            public int Damage;
            public BlowKind Kind;
            public float Fade; // 1 fresh, 0 gone
        }

        private Splat _ownSplat;

        private struct Splat
        {
            public Vector2 Anchor; // the splat's middle, in GUI pixels, y from the top of the screen
            public int Damage;
            public float Fade; // 1 fresh, 0 gone
            public float Scale; // grows with the size of the camera's picture
        }
        // Red is wrong, red reads as a hostile, and a splat you must read fast has to read with it.
        private static readonly Color SplatDealt = new Color(1.0f, 0.97f, 0.90f);
        private static readonly Color SplatGlancing = new Color(0.62f, 0.64f, 0.66f);
        private static readonly Color SplatCritical = new Color(1.0f, 0.55f, 0.15f);

        private static float ShakeFor(BlowKind kind)
        {
            switch (kind)
            {
                case BlowKind.Glancing: return SplatShake * GlanceShakeScale;
                case BlowKind.Critical: return SplatShake * CritShakeScale;
                default: return SplatShake;
            }
        }

        private static Color ColourFor(BlowKind kind)
        {
            switch (kind)
            {
                case BlowKind.Glancing: return SplatGlancing;
                case BlowKind.Critical: return SplatCritical;
                default: return SplatDealt;
            }
        }

        /// <summary>A crit is the number you came for, so it reads larger than the number around it.</summary>
        private static float ScaleFor(BlowKind kind)
        {
            return kind == BlowKind.Critical ? CritSplatScale : 1f;
        }

        private const float CritSplatScale = 1.45f;

        /// <summary>How much shake the weakest and the strongest hits put into the number itself.</summary>
        private const float GlanceShakeScale = 0f;
        private const float NormalShakeScale = 1f;
        private const float CritShakeScale = 2.2f;
        private static readonly Color SplatTaken = new Color(1.0f, 0.30f, 0.25f);
        /// <summary>
        /// Two dark copies 1 and 2 pixels down and right, drawn under the coloured number so it
        /// reads over any background.
        /// </summary>
        private static readonly Vector2[] SplatShadow = { new Vector2(1f, 1f), new Vector2(2f, 2f) };

        private GUIStyle _promptStyle;
        private GUIStyle _splatStyle;
        private const string SplatFontResource = "Fonts/friz-quadrata-regular";
        private AbilityAim _aim;

        // The client the attribution was kept for; a new client starts it afresh.
        private WorldClient _attributedFor;

        /// <summary>The swing the worn weapon makes.</summary>
        public AttackProfile Profile(WorldClient client)
        {
            Loadout worn = Equipment()?.Worn;
            return CombatRules.ProfileFor(worn?.Worn, client.Items, OwnSkills());
        }

        /// <summary>The swing an ability makes with whatever is worn.</summary>
        public AttackProfile Profile(WorldClient client, AbilityId ability)
        {
            Loadout worn = Equipment()?.Worn;
            return CombatRules.ProfileFor(ability, worn?.Worn, client.Items, OwnSkills());
        }

        /// <summary>The character page's own book, so a swing is judged on the skills you train rather than a guess.</summary>
        private static SkillSet OwnSkills()
        {
            return SkillsPanel.Instance != null ? SkillsPanel.Instance.Book?.Own : null;
        }

        /// <summary>The hotbar, for whoever is laying it out.</summary>
        public AbilityBook Book { get { return _abilities; } }

        /// <summary>The party group box's own handle on the combat state.</summary>
        public CombatState Combat { get { return _combat; } }

        /// <summary>
        /// Rearranges the hotbar and keeps it for this character. False without moving anything if the move was not one.
        /// </summary>
        public bool MoveAbility(int from, int to)
        {
            // A refused move touches neither the bar nor the saved prefs.
            if (!_abilities.Move(from, to)) return false;

            if (!string.IsNullOrEmpty(_layoutFor))
            {
                // Keyed per character, so every character on this machine keeps its own layout.
                PlayerPrefs.SetString(LayoutKeyPrefix + _layoutFor, _abilities.Layout.Save());
                PlayerPrefs.Save();
            }

            return true;
        }

        private void SyncLayout(WorldClient client)
        {
            // A client that is not ready, or a name it cannot find, resolves to empty. Empty loads
            // the default layout and leaves the saved ones alone.
            string name = client != null && client.IsReady && client.TryGetName(client.CharacterId, out string own)
                ? own ?? string.Empty
                : string.Empty;

            // Only a change of character reloads, so the prefs are read once per switch rather
            // than every frame.
            if (name == _layoutFor) return;

            _layoutFor = name;
            _abilities.LoadLayout(string.IsNullOrEmpty(name)
                ? string.Empty
                : PlayerPrefs.GetString(LayoutKeyPrefix + name, string.Empty));
        }

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _aim = GetComponent<AbilityAim>();
        }

        void Update()
        {
            WorldClient client = _runner.ActiveClient;

            // Combat and the hotbar are polled even without a ready client, so their timers keep
            // running and they can clear themselves.
            _combat.Poll(client, Time.deltaTime);
            SyncLayout(client);
            // The body the cooldowns are shared on is whatever is worn right now, not the one the hotbar last saw.
            _abilities.Poll(client, Equipment()?.Worn);

            if (client == null || !client.IsReady) return;
            // Every text field in the world swallows its keys, this one's included.
            if (GameHud.IsCapturingInput || ChatPanel.IsTyping || DialoguePanel.IsOpen || ShopPanel.IsOpen || WardrobePanel.IsOpen || OutfitterPanel.IsOpen || BankPanel.IsOpen || StationPanel.IsOpen || CraftingPanel.IsOpen) return;

            // The digit keys 1 to 9 map to slots 0 to 8, and the first key down wins when several
            // go down on the same frame.
            int slot = PressedSlot();
            if (slot < 0) return;

            InteractTarget candidate = Candidate(client);
            InteractTarget target;
            int abilityId;
            HotbarRefusal refusal = HotbarRefusal.None;
            // The candidate is passed by ref, so the resolve may swap in a different target before
            // it reports the one to send.
            bool casting = _abilities.TryResolveSlotPress(slot, _combat, ref candidate, client.LatestServerTick,
                out abilityId, out target, out refusal);

            // The ability on the pressed slot, for the reach check and the refusal line.
            AbilityId pressed = _abilities.At(slot);

            // A press at a selected target beyond the ability's reach is refused here rather than sent;
            // a basic attack still goes out, as the server's answer is its only "too far" line.
            if (casting && IsOutOfReach(client, pressed))
            {
                refusal = HotbarRefusal.OutOfReach;
                casting = pressed == AbilityId.BasicAttack;
            }

            // Refused presses are counted too, so PressCount and LastRefusal report every press,
            // not only the ones that went out.
            RecordPress(slot, refusal, pressed);
            if (!casting) return;

            // A ground-aimed ability aims at the ground first, and sends nothing until a point is chosen.
            if (_aim != null && Abilities.NeedsGroundPoint((AbilityId)abilityId))
            {
                _aim.Begin((AbilityId)abilityId);
            }
            // Movement interlock: a channel refuses to start while you are still moving.
            else if (Abilities.IsChannel((AbilityId)abilityId) && !Abilities.CanHoldChannel(client.PredictedState, client.LatestInput))
            {
                ChatPanel.AddSystemLine("You must stand still to channel " + Abilities.DisplayName((AbilityId)abilityId) + ".");
            }
            else
            {
                client.ActivateAbility(abilityId, target);
            }
        }

        private static int PressedSlot()
        {
            // Nine slots, one for each of Alpha1 to Alpha9. KeyCode's digit keys are consecutive,
            // so an offset reaches each of them.
            for (int i = 0; i < 9; i++)
            {
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i))) return i;
            }

            return -1;
        }

        private InteractTarget Candidate(WorldClient client)
        {
            Selection selection = Selected();
            if (selection != null && selection.HasTarget) return selection.Target;

            // Without a selection, the nearest target the worn weapon could fight stands in.
            InteractTarget target = default;
            AttackProfile profile = Profile(client);
            CombatState.TryFindTarget(client, Entities(), ref profile, out target);
            return target;
        }

        /// <summary>
        /// Whether a target-needing press is aimed at a selected target beyond the ability's reach, so it should refuse with
        /// "Too far away" rather than send. The selected target's place is worked out once a frame.
        /// </summary>
        public bool IsOutOfReach(WorldClient client, AbilityId ability)
        {
            if (client == null || !client.IsReady || !Abilities.NeedsTarget(ability)) return false;

            // The geometry is worked out once per frame, however many callers ask about reach in
            // that frame.
            if (_reachFrame != Time.frameCount)
            {
                _reachFrame = Time.frameCount;
                _reachKnown = TryGetSelectedGeometry(client);
            }

            // Unknown geometry never refuses; the server is left to judge the press instead.
            return _reachKnown && !Abilities.IsTargetInReach(ability, _reachWeapon, _reachFrom, _reachTo, ref _reachBody);
        }

        private bool TryGetSelectedGeometry(WorldClient client)
        {
            Selection selection = Selected();
            // Only actors have a body to measure reach against. Any other kind of target is never
            // refused here for range.
            if (selection == null || !selection.HasTarget || selection.Target.Kind != TargetKind.Entity) return false;

            EntityTable table = Entities();
            if (table == null || !table.TryGet(selection.Target.Id, out EntityTable.Known entity) || entity.Def == null) return false;

            System.Numerics.Vector3 centre;
            float yaw;
            if (!client.TryGetEntityRenderState(selection.Target.Id, out centre, out yaw)) return false;

            _reachFrom = client.PredictedState.Position;
            _reachTo = centre;
            _reachBody = entity.Def.Body;
            // Reach is judged with the worn weapon's range alongside the ability's own.
            _reachWeapon = Profile(client).Range;
            return true;
        }

        private void RecordPress(int slot, HotbarRefusal refusal, AbilityId ability)
        {
            PressCount++;
            LastPressedSlot = slot;
            LastRefusal = refusal;
            string line = RefusalLine(refusal, ability);
            if (line != null)
            {
                _refusalLine = line;
                // Unscaled time, so the line still clears while the game is paused or slowed.
                _refusalUntil = Time.unscaledTime + RefusalLineSeconds;
            }
        }

        /// <summary>What a refusal reads as, or null for none.</summary>
        private static string RefusalLine(HotbarRefusal refusal, AbilityId ability)
        {
            switch (refusal)
            {
                case HotbarRefusal.Energy:
                    return "Not enough Energy.";
                case HotbarRefusal.Mana:
                    return "Not enough Mana.";
                case HotbarRefusal.NoTarget:
                    return ability == AbilityId.BasicAttack ? "Nothing to attack." : "No target.";
                case HotbarRefusal.OutOfReach:
                    // A basic attack out of reach gets no line of its own.
                    return ability == AbilityId.BasicAttack ? null : "Too far away.";
                default:
                    return null;
            }
        }

        void LateUpdate()
        {
            // The splat lists are rebuilt from scratch every frame, so a frame that returns early
            // draws nothing stale.
            _entitySplats.Clear();
            _ownSplat = default;

            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady) return;

            Camera camera = ResolveCamera();
            if (camera == null) return;

            PlaceOwnSplat(camera, client);

            EntityTable table = Entities();
            Nameplates bars = Plates();
            if (table == null || bars == null) return;

            Vector3 camPos = camera.transform.position;

            for (int i = 0; i < table.Ids.Count; i++)
            {
                int id = table.Ids[i];
                if (!table.TryGet(id, out EntityTable.Known entity) || !entity.HasHealth) continue;
                if (!table.TryGetHit(id, out EntityTable.Hit hit, out float secondsAgo)) continue;
                if (!client.TryGetEntityRenderState(id, out System.Numerics.Vector3 rawCentre, out float yaw)) continue;

                // A number lasts 1.2 seconds; 0.6 seconds after the hit, fade is 0.5.
                float fade = 1f - Mathf.Clamp01(secondsAgo / 1.2f);
                if (fade <= 0f) continue;

                Vector3 centre = rawCentre.ToUnity() + Vector3.up * Targeting.EntityNameHeight(entity);
                // Numbers more than 28 world units from the camera are left out.
                if (Vector3.Distance(centre, camPos) > 28f) continue;

                Vector3 screen = camera.WorldToScreenPoint(centre);
                // A point behind the camera has z at or below 0 and would land mirrored on screen.
                if (screen.z <= 0f) continue;
                if (!bars.TryMeasure(camera, centre, out Nameplates.Footprint size)) continue;

                // Numbers scale with the nameplate, so they shrink with distance along with it.
                float scale = size.EmPixels / NominalEm;

                _entitySplats.Add(new EntitySplat
                {
                    // Above the frame, so the splat floats up off the bar rather than off its top edge.
                    Anchor = new Vector2(screen.x, Screen.height - (screen.y + Nameplates.FrameTopEms(client, id) * size.EmPixels)),
                    Scale = scale,
                    Damage = hit.Amount,
                    Kind = KindOfHit(id, hit.Sequence, secondsAgo),
                    Fade = fade
                });
            }
        }

        /// <summary>Who made the hit on an entity, and how it came out, resolved against the swings the sim has seen.</summary>
        public BlowAttribution.Blow BlowOf(int entityId, int sequence, float secondsAgo)
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || _runner.Swings == null) return new BlowAttribution.Blow();

            // A different client means a different session, so swings kept for the old one must
            // not be matched against the new one.
            if (_attributedFor != client) { _attributedFor = client; _attribution.Clear(); }

            // Seconds are turned into ticks at 20 per second, so 0.5 seconds back is 10 ticks.
            uint elapsed = (uint)Mathf.Max(0, Mathf.RoundToInt(secondsAgo * SimConstants.TickRate));
            uint currentTick = client.LatestServerTick;
            // Clamped at 0, so an unsigned subtraction in the first ticks cannot wrap round.
            uint fromTick = currentTick > elapsed ? currentTick - elapsed : 0;
            return _attribution.Resolve(_runner.Swings, client.CharacterId, entityId, sequence, fromTick);
        }

        /// <summary>A blow's colour by how it came out: a crit bright, a glance greyed, a normal hit the ordinary read.</summary>
        public BlowKind KindOfHit(int entityId, int sequence, float secondsAgo)
        {
            return BlowOf(entityId, sequence, secondsAgo).Kind;
        }

        private void PlaceOwnSplat(Camera camera, WorldClient client)
        {
            int amount = _combat.LastDamageTaken;
            if (amount <= 0) return;

            float fade = 1f - Mathf.Clamp01(_combat.HurtSecondsAgo / 1.2f);
            if (fade <= 0f) return;

            System.Numerics.Vector3 raw;
            if (!client.TryGetLocalRenderPosition(out raw)) return;
            // 2.35 world units up puts the number at about head height.
            Vector3 body = raw.ToUnity() + Vector3.up * 2.35f;

            Vector3 screen = camera.WorldToScreenPoint(body);
            Nameplates bars = Plates();

            if (screen.z <= 0f || bars == null || !bars.TryMeasure(camera, body, out Nameplates.Footprint size)) return;

            // Beside the player, not above.
            float scale = size.EmPixels / NominalEm;
            _ownSplat = new Splat
            {
                Anchor = new Vector2(screen.x + OwnSplatSideOffset * scale, Screen.height - screen.y),
                Scale = scale,
                Damage = amount,
                Fade = fade
            };
        }

        void OnGUI()
        {
            // In front of a new character's screen is on top of it: its title would read over the bar the newcomer opened on.
            if (CharacterIntroPanel.IsShowing) return;

            WorldClient client = _runner.ActiveClient;
            if (client == null || !client.IsReady) return;

            EnsureStyles();

            for (int i = 0; i < _entitySplats.Count; i++)
            {
                EntitySplat splat = _entitySplats[i];
                DrawEntitySplat(splat);
            }

            DrawOwnSplat();
            DrawStatus();
        }

        private void DrawEntitySplat(EntitySplat splat)
        {
            var row = new Rect(splat.Anchor.x - RowWidth * splat.Scale * 0.5f, splat.Anchor.y, RowWidth * splat.Scale, 0f);
            DrawSplat(row, splat.Damage.ToString(), splat.Fade, ColourFor(splat.Kind), splat.Scale * ScaleFor(splat.Kind), ShakeFor(splat.Kind));
        }

        private void DrawOwnSplat()
        {
            if (_ownSplat.Damage <= 0) return;

            var row = new Rect(_ownSplat.Anchor.x - RowWidth * _ownSplat.Scale * 0.5f, _ownSplat.Anchor.y, RowWidth * _ownSplat.Scale, LineHeight);
            DrawSplat(row, "-" + _ownSplat.Damage.ToString(), _ownSplat.Fade, SplatTaken, _ownSplat.Scale, ShakeFor(BlowKind.Normal));
        }

        private void DrawSplat(Rect row, string text, float fade, Color colour, float scale, float shake)
        {
            if (fade <= 0f) return;

            // How old it is, in seconds, and so how far down it has got its pop.
            float age = (1f - fade) * 1.2f;
            Vector2 jitter = SplatShakeOffset(age, shake) * scale;
            // Rises SplatRise pixels over its life at scale 1. At fade 0.5 it sits 9 pixels
            // higher, plus half its own height.
            var anchor = new Vector2(row.center.x + jitter.x, row.y - (SplatHeight / 2f + SplatRise * (1f - fade)) * scale + jitter.y);
            // Laid out at nominal size; the pivot scale below grows it to the row's scale.
            var at = new Rect(anchor.x - RowWidth / 2f, anchor.y - SplatHeight / 2f, RowWidth, SplatHeight);

            Color was = GUI.contentColor;
            Matrix4x4 guiMatrix = GUI.matrix;

            // Scaled about its own middle, so it swells in place rather than growing out of one corner. The pop decays to nothing as the number fades away.
            GUIUtility.ScaleAroundPivot(Vector2.one * (SplatPopScale(age) * scale), at.center);

            GUI.contentColor = new Color(0f, 0f, 0f, 0.9f * fade);
            for (int i = 0; i < SplatShadow.Length; i++)
            {
                GUI.Label(new Rect(at.x + SplatShadow[i].x, at.y + SplatShadow[i].y, at.width, at.height), text, _splatStyle);
            }

            GUI.contentColor = new Color(colour.r, colour.g, colour.b, fade);
            GUI.Label(at, text, _splatStyle);

            // The matrix is put back, or every later IMGUI call this frame would draw scaled too.
            GUI.matrix = guiMatrix;
            GUI.contentColor = was;
        }

        /// <summary>A number that has not yet opened up far enough to read at its true size. Ease-out, so the fastest is the first moment.</summary>
        private static float SplatPopScale(float age)
        {
            // The pop runs for the first 0.14 seconds. At age 0 it is 1.6 times size, at 0.07
            // about 1.15, and after that exactly 1.
            float kick = 1f - age / SplatPopSeconds;
            return kick > 0f ? 1f + SplatPop * kick * kick : 1f;
        }

        /// <summary>How far a number is off its rest right now: nothing once it has stopped shaking.</summary>
        private static Vector2 SplatShakeOffset(float age, float distance)
        {
            float kick = 1f - age / SplatShakeSeconds;
            if (kick <= 0f || distance <= 0f) return Vector2.zero;

            // Squared off, so the number arrives settled rather than carrying its peak away.
            float reach = distance * kick * kick;
            float phase = age * SplatShakeHertz * Mathf.PI * 2f;
            // The vertical axis runs at 1.7 times the rate with an offset, so the path is not a
            // straight diagonal line, and it swings 0.6 as far.
            return new Vector2(Mathf.Sin(phase) * reach, Mathf.Sin(phase * 1.7f + 1.1f) * reach * 0.6f);
        }

        private void DrawStatus()
        {
            if (_combat.ShowDeathNotice)
            {
                DrawShadowed(new Rect((Screen.width - PromptWidth) / 2f, Screen.height * 0.62f, PromptWidth, LineHeight),
                    "You died. Your things are where you fell.", _promptStyle);
            }

            if (!string.IsNullOrEmpty(_refusalLine) && Time.unscaledTime < _refusalUntil)
            {
                DrawShadowed(new Rect((Screen.width - PromptWidth) / 2f, Screen.height * 0.68f, PromptWidth, LineHeight), _refusalLine, _promptStyle);
                // A live refusal takes the place of the combat-end notice, so the two never draw
                // on top of each other.
                return;
            }

            // Only once the swinging has already stopped: a "too far away" from a target that is still being fought is meaningless.
            if (_combat.IsFighting || !_combat.ShowEndNotice) return;

            string text;
            switch (_combat.LastEnd)
            {
                case CombatEnd.OutOfRange:
                    // Suppressed while it reads as the end of a fight that was under way.
                    if (_combat.LastEndWasFighting) return;
                    text = "Too far away to attack.";
                    break;
                case CombatEnd.Unavailable:
                    text = "You cannot attack that.";
                    break;
                case CombatEnd.Evading:
                    text = "It is heading home.";
                    break;
                default:
                    return;
            }

            DrawShadowed(new Rect((Screen.width - PromptWidth) / 2f, Screen.height * 0.68f, PromptWidth, LineHeight), text, _promptStyle);
        }

        private EntityTable Entities()
        {
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        private EquipmentPanel Equipment()
        {
            if (_equipment == null) _equipment = GetComponent<EquipmentPanel>();
            return _equipment;
        }

        private Nameplates Plates()
        {
            if (_plates == null) _plates = GetComponent<Nameplates>();
            return _plates;
        }

        private Selection Selected()
        {
            if (_targeting == null) _targeting = GetComponent<Targeting>();
            return _targeting != null ? _targeting.Selected : null;
        }

        private static void DrawShadowed(Rect rect, string text, GUIStyle style)
        {
            float width = style.CalcSize(new GUIContent(text)).x;
            if (width > rect.width)
            {
                // A line wider than its box is widened about its middle, so it stays centred
                // rather than running off to the right.
                rect.x -= (width - rect.width) / 2f;
                rect.width = width;
            }

            Color was = GUI.contentColor;
            GUI.contentColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.contentColor = was;
            GUI.Label(rect, text, style);
        }

        private void EnsureStyles()
        {
            // Built on the first OnGUI, because GUI.skin can only be read inside OnGUI.
            if (_promptStyle != null) return;

            _promptStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = false, fontStyle = FontStyle.Bold };
            // The splat gets its own size and, where one is shipped, its own font.
            _splatStyle = new GUIStyle(_promptStyle) { fontSize = SplatFontSize };

            Font font = Resources.Load<Font>(SplatFontResource);
            if (font != null)
            {
                _splatStyle.font = font;
            }
            else
            {
                Debug.LogWarning("CombatHud: no font at Resources/" + SplatFontResource + "; damage numbers fall back to the IMGUI skin's.");
            }
        }

        private Camera ResolveCamera()
        {
            if (_camera == null) _camera = Camera.main;
            return _camera;
        }
    }
}
