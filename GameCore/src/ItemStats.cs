/*
 * Builds the labelled lines shown for an item. Gear gets its slot, skill requirement, weapon
 * damage, each positive stat in panel order, reach, swing time, trained skill, fishing bonus and
 * granted abilities. Any item with a positive Value then gets a Value line last. When nothing
 * applies, one shared empty array is returned.
 */
using System.Collections.Generic;
using System.Globalization;

namespace GameCore;

// One labelled figure.
public readonly struct StatLine
{
    public StatLine(string name, string value)
    {
        Name = name ?? string.Empty;
        Value = value ?? string.Empty;
    }

    public string Name { get; }
    public string Value { get; }
}

public static class ItemStats
{
    private static readonly StatLine[] None = [];

    public static StatLine[] For(ItemDef? def)
    {
        if (def is null) return None;

        // Six is only the starting capacity; the list grows if gear yields more lines.
        var lines = new List<StatLine>(6);
        if (def is GearDef gear)
        {
            lines.Add(new StatLine("Slot", EquipSlots.Label(gear.Slot)));

            if (!gear.Requires.IsEmpty)
                lines.Add(new StatLine("Requires", $"{Skill.DisplayName(gear.Requires.Skill)} {gear.Requires.Level}"));

            // The "N0" format uses the current culture's digit grouping.
            if (gear.WeaponDamage > 0) lines.Add(new StatLine("Weapon damage", gear.WeaponDamage.ToString("N0")));

            // Walks stats in Stats.All order and skips any value that is zero or negative.
            foreach (var stat in Stats.All)
            {
                var value = gear.Stats[stat];
                if (value > 0) lines.Add(new StatLine(Stats.DisplayName(stat), value.ToString("N0")));
            }

            // Invariant culture keeps a dot as the decimal mark; "0.##" prints 1.5 as "1.5 m" and
            // 2 as "2 m".
            if (gear.AttackRange > 0f) lines.Add(new StatLine("Reach", gear.AttackRange.ToString("0.##", CultureInfo.InvariantCulture) + " m"));
            // Ticks times the seconds per tick give the swing length; if a tick lasted 0.1 s, 6
            // ticks would print "0.6 s".
            if (gear.AttackSwingTicks > 0) lines.Add(new StatLine("Swing", (gear.AttackSwingTicks * SimConstants.TickDelta).ToString("0.0", CultureInfo.InvariantCulture) + " s"));
            if (gear.CombatSkill != SkillId.None) lines.Add(new StatLine("Trains", Skill.DisplayName(gear.CombatSkill)));

            if (gear.IsFishingRod && gear.FinerFishPercent > 0)
            {
                // The cap suffix appears only when the rod has a skill requirement.
                var cap = gear.Requires.IsEmpty
                    ? string.Empty
                    : $" (fish up to {Skill.DisplayName(gear.Requires.Skill)} {gear.Requires.Level})";
                lines.Add(new StatLine("Finer fish", $"+{gear.FinerFishPercent}%{cap}"));
            }

            if (gear.GrantedAbilityIds.Length > 0) lines.Add(new StatLine("Grants", AbilityNames(gear.GrantedAbilityIds)));
        }

        if (def.Value > 0) lines.Add(new StatLine("Value", def.Value.ToString("N0")));

        return lines.Count > 0 ? lines.ToArray() : None;
    }

    // An ability without a name is skipped.
    private static string AbilityNames(AbilityId[] abilities)
    {
        // Names are joined with ", " in the order the ids are listed.
        var names = new List<string>(abilities.Length);
        for (var i = 0; i < abilities.Length; i++)
        {
            var name = Abilities.DisplayName(abilities[i]);
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }

        return string.Join(", ", names);
    }
}
