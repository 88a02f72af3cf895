/*
 * Hosts or joins one world and draws it each frame. Awake reads the baked collision and client
 * definitions from disk. It then builds either a WorldHost and a WorldClient joined by one
 * loopback transport, or a WorldSession that opens a network transport per world, and adds the
 * scene's companion components. Update runs in a fixed order: mouse look, then input into the
 * active client, then stepping the client and host or the session, then polling the per-character
 * logs, then drawing the local body with its camera and the remote bodies. Yaw and pitch are
 * shared by the simulation input and the camera, and the camera's easing state carries over
 * between frames until ReturnHome clears it.
 */
using System.Collections.Generic;
using System.IO;
using GameCore;
using UnityEngine;

namespace GameClient
{
    // Drives one world session for this scene. The world is either hosted in this process over a
    // loopback transport, or it is a separate world server reached with a ticket from the account
    // service. Each frame this gathers input, steps the simulation, and draws the local body, the
    // remote bodies and the orbit camera from what the client predicted or received.
    public class SimRunner : MonoBehaviour
    {
        /// <summary>
        /// Awake builds only the objects for the chosen mode, and Update reads the mode again every
        /// frame to pick which of them to drive.
        /// </summary>
        public enum NetworkMode
        {
            InProcessHost = 0,
            RemoteServer = 1,
        }

        // Remote bodies further than this from our feet are hidden. Once drawn, a body stays drawn
        // until it is the padding further out, so one standing on the edge does not flicker.
        public const float RemoteBodyRange = 150f;
        /// <summary>
        /// With the padding, a body 155 units away that is not yet drawn stays hidden because 155
        /// &gt; 150, while one already drawn stays drawn because 155 ≤ 160.
        /// </summary>
        public const float RemoteBodyRangePadding = 10f;

        /// <summary>
        /// LoadServerDefs joins this to the folder two levels above Application.dataPath, not to
        /// StreamingAssets.
        /// </summary>
        private const string ServerDefinitionsPath = "Content/defs.server";

        /// <summary>
        /// The coarse march in FirstObstruction tests points this far apart, so a 7-unit line is
        /// sampled at 0.25, 0.5 … 6.75 and then at 7 itself.
        /// </summary>
        private const float CameraProbeStep = 0.25f;
        /// <summary>
        /// RefineObstruction subtracts this from the last clear distance so the camera stops a
        /// little short of the obstruction, and the result is floored at zero.
        /// </summary>
        private const float CameraSkin = 0.2f;
        /// <summary>
        /// ResolveCameraPosition skips probing for a desired camera this close to the pivot, and
        /// pulling in never brings the camera nearer than this.
        /// </summary>
        private const float CameraMinDistance = 0.8f;
        /// <summary>
        /// ResolveCameraPosition keeps the camera at least this far above the floor beneath it.
        /// </summary>
        private const float CameraGroundClearance = 0.3f;
        /// <summary>
        /// These are bisection halvings after a coarse step hits, so five of them narrow a 0.25
        /// step to about 0.008.
        /// </summary>
        private const int CameraRefineIterations = 5;

        /// <summary>
        /// This is compared squared (16) against how far the mouse has moved since the press.
        /// </summary>
        private const float DragThresholdPixels = 4f;

        /// <summary>
        /// The mode must not change after Awake, because the objects for the other mode were never
        /// built.
        /// </summary>
        [Header("Network")]
        [SerializeField]
        private NetworkMode mode;

        /// <summary>
        /// Only the WorldHost constructor in Awake reads this.
        /// </summary>
        [Tooltip("In-Process Host only: switches on chat commands like '/xp fishing 500'. Remote Server mode ignores this — that world is a separate process and decides for itself, with --debug-commands.")]
        [SerializeField]
        private bool debugCommands;

        /// <summary>
        /// Awake replaces a null or empty array with a single default entry, and the Worlds
        /// property returns this array unless remote mode has a directory.
        /// </summary>
        [Tooltip("In-process mode only. Remote mode loads currently available worlds from the account service.")]
        [SerializeField]
        private WorldInfo[] worlds =
        {
            new WorldInfo { Id = "world-1", DisplayName = "Prividor I", Address = "127.0.0.1", Port = 9050 },
            new WorldInfo { Id = "world-2", DisplayName = "Prividor II", Address = "127.0.0.1", Port = 9051 },
        };

        /// <summary>
        /// AccountServiceUrl trims this, so a whitespace-only value counts as empty and turns
        /// UsesAccounts off; remote mode also passes it to the world directory's Refresh.
        /// </summary>
        [Tooltip("Web app that checks passwords and issues login tickets. Must be the same deployment the world servers share their secret with. Leave empty to log in by bare name, which only works against a server started without a secret.")]
        [SerializeField]
        private string accountServiceUrl = "http://localhost:8080";

        [Header("Collision")]
        [Tooltip("Baked collision file, relative to StreamingAssets. Produced by Prividor > Bake Collision; must match what the server loaded.")]
        [SerializeField]
        private string collisionFile = "world.collision";

        /// <summary>
        /// Read through ReadDefs with DefFileHalf.Client, and shared by the local client and the
        /// remote session.
        /// </summary>
        [Tooltip("Baked interactable definitions, relative to StreamingAssets. Produced by Prividor > Bake Content. Unlike collision this is not hashed, so it does not have to match the server exactly — a stale one draws a wrong label and is refused when acted on.")]
        [SerializeField]
        private string definitionsFile = "defs.client";

        /// <summary>
        /// Awake falls back to this component's own transform, so avatar is set from then on; its
        /// starting pose becomes the home pose.
        /// </summary>
        [Header("Visual")]
        [Tooltip("The object to move. Leave empty to move this transform.")]
        [SerializeField]
        private Transform avatar;

        /// <summary>
        /// Optional: with no rig, RenderLocal and ReturnHome skip all camera work.
        /// </summary>
        [Header("Camera")]
        [SerializeField]
        private Transform cameraRig;

        /// <summary>
        /// With the defaults and a pivot at 1.7, the camera sits 2.3 above the pivot and 7 behind
        /// it, so the resting distance is √(2.3² + 7²) ≈ 7.37 and the starting pitch is atan2(2.3,
        /// 7) ≈ 18.2°.
        /// </summary>
        [Tooltip("Resting camera placement. Height and depth define the orbit distance and the pitch the camera starts at; x is a lateral shoulder offset.")]
        [SerializeField]
        private Vector3 cameraOffset = new Vector3(0f, 4f, -7f);

        /// <summary>
        /// CameraDistance and CameraBasePitchDegrees also use this, but the starting pitch is taken
        /// only once in Awake, so a change in play mode alters the distance and not the pitch.
        /// </summary>
        [Tooltip("Height above the feet the camera orbits and aims at, in sim units. Roughly eye height: it wants to be near the top of the body, not the middle of it — half a player height is the hip, which frames the shot between the character's legs. Serialized rather than derived from PlayerHeight because it is render-only and must never reach the simulation, so it is deliberately absent from the tuning hash and is yours to drag in play mode.")]
        [SerializeField]
        private float cameraPivotHeight = 1.7f;

        /// <summary>
        /// The mouse axis is multiplied by this and a fixed 1/60, so an axis reading of 1 at
        /// sensitivity 3 turns 0.05 rad, and pitch uses the same figure converted to about 2.9°.
        /// </summary>
        [SerializeField]
        private float mouseSensitivity = 3f;

        /// <summary>
        /// UpdateMouseLook uses this as the SmoothDamp time for both the yaw offset and the pitch
        /// offset, so the two settle together.
        /// </summary>
        [Tooltip("How long the camera takes to swing back behind the character after a left-drag orbit is let go, in seconds. Short enough that it reads as the camera following you; long enough that it does not snap. Zero is safe and means it snaps.")]
        [SerializeField]
        private float cameraRecentreSeconds = 0.25f;

        /// <summary>
        /// These limits clamp _pitchDegrees, and through ClampPitchOffset they also bound the
        /// camera's pitch offset, so the sum of the two stays inside the same range.
        /// </summary>
        [Tooltip("Elevation limits in degrees, measured from the player's eye height: positive is above looking down. Must stay short of ±90, where the orbit passes through the pole and LookAt has no defined roll. Pitch is no longer render-only — it steers swimming — so these limits also bound how steeply a player can dive.")]
        [SerializeField]
        private float minPitchDegrees = -10f;

        [SerializeField]
        private float maxPitchDegrees = 80f;

        /// <summary>
        /// GatherZoom subtracts scroll times this from _zoom, so a forward notch of 0.1 takes zoom
        /// from 1 to 0.85 and brings the camera in.
        /// </summary>
        [Tooltip("How far one wheel notch moves the camera, as a fraction of the resting distance. The scroll axis reads about 0.1 per notch, so 1.5 here is roughly an eighth of the way in or out per click.")]
        [SerializeField]
        private float zoomSensitivity = 1.5f;

