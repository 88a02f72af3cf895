using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Everything that decides what a blow, a swing, and an exchange are worth: health and mana pools, damage rolls, critical
/// strikes, armour mitigation, reach, facing and fall damage.
/// </summary>
public static class CombatRules
{
    // Health.
    public const int BaseMaxHealth = 100;
    /// <summary>
    /// Each Constitution level above 1 adds this much; level 10 gives 100 + 5 × 9 = 145.
    /// </summary>
    public const int HealthPerConstitutionLevel = 5;

    // Regeneration: nothing at all for `HealthRegenDelayTicks` after harm is taken, then `HealthRegenPerSecond`.
    public const int HealthRegenDelayTicks = 100;
    /// <summary>
    /// Regeneration waits out this many ticks after harm, then heals at `HealthRegenPerSecond`.
    /// </summary>
    public const int HealthRegenPerSecond = 4;

    // Mana, sized off the Arcana level.
    public const int BaseMana = 100;
    /// <summary>
    /// Each Arcana level above 1 adds this much; level 21 gives 100 + 5 × 20 = 200.
    /// </summary>
    public const int ManaPerArcanaLevel = 5;

    /// <summary>The base damage of a physical swing when no weapon supplies one.</summary>
    public const int BaseAttackDamage = 1;

    /// <summary>The base damage of a spell when no weapon supplies one.</summary>
    public const int BaseSpellDamage = 6;

    /// <summary>The power at which a swing's damage is scaled by half again (`ScaleByPower`).</summary>
    public const int StrengthHalfPoint = 25;

    /// <summary>A hand that reaches the target connects for at least this much.</summary>
    public const int MinRollDamage = 1;

    /// <summary>The share of its damage a swing rolls at least, when no accuracy or defence is involved (`MinRollFor`).</summary>
    public const float MinRollShare = 0.6f;

    /// <summary>A roll below this share of the swing's damage is a glance (`IsGlancing`).</summary>
    public const float GlanceShare = 0.6f;

    /// <summary>The range of the floor share when accuracy is weighed against defence (`MinRollFor`).</summary>
    public const float GlanceFloorMin = 0.20f;
    /// <summary>
    /// The floor share climbs from `GlanceFloorMin` toward this value as accuracy outweighs
    /// defence, but never reaches it, since `Share` stays below 1.
    /// </summary>
    public const float GlanceFloorMax = 0.85f;

    /// <summary>How much accuracy every level of the attack skill is worth.</summary>
    public const int AccuracyPerAttackLevel = 2;

    /// <summary>The highest chance of a critical strike that agility can approach.</summary>
    public const float MaxCritChance = 0.25f;

    /// <summary>The agility at which half of `MaxCritChance` is reached.</summary>
    public const int AgilityHalfPoint = 25;

    /// <summary>The bonus on a critical strike's roll.</summary>
    public const float CritMultiplier = 1.5f;

    /// <summary>The Protection at which half of a blow is taken off — `Protection / (Protection + this)`.</summary>
    public const int ProtectionHalfPoint = 10;

    /// <summary>How close a blow has to land to be a blow — a player's hand reaches about this far.</summary>
    public const float UnarmedRange = 1.5f;

    /// <summary>How long the avatar's unarmed swing holds the arms, in ticks.</summary>
    public const int UnarmedSwingTicks = 40;

    /// <summary>What every point of damage a player deals is worth.</summary>
    public const int XpPerDamage = 3;

    /// <summary>What every point of damage a player takes is worth to their Constitution.</summary>
    public const int ConstitutionXpPerDamageTaken = 2;

    /// <summary>The skill a player's bare hands are measured by.</summary>
    public const SkillId UnarmedCombatSkill = SkillId.Attack;

    /// <summary>How long a hit keeps the attacker in the fight, in ticks.</summary>
    public const int EngageTicks = 100;

    /// <summary>How long a mob is kept off the stun, in ticks.</summary>
    public const int StunImmunityTicks = 100;

    /// <summary>The leash range of a mob with no `CombatDef.LeashRange` of its own.</summary>
    public const float DefaultLeashRange = 40f;

    /// <summary>The tallest drop a body lands from without being hurt.</summary>
    public const float SafeFallHeight = 8f;

    /// <summary>The damage for every unit of impact speed above `SafeFallSpeed`.</summary>
    public const float FallDamagePerSpeed = 4f;

