namespace GameCore
{
    public struct AbilityCooldown
    {
        public int AbilityId;
        public int RemainingTicks;
    }
    public struct AbilityCooldownMessage
    {
        /// <summary>One entry per ability still recharging.</summary>
        public AbilityCooldown[] Active;
        /// <summary>
        /// Global cooldown remaining, followed by its full length, both in ticks.
        /// </summary>
        public ushort GlobalTicks;
        public ushort GlobalLengthTicks;
    }
    public enum AbilityId : byte
    {
        None,
        BasicAttack,
        EmpowerNextBlow,
        SiphonNextBlow,
        Backstab,
        Sweep,
        ArcanaEruption,
        Stagger,
        Provoke,
        Leap,
        Bleed,
        ArcanePush,
        SwiftStrike,
        LifeDrain,
        ArcaneBackshots,
    }
    /// <summary>
    /// One ability strike's timing for other peers (mirrors EntityStrikeMessage):
    /// who cast it, what they aimed at, and in how long it lands. The server
    /// sends it to everyone but the caster (who played it locally already); a
    /// late joiner has none of these — nearby casts were a few seconds old.
    /// </summary>
    public struct AbilityStrikeMessage
    {
        public int CharacterId;
        public byte Ability;  // AbilityId
        public int TargetId;  // 0 none / ground (ground strikes target the point)
        public ushort LandsInTicks;
    }
    public struct ActivateAbilityMessage
    {
        public int AbilityId;
        public InteractTarget Target;
        public float GroundX;
        public float GroundZ;
    }
    /// <summary>The face mesh inside the head layer.</summary>
    public static class AppearanceFace
    {
        public const string Mesh = "Face";
    }
    /// <summary>"Use my gear on you": every record the server knows for a
    /// character, mannequin and gear both, from their own numbers.</summary>
    public struct AppearanceMessage
    {
        public int CharacterId;
        public Appearance Appearance;
        public Appearance Gear;  // weapon/shield in hands, ratty clothes empty
    }
    public enum AppearanceSlot : byte
    {
        None,
        Shirt,
        Trousers,
        Head,
        Hands,
        Feet,
        MainHand,
        OffHand,
        Carried,
        Hair,
    }
    /// <summary>
    /// An attack's animation, carried by an attack message. The tick rate stops
    /// predicting where a blow falls, but not what it looks like: a clientless
    /// server wearing a *sword* still raised a fist (plus, on its old
    /// instantaneous hits, an invisible weapon swing), a predicted one showed no
    /// swing at all, and a late joiner saw none of it. So distance attacks say
    /// which motion to play. <c>StaffCast</c> is the mages' two-handed thrust
    /// for a *melee* cast, and <c>BoltCast</c> the sling-and-lift for a ranged one.
    /// </summary>
    public enum AttackAnimation : byte
    {
        None,
        Swing,
        Stab,
        Cleave,
        Punch,
        StaffCast,   // magic, melee: the mages' two-handed thrust
        Stagger,     // the stun: a blow sets the body off one step
        BoltCast,    // magic, ranged: the mages' sling-and-lift
    }
    /// <summary>"Put this bag slot in my bank" (the server validates).</summary>
    public struct BankDepositMessage
    {
        public int BagSlot;
        public int Quantity;  // -1 = the whole stack
    }
    public enum BankEnd : byte
    {
        None,
        Closed,
        OutOfRange,
        Unavailable,
        Full,
    }
    public struct BankMessage
    {
        public bool IsOpen;  // false: the window shuts
        public BankEnd Reason;
        public InteractTarget Banker;  // for distance checks
        public BankSlot[] Slots;
    }
    public struct BankSlot
    {
        public int Slot;
        public int ItemId;
        public int Quantity;
    }
    /// <summary>"Give me this bank slot, as much as I have room for" (the server validates).</summary>
    public struct BankWithdrawMessage
    {
        public int BankSlot;
        public int Quantity;  // -1 = the whole stack
    }
    /// <summary>
    /// A blessed catch heading home: every peer in earshot briefly shines a
    /// warm light where the angler stands. Carried on the pose tick while it
    /// lasts, so a late joiner (or anyone who was elsewhere) picks it up.
    /// </summary>
    public struct BlessingMessage
    {
        public bool Active;
        public float X;
        public float Z;
    }
    /// <summary>How good a blow landed: the test damage
    /// change that (for the "fights end quickly" aim) now
    /// drives normal hits, not an intended long-term hit curve. A critical
    /// blow is the unusual part; glancing and normal splits are not final
    /// content numbers.</summary>
    public enum BlowKind : byte
    {
        Normal,
        Glancing,
        Critical,
    }
    public enum BodyType : byte
    {
        Male,
        Female,
    }
    /// <summary>
    /// The camp's last escort went the whole way out: it never turns back, and
    /// its end takes a fifth of the chest for everyone who was with it
    /// as their share. The sender took it; the flag is for the party
    /// they were taking it back to, who share too. Unreliable — clients play
    /// their own departure when the escort's walk ends.
    /// </summary>
    public struct CampClearedMessage
    {
        /// <summary>True when the client took part in the trip; false for
        /// everyone else.</summary>
        public bool Share;
        /// <summary>
        /// Only 0 or 1 goes on the wire here.
        /// </summary>
        public byte TookPart;  // 0/1, whether the receiving client did
        /// <summary>How many people got one. Clients say it in their own
        /// words — "camp cleared" solo, "camp cleared: N with you" in a party.</summary>
        public byte Shares;
    }
    /// <summary>
    /// World rules shared between the host and anyone simulating the same
    /// numbers client-side.
    /// </summary>
    public static class CampRules
    {
        /// <summary>How long a cleared camp stays quiet, in 0.1 s steps: ten
        /// minutes, whoever clears it.</summary>
        public const int RestockTicks = 6000;
        /// <summary>The radius within which a creature patrolling out on its own
        /// notices an attacker: close enough that it has seen the camp still
        /// standing, or wandered off by habit. Feels of sight, not a combat
        /// number, so it stays out of content and client code.</summary>
        public const float AlarmRadius = 8f;
        /// <summary>The shorter clock on a camp full of strangers:
        /// two minutes from the moment it empties, not a constant hold — someone
        /// is on their way, they said.</summary>
        public const int AbandonedRestockTicks = 1200;
        /// <summary>How close to the arc of the distances it had already reached
        /// the strangers must be for a slow camp to count as abandoned. Inside
        /// the smallest approach distance so far, but far enough out that a
        /// cleric stood in the middle of a dungeon one never sets it off.</summary>
        public const float PresenceMargin = 12f;
        /// <summary>How many people a cleared camp's chest is shared between —
        /// five, however many actually were: the old count
        /// talked of a four-person party, but nothing ever held one to it, so
        /// someone here alone got their whole chest while a full party got
        /// fifth apiece — more chest in every bigger group.</summary>
        public const int ChestShares = 5;
    }
    public struct CarriedMessage
    {
        public StorageSlot[] Slots;
        /// <summary>How many join the haul so far — carrier first — for the
        /// client's line about how the chest is split; 0 once nobody does.</summary>
        public int Sharers;
        /// <summary>The larger catch this boat carried,
        /// in thousandths so the size crosses the wire without a float; the
        /// format rounds it back for the line about what was in the haul.
        /// 0 when the haul is worth its plain list price.</summary>
        public int BonusPermille;
        /// <summary>Which incident (<see cref="HaulEvent"/>) was behind that
        /// value; the client words its line to match.</summary>
        public byte BonusKind;
        public bool GoesBack;
    }
    public struct CharacterSnapshot
    {
        public int CharacterId;
        public CharacterState State;
        public uint LastAppliedSequence;  // which client actions the server had applied when it sent this
    }
    /// <summary>
    /// Where a chat message goes: everyone (<c>World</c>), the sender's party
    /// only (<c>Party</c>), or one named player (<c>Whisper</c>).
    /// </summary>
    public enum ChatChannel : byte
    {
        World,
        Party,
        Whisper,
    }
    /// <summary>A slash command the player typed instead of chatting.</summary>
    public enum ChatCommandKind : byte
    {
        None,
        Invite,  // SendCommand("/invite <name>")
        Leave,
        /// <summary>"Use my gear on you" — a command rather than a control
        /// because it has no place on the keys, and the chat box does means.</summary>
        Gear,
    }
    /// <summary>One chat message, server to client. The sender's id rides
    /// along so the client can work out which channel the message is for
    /// itself (only the server knows the party memberships), and the
    /// sender's <see cref="AppearanceMessage"/> decides what they are WEARING
    /// when the line bubbles over their body — so full dress shows, minus
    /// the face and eyes (on the client). The bubble is decoration: a client
    /// that misses the record still says it.</summary>
    public struct ChatMessage
    {
        public int CharacterId;       // who sent it (0 = nobody on this server)
        public string Name;           // their name, shown as the sender
        public string Text;
        public ChatChannel Channel;
        public string Target;         // set on whispers: the other party's name
    }
    public enum CheckOutResult : byte
    {
        Ok,
        Busy,
        Banned,
    }
    public enum ClientConnectionState : byte
    {
        Disconnected,
        Connecting,
        Connected,
    }
    /// <summary>One catch type a character has brought in, sent as a record:
    /// <c>{ item, count, biggest }</c>. The counts
    /// have to travel whole rather than be added up from a capped message
    /// ring — the Saltcracker's Turn alone is far past eight fish.</summary>
    public struct CollectionEntry
    {
        public CollectionSection Section;
        public int ItemId;
        public int PlaceDefId;
        public int Count;         // lifetime
        public int BiggestGrams;  // 0 for rods
    }
    public struct CollectionLogEntry
    {
        public int ItemId;
        public int Count;         // lifetime
        public int BiggestGrams;  // 0 for anything else
    }
    /// <summary>The log as the client last heard it.</summary>
    public struct CollectionMessage
    {
        public CollectionEntry[] Entries;
    }
    public struct CollectionProgress
    {
        public int Count;         // lifetime
        public int BiggestGrams;  // 0 for rods
    }
    /// <summary>Which page of the collection a record belongs to. Sent as a byte
    /// so a client that misreads it files nothing rather than the wrong book.</summary>
    public enum CollectionSection : byte
    {
        None,
        Fish,
        Rods,
    }
    /// <summary>Why an auto-attack ended on the server
    /// kills with a tiny opening. Clients report the local target as lost
    /// when one predicted the end; the server ends the target's engagement
    /// and sends the end back, so the message exists even though today's
    /// UI may also notice through the entity snapshot's changed flag).</summary>
    public enum CombatEnd : byte
    {
        None,
        Stopped,
        OutOfRange,
        TargetDied,
        Unavailable,   // target vanished or can't be fought
        Evading,       // the pull leash: the creature made off for home
    }
    /// <summary>"This is what I'm fighting" (client to server) and, with
    /// Reason set, also a server notification that the engagement ended.</summary>
    public struct CombatMessage
    {
        public InteractTarget Target;
        public CombatEnd Reason;         // None from clients; why it ended otherwise
    }
    /// <summary>
    /// What a hidden option's condition asks of a character
    /// — met, or nothing — and for the quest
    /// reason, WHY. Translated into the wire's annotation byte at one place,
    /// with the same C#/TypeScript vectors as every other declared table.
    /// </summary>
    public enum ConditionVerdict : byte
    {
        Met,
        Locked,
        Hidden,
    }
    /// <summary>Why a craft ended without a new item. Sent both ways:
    /// the client asks (Unavailable at most, to cancel without a
    /// forged claim of being out of reach), and the server says why
    /// it refused or cut the making short — Requirements so the client
    /// can show what was missing rather than guess.</summary>
    public enum CraftEnd : byte
    {
        None,
        Closed,
        OutOfRange,
        Unavailable,
        NeedsLevel,
        MissingInputs,
        InventoryFull,
    }
    /// <summary>
    /// "Make this at that" (client to server), and — with Reason set —
    /// the server's account of how the station ended (sent to everyone
    /// nearby, because the shop window swings towards the craft
    /// animation of whoever opened it):
    /// <code>
    /// active:   { stationDefId: 3, recipeId: 7, count: 2 }
    /// stopped:  { stationDefId: 3, reason: "missing_inputs" }
    /// </code>
    /// StationDefId travels so a client knows which station the
    /// message is about: stopping one doesn't mean the others stopped
    /// too, and the client's reducer agrees.
    /// </summary>
    public struct CraftMessage
    {
        public int RecipeId;   // <=0 cancels what the station was doing
        public byte Count;
    }
    /// <summary>How a recipe is carried out. Only
    /// one value until something needs timed making.</summary>
    public enum CraftMethod : byte
    {
        None,     // declares nothing; the decoder rejects it
        Instant,  // one use, the inputs, the outputs, the next use
    }
    /// <summary>The panel as the server last keeps it:
    /// the Forge's recipes are no different after being used and the
    /// player buys items instead of building them, so the server tells
    /// the client rather than sending notices about a known shelf.</summary>
    public struct CraftingMessage
    {
        public int StationDefId;  // 0 while closed
        public CraftEnd Reason;   // None unless it was refused or cut short
        public InteractTarget Station;
    }
    /// <summary>Which source an item's name was added from, when the saved IDs
    /// are checked against the server's own:
    /// the SERVER data can grow or change independently (new interactables,
    /// entities, a spawn moved), so the client's IDs can drift from the
    /// server's even though its own saved references all still resolve. The
    /// names are sent separately from the save body — see
    /// <see cref="WorldProtocol.WriteDefFileMessage(byte[],int,int,DefFileHalf,Func&lt;int,string&gt;)"/>.
    /// </summary>
    public enum DefFileHalf : byte
    {
        /// <summary>The client's own loaded data, checked against itself first.</summary>
        Client,
        /// <summary>The server's data, checked against the client's IDs.</summary>
        SimulationOnly,
    }
    // ------------------------------------------------------------------
    // Dialogue. A declared tree, not a blob: every
    // NodeId, OptionId and EntryIndex named here is declared in the def the
    // character is standing near, checked by the shared checker — there is
    // no value a packet can carry that walks to nowhere.
    //
    // Reasons cross the wire as small numbers rather than strings: clients
    // show their own words for each, and the word vectors are one border
    // test (dialogue.json) + their executable mirrors (dialogue.cjs,
    // dialogue.mjs), like every other declared vocabulary in these files.
    // ------------------------------------------------------------------