        /// <summary>
        /// GatherZoom clamps _zoom to these limits; CameraDistance scales the resting distance by
        /// it, and RenderLocal scales the lateral shoulder offset by it too.
        /// </summary>
        [Tooltip("How close and how far the wheel may take the camera, as multiples of the resting distance cameraOffset describes. 1 is that resting distance. Below about 0.3 the camera is inside the model; the obstruction probe already stops it reaching a wall, so the far limit is about taste rather than safety.")]
        [SerializeField]
        private float minZoom = 0.35f;

        [SerializeField]
        private float maxZoom = 2.5f;

        /// <summary>
        /// IsBlockedAt tests the centre point and four points this far out along the two axes
        /// across the line of sight.
        /// </summary>
        [Tooltip("How thick the obstruction probe is, in sim units — the stand-in for the radius of a sphere cast, since there are no Unity colliders to cast against. Roughly the half-diagonal of the camera's near plane, so that anything which would clip into the near plane is caught before it does. Too small and a sapling flickers the shot as the line to the player crosses it; too large and the camera pulls in for scenery it would comfortably have seen past.")]
        [SerializeField]
        private float cameraProbeRadius = 0.35f;

        /// <summary>
        /// ResolveCameraPosition uses this for easing out after a pull-in and for easing down after
        /// a lift off the ground.
        /// </summary>
        [Tooltip("How long the camera takes to ease back out once whatever was in the way has gone, in seconds. Coming in is never damped — a frame spent easing into a wall is a frame spent looking through it — so this is the whole of what stops walking past a tree reading as a jolt out as well as a jolt in. Zero is safe and means it snaps back, which is the behaviour this replaced.")]
        [SerializeField]
        private float cameraUnblockSeconds = 0.35f;

        /// <summary>
        /// RenderLocal blends the three portrait settings against the playing framing, using the
        /// intro panel's CameraBlend as the weight.
        /// </summary>
        [Header("Camera — the character screen")]
        [Tooltip("Height above the feet the portrait shot orbits and aims at, in sim units. Chest rather than eye height, because this shot is of the whole character where the playing one is over their shoulder. Sits here beside the playing framing rather than on CharacterIntroPanel so that somebody tuning the shot can see both at once — the camera is this component's own and stays so.")]
        [SerializeField]
        private float introPivotHeight = 1.1f;

        [Tooltip("How far in front of the character the portrait shot sits, in sim units. Measured the same way CameraDistance() is, so the two lerp against each other directly.")]
        [SerializeField]
        private float introDistance = 3.4f;

        [Tooltip("Elevation of the portrait shot in degrees, positive looking down. Near level: this is a picture of somebody, not a view of the ground they are standing on.")]
        [SerializeField]
        private float introPitchDegrees = 8f;

        /// <summary>
        /// Update copies these from the active client each frame; this component only writes them,
        /// so they serve for watching in the inspector.
        /// </summary>
        [Header("Diagnostics")]
        [Tooltip("Latest tick received from the server. Should climb at roughly the sim tick rate.")]
        [SerializeField]
        private uint tickCount;

        [Tooltip("Prediction corrections so far. Climbing while moving = desync = bug.")]
        [SerializeField]
        private uint corrections;

        [Tooltip("How many of our inputs the server had waiting when its last tick ran. 1-2 is healthy; higher is the server behind our clock, 0 is it starving. -1 before it has said. See docs/design/netcode.md.")]
        [SerializeField]
        private int inputBacklog;

        /// <summary>
        /// Cast from the client's double-precision value.
        /// </summary>
        [Tooltip("The factor our tick clock is being bent by to hold the backlog in its band: 1 normally, 0.95 while draining, 1.05 while feeding a starved server.")]
        [SerializeField]
        private float clockScale = 1f;

        /// <summary>
        /// Set only in in-process mode.
        /// </summary>
        private WorldHost _host;
        /// <summary>
        /// Set only in in-process mode, where it is connected once in Awake and stepped every
        /// frame.
        /// </summary>
        private WorldClient _localClient;
        /// <summary>
        /// Set only in remote mode.
        /// </summary>
        private WorldSession _session;
        /// <summary>
        /// Set only in remote mode.
        /// </summary>
        private WorldDirectory _directory;
        /// <summary>
        /// Set once the Login scene has been requested, so LeaveForLoginIfNoWorld asks only once.
        /// </summary>
        private bool _leavingForLogin;

        /// <summary>
        /// How far the camera is pulled in from its desired distance. It grows at once and shrinks
        /// through SmoothDamp with the velocity beside it, and ReturnHome zeroes both.
        /// </summary>
        private float _cameraBlocked;
        private float _cameraBlockedVelocity;
        /// <summary>
        /// How far the camera is raised to clear the ground, with the same grow-at-once, ease-back
        /// rule as _cameraBlocked.
        /// </summary>
        private float _cameraLifted;
        private float _cameraLiftedVelocity;

        /// <summary>
        /// Awake fills this from LoadContent, which returns WorldContent.Empty instead of failing.
        /// </summary>
        private WorldContent _content;
        private ContentDefs _defs;

        /// <summary>
        /// The heading sent to the simulation through SetYaw, and the base of the camera's yaw; it
        /// is reset to the spawn yaw for each new client.
        /// </summary>
        private float _yawRadians;
        /// <summary>
        /// Held in degrees and clamped to the pitch limits; GatherInput converts it to radians for
        /// SetPitch.
        /// </summary>
        private float _pitchDegrees;
        /// <summary>
        /// A render-only yaw added on top of _yawRadians by left-drag orbiting and wrapped to [-π,
        /// π).
        /// </summary>
        private float _cameraYawOffset;
        private float _cameraYawVelocity;
        /// <summary>
        /// A render-only pitch added on top of _pitchDegrees, clamped so that the sum stays within
        /// the pitch limits.
        /// </summary>
        private float _cameraPitchOffset;
        private float _cameraPitchVelocity;
        /// <summary>
        /// GatherInput writes this and the next frame's UpdateMouseLook reads it, because mouse
        /// look runs before input.
        /// </summary>
        private bool _movingByInput;
        /// <summary>
        /// A multiple of the resting camera distance, starting at 1.
        /// </summary>
        private float _zoom = 1f;

        // Where the avatar and camera stood in the scene before any world took them over; both
        // go back there whenever there is no client to draw.
        private (Vector3 position, Quaternion rotation) _avatarHome;
        /// <summary>
        /// Left at its default when there is no cameraRig; it is only used when a rig exists.
        /// </summary>
        private (Vector3 position, Quaternion rotation) _cameraHome;

        /// <summary>
        /// The screen position of the left press, used to measure drag distance.
        /// </summary>
        private Vector3 _leftPressPoint;
        /// <summary>
        /// Recorded when the button goes down and exposed through LeftPressWentToAPanel.
        /// </summary>
        private bool _leftPressWentToPanel;
        /// <summary>
        /// Decided at the moment of the press, so sliding onto or off a panel during a drag changes
        /// nothing.
        /// </summary>
        private bool _leftPressIsOurs;
        /// <summary>
        /// Set once the press becomes a drag, and cleared only by the next press, so other
        /// components can still tell after release that it was a drag.
        /// </summary>
        private bool _leftWentToCamera;
        private Vector3 _rightPressPoint;
        private bool _rightPressWentToPanel;
        private bool _rightPressIsOurs;
        private bool _rightWentToCamera;
        /// <summary>
        /// True while both buttons are held by presses that belong to the camera, even before
        /// either has moved.
        /// </summary>
        private bool _autoForward;
        /// <summary>
        /// Set in GatherInput when the scaled forward input is negative, and passed to the local
        /// animator.
        /// </summary>
        private bool _backingUp;
        /// <summary>
        /// Tracks whether GrabCursor has locked the cursor, so the grab point is taken only on the
        /// first grabbing frame.
        /// </summary>
        private bool _cursorGrabbed;
        private Vector2 _cursorGrabPoint;

        /// <summary>
        /// The client whose spawn yaw has been applied; when a different client becomes ready, the
        /// yaw is taken again.
        /// </summary>
        private WorldClient _yawAppliedFor;
        private readonly AutoWalk _autoWalk = new AutoWalk();
        /// <summary>
        /// The previous frame's DiedSecondsAgo. Any drop means a new death, and starting at
        /// infinity makes the first finite reading count as one.
        /// </summary>
        private float _diedSecondsAgoSeen = float.PositiveInfinity;

        private AvatarAnimator _localAnimator;
        private BodyPieces _localWardrobe;
        /// <summary>
        /// Set only when a body prefab was spawned under the avatar, and stays null when the
        /// avatar's own object is animated.
        /// </summary>
        private GameObject _localBody;
        /// <summary>
        /// Compared against the character's appearance each frame to decide on a rebuild.
        /// </summary>
        private BodyType _localBodyType;
        private FishingLine _localLine;
        private CharacterIntroPanel _intro;
        private CombatHud _combatHud;
        /// <summary>
        /// The Time.time until which GatherInput scales movement to zero.
        /// </summary>
        private float _emoteHoldUntil;