    /// <summary>The impact speed of a drop from `SafeFallHeight`.</summary>
    public static readonly float SafeFallSpeed = FallSpeedFromHeight(SafeFallHeight);

    /// <summary>A drawn weapon's arc — ninety degrees either side of straight ahead.</summary>
    public const float AttackArcDegrees = 180f;
    /// <summary>
    /// Half of the full arc, in radians: 180 / 2 degrees is π/2, so a target up to ninety degrees
    /// off the yaw still counts as faced.
    /// </summary>
    private const float HalfAttackArcRadians = AttackArcDegrees / 2 * (float)System.Math.PI / 180f;

    /// <summary>How much mana a body with this Arcana level holds.</summary>
    public static int MaxManaFor(int arcanaLevel)
    {
        // A level below 1 is treated as level 1, so the pool never drops below `BaseMana`.
        if (arcanaLevel < 1) arcanaLevel = 1;
        return BaseMana + ManaPerArcanaLevel * (arcanaLevel - 1);
    }

    /// <summary>A body with no skill set has never trained anything, which is level 1 by definition.</summary>
    public static int MaxManaFor(SkillSet skills) => MaxManaFor(skills == null ? 1 : skills.LevelOf(SkillId.Arcana));

    /// <summary>
    /// The floor without accuracy or defence is `MinRollShare` of the damage, rounded up. For 10
    /// damage that is ceil(6.0) = 6, and for 7 damage ceil(4.2) = 5.
    /// </summary>
    public static int MinRollFor(int attackDamage)
    {
        // Damage of one point or less, including zero or negative, floors at `MinRollDamage`, so
        // the roll range is never inverted below one.
        if (attackDamage <= MinRollDamage) return MinRollDamage;
        int floor = (int)MathF.Ceiling(attackDamage * MinRollShare);
        // The clamp keeps the floor between 1 and the damage itself, so the roll range stays
        // valid.
        return Math.Clamp(floor, MinRollDamage, attackDamage);
    }

    /// <summary>
    /// The least a swing can roll against this target: the better the accuracy against the target's defence, the closer the
    /// floor climbs from `GlanceFloorMin` toward `GlanceFloorMax` of the swing's damage.
    /// </summary>
    public static int MinRollFor(int attackDamage, int accuracy, int targetDefence)
    {
        // If either side has no rating, the plain `MinRollShare` floor applies instead of the
        // glance curve.
        if (targetDefence <= 0 || accuracy <= 0) return MinRollFor(attackDamage);
        if (attackDamage <= MinRollDamage) return MinRollDamage;

        // With equal accuracy and defence, `Share` is 0.5, so the floor share is 0.20 + 0.65 × 0.5
        // = 0.525; at 20 damage the floor is ceil(10.5) = 11.
        float glance = GlanceFloorMin + (GlanceFloorMax - GlanceFloorMin) * Share(accuracy, targetDefence);
        int floor = (int)MathF.Ceiling(attackDamage * glance);
        return Math.Clamp(floor, MinRollDamage, attackDamage);
    }

    /// <summary>Whether a roll against `maxDamage` was a glance.</summary>
    public static bool IsGlancing(int rolled, int maxDamage) => rolled < maxDamage * GlanceShare;

    /// <summary>The chance of a critical strike at this agility.</summary>
    public static float CritChanceFor(int agility) => MaxCritChance * Share(agility, AgilityHalfPoint);

    /// <summary>
    /// Whether this swing is a critical strike. `rng` advances at most once.
    /// </summary>
    public static bool RollsCritical(ref Xorshift32 rng, int agility)
    {
        // With no agility there is no chance, and `rng` is left untouched.
        if (agility <= 0) return false;
        int chance = CritChanceInTenThousand(agility);
        // `rng` advances only when the chance is positive, which keeps the generator's sequence
        // the same for a body that cannot crit.
        return chance > 0 && rng.NextInclusive(1, 10000) <= chance;
    }

    /// <summary>
    /// The crit chance `RollsCritical` rolls against, in hundredths of a percent, rounded.
    /// </summary>
    public static int CritChanceInTenThousand(int agility) => agility <= 0 ? 0 : (int)MathF.Round(CritChanceFor(agility) * 10000f);

