using GameCore;
using UnityEngine;
using UnityEngine.Serialization;

namespace GameClient
{
    /// <summary>
    /// Authoring source for a piece of gear — armour, a weapon, a ring.
    ///
    /// Gear is a real tradable item to the Merchant contract: it is in a bag, it stacks to
    /// one, it has an <see cref="ItemDefAsset.InspectText"/>. What it adds on top is an
    /// <see cref="EquipSlot"/> and a protection figure, and — per the brief — it has NO icon
    /// of its own, since the client will one day draw it on the body. Until then the bag
    /// shows its name, which is honest: nothing here knows what a sword looks like.
    ///
    /// <see cref="Protection"/> is authored and
    /// carried through to the character sheet because designers want to balance gear
    /// against it now; nothing reads it until there is combat to reduce.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Gear", fileName = "NewGear")]
    public class GearDefAsset : ItemDefAsset
    {
        [Tooltip("Where this goes on the character. A piece of gear that goes nowhere is not " +
                 "gear — the baker refuses None rather than shipping something nothing can equip.")]
        [SerializeField] private EquipSlot slot = EquipSlot.Helmet;

        [Tooltip("How much damage this is meant to keep off, once there is any. Summed across " +
                 "the worn set and shown on the character sheet; nothing reads it yet, because " +
                 "there is no combat.")]
        [SerializeField] private int protection;

        [Tooltip("What this WEAPON hits for, before anything scales it. Leave it 0 on armour — this " +
                 "is the one number in the game that adds damage directly, and it is read off the weapon " +
                 "slot alone. Everything worn multiplies it through Strength (or Magic Damage for a weapon " +
                 "whose class trains Arcana), so a chestplate makes your swing harder without ever adding " +
                 "to it.\n\n" +
                 "0 on a weapon means \"whatever a fist does\", which is what makes a fishing rod a rod " +
                 "rather than a bad sword.\n\n" +
                 "Author it against DPS, not in isolation: the swing interval is not priced in anywhere, so " +
                 "a fast weapon with the same number here is strictly better. The validator checks " +
                 "damage/interval and says so.")]
        [FormerlySerializedAs("damage")] [FormerlySerializedAs("maxDamage")] [FormerlySerializedAs("attackDamage")]
        [SerializeField] private int weaponDamage;

        [Tooltip("Which family this belongs to, and therefore what abilities wearing it grants. A " +
                 "bronze and a steel dagger point at the same class and get the same abilities while " +
                 "dealing different damage. Optional — most armour grants nothing.")]
        [SerializeField] private GearClassDefAsset gearClass;

        [Tooltip("What wearing this looks like on a body. Leave it empty for gear nobody can " +
                 "see — a weapon, a ring, and every piece of armour authored before this field " +
                 "existed. Which garment it covers comes from the piece itself, not from the slot " +
                 "above, so a piece authored for the head goes on the head whatever this is worn in.")]
        [SerializeField] private AppearancePieceDefAsset appearancePiece;

        [Tooltip("Whether wearing this hides the character's hair. Tick it for a closed helm and leave it "
                 + "clear for a circlet, a bandana or anything worn on top of hair. It is per piece rather "
                 + "than per class on purpose — a bronze helm and a steel helm can reasonably disagree, "
                 + "because this is a fact about the shape of the model. Hair has its own garment, so gear "
                 + "cannot replace it and this is the only way to hide it.")]
        [SerializeField] private bool hidesHair;

        [Tooltip("Whether wearing this hides the character's face — the eyes, brow and mouth, which the "
                 + "body draws as a mesh of its own on the front of the head. Tick it for a closed great "
                 + "helm, whose visor would otherwise have a nose through it, and leave it clear for "
                 + "anything open-faced. Per piece for the same reason as Hides Hair. The head itself is "
                 + "never hidden — a helm encloses it.")]
        [SerializeField] private bool hidesFace;

        [Header("Stats")]
        // Three kinds of number here, and the split between them is the whole design of the
        // system, so it is worth stating once rather than in each tooltip:
        //
        //   • DAMAGE lives on the weapon alone (weaponDamage, above) and is never summed. A helmet must
        //     not make a sword hit harder, and nobody reads a sixteen appended to a thirty-four.
        //   • SCALING stats live on armour as well. Summed across the worn set, then put through a
        //     curve once — so six pieces averaging seven strength multiply a hit by about 1.14, which
        //     is where "a full set makes a meaningful difference" comes from, while still costing the
        //     bearer five attention slots.
        //   • AVOIDANCE caps near the top of its range, which is what keeps a walking wall from
        //     happening: past a point another point of defence is worth almost nothing.