        /// <summary>
        /// Refilled each frame by GetRemoteCharacterIds, so no new list is made per frame.
        /// </summary>
        private readonly List<int> _remoteIds = new List<int>();
        private readonly Dictionary<int, AvatarAnimator> _remoteAvatars = new Dictionary<int, AvatarAnimator>();
        /// <summary>
        /// Scratch list of ids to remove, needed because _remoteAvatars cannot change while it is
        /// being enumerated.
        /// </summary>
        private readonly List<int> _despawn = new List<int>();
        /// <summary>
        /// Ids that are out of range. Their GameObject is deactivated, and the TryGet methods
        /// report nothing for them.
        /// </summary>
        private readonly HashSet<int> _remoteCulled = new HashSet<int>();
        private readonly Dictionary<int, BodyPieces> _remoteWardrobes = new Dictionary<int, BodyPieces>();
        private readonly Dictionary<int, BodyType> _remoteBodyTypes = new Dictionary<int, BodyType>();
        private readonly Dictionary<int, FishingLine> _remoteLines = new Dictionary<int, FishingLine>();
        /// <summary>
        /// The last SwingLog count played for each character, compared with the log so each swing
        /// plays once.
        /// </summary>
        private readonly Dictionary<int, int> _playedSwings = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _playedEmotes = new Dictionary<int, int>();

        /// <summary>
        /// Update polls these from the active client before any body is drawn, and other components
        /// read them. Swings, Emotes, FishingPoses, GatherPoses and HookedFish forget a character
        /// when RenderRemotes despawns its body.
        /// </summary>
        public SwingLog Swings { get; } = new SwingLog();
        public EmoteLog Emotes { get; } = new EmoteLog();
        public AppearanceBook Appearances { get; } = new AppearanceBook();
        public FishingSession Fishing { get; } = new FishingSession();
        public FishingPoseLog FishingPoses { get; } = new FishingPoseLog();
        public GatherPoseLog GatherPoses { get; } = new GatherPoseLog();
        public FishLog HookedFish { get; } = new FishLog();

        /// <summary>
        /// Always the male body prefab, whatever body type is currently built.
        /// </summary>
        public GameObject PlayerPrefab => Avatars.BodyPrefab(BodyType.Male);

        /// <summary>
        /// The avatar transform, not the model spawned beneath it.
        /// </summary>
        public Transform LocalBody => avatar;

        public FishingLine LocalLine => _localLine;

        /// <summary>
        /// The local character is looked up first, then culled ids report false, then the remote
        /// table is checked; a null entry also reports false.
        /// </summary>
        public bool TryGetWardrobe(int characterId, out BodyPieces wardrobe)
        {
            WorldClient client = ActiveClient;
            if (client != null && characterId == client.CharacterId)
            {
                wardrobe = _localWardrobe;
                return wardrobe != null;
            }
            if (_remoteCulled.Contains(characterId))
            {
                wardrobe = null;
                return false;
            }
            return _remoteWardrobes.TryGetValue(characterId, out wardrobe) && wardrobe != null;
        }

        /// <summary>
        /// Looked up in the same order as TryGetWardrobe, but for fishing lines.
        /// </summary>
        public bool TryGetLine(int characterId, out FishingLine line)
        {
            WorldClient client = ActiveClient;
            if (client != null && characterId == client.CharacterId)
            {
                line = _localLine;
                return line != null;
            }
            if (_remoteCulled.Contains(characterId))
            {
                line = null;
                return false;
            }
            return _remoteLines.TryGetValue(characterId, out line) && line != null;
        }

        /// <summary>
        /// Looked up in the same order as TryGetWardrobe, but for animators; the out parameter
        /// hides the avatar field inside this method.
        /// </summary>
        public bool TryGetAvatar(int characterId, out AvatarAnimator avatar)
        {
            WorldClient client = ActiveClient;
            if (client != null && characterId == client.CharacterId)
            {
                avatar = _localAnimator;
                return avatar != null;
            }
            if (_remoteCulled.Contains(characterId))
            {
                avatar = null;
                return false;
            }
            return _remoteAvatars.TryGetValue(characterId, out avatar) && avatar != null;
        }

        // The client the player is driving right now, or null while a remote session is still
        // logging in or has no world.
        public WorldClient ActiveClient
        {
            get
            {
                // In-process mode returns the local client whether or not it is ready; only remote
                // mode waits for IsPlaying.
                if (mode == NetworkMode.InProcessHost)
                    return _localClient;
                if (_session == null || !_session.IsPlaying)
                    return null;
                return _session.Client;
            }
        }

        public bool IsRemote => mode == NetworkMode.RemoteServer;

        /// <summary>
        /// Null only before Awake has set _content.
        /// </summary>
        public CollisionWorld Collision => _content?.Collision;

        /// <summary>
        /// These four report the state of the most recent press, so other components can tell a
        /// drag or a panel press from a plain click.
        /// </summary>
        public bool LeftClickWentToTheCamera => _leftWentToCamera;

        public bool LeftPressWentToAPanel => _leftPressWentToPanel;

        public bool RightClickWentToTheCamera => _rightWentToCamera;

        public bool RightPressWentToAPanel => _rightPressWentToPanel;

        /// <summary>
        /// Null in remote mode even if a host object existed.
        /// </summary>
        public WorldHost LocalHost => mode == NetworkMode.InProcessHost ? _host : null;

        public WorldSession Session => _session;

        public IReadOnlyList<WorldInfo> Worlds
        {
            get
            {
                // In remote mode with a directory, the directory's list replaces the serialized
                // array.
                if (mode == NetworkMode.RemoteServer && _directory != null)
                    return _directory.Worlds;
                return worlds;
            }
        }

        /// <summary>
        /// Assigned only in remote mode, so it is null for an in-process host.
        /// </summary>
        public AccountClient Accounts { get; private set; }

        public string AccountServiceUrl => accountServiceUrl != null ? accountServiceUrl.Trim() : string.Empty;

        public bool UsesAccounts => AccountServiceUrl.Length > 0;

        private static bool IsTypingSomewhere => GameHud.IsCapturingInput || ChatPanel.IsTyping;

        // True when the mouse is over any open panel, so a click or a wheel notch there belongs to
        // the panel and not to the camera. Panels use GUI coordinates, with y down.
        private bool PointerOverPanel()
        {
            // Flips Input.mousePosition's y, which counts up from the bottom, into GUI space: on a
            // 1080-high screen a pointer at y = 1000 becomes 80.
            Vector2 pointer = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Each panel is fetched from this GameObject on every call and skipped if absent; chat
            // comes from its static instance instead.
            InventoryPanel inventory = GetComponent<InventoryPanel>();
            SkillsPanel skills = GetComponent<SkillsPanel>();
            SkillCompendiumPanel compendium = GetComponent<SkillCompendiumPanel>();
            EquipmentPanel equipment = GetComponent<EquipmentPanel>();
            DialoguePanel dialogue = GetComponent<DialoguePanel>();
            ShopPanel shop = GetComponent<ShopPanel>();
            WardrobePanel wardrobe = GetComponent<WardrobePanel>();
            OutfitterPanel outfitter = GetComponent<OutfitterPanel>();
            BankPanel bank = GetComponent<BankPanel>();
            TradePanel trade = GetComponent<TradePanel>();
            StationPanel station = GetComponent<StationPanel>();
            CraftingPanel crafting = GetComponent<CraftingPanel>();
            DeliveryPanel delivery = GetComponent<DeliveryPanel>();
            HaulPanel haul = GetComponent<HaulPanel>();
            ReadingPanel reading = GetComponent<ReadingPanel>();
            GearMenuPanel gearMenu = GetComponent<GearMenuPanel>();
            PartyPanel party = GetComponent<PartyPanel>();
            QuestJournalPanel questJournal = GetComponent<QuestJournalPanel>();
            EmoteWheel emoteWheel = GetComponent<EmoteWheel>();
            RightClickMenu rightClickMenu = GetComponent<RightClickMenu>();
            HudPanel hud = GetComponent<HudPanel>();
            ChatPanel chat = ChatPanel.Instance;

            // Stops at the first panel that contains the pointer.
            return (inventory != null && inventory.ContainsPointer(pointer))
                || (skills != null && skills.ContainsPointer(pointer))
                || (compendium != null && compendium.ContainsPointer(pointer))
                || (equipment != null && equipment.ContainsPointer(pointer))
                || (dialogue != null && dialogue.ContainsPointer(pointer))
                || (shop != null && shop.ContainsPointer(pointer))
                || (wardrobe != null && wardrobe.ContainsPointer(pointer))
                || (outfitter != null && outfitter.ContainsPointer(pointer))
                || (bank != null && bank.ContainsPointer(pointer))
                || (trade != null && trade.ContainsPointer(pointer))
                || (station != null && station.ContainsPointer(pointer))
                || (crafting != null && crafting.ContainsPointer(pointer))
                || (delivery != null && delivery.ContainsPointer(pointer))
                || (haul != null && haul.ContainsPointer(pointer))
                || (reading != null && reading.ContainsPointer(pointer))
                || (gearMenu != null && gearMenu.ContainsPointer(pointer))
                || (party != null && party.ContainsPointer(pointer))
                || (questJournal != null && questJournal.ContainsPointer(pointer))
                || (emoteWheel != null && emoteWheel.ContainsPointer(pointer))
                || (rightClickMenu != null && rightClickMenu.ContainsPointer(pointer))
                || (hud != null && hud.ContainsPointer(pointer))
                || (chat != null && chat.ContainsPointer(pointer));
        }