    /// <summary>A critical strike's damage — the roll times `CritMultiplier`, never less than the roll itself.</summary>
    public static int ApplyCrit(int rolled)
    {
        // Zero or negative rolls pass through unchanged rather than being multiplied.
        if (rolled <= 0) return rolled;
        // Halves round away from zero: a roll of 3 becomes 4.5, which rounds to 5.
        int crit = (int)MathF.Round(rolled * CritMultiplier, MidpointRounding.AwayFromZero);
        return crit < rolled ? rolled : crit;
    }

    /// <summary>The accuracy rating of a swing measured by `combatSkill`, plus what the worn gear adds.</summary>
    public static int AccuracyFor(SkillSet skills, SkillId combatSkill, EquipmentStats worn)
    {
        // With no skill set, or no combat skill given, the skill counts as level 1.
        int level = skills == null || combatSkill == SkillId.None ? 1 : skills.LevelOf(combatSkill);
        if (level < 1) level = 1;
        // Level 10 with +5 from gear gives 10 × 2 + 5 = 25.
        return level * AccuracyPerAttackLevel + worn.Accuracy;
    }

    /// <summary>`stat / (stat + halfPoint)` — zero when either is not positive.</summary>
    public static float Share(int stat, int halfPoint)
    {
        // Guarding against non-positive inputs also keeps the denominator from being zero or
        // negative.
        if (stat <= 0 || halfPoint <= 0) return 0f;
        return (float)stat / (stat + halfPoint);
    }

    /// <summary>What is left of a blow once `mitigation` has taken its share off — at least one point of a blow that had any.</summary>
    public static int MitigateDamage(int damage, int mitigation)
    {
        if (damage <= 0) return 0;
        if (mitigation <= 0) return damage;
        // Protection 10 takes off half: 7 damage becomes 3.5, which rounds to 4.
        int left = (int)MathF.Round(damage * (1f - Share(mitigation, ProtectionHalfPoint)), MidpointRounding.AwayFromZero);
        // Any positive blow leaves at least one point, however high the Protection.
        return left < 1 ? 1 : left;
    }

    /// <summary>The share of a blow this much Protection takes off.</summary>
    public static float MitigationFraction(int protection) => Share(protection, ProtectionHalfPoint);

    /// <summary>The impact speed of a drop from `height`.</summary>
    public static float FallSpeedFromHeight(float height)
    {
        // A zero or negative height means no impact speed, rather than the square root of a
        // negative number.
        if (height <= 0f) return 0f;
        // Speed grows as the square root of height, so a drop of 8 gives √352 ≈ 18.76.
        return MathF.Sqrt(44f * height);
    }

    /// <summary>The damage of landing at `impactSpeed` — nothing up to `SafeFallSpeed`.</summary>
    public static int FallDamageFor(float impactSpeed)
    {
        // Damage counts only the speed above a safe drop, truncated; 2.5 over the safe speed is 10
        // points.
        float over = impactSpeed - SafeFallSpeed;
        if (over <= 0f) return 0;
        return (int)(over * FallDamagePerSpeed);
    }

    /// <summary>The health pool of a body with this Constitution level.</summary>
    public static int MaxHealthFor(int constitutionLevel)
    {
        // Gear Constitution is added before this clamp, so negative gear stats cannot shrink the
        // pool below `BaseMaxHealth`.
        if (constitutionLevel < 1) constitutionLevel = 1;
        return BaseMaxHealth + HealthPerConstitutionLevel * (constitutionLevel - 1);
    }

    /// <summary>The health pool of a body, its trained Constitution plus what its gear adds.</summary>
    public static int MaxHealthFor(SkillSet skills, EquipmentStats worn)
        => MaxHealthFor((skills == null ? 1 : skills.LevelOf(SkillId.Constitution)) + worn.Constitution);

    /// <summary>A base damage scaled up by power, never below the base itself.</summary>
    public static int ScaleByPower(int baseDamage, int power)
    {
        if (baseDamage <= 0) return 0;
        // At power 25 the base is scaled by 1.5, so 6 becomes 9; power 0 leaves it unchanged.
        int scaled = (int)MathF.Round(baseDamage * (1f + Share(power, StrengthHalfPoint)), MidpointRounding.AwayFromZero);
        return scaled < baseDamage ? baseDamage : scaled;
    }

    /// <summary>A weapon's range plus both combatants' own radii.</summary>
    public static float ReachBetween(float weaponRange, in BodySize attacker, in BodySize target)
        => weaponRange + attacker.Radius + target.Radius;