        [Tooltip("Multiplies physical weapon damage. Summed across the worn set and then put through "
                 + "a curve, so it is NOT added to your max hit: the weapon is the only thing that adds "
                 + "damage directly, and everything worn scales it. That is why the numbers here can be "
                 + "large and legible without inflating what a blow is worth. Read by nothing until the "
                 + "stage that turns the multiply on.")]
        [SerializeField] private int strength;

        [Tooltip("Strength for magic weapons — anything whose gear class trains Arcana. Same "
                 + "curve, same constant. A robe that is good at magic and bad at melee is the whole "
                 + "reason these are two stats rather than one.")]
        [SerializeField] private int magicDamage;

        [Tooltip("How consistently your blows land. Weighed against the target's Defence to set the "
                 + "FLOOR of your damage roll — there are no misses in this game, so being outmatched "
                 + "means chipping rather than swinging at air. Worth nothing against something weak and "
                 + "everything against something strong.")]
        [SerializeField] private int accuracy;

        [Tooltip("The other side of Accuracy: how consistently blows land on you. Lowers the floor of an "
                 + "attacker's roll.")]
        [SerializeField] private int defence;

        [Tooltip("Critical hit chance, through the same curve as everything else — so a big number here is "
                 + "not a big percentage. Read by nothing until crits land.")]
        [SerializeField] private int agility;

        [Tooltip("Mitigates magic blows, the way Protection mitigates physical ones. Nothing in the game "
                 + "deals magic damage to a player yet, so this is a stat with nothing to resist until a "
                 + "creature is authored that does.")]
        [SerializeField] private int magicResist;

        [Tooltip("Adds max health, on top of what your Constitution LEVEL gives you. Five health a point, "
                 + "the same as a level. Note it does not count toward a Requires Skill gate — gear never "
                 + "opens the door it is behind.")]
        [SerializeField] private int constitution;

        [Header("Requirement")]
        [Tooltip("Which skill a character must have a level in to put this on, or "
                 + "None for a piece anybody may wear — which is almost everything. The "
                 + "first thing a combat level has ever refused anybody, and the gate "
                 + "the game's progression hangs on: a level grants permission to wear "
                 + "the thing that carries the abilities. Listed on that skill's "
                 + "compendium page automatically, because the page is a view of the "
                 + "gates.")]
        [SerializeField] private SkillId requiresSkill = SkillId.None;

        [Tooltip("The level that skill must be at. 1 is a real answer and not a way of "
                 + "saying 'no requirement': it refuses nobody, but it says this is "
                 + "where the skill starts and puts the piece on the page. Clear the "
                 + "skill above for no gate.")]
        [SerializeField] private int requiresLevel = 1;

        [Header("Weapon")]
        [Tooltip("How far this reaches beyond the two bodies involved, in metres. "
                 + "Leave it at 0 for 'whatever a bare fist does', which is what "
                 + "every piece of armour should hold — this is read off the weapon "
                 + "slot alone and is never summed, because a helmet's reach added to "
                 + "a sword's describes nothing.")]
        [SerializeField] private float attackRange;

        /// <summary>
        /// The value is converted to ticks at 20 a second. For example, 1.5 s becomes 30 ticks,
        /// 0.03 s rounds to 1 tick, and 0.01 s would round to 0 but is lifted to the 1-tick floor.
        /// Only a value of 0 or below keeps the fist's speed.
        /// </summary>
        [Tooltip("Seconds between swings while holding this. 0 means a fist's. "
                 + "Read off the weapon slot alone, like the reach: two pieces of "
                 + "armour that each shortened this would stack into a character "
                 + "swinging every tick.")]
        [SerializeField] private float attackInterval;

        [Header("Fishing rod")]
        [Tooltip("Read only when this piece's gear class is a Fishing Rod. How much likelier this rod makes "
                 + "FINER fish, as a percentage — fine and pristine fish get all of it, a trophy only a tenth "
                 + "of it, an ordinary fish none. It only helps fish you can first catch at or below this "
                 + "rod's own Requires Level, so a level-10 rod is the rod for fish up to 10 and does nothing "
                 + "further up the skill. It never changes how a fish fights. 0 for the basic rod.")]
        [Min(0)]
        [SerializeField] private int finerFishPercent;