        private void Awake()
        {
            // Must come first, because the home pose and BuildLocalBody both use avatar.
            if (avatar == null)
                avatar = transform;
            _avatarHome = (avatar.position, avatar.rotation);
            if (cameraRig != null)
                _cameraHome = (cameraRig.position, cameraRig.rotation);

            // A male body is built up front, and RenderLocal rebuilds it once the character's
            // appearance names another type.
            BuildLocalBody(BodyType.Male);
            // With the default offset this starts at about 18.2°, inside the −10 to 80 limits.
            _pitchDegrees = Mathf.Clamp(CameraBasePitchDegrees(), minPitchDegrees, maxPitchDegrees);

            if (worlds == null || worlds.Length == 0)
            {
                worlds = new[]
                {
                    new WorldInfo { Id = "world-1", DisplayName = "Prividor I", Address = "127.0.0.1", Port = 9050 },
                };
            }

            // The same collision content goes to both the host's World and the client, so both
            // collide against the same geometry.
            WorldContent content = LoadContent();
            _content = content;
            _defs = LoadClientDefs();

            if (mode == NetworkMode.InProcessHost)
            {
                // The host and the local client share this transport: the host is given it, and
                // the client gets its end from CreateClient.
                var loopback = new LoopbackTransport(0);
                _host = new WorldHost(new World(content.Collision), loopback, new MemoryCharacterStore(),
                    content, LoadServerDefs(), debugCommands, null);
                // A non-null report is only logged; the host keeps running.
                string dangling = _host.ReportDanglingDefinitions();
                if (dangling != null)
                    Debug.LogWarning("In-process world: " + dangling);
                Debug.Log(debugCommands
                    ? "In-process world: debug commands ON (/xp <skill> <amount>)."
                    : "In-process world: debug commands off. Tick 'Debug Commands' on SimRunner to enable /xp.");

                // After Connect, both sides are stepped once with zero elapsed time, so each
                // handles what the connect queued before the first frame.
                _localClient = new WorldClient(loopback.CreateClient("local"), content, _defs);
                _localClient.Connect();
                _host.Update(0d);
                _localClient.Update(0d);

                // Any handoff is taken and discarded, and exists here only to raise the warning.
                if (LoginHandoff.TryTakeEntry(out _, out _, out _))
                {
                    Debug.LogWarning("The login scene handed over an account, but this SimRunner is In-Process Host and ignores it. Set Network Mode to Remote Server to enter the world the login screen chose.");
                }
            }
            else
            {
                // The lambda builds a fresh transport for each world and account the session logs
                // into, carrying the account's credential.
                _session = new WorldSession(
                    (world, account) => new LiteNetClientTransport(world.Address, world.Port, account.Credential),
                    content, _defs, 0.4, 15d);
                Accounts = gameObject.AddComponent<AccountClient>();
                gameObject.AddComponent<FeedbackClient>();
                gameObject.AddComponent<LeaderboardClient>();
                _directory = gameObject.AddComponent<WorldDirectory>();
                // Given the trimmed URL, which may be empty.
                _directory.Refresh(AccountServiceUrl);

                // The login scene chose the account and the world; pick up where it left off.
                if (LoginHandoff.TryTakeEntry(out AccountSession account, out long expiresAtUnixSeconds, out WorldInfo world))
                {
                    // Only an authenticated account is restored into the account client; a
                    // bare-name account still logs in.
                    if (account.IsAuthenticated)
                        Accounts.Restore(in account, expiresAtUnixSeconds);
                    _session.Login(ref account, ref world);
                }
            }

            // Everything else the world scene needs hangs off this object. Anything already placed
            // in the scene is kept; the rest is added here, in this order.
            EnsureComponent<FpsLimiter>();
            EnsureComponent<TerrainInstancing>();
            EnsureComponent<GameHud>();
            EnsureComponent<ConnectionNotice>();
            EnsureComponent<PausePanel>();
            EnsureComponent<SettingsPanel>();
            EnsureComponent<DiagnosticsPanel>();
            EnsureComponent<FeedbackPanel>();
            EnsureComponent<ChatPanel>();
            // Only logged, so the scene keeps running without the shell.
            if (FindAnyObjectByType<UiShell>(FindObjectsInactive.Include) == null)
            {
                Debug.LogError("No UIShell in the scene, so no UI Toolkit window can be drawn — the shop will never appear. Run Prividor ▸ Build UI Shell.");
            }
            EnsureComponent<Nameplates>();
            EnsureComponent<ChatBubbles>();
            EnsureComponent<SkillsPanel>();
            EnsureComponent<SkillCompendiumPanel>();
            EnsureComponent<NotificationPanel>();
            EnsureComponent<XpLandingView>();
            EnsureComponent<LevelUpAura>();
            EnsureComponent<InteractionPrompt>();
            EnsureComponent<InventoryPanel>();
            EnsureComponent<EquipmentPanel>();
            EnsureComponent<PartyPanel>();
            EnsureComponent<QuestJournalPanel>();
            EnsureComponent<EntityRenderer>();
            EnsureComponent<SpecialTelegraph>();
            EnsureComponent<AbilityAim>();
            EnsureComponent<GroundEffects>();
            EnsureComponent<FishingView>();
            EnsureComponent<FishView>();
            EnsureComponent<FishingFindView>();
            EnsureComponent<BlessingView>();
            EnsureComponent<FishingAudio>();
            EnsureComponent<ShoalRipple>();
            EnsureComponent<GroundItemRenderer>();
            EnsureComponent<Targeting>();
            EnsureComponent<TargetMarker>();
            EnsureComponent<RightClickMenu>();
            EnsureComponent<DialoguePanel>();
            EnsureComponent<DialogueAudio>();
            EnsureComponent<ShopPanel>();
            EnsureComponent<CraftingPanel>();
            EnsureComponent<WardrobePanel>();
            EnsureComponent<OutfitterPanel>();
            EnsureComponent<BankPanel>();
            EnsureComponent<TradePanel>();
            EnsureComponent<StationPanel>();
            EnsureComponent<DeliveryPanel>();
            EnsureComponent<HaulPanel>();
            EnsureComponent<ReadingPanel>();
            EnsureComponent<GearMenuPanel>();
            EnsureComponent<EmoteWheel>();
            // Kept so GatherInput can read the time since death.
            _combatHud = EnsureComponent<CombatHud>();
            EnsureComponent<HudPanel>();
            EnsureComponent<PlayerFramePanel>();
            EnsureComponent<TargetFramePanel>();
            EnsureComponent<PartyFramePanel>();
            EnsureComponent<CombatAudio>();
            EnsureComponent<Projectiles>();
            EnsureComponent<Rockfalls>();
            EnsureComponent<SpecialLoopAudio>();
            EnsureComponent<ChannelBeams>();
            EnsureComponent<AbilityStrikes>();
            EnsureComponent<EmoteAudio>();
            EnsureComponent<GatherAudio>();
            EnsureComponent<EmoteView>();
            EnsureComponent<AmbientAudio>();
            EnsureComponent<MusicAudio>();
            EnsureComponent<EnvironmentBlender>();
            EnsureComponent<PlayerDamageFlash>();
            EnsureComponent<CombatDebug>();
            // Kept so RenderLocal can read the portrait camera blend.
            _intro = EnsureComponent<CharacterIntroPanel>();
        }

        private T EnsureComponent<T>() where T : Component
        {
            T existing = GetComponent<T>();
            // Unity's overloaded comparison also treats a destroyed component as absent, which
            // leads to a new one being added.
            return existing != null ? existing : gameObject.AddComponent<T>();
        }

        private void OnDisable()
        {
            // Releases the cursor lock so disabling this object never leaves the cursor hidden.
            GrabCursor(false);
        }

        private void OnDestroy()
        {
            // Only remote mode has a session to log out of.
            _session?.Logout();
        }

