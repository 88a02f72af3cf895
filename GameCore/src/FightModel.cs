using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GameCore;

/// <summary>
/// What attacking one foe amounts to — how long it takes, what it costs, and how the exchange is paced.
/// </summary>
public sealed class FoeEstimate
{
    /// <summary>
    /// Construction is internal; the fight model builds these and fills in the values.
    /// </summary>
    internal FoeEstimate(EntityDef def) => Def = def;

    public EntityDef Def { get; }

    /// <summary>The least a swing takes off it.</summary>
    public int YourFloor { get; internal set; }

    /// <summary>The most a swing can take off it.</summary>
    public int YourMax { get; internal set; }

    /// <summary>How often a swing is a critical strike, 0..1.</summary>
    public double YourCritChance { get; internal set; }

    /// <summary>What a swing is worth on average, critical strikes included.</summary>
    public double YourAverageHit { get; internal set; }

    /// <summary>The player's damage per second against it.</summary>
    public double YourDamagePerSecond { get; internal set; }

    /// <summary>How long it takes to go down.</summary>
    public double SecondsToKill { get; internal set; }

    /// <summary>The least a blow from it costs, before armour.</summary>
    public int TheirFloor { get; internal set; }

    /// <summary>The most a blow from it costs, before armour.</summary>
    public int TheirMax { get; internal set; }

    /// <summary>Whether its blows are magic.</summary>
    public bool TheirDamageIsMagic { get; internal set; }

    /// <summary>What a blow from it costs on average, after armour.</summary>
    public double TheirAverageHit { get; internal set; }

    /// <summary>How long one of its swings takes, in seconds.</summary>
    public double TheirSwingSeconds { get; internal set; }

    public double TheirDamagePerSecond { get; internal set; }

    /// <summary>When it goes down.</summary>
    public double DiesAtSecond { get; internal set; }

    /// <summary>What the player takes from it by then.</summary>
    public double DamageToYou { get; internal set; }

    /// <summary>The share of its pace that its specials take up, 0..1.</summary>
    public double TheirPace { get; internal set; }

    /// <summary>How much of this one's time the player spends hurting it, 0..1.</summary>
    public double YourPace { get; internal set; }

    /// <summary>One full rotation of its specials, in seconds.</summary>
    public double CycleSeconds { get; internal set; }

    /// <summary>How many of its blows one rotation of its specials is worth.</summary>
    public double BlowsPerCycle { get; internal set; }

    /// <summary>How long the player stops hitting it in one rotation.</summary>
    public double YourPauseSeconds { get; internal set; }
}

/// <summary>
/// How a fight against a specific set of foes is likely to go, in numbers and as text (`Describe`).
/// </summary>
public sealed class FightEstimate
{
    /// <summary>
    /// 20 ticks per second, the same rate `ProjectileTravelTicks` assumes.
    /// </summary>
    private const float SecondsPerTick = SimConstants.TickDelta;

    internal FightEstimate() { }

    public int Health { get; internal set; }  // The player's own pool.

    /// <summary>The player's own swing.</summary>
    public AttackProfile You { get; internal set; }

    public EquipmentStats Worn { get; internal set; }    // Every worn item's stats, summed.

    /// <summary>Every worn item's name.</summary>
    public IReadOnlyList<string> Wearing { get; internal set; }

    public int AttackLevel { get; internal set; }

    public int ArcanaLevel { get; internal set; }

    public int ConstitutionLevel { get; internal set; }

    /// <summary>The foes which were asked about, in the order they go down.</summary>
    public IReadOnlyList<FoeEstimate> KillOrder { get; internal set; }

    /// <summary>How long until the last of them dies.</summary>
    public double Seconds { get; internal set; }

    /// <summary>How much of the player's own `Health` the whole set costs them in that time.</summary>
    public double DamageTaken { get; internal set; }

    /// <summary>`Health ÷ DamageTaken`: `> 1` means the player survives.</summary>
    public double Margin { get; internal set; }

    /// <summary>`Margin` as a band, which `FightMargin.Describe` puts into words.</summary>
    public MarginBand Band { get; internal set; }

    /// <summary>
    /// The estimate as text, rendered with `InvariantCulture` so the decimal separator does not depend on the OS locale.
    /// </summary>
    public string Describe()
    {
        var sb = new StringBuilder();
        sb.Append("Wearing: ").Append(Wearing.Count == 0 ? "nothing" : string.Join(", ", Wearing))
            .Append(Format("   (Attack {0}, Arcana {1}, Constitution {2})", AttackLevel, ArcanaLevel, ConstitutionLevel)).AppendLine();
        // The crit share is shown as a percentage: hundredths of a percent divided by 100.
        sb.Append(Format("  Health {0}. You hit {1}–{2} {3}every {4:0.0#} s, Accuracy {5}, {6:0.#}% crit. Protection {7}, Magic Resist {8}, Defence {9}.", Health, You.MinDamage, You.MaxDamage, You.DealsMagicDamage ? "magic " : "", You.SwingTicks * (double)SecondsPerTick, You.Accuracy, CombatRules.CritChanceInTenThousand(You.Agility) / 100d, Worn.Protection, Worn.MagicResist, Worn.Defence)).AppendLine();
        for (int i = 0; i < KillOrder.Count; i++)
        {
            var f = KillOrder[i];
            // This reads `Def.Combat` without a null check, so every foe listed must have a combat
            // block.
            sb.Append(Format("  {0}. {1} ({2} hp): you hit it {3}–{4}, avg {5:0.0}, dead in {6:0.0} s. It hits you {7}–{8}{9} before armour, avg {10:0.0} after, every {11:0.0#} s. Alive until {12:0.0} s, costs you {13:0}.", i + 1, f.Def.DisplayName, f.Def.Combat.MaxHealth, f.YourFloor, f.YourMax, f.YourAverageHit, f.SecondsToKill, f.TheirFloor, f.TheirMax, f.TheirDamageIsMagic ? " magic" : "", f.TheirAverageHit, f.TheirSwingSeconds, f.DiesAtSecond, f.DamageToYou));
            sb.AppendLine();
            // Only foes with a list of specials get the dodge line.
            if (f.Def.Combat.Specials != null)
            {
                sb.Append(Format("     Every special dodged ({0}): {1:0.#} of its blows in every {2:0.0} s, {3:0%} of its pace", NamesOf(f.Def.Combat.Specials), f.BlowsPerCycle, f.CycleSeconds, f.TheirPace));
                if (f.YourPauseSeconds > 0d)
                    sb.Append(Format(", and you stop hitting it for {0:0.0} s of them", f.YourPauseSeconds));
                sb.Append('.').AppendLine();
            }
        }
        sb.Append(Format("Pull: {0:0} s, you take {1:0} of {2}: margin {3:0.00}, {4}.", Seconds, DamageTaken, Health, Margin, FightMargin.Describe(Band)));
        return sb.ToString();
    }

    /// <summary>
    /// Every number passes through `InvariantCulture`, so output is the same on every machine.
    /// </summary>
    private static string Format(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    private static string NamesOf(IReadOnlyList<EntitySpecial> specials)
    {
        string[] names = new string[specials.Count];
        for (int i = 0; i < names.Length; i++) names[i] = EntitySpecials.DisplayName(specials[i]);
        return string.Join(", ", names);
    }
}