        /// <summary>The band of damage per second a weapon is expected to sit in. It exists to make
        /// an outlier visible in <see cref="Warn"/> rather than to make one inexpressible; the floor
        /// catches a damage number copied between weapons with the interval forgotten.</summary>
        private const float MinWeaponDps = 2.5f;
        /// <summary>
        /// The band is in damage per second. For example, 10 damage every 1.5 s is 6.7 dps, which
        /// is inside, while 10 every 1.0 s is 10 dps, which is over.
        /// </summary>
        private const float MaxWeaponDps = 7.0f;

        public EquipSlot Slot => slot;

        /// <summary>
        /// The tool kind comes from the class alone, so a piece with no class is never a tool,
        /// whatever else it sets.
        /// </summary>
        public ToolKind Tool => gearClass == null ? ToolKind.None : gearClass.Tool;
        public int Protection => protection;
        public int WeaponDamage => weaponDamage;
        public GearClassDefAsset GearClass => gearClass;
        public AppearancePieceDefAsset AppearancePiece => appearancePiece;

        /// <summary><see cref="SkillRequirement.None"/> when no skill is named, rather than a
        /// requirement on a None skill.</summary>
        public SkillRequirement Requires =>
            requiresSkill == SkillId.None
                ? SkillRequirement.None
                : new SkillRequirement(requiresSkill, requiresLevel);

        /// <summary>
        /// Zero means a bare fist's reach. It is read off the weapon slot only and is never summed
        /// across the worn set.
        /// </summary>
        public float AttackRange => attackRange;

        /// <summary>The authored seconds converted to what the sim uses: whole fixed-timestep
        /// ticks, twenty to the second. Converted once, at authoring, rather than at every swing — the sim has no
        /// floats to lose in the conversion back, so this is where the rounding is allowed to
        /// happen. 0 is kept as 0: "a fist's speed" is an answer, not an unset field.</summary>
        public int AttackSwingTicks =>
            attackInterval <= 0f
                ? 0
                : Mathf.Max(1, Mathf.RoundToInt(attackInterval * SimConstants.TickRate));

