using System.Globalization;

namespace GameCore;

/// <summary>
/// One entry of a character sheet: a name, how it is worked out, and a sentence about it.
/// </summary>
public readonly struct SheetEntry
{
    public SheetEntry(string name, StatLine[] lines, string text)
    {
        Name = name ?? string.Empty;
        Lines = lines ?? System.Array.Empty<StatLine>();
        Text = text ?? string.Empty;
    }

    /// <summary>What the entry is called.</summary>
    public string Name { get; }

    /// <summary>How it is worked out.</summary>
    public StatLine[] Lines { get; }

    /// <summary>One sentence of description.</summary>
    public string Text { get; }
}

/// <summary>
/// What a character sheet shows, worked out a way that can be read aloud.
/// </summary>
public static class CharacterSheet
{
    /// <summary>The three bars, as the panel names them.</summary>
    public const string HealthName = "Health";
    public const string EnergyName = "Energy";
    public const string ManaName = "Mana";

    /// <summary>The two hits a character might have — combat is physical or it is spell.</summary>
    public const string AttackDamageName = "Attack damage";
    public const string SpellDamageName = "Spell damage";

    /// <summary>
    /// Each shown skill's name and level. The <i>base</i> is 1.
    /// </summary>
    public static string LevelsText(SkillSet skills)
    {
        string[] parts = new string[LevelsShown.Length];
        // Levels are read through LevelOf, so a missing skill set or a level below one prints as
        // 1.
        for (int i = 0; i < LevelsShown.Length; i++) parts[i] = Skill.DisplayName(LevelsShown[i]) + " " + LevelOf(skills, LevelsShown[i]).ToString(CultureInfo.InvariantCulture);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The range a hit rolls between.
    /// </summary>
    public static string RollText(in AttackProfile profile)
        => "rolls " + RollRange(in profile);

    /// <summary>The maximum health, from the same calculation a fight uses.</summary>
    public static int MaxHealth(SkillSet skills, EquipmentStats worn) => CombatRules.MaxHealthFor(skills, worn);

    /// <summary>The health bar — <b>the amount and what it is made of</b>, never what is left of it.</summary>
    public static SheetEntry Health(SkillSet skills, EquipmentStats worn)
    {
        // Health adds 5 per Constitution level past the first and 5 per gear point; at level 10
        // with 4 from gear that is 100 + 45 + 20 = 165.
        int constitution = LevelOf(skills, SkillId.Constitution);

        return new SheetEntry(
            HealthName,
            new[]
            {
                new StatLine("Base", Number(CombatRules.BaseMaxHealth)),
                new StatLine(Skill.DisplayName(SkillId.Constitution) + " " + Number(constitution), Plus(CombatRules.HealthPerConstitutionLevel * (constitution - 1))),
                new StatLine("From gear", Plus(CombatRules.HealthPerConstitutionLevel * worn.Constitution)),
            },
            "Your maximum health. Once you have been out of a fight for " + Number(5) + " seconds, it comes back " + Number(CombatRules.HealthRegenPerSecond) + " a second.");
    }

    /// <summary>The energy bar — the cap only, since energy is empty until a fight fills it and nothing sits in it meanwhile.</summary>
    public static SheetEntry Energy() => new SheetEntry(
        EnergyName,
        new[] { new StatLine("Cap", Number(Abilities.EnergyMax)) },
        "Built up by fighting and spent on melee abilities.");

    /// <summary>
    /// The mana bar — its base and what Arcana adds.
    /// </summary>
    public static SheetEntry Mana(SkillSet skills)
    {
        // Mana adds 5 per Arcana level past the first; level 1 adds nothing and shows +0.
        int arcana = LevelOf(skills, SkillId.Arcana);

        return new SheetEntry(
            ManaName,
            new[]
            {
                new StatLine("Base", Number(CombatRules.BaseMana)),
                new StatLine(Skill.DisplayName(SkillId.Arcana) + " " + Number(arcana), Plus(CombatRules.ManaPerArcanaLevel * (arcana - 1))),
            },
            "Spent on spells and restored by resting.");
    }

    /// <summary>
    /// One of the two damages. The source line names <b>whoever is supplying the base</b> — the weapon, and
    /// where there is no weapon, what the profile itself says.
    /// </summary>
    public static SheetEntry Damage(in AttackProfile profile, EquipmentStats worn, GearDef weapon, bool spell)
    {
        bool magic = profile.DealsMagicDamage;

        // Magic profiles fall back to "No staff" and physical ones to "Bare hands" when no weapon,
        // or a weapon that does not supply this kind of base, is held.
        string source =
            weapon != null && CombatRules.WeaponSuppliesBase(weapon, magic) ? weapon.DisplayName
            : magic ? "No staff"
            : "Bare hands";

        // Magic damage scales with MagicDamage and physical with Strength, matching the two
        // multipliers shown on those stats' own entries.
        StatId scaler = magic ? StatId.MagicDamage : StatId.Strength;
        int power = worn[scaler];

        System.Collections.Generic.List<StatLine> lines = new();
        lines.Add(new StatLine(source, Number(profile.BaseDamage)));
        lines.Add(new StatLine(Stats.DisplayName(scaler) + " " + Number(power), Multiplier(power)));
        lines.Add(new StatLine("Roll", RollRange(in profile)));

        return new SheetEntry(
            spell ? SpellDamageName : AttackDamageName,
            lines.ToArray(),
            spell ? "The damage of your spells." : "The damage of your ordinary attack.");
    }

    /// <summary>
    /// Accuracy comes from the swing profile, which already includes the combat skill; every other
    /// stat is the worn total.
    /// </summary>
    public static int Value(StatId stat, EquipmentStats worn, in AttackProfile swing)
        => stat == StatId.Accuracy ? swing.Accuracy : worn[stat];

    /// <summary>
    /// One of the eight stats. Accuracy is the total that lands the swing — combat skill and what is worn.
    /// </summary>
    public static SheetEntry Stat(StatId stat, EquipmentStats worn, SkillSet skills, in AttackProfile swing)
    {
        int power = worn[stat];

        StatLine[] lines = stat switch
        {
            StatId.Strength => new[] { new StatLine("From gear", Number(power)), new StatLine(AttackDamageName, Multiplier(power)) },
            StatId.MagicDamage => new[] { new StatLine("From gear", Number(power)), new StatLine(SpellDamageName, Multiplier(power)) },
            StatId.Accuracy => new[]
            {
                new StatLine(Skill.DisplayName(swing.CombatSkill) + " level " + Number(LevelOf(skills, swing.CombatSkill)), Number(LevelOf(skills, swing.CombatSkill) * 2)),
                new StatLine("From gear", Number(power)),
                new StatLine("Total", Number(swing.Accuracy))
            },
            StatId.Agility => new[] { new StatLine("From gear", Number(power)), new StatLine("Critical chance", Percent(CombatRules.CritChanceFor(power))), new StatLine("A critical blow", "×" + Decimal(CombatRules.CritMultiplier)) },
            StatId.Protection => new[] { new StatLine("From gear", Number(power)), new StatLine("Off every melee blow", Percent(CombatRules.MitigationFraction(power))) },
            StatId.MagicResist => new[] { new StatLine("From gear", Number(power)), new StatLine("Off every magic blow", Percent(CombatRules.Share(power, 10))) },
            StatId.Constitution => new[] { new StatLine("From gear", Number(power)), new StatLine(HealthName, Plus(power * CombatRules.HealthPerConstitutionLevel)) },
            _ => new[] { new StatLine("From gear", Number(power)) }
        };

        return new SheetEntry(Stats.DisplayName(stat), lines, Describe(stat));
    }

    public static string Describe(StatId stat) => stat switch
    {
        StatId.Strength => "Increases your physical damage.",
        StatId.MagicDamage => "Increases your magic damage.",
        StatId.Accuracy => "Makes your hits land closer to full damage.",
        StatId.Agility => "Your chance to land a critical hit.",
        StatId.Defence => "Makes the hits you take land weaker.",
        StatId.Protection => "Reduces the physical damage you take.",
        StatId.MagicResist => "Reduces the magic damage you take.",
        StatId.Constitution => "Increases your maximum health.",
        _ => string.Empty,
    };

    private static int LevelOf(SkillSet skills, SkillId skill)
    {
        // A null skill set or SkillId.None reads as level 1, and any lower level is raised to 1,
        // so the per-level bonuses never go negative.
        int level = skills == null || skill == SkillId.None ? 1 : skills.LevelOf(skill);
        return level < 1 ? 1 : level;
    }

    private static string RollRange(in AttackProfile profile)
        => profile.MinDamage == profile.MaxDamage ? Number(profile.MaxDamage) : Number(profile.MinDamage) + "–" + Number(profile.MaxDamage);

    /// <summary>A stat's damage multiplier.</summary>
    private static string Multiplier(int power) => "×" + Decimal(1f + CombatRules.Share(power, CombatRules.StrengthHalfPoint));

    /// <summary>
    /// Invariant culture keeps the readout the same on every machine; N0 adds thousands separators.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.InvariantCulture);
    private static string Plus(int value) => "+" + Number(value);
    private static string Decimal(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// A fraction as a <b>percent</b>, from the same calculation a fight rolls against. Rounded rather than truncated.
    /// </summary>
    private static string Percent(float share) => System.Math.Round(share * 100f, System.MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The levels the sheet prints, in this order.
    /// </summary>
    public static readonly SkillId[] LevelsShown =
    {
        SkillId.Attack,
        SkillId.Arcana,
        SkillId.Constitution,
    };
}