    public enum DialogueConditionKind : byte
    {
        None,
        SkillAtLeast,
        HasItem,
        Wearing,
        QuestState,
    }
    /// <summary>One conditional entry: the node to enter when the asker meets
    /// it, in declared order, first match wins. <c>When.Kind</c> None is the
    /// fallback and must be last.</summary>
    public struct DialogueEntryRule
    {
        public DialogueCondition When;
        public int NodeId;
    }
    /// <summary>One point in a dialogue, server to client: who is speaking,
    /// what they say (or 0), and what may be chosen. Sent to the partner when
    /// a dialogue opens and after every choice; <c>DialogueId</c> 0 closes
    /// the window, with <c>Reason</c> saying how it ended.</summary>
    public struct DialogueMessage
    {
        public int DialogueId;            // 0 closes the window
        public int NodeId;
        public DialogueEnd Reason;        // None while open
        public InteractTarget Speaker;    // for the window's distance check
        public int Chooser;               // who may choose, if anyone
    }
    /// <summary>Why a dialogue step ended:
    /// <code>
    /// activate:   { target: entity 47 }                  (client to server)
    /// message:    { dialogueId: 3, nodeId: 6 }           (server to client)
    ///             { reason: "in_progress" }
    ///             { reason: "ended" }
    /// choose:     { node: 6, option: 2 }                 (client to server)
    /// refused:    { reason: "requirement_unmet", option: 2 }
    /// </code>
    /// The reference sends one outcome per request ("grants at most one per
    /// activation"): a second OPTION in this version has to be chosen again.
    /// </summary>
    public enum DialogueEnd : byte
    {
        None,
        Ended,
        OutOfRange,
        Unavailable,
        InventoryFull,
        /// <summary>A choice changed who the speaker is willing to help for,
        /// DURING an active step — the speaker's eligibility is re-read only
        /// at the next activation, so a grant must not be able to put the two
        /// out of agreement.</summary>
        PartyAbsent,
    }
    /// <summary>One grant, mirroring the authored outcome kinds.
    /// </summary>
    public enum DialogueOutcomeKind : byte
    {
        None,
        GrantXp,
        GrantItem,
        OpenShop,
        OpenWardrobe,
        OpenBank,
        OpenOutfitter,
        StartQuest,
        AdvanceQuest,
    }
    /// <summary>Picks an option on the current dialogue node (client to server).
    /// </summary>
    public struct DialogueChooseMessage
    {
        public int NodeId;                // the node carrying the choice
        public uint OptionId;             // declared on NodeId within the same dialogue
    }
    /// <summary>"Drop this bag slot" (client to server). The server is
    /// authoritative over inventory, so this
    /// doesn't change the client's local inventory until the next record
    /// says so — if the server refuses (no such stack in that slot), nothing
    /// happens.
    /// </summary>
    public struct DropItemMessage
    {
        public int BagSlot;
    }
    /// <summary>"Eat this bag slot" (client to server):
    /// the server decides — only food in hand is eaten, and the pet that
    /// rejects it says so (the reason rides the next message about the bag,
    /// a mourning or a refusal, not a packet of its own).</summary>
    public struct EatItemMessage
    {
        public int BagSlot;
    }
    /// <summary>The social signals: one a local key plays for ourselves and
    /// relays; the server answers with the same message to everyone else, or
    /// with a chat line when it refuses (a zero reply is for the refuser
    /// alone). Optional lines are decls, not prose:
    /// an option that makes no sense wears a requirement instead.</summary>
    public enum EmoteId : byte
    {
        None,
        FeedbackScore,
    }
    public struct EmoteMessage
    {
        public EmoteId Emote;
    }
    /// <summary>
    /// How a creature moves about when it is not fighting.
    /// </summary>
    public enum EntityBehaviour : byte
    {
        None,
        Idle,
        Wander,
        /// <summary>Walks between its Roam points, pausing at each: up to
        /// three patrols, or a sweep of small steps along one line.</summary>
        Roam,
    }
    /// <summary>Entities that stopped being known to this client: the server's
    /// stop-describing messages (leashed home, or out of view), and removals
    /// from the pulled/initialize snapshots. Same message both paths.
    /// </summary>
    public struct EntityDespawnMessage
    {
        public int[] EntityIds;
    }
    /// <summary>One creature's life, for everyone fighting it.</summary>
    public struct EntityHealth
    {
        public int EntityId;
        public int Health;   // 0 goes with a leave or a corpse somewhere
    }
    /// <summary>One set of creature-life records (up to 64 per 20 Hz tick).</summary>
    public struct EntityHealthMessage
    {
        public EntityHealth[] Entities;
    }
    /// <summary>A ground impact's visual — spawned by the server when a
    /// rockfall drops, sent to everyone near (damage lives on the entity
    /// strike messages; both fire together). <c>Fall</c> and
    /// <c>Reach</c> mirror the wind-up message's fields so the client builds
    /// the SAME falling marker: a late joiner (or anyone who missed its
    /// render) would otherwise see the shower land unseen.</summary>
    public struct EntityImpactMessage
    {
        public int EntityId;                    // which creature's pattern this is
        public byte Special;                    // an EntitySpecial value: what the client draws
        public System.Numerics.Vector3 Position; // where it lands
        public float Radius;                    // blast size (Rockfall's; 0 otherwise)
        public ushort FallTicks;                // Rockfall's zone fall (0 for the others)
    }
    /// <summary>One creature's server-side state, relayed to players
    /// standing near. <c>Yaw</c> is the direction the
    /// creature's front points, in whole degrees, so a client can draw it
    /// as it actually is on the server rather than its default orientation.
    /// <c>EngagedWithViewer</c> is whether the creature is one the specific
    /// client holds an engagement with (entities are shared in view, but
    /// the standing engagements aren't) — sent separately to each
    /// in-range player.</summary>
    public struct EntitySnapshot
    {
        public int EntityId;
        public System.Numerics.Vector3 Position;
        public ushort Yaw;
        public bool EngagedWithViewer;
        public bool Stunned;
        public bool Provoked;
        public bool Bleeding;
        public bool Evading;
        public bool OpenedForViewer;
    }
    public struct EntitySpawn
    {
        public int EntityId;
        public int DefId;            // which monster this is
        public System.Numerics.Vector3 Position;
        public ushort Yaw;           // whole degrees
        public int Health;           // at spawn (full)
    }
    /// <summary>Entities that came into (or were already in) one client's
    /// own view: sent once on initialize with everything alive then, then
    /// per-client as creatures respawn into sight. Clients match these to
    /// <c>EntityStrikeMessage.TargetId</c>, whose health only exists on the
    /// server. Same hit-it-to-see-it model as items.
    /// </summary>
    public struct EntitySpawnMessage
    {
        public EntitySpawn[] Entities;
    }
    /// <summary>Where and what in an entity's casting (kind
    /// <c>spawner</c>). Camp radius rides along so clients can draw the
    /// camp (and later alert it) without a second definition lookup.
    /// </summary>
    public struct EntitySpawner
    {
        public int DefId;
        public System.Numerics.Vector3 Position;  // feet
        public float Radius;
        public int Count;          // alive at once
        public int Camp;           // camp id, threat rank
    }
    /// <summary>The thing behind a special swing (its
    /// <c>kind</c>), announced with its wind-up and landed with its
    /// strike. Values double as golden-serializer tags.</summary>
    public enum EntitySpecial : byte
    {
        None,
        HeavyBlow,    // guard breaker: an armour-ignoring blow, the distance one has taller reach
        Taunt,        // pull a player: two weak swings they can't attack back
        Rockfall,     // zones: damaging ground telegraphed around a target
        /// <summary>A round strike that catches the whole ring around the
        /// creature. The client spins the body itself, in time with the
        /// clock — the wire doesn't carry a counter-rotation for it.</summary>
        SpinMove,
    }
    /// <summary>
    /// One monster's swing to everyone with a client in earshot
    /// (delivery is proximity-scoped like the other
    /// entity messages). Like the ability strikes, these are a client's
    /// only signal that the creature has taken a swing — its position and
    /// facing already replicate, so this one carries the swing itself.
    /// </summary>
    public struct EntityStrikeMessage
    {
        public int EntityId;
        public AttackAnimation Animation;
        public int Target;          // 0 when the aim wasn't a direct hit
        public ushort TravelTicks;  // >0 for a shot: the client flies one to Target in this time
    }
    /// <summary>A creature beginning a heavy attack,
    /// sent to everyone with a client in earshot when it locks in: the
    /// aim, the clock, and for Rockfall the zone to warn about. The strike
    /// arrives separately when the clock runs out.
    /// </summary>
    public struct EntitySwingMessage
    {
        public int EntityId;
        public byte Special;        // an EntitySpecial value
        public ushort WindUpTicks;  // tenths of a second
        public float Reach;         // HeavyBlow's sweep (0 for the others)
        public int Target;          // whom it comes for (0 = the room)
    }
    /// <summary>"Put this bag slot on" (the server validates).</summary>
    public struct EquipMessage
    {
        public int BagSlot;
    }
    public struct EquipmentEntry
    {
        public EquipSlot Slot;
        public int ItemId;
    }
    public struct EquipmentMessage
    {
        public EquipmentEntry[] Slots;  // only slots with something in them
    }
    /// <summary>The puzzle's vocabulary, seen from the client's side:
    /// what each message (and the view it leaves) is about.</summary>
    public enum FishEvent
    {
        None,
        Coiled,        // hooked on a bite
        Ran,           // the fish made a run
        Turned,        // the fish turned round on the reel
        Snagged,       // the rod rebounded: snag begins
        Spent,         // the snag ran its time: a break from here
        Landed,        // the fish came clear of the water
        Flopped,       // gave up its one way home
        FloppedBack,   // ... and lost it before anyone did
        Caught,        // landed to its last turn
    }
    /// <summary>What kind of quality a catch was cast with
    /// ("which rarity"). Values double as
    /// golden-serializer tags.</summary>
    public enum FishGrade : byte
    {
        Ordinary,
        Fine,
        Pristine,
        Trophy,
    }
    /// <summary>One step of the puzzle, server to client: which fish,
    /// where it is, where it's headed, how tight the line is, and the
    /// simulation positions of the two lines — the line still being
    /// struggled with, and the run the fish has carried off — with what they are
    /// doing with their time, <c>ModeTicks</c> being how long until
    /// the next thing happens. The client keeps blending later
    /// <em>state</em> messages; a <em>pulled</em> (fresh visibility) makes it
    /// snap to the fish it carries, since the entry's position and the catch's
    /// state are never more than a pull apart.
    /// </summary>
    public struct FishMessage
    {
        public uint Tick;           // 0.1 s
        public int CharacterId;     // whose line this is
        public FishMode Mode;
        public ushort ModeTicks;    // tenths of a second
        public float X;
        public float Z;
        public ushort Heading;      // degrees
        public float TargetX;
        public float TargetZ;
        public byte Progress;       // 0..100
        public byte RunsLeft;
        public byte RunsTotal;      // early runs are longer
        public int ItemId;          // ItemFish: which catch this is
        public byte Tension;        // 0..100: pulling on the line
        public byte Turning;        // degrees per tick, signed
        public int Grams;           // ItemFish: what the reel said
    }
    /// <summary>What the catch is doing right now.</summary>
    public enum FishMode : byte
    {
        None,
        Coil,     // off the bite: where a player's minigame starts
        Run,      // pulling line out; the fish carries the run to its Target
        Thrash,   // the failure the clock runs to: out of the game, line gone
        Snag,     // rod-side trouble: spent = a break, until it gives
        Spent,    // the trouble has run its time: break line
        Air,      // clear of the water for the first time: fast line still
        Flop,     // on the bank: how much of whatever line is left is the timer
    }
    /// <summary>One point of the species' temperament curve.
    /// Fractions of the spec's per-field ranges, 0..1 with Max ≥ Min (<see
    /// cref="Mechanics.Temperament"/>) — rendering interpolates these into
    /// <see cref="FishMessage"/>'s already-named rate fields, no new wire
    /// shape. <c>ModeTicks</c> values double as golden-serializer tags
    /// (<c>FishMode</c>'s serialize roundtrip).
    /// </summary>
    public struct FishSample
    {
        public FishMode Mode;
        public float ModeTicks;     // tenths of a second
        public float X;
        public float Z;             // fish reel position
        public float Heading;       // degrees the fish faces
        public float TargetX;
        public float TargetZ;       // where a run carries it
        public float Progress;      // 0..100 landed
        public int RunsLeft;
        public int RunsTotal;
        public int ItemId;          // ItemFish: which catch this is
        public float Tension;
        public float Turning;
        public int Grams;           // ItemFish
    }
    /// <summary>Which behaviour a cast's species pattern carries
    /// — <c>ByRarity</c> keeps the pre-temperament
    /// sampling unchanged for the species the moves reference has QA
    /// fixtures for.
    /// </summary>
    public enum FishTemperamentKind : byte
    {
        ByRarity,
        Steady,
        Strong,
        Darter,
        Monster,
    }
    /// <summary>A fishing station's cast, reset, or refusal, server to client
    /// for the fishing puzzle: what the client
    /// shows while waiting, or the reason it wasn't started or got the
    /// reel wrong. The live state is <see cref="FishingPoseMessage"/>, which
    /// competitors see too.
    /// </summary>
    public struct FishingMessage
    {
        public InteractTarget Station;   // which station (for distance checks)
        public InteractionEnd Reason;    // See, or why not
        public FishingPhase Phase;
        public byte Luck;     // 0..200 (the bag's read of the angler's luck; > 100 is beyond the average)
        public uint Seed;     // 0 when nothing's cast
        public float CircleX;
        public float CircleZ; // landing window (0,0 when nothing's cast)
        public int CatchItemId;
        /// <summary>A hook-and-dig found: what the
        /// hook came up with — a dug site's crop, or a wild thicket's plant —
        /// where it was last seen, and whether it is together at once. 0 when a
        /// Take came up empty.
        /// </summary>
        public int FoundItemId;
        public byte FoundQuantity;
        public bool FoundOnGround;
    }
    /// <summary>Where a cast sits in its sequence:
    /// idle, a bite waiting, a fight under way, a
    /// Circle cast open, or a hook-and-dig's own wait for the player to stop
    /// digging. A cast's live state is <see cref="FishingPoseMessage"/>, which
    /// every in-range peer sees, not just the caster.
    /// </summary>
    public enum FishingPhase : byte
    {
        None,
        Ready,
        Bite,
        Pull,
        Circle,   // a circle cast's window is open
        Take,     // a hook-and-dig's wait for the player
        Still,    // the lull after Circle: settling into Take
    }
    /// <summary>Where one cast's line and hook are, broadcast to every client
    /// in range whenever it changes (server-
    /// authoritative casts): casts running side by side are visible both to the
    /// person casting and to whoever is watching from a shore.
    /// </summary>
    public struct FishingPoseMessage
    {
        public int CharacterId;
        public FishingPhase Phase;
        public float HookX;
        public float HookZ;   // the cast spot's footing (both lines start together)
    }
    /// <summary>How a character's record left the server (the
    /// "named outcomes") — the value a platform front actually has to branch on,
    /// since <c>WorldClient.FlushAndDisconnect</c> only reports "a goodbye
    /// arrived" and so can't tell "saved" from "never owned" from "refused".
    /// </summary>
    public enum FlushResult : byte
    {
        Saved,
        NotOwned,
        Banned,
    }
    /// <summary>Where a character is handling, and what the handling is for
    /// (gathering presentation). No record and no
    /// XP: just the posture the crowd should see — the Fish message's
    /// lookalike for the old swing, since a harvest is a kneel and a dig
    /// a bend rather than a shrug.
    /// </summary>
    public struct GatherPoseMessage
    {
        public int CharacterId;
        public SkillId Skill;       // which craft's handling
    }
    /// <summary>A special attack's ground effect caught on current wire.
    /// Ground: a damaging zone that
    /// follows who triggered it.
    /// </summary>
    public struct GroundEffectMessage
    {
        public int CharacterId;
        public byte Ability;        // AbilityId of the special attack
        public float X;
        public float Y;             // ground point: target pose + aim offset
        public float Z;
        /// <summary>How long the zone lasts so the client can draw a
        /// countdown until the next pulse (one every
        /// <see cref="Mechanics.Abilities.SpecialPulseInterval"/> ticks).</summary>
        public ushort DurationTicks;
    }
    /// <summary>Ground items disappeared entirely (no taker): relayed to
    /// players who were seeing them.
    /// </summary>
    public struct GroundItemDespawnMessage
    {
        public int[] GroundItemIds;
    }
    public struct GroundItemSpawn
    {
        public int GroundItemId;
        public int ItemId;
        public int Quantity;
        public System.Numerics.Vector3 Position;
    }
    public struct GroundItemSpawnMessage
    {
        public GroundItemSpawn[] Items;
    }
    public enum HairTone : byte
    {
        White,
        Black,
        Brown,
        Auburn,
        Ginger,
        Blonde,
        Grey,
    }
    /// <summary>What a spawn is about, told while it falls and carried for what
    /// a client that arrives late has to draw (larger
    /// fish from better conditions; quest
    /// ambushes). The spec's public wire entity-replication commitment is
    /// untouched: a hauled fish and an ambush's monsters are ordinary
    /// things while they are there.
    /// </summary>
    public enum HaulEvent : byte
    {
        None,
        Ambush,
        Blessing,
    }
    /// <summary>The outcome of an activation this server judged
    /// and told directly to its actor alone: each is a
    /// reason the press did nothing, and what to print.
    /// </summary>
    public enum HotbarRefusal : byte
    {
        None,
        Nothing,        // the slot was empty
        Cooldown,       // it has not recharged yet
        GlobalCooldown, // someone just cast something
        Energy,
        Mana,           // resource unaffordable right now
        NoTarget,
        OutOfReach,     // up close when it needs distance, or too far for it
    }
}