        public override ItemDef ToCoreDef()
        {
            // Everything the class supplies falls back to a neutral value when gearClass is null:
            // no abilities, no animation, no combat skill and no tool. Armour with no class
            // therefore grants nothing.
            return new GearDef(Id, Key, DisplayName, slot, protection, weaponDamage, IconKey, InspectText,
                GroundPrefabKey, attackRange, AttackSwingTicks, Value,
                // An ungeared weapon says nothing, which is what every piece of armour
                // should say as well — this lives on the weapon slot alone.
                grantedAbilityIds: gearClass == null ? null : gearClass.AbilityIds(),
                attackAnimation: gearClass == null ? AttackAnimation.None : gearClass.AttackAnimation,
                combatSkill:     gearClass == null ? SkillId.None : gearClass.CombatSkill,
                appearancePieceId: appearancePiece == null ? 0 : appearancePiece.Id,
                hidesHair: hidesHair,
                hidesFace: hidesFace,
                requires: Requires,
                stats: new EquipmentStats
                {
                    Strength   = strength,
                    MagicDamage = magicDamage,
                    Accuracy   = accuracy,
                    Agility    = agility,
                    Defence    = defence,
                    MagicResist = magicResist,
                    Constitution = constitution,
                },
                tool: Tool, finerFishPercent: finerFishPercent);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Warnings for mistakes the validator cannot see because the client is fine: a piece
        /// bound to one body is still a legal match, so it ships, and the player is wearing an outfit
        /// drawn for somebody else. A rod bonus with no level to bound it. And a weapon whose swing
        /// speed is priced nowhere in particular.
        /// </remarks>
        public override string Warn()
        {
            // Base warnings come first, and only one warning is returned per call.
            var baseWarning = base.Warn();
            if (baseWarning != null)
            {
                return baseWarning;
            }

            // A Unisex piece draws on every body, so only a single-body cut is worth warning
            // about.
            if (appearancePiece != null && appearancePiece.Cut != PieceCut.Unisex)
            {
                // Any cut other than Feminine is treated as the male case in this message.
                var wearer = appearancePiece.Cut == PieceCut.Female ? "female" : "male";
                return $"points at wardrobe piece '{appearancePiece.name}', which is cut for " +
                       $"{PieceCuts.Label(appearancePiece.Cut)} only — so a {wearer} character wearing this is " +
                       "drawn in whatever they chose underneath, with no sign of it. Fine if this armour is " +
                       $"meant for one body; otherwise set the piece to Unisex and give it a {wearer} prefab.";
            }

            // The rod bonus only applies to fish at or below the rod's Requires Level. With no
            // skill set there is no level for it to bound, so the bonus reaches nothing.
            if (Tool == ToolKind.FishingRod && finerFishPercent > 0
                && requiresSkill == SkillId.None)
            {
                return $"helps finer fish by {finerFishPercent}% but asks for no level, and a rod only " +
                       "helps fish up to its own Requires Level — so this helps nothing in any pond with a " +
                       "level on it. Give it the Fishing level it is the rod for.";
            }

            // Only a weapon with damage is priced. Armour and a 0-damage tool such as a rod are
            // never warned about here.
            if (IsWeapon && weaponDamage > 0)
            {
                // The tick length is the same rate AttackSwingTicks converts by.
                var seconds = AttackSwingTicks > 0 ? AttackSwingTicks * SimConstants.TickDelta : 2f;
                // An interval of 0 prices the swing at 2 s, treated as a fist's. For example, 12
                // damage at fist speed gives 12 / 2 = 6.0 dps, which is inside the band.
                var dps = weaponDamage / seconds;
                if (dps < MinWeaponDps || dps > MaxWeaponDps)
                {
                    return $"does {dps:0.0} damage a second ({weaponDamage} every " +
                           $"{seconds:0.0}s), outside the {MinWeaponDps:0.0}-{MaxWeaponDps:0.0} " +
                           "band every other weapon sits in. Swing speed is priced into nothing, so a fast " +
                           "weapon with the same damage is strictly better — author against damage-per-second " +
                           "and let a slow weapon carry a bigger number. If the interval is 0 this is swinging " +
                           "at fist speed, which is usually the actual mistake.";
                }
            }

            return null;
        }

        private bool IsWeapon => slot == EquipSlot.Weapon;

        /// <inheritdoc/>
        public override string Validate()
        {
            var baseFailure = base.Validate();
            if (baseFailure != null)
            {
                return baseFailure;
            }

            // This is checked before stackability, so a piece with no slot reports that first.
            if (slot == EquipSlot.None)
            {
                return "is gear with no slot, so nothing could ever put it on. Pick one.";
            }

            if (Stackable)
            {
                // Not a style point: the contract keys equipment by (slot, definition id)
                // and the equip path refuses quantities greater than one outright.
                return "is gear and is marked stackable. Gear never stacks: two helmets in one " +
                       "slot cannot both be worn. Untick it.";
            }

            // A wardrobe piece with no id would bake as 0, which is the same value as "no
            // appearance".
            if (appearancePiece != null && appearancePiece.Id <= 0)
            {
                return $"points at wardrobe piece '{appearancePiece.name}', which has no id yet. " +
                       "Run Glimgoria ▸ Assign Missing Definition Ids.";
            }

            // The level is checked only when a skill is named. With no skill, requiresLevel is
            // ignored entirely, whatever it holds.
            if (requiresSkill != SkillId.None
                && (requiresLevel < 1 || requiresLevel > XpCurve.MaxLevel))
            {
                return $"requires {requiresSkill} {requiresLevel}, which is not a level anybody can " +
                       "have. Levels run from 1 to 100.";
            }

            if (weaponDamage < 0)
            {
                return "has negative weapon damage, which is not a weapon that heals — it is a typo.";
            }

            // A bonus on anything that is not a rod is an error here. The rod with no level above
            // is only a warning.
            if (finerFishPercent > 0 && Tool != ToolKind.FishingRod)
            {
                return $"helps finer fish by {finerFishPercent}% and its gear class is not a fishing rod, " +
                       "so nothing reads it. Put it in a class whose Tool is Fishing Rod, or clear the bonus.";
            }

            // Any tool kind, not just a rod, must sit in the Weapon slot.
            if (Tool != ToolKind.None && slot != EquipSlot.Weapon)
            {
                // A tool is held, and only one slot is held, so Amulet and Ring are refused rather than
                // being let to stand in for it.
                return $"is a {ToolKinds.Name(Tool)} in a slot other than the hand, so wearing it would " +
                       "not put it in the hand it is worked with. Put it in the Weapon slot.";
            }

            // The class is validated last. A class shared by many pieces reports its fault through
            // every piece that names it.
            return gearClass == null ? null : gearClass.Validate();
        }
    }
}
