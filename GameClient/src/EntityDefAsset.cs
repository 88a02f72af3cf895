using GameCore;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// One kind of inhabitant, as the designer writes it.
    /// Subclass this for each EntityBehaviour.
    /// </summary>
    public abstract class EntityDefAsset : ScriptableObject
    {
        [Tooltip("The authored identity, such as npc.chicken. Lower case, dotted, and stable — this is what a designer reads. The numeric id is assigned by the registry so that nobody ever types one.")]
        [SerializeField] private string key = "";
        [Tooltip("What goes over its head and in the interaction prompt.")]
        [SerializeField] private string displayName = "";

        [Header("Body")]
        [Tooltip("Half the width of the cylinder the server collides, in metres. Match it to the model: when the mesh is wider than the cylinder, players watch this thing sink into walls and reasonably report it as a collision bug. There is no collider anywhere in this game — this is the only thing that decides how wide it is.")]
        [SerializeField] private float bodyRadius = 0.5f;
        [Tooltip("How far the head is above the feet, in metres. What ceilings are measured against, and what decides whether its head is under water. Its name and its health bar hang off this too, so a number left at a person's height over a shorter model floats well above the head. Glimgoria > Build NPC Animator measures the model against it and says when they disagree.")]
        [SerializeField] private float bodyHeight = 2.0f;

        [Tooltip("What the client draws for it. It must live somewhere under a folder called Resources — Assets/Resources/Entities is the one this project uses — because the baked file carries the path rather than the prefab, and Resources.Load is what the client resolves it with. Leaving it empty draws a placeholder.")]
        [SerializeField] private GameObject prefab;

        [Tooltip("A picture to draw INSTEAD of a model, for prototyping: a cow with a photo of a cow on it can be spawned, fought and tuned before anybody has modelled one. Leave it empty once there is a Prefab — a definition carries one or the other, and the bake refuses both.\n\nIt is drawn as an upright quad standing on the feet, exactly Body Height tall and as wide as the picture's own proportions make it, turned to face the camera. So crop the image to the creature, set Body Height to how tall it should stand, and import the file with Alpha Is Transparency ticked for a clean edge. Like the prefab it must live under a folder called Resources — Assets/Resources/Billboards is the one this project uses — because the baked file carries the path.")]
        [SerializeField] private Texture2D billboard;

        [Header("Appearance")]
        [Tooltip("What this is WEARING, for an NPC whose Prefab is the shared character body.\n\nLeave the whole block empty for anything that draws a model of its own — a chicken, a barrel, a creature with its own mesh. These are only read by a body that has the character rig on it; anything else ignores them.\n\nYou can use ANY appearance piece here, including ones a tailor does not offer: gear looks, and pieces authored for NPCs alone. An NPC is dressed by an author rather than by asking what is on the rack, so 'Offered By Tailor' does not apply. See docs/design/appearance.md.")]
        [SerializeField] private AppearancePieceDefAsset headPiece;
        [Tooltip("Its hairstyle. A garment of its own rather than part of Head, so an NPC can wear a hat AND have hair — and so Hair Colour below knows what to colour without anybody naming a material. Leave it empty for bald.")]
        [SerializeField] private AppearancePieceDefAsset hairPiece;
        [SerializeField] private AppearancePieceDefAsset shirtPiece;
        [SerializeField] private AppearancePieceDefAsset handsPiece;
        [SerializeField] private AppearancePieceDefAsset trousersPiece;
        [SerializeField] private AppearancePieceDefAsset feetPiece;
        [Tooltip("What it holds in its right hand — a sword, a fishing rod. A held piece is a rigid mesh on a hand bone, and needs no equipment behind it: an NPC is not wielding anything, it is drawn holding something.")]
        [SerializeField] private AppearancePieceDefAsset mainHandPiece;
        [SerializeField] private AppearancePieceDefAsset offHandPiece;
        [Tooltip("What colour its skin is. Porcelain is the model's own material, which is what every NPC authored before this looked like. Read only by a body wearing the character rig — a chicken ignores it.")]
        [SerializeField] private GameCore.SkinTone skinTone;
        [Tooltip("What colour its hair is. Every colour here is a real one — unlike skin there is no 'the hairstyle's own material' entry, because that was a different colour per hairstyle. It colours the Hair Piece above and nothing else, so it does nothing at all on an NPC with no hair.")]
        [SerializeField] private GameCore.HairTone hairTone;

        [Header("Dialogue")]
        [Tooltip("What this says when talked to. Leave it empty for something that cannot be talked to — a chicken. Setting it is the only thing that makes Talk appear in the offered verbs, because whether a thing can hold a conversation is a property of having one to hold and not of how it decides where to walk.")]
        [SerializeField] private DialogueDefAsset dialogue;

        [Header("Combat")]
        [Tooltip("Whether this can be attacked at all. Ticking it is the only thing that makes Attack appear in the offered verbs, exactly as setting a Dialogue is the only thing that makes Talk appear — whether a thing fights is a property of having health to lose and not of how it decides where to walk. Leave it off for a chicken you would rather nobody punched.")]
        [SerializeField] private bool attackable;
        [Tooltip("How much damage it absorbs before it dies. Only read when Attackable is on. There is no scale to this yet: an unarmed player hits for 1 every second, so 10 is about ten seconds of punching.")]
        [SerializeField] private int maxHealth = 10;
        [Tooltip("The most one of its blows takes off a player. 0 means it does not hit back, which is how everything behaved before enemies could fight back — so leaving it alone changes nothing. A player has 100 health at Constitution 1, so 5 is twenty blows.")]
        [UnityEngine.Serialization.FormerlySerializedAsAttribute("damage")]
        [SerializeField] private int maxDamage;
        [Tooltip("The least one of its blows takes off, or 0 for 'the same as Max Damage' — a creature that hits for a flat number, which is what everything authored before ranges existed is.")]
        [SerializeField] private int minDamage;
        [Tooltip("How far it can reach, in metres, measured from the edge of its body to the edge of yours rather than between the two positions. 0 means whatever a bare fist reaches, which is 1.5.")]
        [SerializeField] private float attackRangeMetres;
        [Tooltip("Seconds between its blows, and how long it stands still to swing. This is what stops it gliding along beside you: while a swing is running it is planted. 0 means whatever a bare fist does, which is one second.")]
        [SerializeField] private float attackIntervalSeconds;
        [Tooltip("How far it will be dragged from where it spawned before it gives up and walks home, in metres. 0 means the default, which is 20. There is deliberately no way to author something that never gives up.")]
        [SerializeField] private float leashRangeMetres;
        [Tooltip("Whether it refuses to walk at whoever it is fighting — a training dummy. Leave it off for anything that should come after you, which is how every creature behaved before this existed.\n\nIt does NOT stop it fighting: it still holds its grudge, still turns to face you, and still swings at anybody standing inside its reach. The only thing it gives up is closing the distance. Something that should not hit back either wants Max Damage at 0 as well.\n\nDo not reach for a tiny Leash Range instead. That ends a chase after it has started, so what you get is a thing that lurches forward on the first blow, never turns to face you, and gives up again every time it is hit.")]
        [SerializeField] private bool standsGround;
        [Tooltip("How far away it notices somebody and attacks them without being provoked, in metres. 0 means it only ever fights back, which is how every creature in the game behaved before this existed — so leaving it alone changes nothing.\n\nMeasured from the EDGE of its body to the edge of yours, the same way Attack Range is, so a big creature and a small one authored with 10 both notice you when you are 10m from the part of them you can see.\n\nIt only watches while it is inside its own Leash Range of where it spawned, so an aggro range LARGER than the leash is a mistake rather than a long reach: what you get is a creature that notices you, takes one step, finds it is already too far from home, and gives up — over and over. Keep this comfortably under the leash.\n\nSomething that notices you and then refuses to walk is a sentry: tick Stands Ground as well.")]
        [SerializeField] private float aggroRangeMetres;
        [Tooltip("How far away it hears somebody MINING and walks over to look, in metres. 0 means it hears nothing, which is how every creature behaved before this existed — so leaving it alone changes nothing.\n\nEvery ore somebody mines is a noise where they stand. A creature that hears it walks over briskly, looks about for a few seconds (longer if the mining goes on) and then carries on wandering from wherever it got to. It does NOT start a fight by itself: whether it comes after the miner is its Aggro Range's question, asked the ordinary way once it is close. So a creature that hears from 30m and notices from 6m walks over and finds you.\n\nMeasured from its feet to the miner, through rock — there is no line of sight. It only answers a noise inside its own Leash Range (from home, or from its camp's edge), so a hearing range larger than the leash is wasted.")]
        [SerializeField] private float hearingRangeMetres;
        [Tooltip("A chief. While it is fighting somebody, EVERY creature in its camp joins in against them, wherever in the camp it is standing — an ordinary camp creature only calls the ones within 8m of it. Does nothing for a creature in no camp.\n\nIt is while the chief is fighting, not only when it is hit: a chief standing within 8m of a group is pulled in when that group is, and brings the whole camp with it. Stand it apart from the groups if they should be separate pulls. An aggressive chief that notices somebody brings the camp too.")]
        [SerializeField] private bool ralliesCamp;
        [Tooltip("How hard this is to hit RELIABLY. Weighed against an attacker's Accuracy to set the floor of their damage roll — high Defence means a player who is outmatched chips away at it rather than missing. Deliberately not a second way of saying \"tough\": health is how long it lasts, this is how cleanly it is hit, and something frail and hard to pin down needs both numbers to say so. Read by nothing until glancing lands; 0 is as easy to hit as anything.")]
        [SerializeField] private int defence;
        [Tooltip("The other side of Defence: how reliably this creature's own blows land on a player, weighed against their Defence.")]
        [SerializeField] private int accuracy;
        [Tooltip("Whether its blows are magic, and therefore softened by a player's Magic Resist instead of their Protection. Nothing in the game ticks this yet, which is exactly why Magic Resist is currently a stat with nothing to resist.")]
        [SerializeField] private bool damageIsMagic;
        [Tooltip("Which motion its blows are drawn with. None means nobody has animated this, which is what every creature in the game was until Goblins arrived — such a creature draws nothing when it swings and, more to the point, puts nothing on the wire at all.\n\nSet it only when the model actually has a clip of that name: the builder matches a clip whose name ENDS in the member, so Punch is drawn by 'metarig|Punch'. Glimgoria > Build NPC Animator will tell you if the model is missing the one you picked.\n\nThis is the motion for its special attacks too, not only its ordinary swing — a heavy blow is already told apart by its blue wind-up and the cone on the ground.")]
        [SerializeField] private GameCore.AttackAnimation attackMotion;

        [Header("Drops")]
        [Tooltip("What this leaves on the floor when it dies. Only read when Attackable is on — something that cannot be killed never gets to drop anything. Each row rolls on its own, so one kill can leave several things or none: put a chance of 1000 on bones for a guaranteed drop, and 5 on a sword for one kill in two hundred.")]
        [SerializeField] private DropEntry[] drops;

        [System.Serializable]
        public class DropEntry
        {
            [Tooltip("What falls. Leaving it empty switches the row off without deleting it.")]
            public ItemDefAsset item;
            [Tooltip("The least that falls, or 0 for 'the same as Max Quantity' — a row that always drops the same number, which is what most rows are.")]
            public int minQuantity;
            [Tooltip("How often it falls, out of 1000. 1000 always, 500 half the time, 1 for one kill in a thousand. 0 switches the row off, which is a supported thing to author while you are tuning a table.")]
            [Range(0, DropTable.ChanceDenominator)]
            public int chance = DropTable.ChanceDenominator;
            [Tooltip("The most that falls when this row comes up.")]
            public int maxQuantity = 1;
        }

        [Header("Special attacks")]
        [Tooltip("Special attacks this uses instead of an ordinary blow, one every few swings, cycled through in the order listed. Leave the list empty for a creature that only ever swings — which is what everything authored before specials existed is. Only read when Attackable is on.\n\nHeavy Blow winds up for two and a half seconds, tracks its target slowly while it does, and lands in a narrow cone in front of the creature that reaches twice as far as its ordinary swing — so neither stepping aside nor backing off a pace will shake it, but anything that moves you instantly will.\n\nTaunt glows yellow and then makes its target swing at it three times, a second apart. Those blows land on the player rather than on the creature, and each one hands the player every ability back ready to use. There is no dodging it and no getting out of range; the answer is to have a Siphon armed.\n\nSpin Move winds up for half a second, then the creature stands and spins for five seconds, hitting everybody within half as far again as its ordinary reach every half second. Step out of the circle, or stun or push it to stop the spin. It poses with a clip whose name ends in 'SpinMove' — run Build NPC Animator after adding one.\n\nListing the same one twice is allowed and simply makes it come round more often.")]
        [SerializeField] private EntitySpecial[] specials;

        [Header("Respawning")]
        [Tooltip("How long a spawner waits before putting another one out, in seconds. 0 means it does not come back, which is how everything behaved before this existed — so leaving it alone changes nothing. This is a property of the kind rather than of the pen: every spawner of this creature uses it.")]
        [SerializeField] private float respawnSeconds;

        [SerializeField]
        [HideInInspector]
        private int id;

        /// <summary>
        /// Each subclass supplies its own behaviour. Warn reads it to tell wandering creatures
        /// apart from ones that do not wander.
        /// </summary>
        public abstract EntityBehaviour Behaviour { get; }

        public abstract EntityDef ToCoreDef();

        /// <summary>
        /// Converts the authored seconds into swing ticks at 20 ticks per second, so 1.5s becomes
        /// 30 and 0.51s becomes 10. Any positive interval gives at least one tick, so 0.01s still
        /// swings on every tick rather than rounding down to 0. A result of 0 is kept for an unset
        /// interval, which the combat rules read as the bare-fist default.
        /// </summary>
        public int AttackSwingTicks
            => attackIntervalSeconds > 0f
                ? Mathf.Max(1, Mathf.RoundToInt(attackIntervalSeconds * SimConstants.TickRate))
                : 0;

        /// <summary>
        /// How far this one will chase, after the zero gets its default. Warn needs the resolved
        /// number: a definition that leaves it alone is still the rule that applies to it, and an
        /// aggro range that reaches past it is just as broken either way.
        /// </summary>
        private float ResolvedLeashRangeMetres
            => CombatRules.LeashRangeFor(new CombatDef(1, 0, 0f, 0, leashRangeMetres, 0, null, null, AttackAnimation.None, false, 0, 0, false, 0f, false, 0f));

        /// <summary>
        /// Builds only the creature's own drops. Combat calls this only when Attackable is on, so a
        /// non-attackable definition never builds a table at all.
        /// </summary>
        private DropTable BuildDropTable()
        {
            return BuildTable(drops);
        }

        /// <summary>
        /// Shared by anything dropping loot — a creature's kill and a node's worked-out contents build
        /// their table the same way, so they cannot quietly come to mean different things.
        /// </summary>
        protected static DropTable BuildTable(DropEntry[] rows)
        {
            // A null or empty array and an array whose every row is blanked both give null rather
            // than an empty table, so consumers only need to test for null.
            if (rows == null || rows.Length == 0) return null;
            var built = new List<DropTableEntry>(rows.Length);
            for (int i = 0; i < rows.Length; i += 1)
            {
                var row = rows[i];
                // A row with no item is switched off, not an error. Skipping it here closes up the
                // gap so the rows that remain stay contiguous, which matters because the table is
                // addressed by position.
                if (row == null || row.item == null) continue;
                // The chance is copied through untouched, so a row with chance 0 is still built
                // and simply never comes up. Only a missing item removes a row.
                built.Add(new DropTableEntry(row.item.Id, row.chance, row.maxQuantity, row.minQuantity));
            }
            return built.Count == 0 ? null : new DropTable(built.ToArray());
        }

        /// <summary>
        /// Uses the same 20-per-second conversion, so 30s becomes 600 ticks. Zero or negative
        /// seconds give 0, which means it never comes back. Unlike the swing there is no floor of
        /// one tick, so anything under 0.025s rounds to 0 and is treated as "never respawns".
        /// </summary>
        public int RespawnTicks
            => respawnSeconds > 0f ? Mathf.RoundToInt(respawnSeconds * SimConstants.TickRate) : 0;

        public int Id => id;
        public string Key => key;
        /// <summary>
        /// An empty display name falls back to the key, so something always shows over its head.
        /// Validate still refuses an empty name, so this fallback only shows up in the editor.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? key : displayName;

        /// <summary>
        /// Both numbers must be positive to be used. If either is zero or negative the body falls
        /// back to the player's size rather than failing, and Validate refuses that definition
        /// before it is baked.
        /// </summary>
        public BodySize Body
            => (bodyRadius > 0f && bodyHeight > 0f)
                ? new BodySize(bodyRadius, bodyHeight)
                : BodySize.Player;

        /// <summary>
        /// What this is wearing. Empty for an NPC that draws its own model — a chicken, a barrel — and
        /// for one whose body is the shared character, until an author has decided what it is wearing,
        /// which is the point: it costs nothing until somebody has thought about it.
        /// </summary>
        public Appearance Appearance
        {
            get
            {
                var looks = new Appearance();

                // Unlike the tailor there is no offered-piece filter here and no slot is special-cased:
                // every piece a definition names is exactly what that NPC is wearing.
                foreach (var (slot, asset, field) in AuthoredPieces())
                {
                    if (asset == null) continue;
                    // A piece sitting in the wrong field is left out instead of being drawn in the
                    // slot it was authored for. Validate names that mistake, so a baked definition
                    // never relies on this skip.
                    if (asset.Slot != slot)
                    {
                        continue;
                    }
                    looks.SetPiece(slot, asset.Id);
                }

                // The tones are copied even when no pieces are set. A body without the character
                // rig ignores them.
                looks.SkinTone = skinTone;
                looks.HairTone = hairTone;
                return looks;
            }
        }

        /// <summary>
        /// The order here is also the order ValidateAppearance reports problems in, so when several
        /// fields are wrong the hair field is named first. The third item is the field label shown
        /// in those messages.
        /// </summary>
        private (AppearanceSlot Slot, AppearancePieceDefAsset Asset, string Field)[] AuthoredPieces()
            => new[]
            {
                (AppearanceSlot.Hair, hairPiece, "Hair Piece"),
                (AppearanceSlot.Head, headPiece, "Head Piece"),
                (AppearanceSlot.Shirt, shirtPiece, "Shirt Piece"),
                (AppearanceSlot.Hands, handsPiece, "Hands Piece"),
                (AppearanceSlot.Trousers, trousersPiece, "Trousers Piece"),
                (AppearanceSlot.Feet, feetPiece, "Feet Piece"),
                (AppearanceSlot.MainHand, mainHandPiece, "Main Hand Piece"),
                (AppearanceSlot.OffHand, offHandPiece, "Off Hand Piece"),
            };

        /// <summary>
        /// Every piece slot is checked, and none is special-cased. A held piece needs no equipment
        /// behind it — an NPC is not wielding anything — so there is nothing to be wrong with except
        /// the id and the slot, and both of those are wrong for everything in this list too.
        /// </summary>
        protected string ValidateAppearance()
        {
            foreach (var (slot, asset, field) in AuthoredPieces())
            {
                if (asset == null) continue;
                if (asset.Slot != slot)
                {
                    return $"has '{asset.DisplayName}' in {field}, but that piece is authored for the "
                        + $"{AppearanceSlots.Label(asset.Slot).ToLowerInvariant()} garment. It would draw nothing. "
                        + "Move it to the right field, or pick a different piece.";
                }
                // The id is checked after the slot, so a piece that is both in the wrong field and
                // unnumbered is reported as being in the wrong field.
                if (asset.Id <= 0)
                {
                    return $"has an appearance piece in {field} with no id yet. Run Glimgoria > Assign Missing "
                        + "Definition Ids, or open the piece so the registry can number it.";
                }
            }
            // null means every authored piece is in its own slot and has been numbered.
            return null;
        }

        /// <summary>
        /// A numeric id is what an NPC's behaviour actually points at, not the asset: the EntityKind is
        /// built on the client from exactly this number, so there is nothing to look up at runtime and
        /// no way for a build to point at a definition the baked file does not know. 0 is what a
        /// conversation is when nobody has set one.
        /// </summary>
        public int DialogueId => dialogue != null ? dialogue.Id : 0;

        /// <summary>
        /// null for anything that cannot be fought, which is most things in the world. The Combat field
        /// IS the tick box: whether something can be hurt is a property of having health to lose, the
        /// same way Dialogue is the tick box for Talk.
        /// </summary>
        public CombatDef Combat
            => attackable
                ? new CombatDef(maxHealth, maxDamage, attackRangeMetres, AttackSwingTicks, leashRangeMetres, minDamage, BuildDropTable(), BuildSpecials(), attackMotion, standsGround, defence, accuracy, damageIsMagic, aggroRangeMetres, ralliesCamp, hearingRangeMetres)
                : null;

        /// <summary>
        /// What swings. None means "nobody authored this", and such a creature puts nothing on the wire.
        /// </summary>
        public AttackAnimation AttackMotion => attackMotion;

        /// <summary>
        /// The entry that was never filled in is dropped rather than treated as a hole, because a blank
        /// entry in a list is the most common way the list gets half-edited.
        /// </summary>
        private EntitySpecial[] BuildSpecials()
        {
            // Like drops, a list that is missing, empty or made up only of None entries gives null
            // rather than an empty array.
            if (specials == null || specials.Length == 0) return null;
            var built = new List<EntitySpecial>(specials.Length);
            for (int i = 0; i < specials.Length; i += 1)
            {
                // A None entry is skipped rather than kept as a gap, so the remaining specials
                // cycle in their listed order with no empty turn between them.
                if (specials[i] == EntitySpecial.None) continue;
                built.Add(specials[i]);
            }
            return built.Count > 0 ? built.ToArray() : null;
        }

        /// <summary>
        /// The verbs this offers, in the order they are shown.
        /// </summary>
        public virtual System.Collections.Generic.IReadOnlyList<GameCore.InteractionOption> Options
        {
            get
            {
                // Talk always comes before Attack. Each of the four outcomes returns one shared
                // static array, so callers must not modify the list they get back.
                bool talks = dialogue != null;
                if (talks && attackable) return TalkAndAttack;
                if (talks) return TalkOnly;
                if (attackable) return AttackOnly;
                // Something with neither a dialogue nor Attackable offers no verbs at all.
                return Array.Empty<GameCore.InteractionOption>();
            }
        }

        /// <summary><see cref="Options"/> as the array the core's definitions keep.</summary>
        protected GameCore.InteractionOption[] OptionArray() => Options?.ToArray() ?? Array.Empty<GameCore.InteractionOption>();

        private static readonly GameCore.InteractionOption[] TalkOnly =
        {
            GameCore.InteractionOption.Talk,
        };

        private static readonly GameCore.InteractionOption[] AttackOnly =
        {
            GameCore.InteractionOption.Attack,
        };

        private static readonly GameCore.InteractionOption[] TalkAndAttack =
        {
            GameCore.InteractionOption.Talk,
            GameCore.InteractionOption.Attack,
        };

        /// <summary>
        /// Kept for the catalogue writer and the editor label. Gameplay code never asks a definition
        /// which thing to draw — it goes through EntityKindCatalogue, so that Resources and formatting
        /// live in exactly one place rather than being repeated for each caller.
        /// </summary>
        public string PrefabKey => string.Empty;

        public string BillboardKey => string.Empty;

        /// <summary>
        /// Called by the registry when it numbers the definition. Validate refuses any id of 0 or
        /// below.
        /// </summary>
        internal void AssignId(int assigned) => id = assigned;

        /// <summary>Everything checkable offline, so a bad definition never reaches a server.</summary>
        public virtual string Validate()
        {
            // The checks run in a fixed order and stop at the first failure, so each message names
            // exactly one problem. Identity is checked first because the later messages assume the
            // asset has a name.
            if (string.IsNullOrWhiteSpace(key)) return "has no key. Give it something like 'npc.chicken'.";
            if (id <= 0) return "has no id. Run Glimgoria > Assign Missing Definition Ids, or re-create it from the Assets > Create menu.";
            if (string.IsNullOrWhiteSpace(displayName)) return "has no display name, so players would see its key over its head.";

            // Checked before the size so that picking the wrong slot on a hat is named as a hat problem
            // rather than falling through to whatever the size happens to say about it.
            string looks = ValidateAppearance();
            if (looks != null) return looks;

            // Either number being 0 fails here, even though Body would quietly fall back to the
            // player's size. Refusing it keeps that fallback from ever reaching a server.
            if (bodyRadius <= 0f || bodyHeight <= 0f)
            {
                return $"has a body of {bodyRadius} x {bodyHeight}, which is not a size. There is "
                    + "no collider anywhere in this game, so these two numbers are the only thing that decides "
                    + "how much room it takes up.";
            }

            // Only a positive health is accepted. 0 would leave nothing to take off.
            if (attackable && maxHealth <= 0)
            {
                return $"can be attacked but has {maxHealth} health. Give it some, or untick "
                    + "Attackable for something that cannot be fought at all.";
            }
            if (!attackable)
            {
                // Accuracy, defence and magic damage are not part of this check, so a
                // non-attackable definition can carry them without being refused.
                if (maxDamage > 0 || minDamage > 0 || attackRangeMetres > 0f
                    || attackIntervalSeconds > 0f || leashRangeMetres > 0f)
                {
                    return "cannot be attacked but has combat numbers set on it, which would be discarded at "
                        + "bake — something that cannot be fought never gets to fight back. Tick Attackable, "
                        + "or clear them.";
                }
            }
            // Checked even though the rule that reads it is gated on being attackable: that gate is
            // incidental, not part of what Attack Motion means, and a number nobody reads is a number
            // somebody will read later and get quietly wrong.
            if (!attackable && attackMotion != AttackAnimation.None)
            {
                return $"cannot be attacked but is drawn swinging with '{attackMotion}', which "
                    + "would be discarded at bake — something that cannot be fought never gets to throw a "
                    + "punch. Tick Attackable, or set Attack Motion back to None.";
            }
            // Same shape as the two above, for the same reason: this field is inert without Attackable.
            if (!attackable && standsGround)
            {
                return $"cannot be attacked but is set to stand its ground, which would be discarded at "
                    + "bake — something that cannot be fought never gets provoked, and it already stands still. "
                    + "Tick Attackable, or untick Stands Ground.";
            }
            if (!attackable && aggroRangeMetres > 0f)
            {
                return $"cannot be attacked but has an aggro range of {aggroRangeMetres}m, which "
                    + "would be discarded at bake — something that cannot be fought cannot start a fight "
                    + "either. Tick Attackable, or set Aggro Range back to 0.";
            }
            if (!attackable && ralliesCamp)
            {
                return $"cannot be attacked but is set to rally its camp, which would be discarded at "
                    + "bake — something that cannot be fought never fights, so it never calls anybody. "
                    + "Tick Attackable, or untick Rallies Camp.";
            }
            if (!attackable && hearingRangeMetres > 0f)
            {
                return $"cannot be attacked but has a hearing range of {hearingRangeMetres}m, which "
                    + "would be discarded at bake. Tick Attackable, or set Hearing Range back to 0.";
            }
            // Any negative value is rejected outright, because 0 already has a meaning for each of
            // these fields. The check also runs for non-attackable definitions, but by this point
            // the combat fields have already been refused for them.
            if (maxDamage < 0 || minDamage < 0 || attackRangeMetres < 0f
                || attackIntervalSeconds < 0f || leashRangeMetres < 0f || aggroRangeMetres < 0f || hearingRangeMetres < 0f)
            {
                return "has a negative combat number on it. 0 already means \"the default\" for reach, interval "
                    + "and leash, \"does not hit back\" for the maximum damage, \"the same as the maximum\" for the "
                    + "minimum, \"starts no fights\" for the aggro range and \"hears nothing\" for the hearing range, "
                    + "so there is nothing a negative could mean.";
            }
            // Min 0 with any max passes, because 0 means "flat at the maximum". For example, 3
            // with a max of 5 passes, but 6 with a max of 5 fails.
            if (minDamage > maxDamage)
            {
                return $"has a minimum damage of {minDamage} above its maximum of {maxDamage}. "
                    + "Leave the minimum at 0 for something that hits for a flat number.";
            }
            // The specials are cleaned once here and that cleaned list is used by the checks
            // below. A list made up only of None entries therefore counts as no specials.
            var specialsNow = BuildSpecials();
            if (!attackable && specialsNow != null)
            {
                return "cannot be attacked but has special attacks set, which would be discarded at "
                    + "bake — something that cannot be fought never gets to fight back. Tick Attackable, "
                    + "or empty the Specials list.";
            }
            // Counts the cleaned entries, so None rows do not count towards the four.
            if (specialsNow != null && specialsNow.Length > 4)
            {
                return $"lists {specialsNow.Length} special attacks, more than the "
                    + "4 the definition file carries. The extras "
                    + "would be dropped at bake, so shorten the cycle rather than letting the baker choose.";
            }
            // A wind-up that lands for nothing still freezes the creature for its whole reach, and does
            // exactly as much good for anybody it catches — a cone nobody is standing in is simply a
            // pause. Refusing here rather than warning keeps "this is a practice dummy" as a single
            // number to zero rather than a mode that has to be remembered.
            if (attackable && maxDamage <= 0 && specialsNow != null)
            {
                // Spin is the only special allowed on a creature that deals no damage. Any other
                // special fails, and the first one found is the one named.
                for (int i = 0; i < specialsNow.Length; i += 1)
                {
                    if (specialsNow[i] != EntitySpecial.SpinMove)
                    {
                        return $"has a {specialsNow[i]} special attack but does no damage, so the wind-up "
                            + "would always land for nothing. Give it a Max Damage, or drop that special from "
                            + "the list for a punching bag that follows you about.";
                    }
                }
            }

            // Drops are checked after combat, so a non-attackable definition with both combat
            // numbers and drops is reported for the combat numbers first.
            string dropsProblem = ValidateDrops();
            if (dropsProblem != null) return dropsProblem;

            // Checked last, so any earlier problem is reported before this one. Having neither a
            // prefab nor a billboard is allowed and draws a placeholder.
            if (prefab != null && billboard != null)
            {
                return "has both a prefab and a billboard, and only one of them can be drawn. Clear "
                    + "the billboard now that the model exists, or clear the prefab to keep prototyping with "
                    + "the picture.";
            }

            return null;
        }

        /// <summary>
        /// The client addresses a drop table positionally — slot N all the way from the creature to the
        /// floor marker — so blanking the item on the middle row has to collapse the others up rather
        /// than leaving a slot the build drops on the floor.
        /// </summary>
        private string ValidateDrops()
        {
            // No drops at all is fine, whether or not the definition is attackable.
            if (drops == null || drops.Length == 0) return null;
            if (!attackable)
            {
                return "cannot be attacked but has a drop table, which would be discarded at "
                    + "bake — something that cannot be killed never gets to drop anything. Tick Attackable, "
                    + "or clear the drops.";
            }
            // A creature's drop table is capped at 8 rows.
            return ValidateTableRows(drops, "drops", "drop rows", 8);
        }

        /// <summary>
        /// Refuses the things the bake would discard rather than leaving them to be found out as a
        /// creature that never drops — which is not distinguishable, in the hand, from one whose table
        /// was tuned down to nothing.
        /// </summary>
        protected static string ValidateTableRows(DropEntry[] rows, string verb, string rowsName, int max)
        {
            if (rows == null || rows.Length == 0) return null;
            // The row limit counts every row, including ones switched off by having no item. A
            // table of 9 rows with one blanked row still fails with a limit of 8.
            if (rows.Length > max)
            {
                return $"has {rows.Length} {rowsName}, more than the {max} the definition file "
                    + "carries. A row can drop a stack, so combine them rather than adding more.";
            }
            for (int i = 0; i < rows.Length; i += 1)
            {
                var row = rows[i];
                // A row with no item is skipped before any other check, so its chance and
                // quantities can hold anything.
                if (row == null || row.item == null) continue;
                if (row.item.Id <= 0)
                {
                    return $"{verb} '{row.item.name}', which has no id yet. Run "
                        + "Glimgoria > Assign Missing Definition Ids.";
                }
                // This repeats the inspector's 0 to 1000 range, because a value set outside the
                // inspector is not clamped by it.
                if (row.chance < 0 || row.chance > 1000)
                {
                    return $"{verb} '{row.item.DisplayName}' with a chance of {row.chance}, which is "
                        + "not out of 1000. Use "
                        + "1000 for always and 0 to switch the "
                        + "row off.";
                }
                if (row.maxQuantity < 1)
                {
                    return $"{verb} {row.maxQuantity} of '{row.item.DisplayName}', which is nothing. "
                        + "Give it a real quantity, or clear the item to switch the row off.";
                }
                // Minimum 0 means "the same as the maximum", so 0..3 passes, 2..3 passes, and 4..3
                // fails.
                if (row.minQuantity < 0 || row.minQuantity > row.maxQuantity)
                {
                    return $"{verb} {row.minQuantity}..{row.maxQuantity} of "
                        + $"'{row.item.DisplayName}', which is not a range. Leave the minimum at 0 "
                        + "for a row that always drops the same number.";
                }
                // A non-stackable item may only drop one at a time. This is checked after the
                // quantities, so a row that is both not a range and over one of a non-stacking
                // item is reported as not a range.
                if (row.maxQuantity > 1 && !row.item.Stackable)
                {
                    return $"{verb} up to {row.maxQuantity} of '{row.item.DisplayName}', which does "
                        + "not stack — one thing on the floor would hold all of them and need that many free bag "
                        + "slots to pick up. Drop one, or make the item stackable.";
                }
            }
            return null;
        }

        /// <summary>
        /// Notices that two numbers, each fine on its own, make a bad pair. null when there is nothing
        /// to say.
        /// </summary>
        public virtual string Warn()
        {
            // Like Validate, Warn stops at the first pair it finds. Unlike Validate, the result
            // does not block the bake.
            if (RespawnTicks > 0 && !attackable)
            {
                return $"respawns after {respawnSeconds}s but cannot be attacked, so nothing in "
                    + "the game can remove it and the timer will never run. Tick Attackable, or set the "
                    + "respawn back to 0.";
            }
            // Only an explicitly authored leash triggers this. A leash left at 0 resolves to the
            // default and is not mentioned.
            if (standsGround && attackable && leashRangeMetres > 0f)
            {
                return $"stands its ground but has a leash range of {leashRangeMetres}m on it. "
                    + "Nothing can drag a creature that never walks, so that number will not come into play. "
                    + "Set it back to 0, or untick Stands Ground for one that chases.";
            }
            // Compares against the resolved leash, so an aggro range of 25 with the leash left at
            // 0 warns against the default. Creatures that stand their ground are left out because
            // they never walk off from home.
            if (attackable && !standsGround && aggroRangeMetres > 0f && aggroRangeMetres > ResolvedLeashRangeMetres)
            {
                return $"has an aggro range of {aggroRangeMetres}m but is only leashed to "
                    + $"{ResolvedLeashRangeMetres}m from where it spawns" + (leashRangeMetres > 0f ? string.Empty : " (the default)") + ". "
                    + "It only watches for people while it is inside its leash, so what you will see is a creature "
                    + "that spots somebody, takes one step, finds it is already too far from home and gives up — "
                    + "repeatedly. Bring the aggro range under the leash, or raise the leash.";
            }
            // A hearing range of 0 never warns, because the resolved leash is always above it.
            if (attackable && hearingRangeMetres > ResolvedLeashRangeMetres)
            {
                return $"has a hearing range of {hearingRangeMetres}m but is only leashed to "
                    + $"{ResolvedLeashRangeMetres}m from where it spawns" + (leashRangeMetres > 0f ? string.Empty : " (the default)") + ". "
                    + "It ignores any noise past its leash, so the rest of that range does nothing. Bring the "
                    + "hearing range under the leash, or raise the leash. (A creature in a camp is leashed from "
                    + "the camp's edge and can ignore this.)";
            }
            // Behaviour is read here, so every subclass must be able to supply it while in the
            // editor.
            if (attackable && hearingRangeMetres > 0f
                && Behaviour != EntityBehaviour.Wander && Behaviour != EntityBehaviour.Roam)
            {
                // Warned rather than refused: a creature that does not wander still goes to look at a
                // noise, it simply does not walk back afterwards.
                return $"hears mining from {hearingRangeMetres}m but does not wander, so once it "
                    + "has gone to look at a noise it will stay wherever it ended up rather than going back. "
                    + "Make it a wandering creature, or set Hearing Range back to 0.";
            }
            return null;
        }
    }
}
