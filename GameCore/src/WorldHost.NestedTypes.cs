/*
 * Plain data records kept by WorldHost's partial class: chests, channelled abilities, fishing
 * stations and spots, ground effects, ore fields and veins, quest spawns, queued blows and
 * projectiles, and the per-connection Peer. Apart from PendingBlow's constructor and Peer's
 * forwarding properties, none has behaviour; host code reads and writes their fields directly. The
 * classes are shared by reference, so one object kept in two collections is a single object. The
 * structs are copied on every assignment, so a changed copy has to be stored back before the
 * change takes effect.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    public sealed partial class WorldHost
    {
        sealed class CampChest
        {
            public int Camp;
            public int EntityId;
            /// <summary>
            /// Shares and Taken are sets, so adding an id that is already present keeps one entry.
            /// Both start empty, and readonly fixes only the reference, not the contents.
            /// </summary>
            public readonly HashSet<int> Shares = new HashSet<int>();
            public readonly HashSet<int> Taken = new HashSet<int>();
        }

        sealed class Channel
        {
            public AbilityId Ability;
            public int TargetId;
            public Vector3 Anchor;
            public int Age;
            public int Worth;
            public SkillId Skill;
        }

        sealed class FishingStation
        {
            public int EntityId;
            public int OwnerCharacterId;
            public int ShoalId;
            public uint PacksUpAtTick;
            public StationKit Kit;
            /// <summary>
            /// Each station constructs its own Bank from Bank.Growing(120), so no two stations
            /// share storage through this initialiser.
            /// </summary>
            public Bank Storage = Bank.Growing(120);
        }

        sealed class FishingSpot
        {
            public int EntityId;
            public int PlacementId;
            public uint MovesAtTick;
        }

        sealed class GroundEffect
        {
            public AbilityId Ability;
            public int CharacterId;
            public Vector3 Position;
            public int Damage;
            public SkillId Skill;
            public int Age;
            public int PulsesDone;
        }

        sealed class OreField
        {
            public int DefId;
            /// <summary>
            /// A list keeps insertion order and allows repeats, unlike the sets used in CampChest.
            /// </summary>
            public readonly List<int> Spots = new List<int>();
        }

        sealed class DealtVein
        {
            public int Spot;
            /// <summary>
            /// A reference, so several DealtVein objects can point at one OreField and all see
            /// later changes to its Spots.
            /// </summary>
            public OreField Field;
            public int VeinDefId;
            public int Share;
            public uint MovesAtTick;
            /// <summary>
            /// Keyed by int, so each key holds a single value: the indexer replaces an existing
            /// value, while Add throws on a repeated key.
            /// </summary>
            public readonly Dictionary<int, int> Taken = new Dictionary<int, int>();
        }

        sealed class QuestSpawn
        {
            public int QuestId;
            public uint StepId;
            public bool IsAmbush;
            public int OwnerCharacterId;
            public int OwnerPartyId;
            /// <summary>
            /// Starts empty and stays the same list object for the spawn's lifetime; only its
            /// contents change.
            /// </summary>
            public readonly List<int> EntityIds = new List<int>();
        }

        /// <summary>
        /// Every property is get-only and set once in the constructor. To change a queued blow,
        /// build a new PendingBlow and replace the old one in PendingBlows.
        /// </summary>
        readonly struct PendingBlow
        {
            /// <summary>
            /// bleedDamage defaults to 0, so callers that have no bleed can leave it out.
            /// </summary>
            public PendingBlow(int targetId, int damage, uint arriveTick, SkillId combatSkill, Vector3 from, int stunTicks, int bleedDamage = 0)
            {
                TargetId = targetId;
                Damage = damage;
                ArriveTick = arriveTick;
                CombatSkill = combatSkill;
                From = from;
                StunTicks = stunTicks;
                BleedDamage = bleedDamage;
            }

            public int TargetId { get; }
            public int Damage { get; }
            public uint ArriveTick { get; }
            public SkillId CombatSkill { get; }
            public Vector3 From { get; }
            public int StunTicks { get; }
            public int BleedDamage { get; }
        }

        /// <summary>
        /// Per-connection state: one Peer per connection. Fields without an initialiser start at 0,
        /// false, null or their type's default. The collections and counters below are created
        /// together with the Peer.
        /// </summary>
        sealed class Peer
        {
            public int PeerId;
            public int CharacterId;
            public string Name;
            public CharacterRecord Record;
            public bool CollectionSent;
            public uint ChatPaidThrough;
            public uint InspectPaidThrough;
            public uint InvitePaidThrough;
            public int InvitedByCharacterId;
            public uint InviteExpiresAtTick;
            public uint InteractPaidThrough;
            public uint UseItemPaidThrough;
            public uint EquipPaidThrough;
            public int InteractingWith;
            public InteractionOption InteractingOption;
            public int GatherTicks;
            public uint GatherSinceTick;
            public SkillId GatherPose;
            public uint DialoguePaidThrough;
            public InteractTarget TalkingTo;
            public int DialogueId;
            public int DialogueNodeId;
            public int ListeningTo;
            public int DeclinedListeningTo;
            public uint DropPaidThrough;
            public uint AttackPaidThrough;
            public InteractTarget Fighting;
            public uint NextSwingTick;
            public int SwingIntervalTicks;
            public uint SwiftStrikeUntilTick;
            public uint RegenFromTick;
            public float FallSpeed;
            public int FatigueTicks;
            public uint AbilityPaidThrough;
            public bool PendingCritical;
            public bool PendingSiphon;
            public int TauntedBy;
            public int TauntedSwingsLeft;
            public int CastTicksLeft;
            public AbilityId Casting;
            public float CastReach;
            public Vector3 CastGround;
            public GroundEffect Leap;
            public uint ShopPaidThrough;
            public uint MoveItemPaidThrough;
            public uint EatPaidThrough;
            public uint ReadPaidThrough;
            public uint EmotePaidThrough;
            public uint LevelUpPaidThrough;
            public InteractTarget Shopping;
            public int ShopId;
            public InteractTarget Dressing;
            public bool WardrobeOpen;
            public uint AppearancePaidThrough;
            public InteractTarget Banking;
            public bool BankOpen;
            public InteractTarget Outfitting;
            public bool OutfitterOpen;
            public uint OutfitterPaidThrough;
            public InteractTarget CraftingAt;
            public int CraftingDefId;
            public uint CraftPaidThrough;
            public uint BankPaidThrough;
            public uint StoragePaidThrough;
            public uint TradePaidThrough;
            public uint TradeRequestPaidThrough;
            public int TradeRequestedByCharacterId;
            public uint TradeRequestExpiresAtTick;
            public InteractTarget FishingAt;
            public Vector3 FishingFrom;
            public int FishingRodItemId;
            public int GatherToolItemId;
            public FishingPhase FishingPhase;
            public uint PhaseStartTick;
            public int PhaseTicks;
            public int LuckScore;
            public uint BiteSeed;
            public float HookX;
            public float HookZ;
            public bool HookDry;
            public FishFight Fight;
            public uint FishSentTick;
            public float CircleX;
            public float CircleZ;
            public int CatchItemId;
            public int CatchQuantity;
            public int CatchGrams;
            public InteractTarget CheckingStation;
            /// <summary>
            /// Not initialised here, so it stays at its type's default until host code assigns it.
            /// </summary>
            public Bank Carrying;
            public int CarryingPieceId;
            public int CarriedFrom;
            public uint FishingShareUntilTick;
            public uint HaulEventAtTick;
            public HaulEvent ScheduledHaulEvent;
            public int AmbushDefId;
            /// <summary>
            /// Null until assigned, unlike the readonly collections below, which always exist.
            /// </summary>
            public List<int> AmbushEntityIds;
            public int HaulBonusPermille;
            public HaulEvent HaulBonusKind;
            public float BlessingX;
            public float BlessingZ;
            public uint BlessingUntilTick;

            /// <summary>
            /// These read Record on every access, so they follow whatever Record currently holds,
            /// and they throw NullReferenceException while Record is null.
            /// </summary>
            public SkillSet Skills => Record.Skills;
            public Inventory Inventory => Record.Inventory;
            public Equipment Equipment => Record.Equipment;
            public QuestLog Quests => Record.Quests;
            public CollectionLog Collection => Record.Collection;
            public Bank Bank => Record.Bank;

            /// <summary>
            /// readonly fixes only these references. The sets, lists, dictionary and counter
            /// objects are made once per Peer and are filled and emptied in place.
            /// </summary>
            public readonly HashSet<int> VisibleEntities = new HashSet<int>();
            public readonly HashSet<int> HiddenEntityDefs = new HashSet<int>();
            public readonly HashSet<int> VisibleGroundItems = new HashSet<int>();
            public readonly Cooldowns Cooldowns = new Cooldowns();
            public readonly Energy Energy = new Energy();
            public readonly Mana Mana = new Mana();
            public readonly List<PendingBlow> PendingBlows = new List<PendingBlow>();
            public readonly Dictionary<SkillId, int> LevelsShown = new Dictionary<SkillId, int>();
            /// <summary>
            /// Both start at -1 rather than the default 0, so their starting value is distinct from
            /// zero.
            /// </summary>
            public int FeedbackPointsTold = -1;
            public int FishingPond = -1;
        }

        /// <summary>
        /// A mutable struct: editing a copy taken from a list or array leaves the stored element
        /// unchanged.
        /// </summary>
        struct DeathDrop
        {
            public int Slot;
            public ItemStack Stack;
        }

        struct EntityBolt
        {
            public int EntityId;
            public int Target;
            public int Damage;
            public bool Magic;
            public uint LandsOnTick;
        }

        struct Impact
        {
            public int EntityId;
            public EntitySpecial Special;
            public int Target;
            public Vector3 Position;
            public float Radius;
            public uint LandsOnTick;
            public AttackProfile Profile;
        }

        struct PendingCheckOut
        {
            public int PeerId;
            public string Name;
        }

        /// <summary>
        /// Advanced is the first member, so it has value 0 and default(QuestAdvance) equals
        /// Advanced.
        /// </summary>
        enum QuestAdvance
        {
            Advanced,
            NotOnStep,
            MissingNeed,
            NotWearing,
            NoRoom,
            Unavailable,
        }

        /// <summary>
        /// Copying this struct copies the Peer and Interactable references, not the objects they
        /// point to.
        /// </summary>
        struct QuestArrival
        {
            public Peer Peer;
            public int QuestId;
            public uint StepId;
            public Interactable Place;
        }

        /// <summary>
        /// Quest and Step are carried along so the due spawn does not have to look them up again.
        /// </summary>
        struct QuestSpawnDue
        {
            public Peer Peer;
            public QuestDef Quest;
            public QuestStep Step;
            public bool IsAmbush;
            public Vector3 At;
        }
    }
}