    /// <summary>Whether `to` is close enough to `from` for a blow of `range` between these two bodies.</summary>
    public static bool IsWithinReach(Vector3 from, in BodySize attacker, Vector3 to, in BodySize target, float range)
    {
        float reach = ReachBetween(range, in attacker, in target);
        // Comparing squared distances avoids a square root; the check is in 3D, so height counts
        // toward reach.
        return Vector3.DistanceSquared(from, to) <= reach * reach;
    }

    /// <summary>The whole-tick travel time of a projectile at `metresPerSecond` — rounded up, and never less than one tick.</summary>
    public static int ProjectileTravelTicks(float metresPerSecond, Vector3 from, Vector3 to)
    {
        // A non-positive speed gives 0 ticks rather than dividing by zero.
        if (metresPerSecond <= 0f) return 0;
        float metres = Vector3.Distance(from, to);
        // The factor 20 converts seconds to ticks, at 20 ticks per second.
        float exact = metres / metresPerSecond * SimConstants.TickRate;
        // The 0.001 slack stops float error from rounding an exact tick count up by one, for
        // example 2.0000002 becoming 3.
        return Math.Max(1, (int)MathF.Ceiling(exact - 0.001f));
    }

    /// <summary>
    /// Whether a blow from `from`, pointing at `yawRadians`, is aimed at `to` within the attack arc.
    /// </summary>
    public static bool IsFacing(Vector3 from, float yawRadians, Vector3 to, in BodySize target)
        => IsFacing(from, yawRadians, to, target, HalfAttackArcRadians);

    /// <summary>
    /// Whether a blow from `from`, pointing at `yawRadians`, is aimed at `to` within `halfArcRadians` either side.
    /// </summary>
    public static bool IsFacing(Vector3 from, float yawRadians, Vector3 to, in BodySize target, float halfArcRadians)
    {
        // Facing is judged on the ground plane (X and Z); height is ignored.
        float dx = to.X - from.X, dz = to.Z - from.Z;
        // A pair standing closer than the target's radius overlap, which overrules the yaw completely.
        if (dx * dx + dz * dz <= target.Radius * target.Radius) return true;
        // `Atan2(dx, dz)` measures yaw from +Z toward +X, and the difference is wrapped before
        // being compared with the half arc.
        return MathF.Abs(Facing.Shortest(MathF.Atan2(dx, dz) - yawRadians)) <= halfArcRadians;
    }

    /// <summary>
    /// A mob's stat block as a blow profile. A body with no combat block deals nothing.
    /// </summary>
    public static AttackProfile EnemyProfileFor(CombatDef combat)
    {
        // A body with no combat block gets a 0–0 profile with unarmed reach and pacing.
        if (combat == null) return new AttackProfile(0, 0, UnarmedRange, UnarmedSwingTicks);
        return new AttackProfile(
            combat.ResolvedMinDamage,
            combat.MaxDamage,
            combat.AttackRange > 0f ? combat.AttackRange : UnarmedRange,
            combat.SwingTicks > 0 ? combat.SwingTicks : UnarmedSwingTicks,
            AttackAnimation.Swing, SkillId.Attack, combat.Accuracy, combat.DamageIsMagic);
    }

    /// <summary>How far an entity is willing to chase — `CombatDef.LeashRange`, or `DefaultLeashRange`.</summary>
    public static float LeashRangeFor(CombatDef combat)
        => combat != null && combat.LeashRange > 0f ? combat.LeashRange : DefaultLeashRange;

    /// <summary>
    /// The profile of a swing with what the body is holding.
    /// </summary>
    public static AttackProfile ProfileFor(Equipment equipment, ItemDefSet items, SkillSet skills)
        => ProfileFor(equipment, items, skills, SkillId.None);

    /// <summary>A cast as its own blow, measured by Arcana rather than by whatever the hands are doing.</summary>
    public static AttackProfile SpellProfileFor(Equipment equipment, ItemDefSet items, SkillSet skills)
        => ProfileFor(equipment, items, skills, SkillId.Arcana);

    /// <summary>
    /// Which profile a given ability is measured by — a spell by `SpellProfileFor`, anything else by the swing.
    /// </summary>
    public static AttackProfile ProfileFor(AbilityId ability, Equipment equipment, ItemDefSet items, SkillSet skills)
        => Abilities.IsSpell(ability) ? SpellProfileFor(equipment, items, skills) : ProfileFor(equipment, items, skills);