        // Once a remote session is neither connecting nor playing, there is nothing left to show
        // here: go back to the login scene and tell it why.
        private void LeaveForLoginIfNoWorld()
        {
            if (_leavingForLogin || _session == null)
                return;
            WorldSession.Status state = _session.State;
            if (state == WorldSession.Status.Connecting || state == WorldSession.Status.Playing)
                return;

            // Only a successful sign-in hands back its account and expiry; otherwise the default
            // account is passed with an expiry of 0.
            bool signedIn = Accounts != null && Accounts.State == AccountClient.Status.Succeeded;
            AccountSession account = signedIn ? Accounts.Account : default;
            // The login scene is told whether the session failed and is given the session's last
            // refusal.
            LoginHandoff.Return(in account, signedIn ? Accounts.ExpiresAtUnixSeconds : 0L,
                state == WorldSession.Status.Failed, _session.LastRefusal);
            GameScenes.TryLoad("Login");
            // Set after TryLoad whatever its result, so a load that does not happen is not
            // retried.
            _leavingForLogin = true;
        }

        private WorldContent LoadContent()
        {
            string path = Path.Combine(Application.streamingAssetsPath, collisionFile);
            // A missing file falls back to empty content with a warning, instead of an error.
            if (!File.Exists(path))
            {
                Debug.LogWarning("No collision content at '" + path + "'. Running flat, obstacle-free and with nothing to interact with. Bake it with Prividor > Bake Collision.");
                return WorldContent.Empty;
            }
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    WorldContent content = CollisionData.Read(stream);
                    CollisionWorld collision = content.Collision;
                    Debug.Log(
                        $"Content: {collision.Terrain.Width}x{collision.Terrain.Depth} heightmap, " +
                        $"{collision.VolumeCount} volumes, {collision.WaterCount} water bodies, " +
                        $"{content.Interactables.Count} interactables, " +
                        $"hash {content.ContentHash:x16}.");
                    return content;
                }
            }
            catch (InvalidDataException e)
            {
                Debug.LogError("Could not read collision content at '" + path + "': " + e.Message + "\nRunning flat and obstacle-free until it is re-baked with Prividor > Bake Collision.");
                return WorldContent.Empty;
            }
        }

        private ContentDefs LoadClientDefs()
        {
            return ReadDefs(
                Path.Combine(Application.streamingAssetsPath, definitionsFile),
                DefFileHalf.Client,
                "Objects in the world will have no prompt and cannot be used, and anything already in the bag will have no name. Bake them with Prividor > Bake Content.");
        }

        // The simulation half lives beside the project, not in StreamingAssets, so it never ships
        // inside a player build.
        private ContentDefs LoadServerDefs()
        {
            // Path.GetFullPath later resolves the two ".." steps, so a data path of
            // /work/game/Assets gives /work/Content/defs.server.
            string projectRoot = Path.Combine(Application.dataPath, "..", "..");
            return ReadDefs(
                Path.GetFullPath(Path.Combine(projectRoot, ServerDefinitionsPath)),
                DefFileHalf.SimulationOnly,
                "The in-process world will have nothing to gather. Bake it with Prividor > Bake Content, and note this half is not shipped inside a player build.");
        }

        /// <summary>
        /// Both a missing file and a failed read return ContentDefs.Empty, so callers never get
        /// null. Unlike LoadContent, this catches every exception.
        /// </summary>
        private static ContentDefs ReadDefs(string path, DefFileHalf half, string consequence)
        {
            if (!File.Exists(path))
            {
                Debug.LogWarning("No content definitions at '" + path + "'. " + consequence);
                return ContentDefs.Empty;
            }
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    ContentDefs defs = InteractableDefData.Read(stream, half);
                    Debug.Log(
                        $"Definitions ({half}): {defs.Interactables.Count} interactable(s), " +
                        $"{defs.Items.Count} item(s), {defs.Entities.Count} entity definition(s), " +
                        $"{defs.Shops.Count} shop(s), {defs.StationParts.Count} station part(s).");
                    return defs;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Could not read content definitions at '" + path + "': " + e.Message + "\n" + consequence);
                return ContentDefs.Empty;
            }
        }

        private void Update()
        {
            // Runs first so that drag state, yaw and pitch are current before GatherInput sends
            // them.
            UpdateMouseLook();

            if (mode == NetworkMode.InProcessHost)
            {
                // Input is set before the client steps, the host steps after it, and PollSnapshots
                // then reads what the host produced this frame.
                GatherInput(_localClient);
                _localClient.Update(Time.deltaTime);
                _host.Update(Time.deltaTime);
                _localClient.PollSnapshots();
            }
            else
            {
                // Input is gathered only while playing, but the session steps every frame so it
                // can connect or fail.
                if (_session.IsPlaying)
                    GatherInput(_session.Client);
                _session.Update(Time.deltaTime);
                // Checked right after the session steps, so a state change this frame is acted on
                // at once.
                LeaveForLoginIfNoWorld();
            }

            WorldClient client = ActiveClient;
            // With no client, remote bodies are cleared and the avatar and camera go home every
            // frame until one appears.
            if (client == null)
            {
                ClearRemoteAvatars();
                ReturnHome();
                return;
            }

            tickCount = client.LatestServerTick;
            corrections = client.CorrectionCount;
            inputBacklog = client.InputBacklog;
            clockScale = (float)client.ClockScale;

            // The logs are polled before rendering so animators see this frame's swings, emotes
            // and poses.
            GatherZoom();
            Swings.Poll(client);
            Emotes.Poll(client);
            Appearances.Update(client);
            Fishing.Update(client);
            FishingPoses.Poll(client);
            GatherPoses.Poll(client);
            HookedFish.Poll(client);
            RenderLocal(client);
            RenderRemotes(client);
        }

        // Each swing is played once: the log's count only moves on when a new one arrives.
        private void PlaySwings(int characterId, AvatarAnimator animator)
        {
            // With no animator the count is not recorded, so the swing can still play once an
            // animator exists.
            SwingLog.Swing swing = default;
            if (animator == null || !Swings.TryGet(characterId, out swing))
                return;
            // A character with no entry reads as 0 played, so a log count of 0 counts as already
            // played.
            _playedSwings.TryGetValue(characterId, out int played);
            if (played == swing.Count)
                return;
            animator.Swing(swing.Animation);
            _playedSwings[characterId] = swing.Count;
        }

        private void PlayEmotes(int characterId, AvatarAnimator animator, bool local)
        {
            EmoteLog.Entry entry = default;
            if (!Emotes.TryGet(characterId, out entry))
                return;
            _playedEmotes.TryGetValue(characterId, out int played);
            if (played == entry.Count)
                return;
            // Unlike PlaySwings, the count is recorded before the animator check, so an emote is
            // not replayed later when the animator is null.
            _playedEmotes[characterId] = entry.Count;
            if (animator != null)
                animator.Emote(entry.Emote);
            // Our own emote holds us still for as long as it plays.
            if (local)
                _emoteHoldUntil = Time.time + GameCore.Emotes.HoldTicks(entry.Emote) * SimConstants.TickDelta;
        }

        private void DressBody(int characterId, BodyPieces wardrobe, WorldClient client)
        {
            // Bodies without a wardrobe are skipped; the rest are dressed every frame from the
            // current appearance.
            if (wardrobe == null)
                return;
            BodyAppearance appearance = Appearances.Of(characterId);
            wardrobe.Apply(client, in appearance);
        }

        private void PoseBody(int characterId, AvatarAnimator animator, FishingLine line)
        {
            FishingPhase phase = FishingPhases.Drawn(FishingPoses.PhaseOf(characterId));
            if (animator != null)
            {
                animator.Fish(phase);
                WorldClient client = ActiveClient;
                ChannelTable.Entry channel = default;
                // The channel pose is on only when the client holds a channel entry for this
                // character at its latest server tick.
                animator.Channel(client != null && client.Channels.TryGet(characterId, client.LatestServerTick, out channel));
                animator.Gather(GatherPoses.SkillOf(characterId));
            }
            if (line != null)
            {
                WorldClient client = ActiveClient;
                bool isLocal = client != null && characterId == client.CharacterId;
                // The line follows at the client's remote render time, or NaN with no client; the
                // nibble shows only on the local line.
                line.Follow(characterId, FishingPoses, HookedFish,
                    client != null ? client.RemoteRenderTick : double.NaN,
                    isLocal && Fishing.Nibbling);
                line.Fish(phase, Collision);
            }
        }

        private void GatherZoom()
        {
            // The wheel is ignored while typing or while any of the four named panels is open.
            if (IsTypingSomewhere || ShopPanel.IsOpen || BankPanel.IsOpen || TradePanel.IsOpen || CraftingPanel.IsOpen)
                return;
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            // Returns before the panel scan, so GetComponent lookups happen only when the wheel
            // moved.
            if (Mathf.Approximately(scroll, 0f))
                return;
            if (PointerOverPanel())
                return;
            // Subtracting means a forward scroll, which is positive, moves the camera in.
            _zoom = Mathf.Clamp(_zoom - scroll * zoomSensitivity, minZoom, maxZoom);
        }

        // Right-drag turns the character and pitches the view; left-drag orbits the camera alone
        // and lets it swing back behind the character on release; both held walks forward. A press
        // only becomes a drag once it has moved a few pixels, so a plain click still reaches the
        // world, and a press that started on a panel never moves the camera.
        private void UpdateMouseLook()
        {
            // Presses made while typing or with no client never belong to the camera.
            bool canLook = ActiveClient != null && !IsTypingSomewhere;

            // Which button owns a press is decided once, on the frame it goes down.
            if (Input.GetMouseButtonDown(0))
            {
                _leftPressPoint = Input.mousePosition;
                _leftWentToCamera = false;
                _leftPressWentToPanel = PointerOverPanel();
                _leftPressIsOurs = canLook && !_leftPressWentToPanel;
            }
            if (Input.GetMouseButtonDown(1))
            {
                _rightPressPoint = Input.mousePosition;
                _rightWentToCamera = false;
                _rightPressWentToPanel = PointerOverPanel();
                _rightPressIsOurs = canLook && !_rightPressWentToPanel;
            }

            bool leftHeld = canLook && _leftPressIsOurs && Input.GetMouseButton(0);
            bool rightHeld = canLook && _rightPressIsOurs && Input.GetMouseButton(1);
            const float dragThresholdSquared = DragThresholdPixels * DragThresholdPixels;

            // Left becomes a camera drag at once while right is held, so pressing both hands the
            // left press to the camera without any movement.
            if (leftHeld && !_leftWentToCamera
                && (rightHeld || (Input.mousePosition - _leftPressPoint).sqrMagnitude > dragThresholdSquared))
            {
                _leftWentToCamera = true;
            }
            // The right button always needs movement past the threshold before it steers.
            if (rightHeld && !_rightWentToCamera
                && (Input.mousePosition - _rightPressPoint).sqrMagnitude > dragThresholdSquared)
            {
                _rightWentToCamera = true;
            }

            bool steering = rightHeld && _rightWentToCamera;
            // Orbiting gives way to steering whenever right is held too.
            bool orbiting = leftHeld && _leftWentToCamera && !rightHeld;
            _autoForward = leftHeld && rightHeld;

            // Example: a Mouse X reading of 1 at sensitivity 3 adds 0.05 rad of yaw, and the same
            // Mouse Y reading adds about 2.86° of pitch.
            float yawDelta = Input.GetAxis("Mouse X") * mouseSensitivity * (1f / 60f);
            float pitchDelta = Input.GetAxis("Mouse Y") * mouseSensitivity * (1f / 60f) * Mathf.Rad2Deg;

            if (steering)
            {
                // Subtracting means moving the mouse up lowers the pitch, so the camera drops and
                // looks more level.
                _pitchDegrees = Mathf.Clamp(_pitchDegrees - pitchDelta, minPitchDegrees, maxPitchDegrees);
                _yawRadians += yawDelta;
            }
            else if (orbiting)
            {
                _cameraYawOffset = WrapRadians(_cameraYawOffset + yawDelta);
                _cameraPitchOffset = ClampPitchOffset(_cameraPitchOffset - pitchDelta);
                // Velocities are zeroed during an orbit so that easing back after release starts
                // from rest.
                _cameraYawVelocity = 0f;
                _cameraPitchVelocity = 0f;
            }

            // GameCamera.Recentres decides from the recentre setting, steering and movement
            // whether the offsets ease back; an orbit in progress always blocks it.
            if (!orbiting && GameCamera.Recentres(GameCamera.Recentre, steering, _movingByInput))
            {
                _cameraYawOffset = Mathf.SmoothDamp(_cameraYawOffset, 0f, ref _cameraYawVelocity, cameraRecentreSeconds);
                // Clamped again after smoothing, because _pitchDegrees may have moved since the
                // last clamp.
                _cameraPitchOffset = ClampPitchOffset(Mathf.SmoothDamp(_cameraPitchOffset, 0f, ref _cameraPitchVelocity, cameraRecentreSeconds));
            }
            else if (!orbiting)
            {
                // When not recentring, the offsets stay where they are and only the easing
                // velocities are cleared.
                _cameraYawVelocity = 0f;
                _cameraPitchVelocity = 0f;
            }

            GrabCursor(orbiting || steering);
        }

        // While dragging, the cursor is locked and hidden; on release it comes back where the
        // drag began.
        private void GrabCursor(bool grab)
        {
            if (grab)
            {
                // The grab point is taken only on the first grabbing frame, so a long drag returns
                // the cursor to where it began.
                if (!_cursorGrabbed)
                    _cursorGrabPoint = Input.mousePosition;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                _cursorGrabbed = true;
                return;
            }
            if (!_cursorGrabbed)
                return;
            _cursorGrabbed = false;
            Cursor.lockState = CursorLockMode.None;
            // Uses the Input System mouse, and does nothing when there is no current mouse.
            UnityEngine.InputSystem.Mouse.current?.WarpCursorPosition(_cursorGrabPoint);
            Cursor.visible = true;
        }

        private static float WrapRadians(float radians)
        {
            const float fullTurn = Mathf.PI * 2f;
            // The result lies in [−π, π): 4 becomes 4 − 2π ≈ −2.28 because floor((4 + π) / 2π) =
            // 1.
            return radians - Mathf.Floor((radians + Mathf.PI) / fullTurn) * fullTurn;
        }

        private float ClampPitchOffset(float offset)
        {
            // With the pitch at 70 and limits of −10 to 80, the offset is held to [−80, 10], so
            // pitch plus offset stays in range.
            return Mathf.Clamp(offset, minPitchDegrees - _pitchDegrees, maxPitchDegrees - _pitchDegrees);
        }

        private void GatherInput(WorldClient client)
        {
            // A fresh client faces the way the world spawned it.
            if (_yawAppliedFor != client && client.IsReady)
            {
                // Applied only once the new client is ready, and auto-walk stops with it.
                _yawRadians = client.SpawnYawRadians;
                _yawAppliedFor = client;
                _autoWalk.Stop();
            }
            // A facing sent by the server overrides the player's own yaw.
            if (client.TryDequeuePlayerFacing(out float facing))
                _yawRadians = facing;

            // Capturing input stops auto-walk outright. While chat is typing, auto-walk is neither
            // updated nor stopped, so forward is forced to 1 below and the walk continues.
            if (GameHud.IsCapturingInput)
            {
                _autoWalk.Stop();
            }
            else if (!ChatPanel.IsTyping)
            {
                _autoWalk.Update(Keybinds.Down(KeyAction.AutoWalk), Input.GetAxisRaw("Vertical"),
                    Input.GetAxisRaw("Horizontal"), _autoForward);
            }

            // Dying stops auto-walk.
            float diedSecondsAgo = _combatHud != null ? _combatHud.Combat.DiedSecondsAgo : float.PositiveInfinity;
            if (diedSecondsAgo < _diedSecondsAgoSeen)
                _autoWalk.Stop();
            _diedSecondsAgoSeen = diedSecondsAgo;

            bool typing = IsTypingSomewhere;
            float forward = typing ? 0f : Input.GetAxisRaw("Vertical");
            // Backward input keeps forward negative, so pressing back overrides auto-walk for that
            // frame without stopping it.
            if ((_autoForward || _autoWalk.IsOn) && forward >= 0f)
                forward = 1f;
            float strafe = typing ? 0f : Input.GetAxisRaw("Horizontal");

            // Fishing's movement scale is multiplied by zero while our own emote hold lasts.
            float scale = FishingRules.MovementScaleFor(Fishing.Phase) * (Time.time < _emoteHoldUntil ? 0f : 1f);
            strafe *= scale;
            forward *= scale;
            client.SetMoveInput(strafe, forward);
            // Worked out after scaling, so a character held still by fishing or an emote counts as
            // not moving.
            _movingByInput = forward != 0f || strafe != 0f;
            _backingUp = forward < 0f;

            // A jump is latched only while movement is allowed; ascend and descend follow the held
            // keys regardless of scale.
            if (!typing && Keybinds.Down(KeyAction.Jump) && scale > 0f)
                client.LatchJump();
            client.SetAscend(!typing && Keybinds.Held(KeyAction.Jump));
            client.SetDescend(!typing && Keybinds.Held(KeyAction.Descend));
            client.SetYaw(_yawRadians);
            client.SetPitch(_pitchDegrees * Mathf.Deg2Rad);
        }

        private void RenderLocal(WorldClient client)
        {
            System.Numerics.Vector3 feet = default;
            AirState air = default;
            // Without render state nothing moves this frame, including the camera.
            if (!client.TryGetLocalRenderState(out feet, out air))
                return;

            Vector3 position = NumericsExtensions.ToUnity(feet);
            avatar.position = position;
            // The line's catch yaw wins over aim yaw while landing a fish.
            float yaw = FacingYaw(_localLine, _yawRadians);
            if (_localAnimator != null)
            {
                _localAnimator.Apply(feet, Time.deltaTime, yaw, in air,
                    FishingRules.FacesAimWhileMoving(FishingPoses.PhaseOf(client.CharacterId)), _backingUp);
                PlaySwings(client.CharacterId, _localAnimator);
                PlayEmotes(client.CharacterId, _localAnimator, true);
                PoseBody(client.CharacterId, _localAnimator, _localLine);
            }
            // A rebuild replaces the animator, wardrobe and line after they were used above, so
            // the new body is posed from the next frame but dressed this frame.
            RebuildLocalBodyIfNeeded(Appearances.Of(client.CharacterId).BodyType);
            DressBody(client.CharacterId, _localWardrobe, client);
            // The animator's own heading is used when it has one, otherwise the facing yaw.
            avatar.rotation = Quaternion.Euler(0f, FacingDegrees(_localAnimator, yaw), 0f);

            if (cameraRig != null)
            {
                // The character screen blends the playing shot into a portrait facing the character.
                float introBlend = _intro != null ? _intro.CameraBlend : 0f;
                // At a blend of 0.5 with the defaults, the pivot sits at (1.7 + 1.1) / 2 = 1.4
                // above the feet.
                Vector3 pivot = position + Vector3.up * Mathf.Lerp(cameraPivotHeight, introPivotHeight, introBlend);
                // Adding π times the blend swings the camera half a turn by full blend, so the
                // portrait looks at the character's front.
                Quaternion orbit = Quaternion.Euler(
                    Mathf.Lerp(_pitchDegrees + _cameraPitchOffset, introPitchDegrees, introBlend),
                    (_yawRadians + _cameraYawOffset + Mathf.PI * introBlend) * Mathf.Rad2Deg,
                    0f);
                // The shoulder offset fades to zero, and the depth is negative so the camera sits
                // behind the pivot along the orbit.
                Vector3 offset = new Vector3(
                    Mathf.Lerp(cameraOffset.x * _zoom, 0f, introBlend),
                    0f,
                    -Mathf.Lerp(CameraDistance(), introDistance, introBlend));
                // The resolved position comes first, then LookAt aims at the pivot, so the aim
                // survives any pull-in or lift.
                cameraRig.position = ResolveCameraPosition(pivot, pivot + orbit * offset);
                cameraRig.LookAt(pivot);
            }
        }

        // Pulls the camera in front of whatever stands between it and the pivot, and lifts it off
        // the ground. Pulling in is immediate; easing back out is damped.
        private Vector3 ResolveCameraPosition(Vector3 pivot, Vector3 desired)
        {
            if (_content == null)
                return desired;
            Vector3 offset = desired - pivot;
            float distance = offset.magnitude;
            if (distance <= CameraMinDistance)
                return desired;

            Vector3 direction = offset / distance;
            // Example: at 7.37 units with a clear run of 3, blocked is 4.37, which puts the camera
            // 3 units out once it has caught up.
            float blocked = distance - FirstObstruction(pivot, direction, distance);
            // A larger obstruction takes effect at once; a smaller one eases out, with deltaTime
            // passed explicitly.
            if (blocked >= _cameraBlocked)
            {
                _cameraBlocked = blocked;
                _cameraBlockedVelocity = 0f;
            }
            else
            {
                _cameraBlocked = Mathf.SmoothDamp(_cameraBlocked, blocked, ref _cameraBlockedVelocity,
                    cameraUnblockSeconds, float.PositiveInfinity, Time.deltaTime);
            }

            // Never nearer than CameraMinDistance, even when the obstruction is closer.
            Vector3 camera = pivot + direction * Mathf.Max(distance - _cameraBlocked, CameraMinDistance);
            float floor = _content.Collision.FloorHeightAt(camera.x, camera.y, camera.z);
            // Underground, the ground that counts is the cave's floor, not the surface above it.
            if (_content.Collision.TryGetCaveAir(pivot.x, pivot.y, pivot.z, out float caveFloor, out float caveCeiling)
                && floor > caveCeiling)
            {
                floor = caveFloor;
            }

            // Example: a floor at 2.0 and a camera at 1.9 need a lift of 2.0 + 0.3 − 1.9 = 0.4.
            float lift = Mathf.Max(floor + CameraGroundClearance - camera.y, 0f);
            if (lift >= _cameraLifted)
            {
                _cameraLifted = lift;
                _cameraLiftedVelocity = 0f;
            }
            else
            {
                _cameraLifted = Mathf.SmoothDamp(_cameraLifted, lift, ref _cameraLiftedVelocity,
                    cameraUnblockSeconds, float.PositiveInfinity, Time.deltaTime);
            }
            camera.y += _cameraLifted;
            return camera;
        }

        // Steps out from the pivot until the probe meets something, then narrows it down.
        private float FirstObstruction(Vector3 pivot, Vector3 direction, float distance)
        {
            // For a straight up or down direction the cross product is zero and normalizes to
            // zero, so world right is used instead.
            Vector3 across = Vector3.Normalize(Vector3.Cross(direction, Vector3.up));
            if (across.sqrMagnitude < 0.5f)
                across = Vector3.right;
            // Perpendicular to both the line of sight and across, which gives the probe's second
            // axis.
            Vector3 up = Vector3.Cross(across, direction);

            float clear = 0f;
            // clear holds the last sample found open, so refining starts between it and the first
            // blocked sample.
            for (float step = CameraProbeStep; step < distance; step += CameraProbeStep)
            {
                if (IsBlockedAt(pivot + direction * step, across, up))
                    return RefineObstruction(pivot, direction, across, up, clear, step);
                clear = step;
            }
            // The exact end point is tested too, because the march stops short of distance.
            if (IsBlockedAt(pivot + direction * distance, across, up))
                return RefineObstruction(pivot, direction, across, up, clear, distance);
            // Returns the full distance when nothing is in the way, which makes blocked zero in
            // the caller.
            return distance;
        }

        private float RefineObstruction(Vector3 pivot, Vector3 direction, Vector3 across, Vector3 up, float clear, float blocked)
        {
            // Bisection keeps clear below blocked: a 2.0 to 2.25 gap narrows to about 0.008 wide,
            // and the result is clear minus the skin.
            for (int i = 0; i < CameraRefineIterations; i++)
            {
                float middle = (clear + blocked) * 0.5f;
                if (IsBlockedAt(pivot + direction * middle, across, up))
                    blocked = middle;
                else
                    clear = middle;
            }
            return Mathf.Max(clear - CameraSkin, 0f);
        }

        private bool IsBlockedAt(Vector3 point, Vector3 across, Vector3 up)
        {
            // The centre point counts as blocked whenever it is solid, with none of the terrain
            // filtering the side points get.
            if (IsSolidAt(point))
                return true;
            Vector3 side = across * cameraProbeRadius;
            Vector3 rise = up * cameraProbeRadius;
            // Cave membership is taken once at the probe centre, and all four side points share
            // it.
            bool inCave = _content.Collision.TryGetCaveAir(point.x, point.y, point.z, out _, out _);
            return IsWallAt(point + side, point.y, inCave)
                || IsWallAt(point - side, point.y, inCave)
                || IsWallAt(point + rise, point.y, inCave)
                || IsWallAt(point - rise, point.y, inCave);
        }

        private bool IsSolidAt(Vector3 point)
        {
            return _content.Collision.IsSolidAt(point.x, point.y, point.z);
        }

        // A solid probe point only counts as a wall above the terrain, or, in a cave, where it is
        // not below the cave's floor.
        private bool IsWallAt(Vector3 point, float cameraY, bool inCave)
        {
            if (!IsSolidAt(point))
                return false;
            if (point.y > _content.Collision.Terrain.SampleHeight(point.x, point.z))
                return true;
            if (!inCave)
                return false;
            // The cave floor is looked up at the centre's height in the side point's column; if
            // that column has no cave air there, the solid point counts as a wall.
            return !_content.Collision.TryGetCaveAir(point.x, cameraY, point.z, out float caveFloor, out _)
                || point.y >= caveFloor;
        }

        private float CameraDistance()
        {
            // With the defaults and zoom 1 this is about 7.37; the 0.01 floor keeps the distance
            // positive.
            return Mathf.Max(new Vector2(cameraOffset.y - cameraPivotHeight, cameraOffset.z).magnitude * _zoom, 0.01f);
        }

        private float CameraBasePitchDegrees()
        {
            // Positive when the resting offset is above the pivot, which matches the pitch
            // convention of looking down.
            return Mathf.Atan2(cameraOffset.y - cameraPivotHeight, -cameraOffset.z) * Mathf.Rad2Deg;
        }

        // While landing a catch the body faces the catch, not where it is aiming.
        private static float FacingYaw(FishingLine line, float aimYaw)
        {
            if (line == null || !line.TryGetCatchYaw(out float catchYaw))
                return aimYaw;
            return catchYaw;
        }

        private static float FacingDegrees(AvatarAnimator animator, float fallbackRadians)
        {
            // Converted to degrees for Quaternion.Euler.
            return (animator != null && animator.HasHeading ? animator.Heading : fallbackRadians) * Mathf.Rad2Deg;
        }

        private void RenderRemotes(WorldClient client)
        {
            client.GetRemoteCharacterIds(_remoteIds);
            System.Numerics.Vector3 feet = default;
            float yaw = 0f;
            AirState air = default;

            foreach (int id in _remoteIds)
            {
                BodyType bodyType = Appearances.Of(id).BodyType;

                // A changed body type needs a different model: drop the old one and spawn afresh.
                if (_remoteAvatars.ContainsKey(id) && _remoteBodyTypes.TryGetValue(id, out BodyType builtType) && builtType != bodyType)
                {
                    Destroy(_remoteAvatars[id].gameObject);
                    _remoteAvatars.Remove(id);
                    _remoteWardrobes.Remove(id);
                    _remoteLines.Remove(id);
                    _remoteCulled.Remove(id);
                }

                if (!_remoteAvatars.TryGetValue(id, out AvatarAnimator remote))
                {
                    remote = SpawnRemoteAvatar(id, bodyType);
                    _remoteAvatars.Add(id, remote);
                    _remoteWardrobes.Add(id, BodyPieces.Attach(remote.gameObject, bodyType));
                    _remoteBodyTypes[id] = bodyType;
                    _remoteLines.Add(id, FishingLine.Attach(remote.gameObject));
                }
                _remoteLines.TryGetValue(id, out FishingLine line);

                // Without state this frame, the body keeps whatever drawn status it had.
                bool hasState = client.TryGetRemoteRenderState(id, out feet, out yaw, out air);
                bool drawn = !_remoteCulled.Contains(id);
                if (hasState && avatar != null)
                {
                    // The range is measured from the avatar's position this frame, with the
                    // padding applied only to bodies already drawn.
                    drawn = InRemoteBodyRange(NumericsExtensions.ToUnity(feet), avatar.position, drawn);
                    SetRemoteDrawn(id, remote, drawn);
                }
                // Culled bodies are not posed and their played counts are left behind, so on
                // coming back into range the newest swing or emote they missed plays once.
                if (!drawn)
                    continue;

                if (hasState)
                {
                    float facingYaw = FacingYaw(line, yaw);
                    remote.transform.position = NumericsExtensions.ToUnity(feet);
                    remote.Apply(feet, Time.deltaTime, facingYaw, in air, FishingRules.FacesAimWhileMoving(FishingPoses.PhaseOf(id)));
                    remote.transform.rotation = Quaternion.Euler(0f, FacingDegrees(remote, facingYaw), 0f);
                }
                PlaySwings(id, remote);
                PlayEmotes(id, remote, false);
                PoseBody(id, remote, line);
                _remoteWardrobes.TryGetValue(id, out BodyPieces wardrobe);
                DressBody(id, wardrobe, client);
            }

            // Anyone the client no longer knows about is gone from the world.
            _despawn.Clear();
            foreach (KeyValuePair<int, AvatarAnimator> pair in _remoteAvatars)
            {
                // Any body whose id the client no longer lists is gathered here and removed after
                // enumeration.
                if (!_remoteIds.Contains(pair.Key))
                    _despawn.Add(pair.Key);
            }
            // Every per-character table and log entry is dropped with the body, so a reused id
            // starts fresh.
            foreach (int id in _despawn)
            {
                Destroy(_remoteAvatars[id].gameObject);
                _remoteAvatars.Remove(id);
                _remoteWardrobes.Remove(id);
                _remoteLines.Remove(id);
                _remoteBodyTypes.Remove(id);
                _remoteCulled.Remove(id);
                Swings.Forget(id);
                _playedSwings.Remove(id);
                Emotes.Forget(id);
                _playedEmotes.Remove(id);
                FishingPoses.Forget(id);
                GatherPoses.Forget(id);
                HookedFish.Forget(id);
            }
        }

        private static bool InRemoteBodyRange(Vector3 at, Vector3 feet, bool wasDrawn)
        {
            float range = wasDrawn ? RemoteBodyRange + RemoteBodyRangePadding : RemoteBodyRange;
            // Compared squared: a drawn body stays while within 160² = 25600.
            return (at - feet).sqrMagnitude <= range * range;
        }

        private void SetRemoteDrawn(int id, AvatarAnimator remote, bool drawn)
        {
            // HashSet Add and Remove return true only on a real change, so SetActive runs only on
            // a transition.
            bool changed = drawn ? _remoteCulled.Remove(id) : _remoteCulled.Add(id);
            if (changed && remote != null)
                remote.gameObject.SetActive(drawn);
        }

        private void ClearRemoteAvatars()
        {
            // With no remote bodies it returns at once, leaving the played counts and the emote
            // hold as they are.
            if (_remoteAvatars.Count == 0)
                return;
            foreach (KeyValuePair<int, AvatarAnimator> pair in _remoteAvatars)
            {
                // Checked because a body may already have been destroyed outside this component.
                if (pair.Value != null)
                    Destroy(pair.Value.gameObject);
            }
            _remoteAvatars.Clear();
            _remoteWardrobes.Clear();
            _remoteBodyTypes.Clear();
            _remoteLines.Clear();
            _remoteCulled.Clear();
            _playedSwings.Clear();
            _playedEmotes.Clear();
            _emoteHoldUntil = 0f;
        }

        private void ReturnHome()
        {
            // Runs every frame that has no client, and clears all camera easing so the next
            // session's camera starts from rest; zoom and yaw are kept.
            if (avatar != null)
                avatar.SetPositionAndRotation(_avatarHome.position, _avatarHome.rotation);
            if (cameraRig != null)
                cameraRig.SetPositionAndRotation(_cameraHome.position, _cameraHome.rotation);
            _cameraBlocked = 0f;
            _cameraBlockedVelocity = 0f;
            _cameraLifted = 0f;
            _cameraLiftedVelocity = 0f;
            _cameraYawOffset = 0f;
            _cameraYawVelocity = 0f;
            _cameraPitchOffset = 0f;
            _cameraPitchVelocity = 0f;
            _movingByInput = false;
        }

        private AvatarAnimator SpawnRemoteAvatar(int id, BodyType bodyType)
        {
            // Each remote body is named with its id and sized like a player.
            return AvatarAnimator.Attach(Avatars.CreatePlayer(Avatars.BodyPrefab(bodyType), $"RemotePlayer_{id}", in BodySize.Player));
        }

        // With a body prefab the model is spawned under the avatar; without one the avatar's own
        // object is animated as it stands.
        private void BuildLocalBody(BodyType bodyType)
        {
            // The type is recorded first, so RebuildLocalBodyIfNeeded compares against what was
            // asked for even when no prefab exists.
            _localBodyType = bodyType;
            GameObject body = avatar.gameObject;
            GameObject prefab = Avatars.BodyPrefab(bodyType);
            if (prefab != null)
            {
                // Only warns; the model is spawned anyway.
                if (HasVisibleMesh(avatar))
                {
                    Debug.LogWarning("'" + avatar.name + "' already has a mesh under it and a body prefab loaded, so the placeholder and the model will be drawn inside each other. Delete or deactivate the placeholder.", this);
                }
                GameObject spawned = Avatars.CreatePlayer(prefab, "PlayerBody", in BodySize.Player);
                // Passing false keeps the prefab's local pose relative to the avatar.
                spawned.transform.SetParent(avatar, false);
                body = spawned;
                _localBody = spawned;
            }
            // The animator, wardrobe and line go on the spawned model when there is one, otherwise
            // on the avatar itself.
            _localAnimator = AvatarAnimator.Attach(body);
            _localWardrobe = BodyPieces.Attach(body, bodyType);
            _localLine = FishingLine.Attach(body);
        }

        private void RebuildLocalBodyIfNeeded(BodyType want)
        {
            if (want == _localBodyType)
                return;
            if (_localBody != null)
            {
                // Deactivated first because Destroy takes effect only at the end of the frame, so
                // the old body is not drawn alongside the new one.
                _localBody.SetActive(false);
                Destroy(_localBody);
                _localBody = null;
            }
            BuildLocalBody(want);
        }

        private static bool HasVisibleMesh(Transform root)
        {
            // Inactive children are included in the search and then excluded by the check below,
            // so only enabled, active renderers count.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.enabled && renderer.gameObject.activeInHierarchy)
                    return true;
            }
            return false;
        }
    }
}