    /// <summary>
    /// `forcedSkill` overrides whatever skill the weapon names; only Arcana turns the profile into
    /// magic.
    /// </summary>
    private static AttackProfile ProfileFor(Equipment equipment, ItemDefSet items, SkillSet skills, SkillId forcedSkill)
    {
        bool magic = forcedSkill == SkillId.Arcana;
        int defaultBase = magic ? BaseSpellDamage : BaseAttackDamage;

        // With no equipment there is no gear bonus at all, only the bare base damage.
        if (equipment == null) return AttackProfile.Unarmed(defaultBase, magic);

        EquipmentStats worn = equipment.Totals(items);

        // The animation and the reach are per swing, and paired.
        float range = UnarmedRange;
        int swingTicks = UnarmedSwingTicks;
        AttackAnimation animation = AttackAnimation.Punch;
        var skill = SkillId.Attack;

        // Each of the weapon's fields overrides the unarmed default only when it is set.
        if (TryGetWeapon(equipment, items, out var weapon))
        {
            animation = AttackAnimation.Swing;
            // A weapon's own training is what its accuracy is measured by (`GearDef.CombatSkill`, falling back to Attack).
            if (weapon.CombatSkill != SkillId.None) skill = weapon.CombatSkill;
            if (weapon.AttackRange > 0f) range = weapon.AttackRange;
            if (weapon.AttackSwingTicks > 0) swingTicks = weapon.AttackSwingTicks;
            if (weapon.AttackAnimation != AttackAnimation.None) animation = weapon.AttackAnimation;
        }

        if (forcedSkill != SkillId.None) skill = forcedSkill;

        // Power scales the weapon's base when it supplies one, and the default base otherwise.
        bool magicSkill = skill == SkillId.Arcana;
        // A weapon supplies the base only if its kind matches the skill, so a physical weapon
        // cannot give its damage to a spell.
        if (TryGetWeapon(equipment, items, out var magWeapon) && WeaponSuppliesBase(magWeapon, magicSkill))
            defaultBase = magWeapon.WeaponDamage;
        else
            defaultBase = magicSkill ? BaseSpellDamage : BaseAttackDamage;
        // Strength scales physical swings and `MagicDamage` scales magic ones.
        int power = magicSkill ? worn.MagicDamage : worn.Strength;
        int scaledDamage = ScaleByPower(defaultBase, power);
        int accuracy = AccuracyFor(skills, skill, worn);
        int agility = worn.Agility;

        // Accuracy is carried separately; `FloorAgainst` swaps this floor for the accuracy curve
        // when a target has defence.
        int minRoll = MinRollFor(scaledDamage);
        int maxDamage = scaledDamage;
        return new AttackProfile(minRoll, maxDamage, range, swingTicks, animation, skill, accuracy, magicSkill, agility, defaultBase);
    }

    /// <summary>
    /// Whether a weapon supplies the base damage of a swing of this kind — it has damage of its own, and it is a magic weapon
    /// exactly when the swing is magic.
    /// </summary>
    public static bool WeaponSuppliesBase(GearDef weapon, bool magic)
        => weapon != null && weapon.WeaponDamage > 0 && (weapon.CombatSkill == SkillId.Arcana) == magic;

    /// <summary>The weapon a body is drawing, if it has one.</summary>
    public static bool TryGetWeapon(Equipment equipment, ItemDefSet items, out GearDef weapon)
    {
        weapon = null;
        if (equipment == null || items == null) return false;
        int id = equipment.ItemIdAt(EquipSlot.Weapon);
        // A weapon counts only if the item resolves to a `GearDef`; the assignment inside the
        // condition sets `weapon` only then.
        return id != 0 && items.TryGet(id, out var def) && (weapon = def as GearDef) != null;
    }

    /// <summary>
    /// Whether an entity can be attacked with this option — only the attack option, and only an entity with health to lose.
    /// </summary>
    public static bool AcceptsAgainstEntity(EntityDef def, InteractionOption option, out CombatDef combat)
    {
        combat = null;
        if (def == null || option != InteractionOption.Attack) return false;
        combat = def.Combat;
        // A combat block without positive health cannot be attacked.
        return combat != null && combat.MaxHealth > 0;
    }
}
