using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// What is fixed about an entity's special attacks — their wind-up, reach, arc, damage and rhythm, and where their prefab and
/// sound are found.
/// </summary>
public static class EntitySpecials
{
    /// <summary>How many swings an entity throws between specials.</summary>
    public const int SwingsBetweenSpecials = 3;

    public const int HeavyBlowWindUpTicks = 50;
    public const float HeavyBlowTurnRateRadiansPerSecond = 0.72f;
    public const float HeavyBlowArcDegrees = 60f;
    public const float HeavyBlowReachMultiplier = 2f;
    public const int HeavyBlowDamageMultiplier = 2;

    public const int TauntWindUpTicks = 50;
    public const int TauntSwings = 3;
    public const int TauntSwingTicks = 20;

    public const int RockfallWindUpTicks = 40;
    public const int RockfallFallTicks = 12;
    public const float RockfallRadius = 2.5f;
    public const float RockfallHeightTolerance = 2.5f;
    public const int RockfallDamageMultiplier = 3;
    public const int RockfallCooldownTicks = 300;

    public const int SpinMoveWindUpTicks = 10;
    public const int SpinMoveTicks = 100;
    public const int SpinMovePulseTicks = 10;
    public const float SpinMoveReachMultiplier = 1.5f;

    /// <summary>
    /// `SpecialJitter` is defined here.
    /// </summary>
    public const int SpecialJitter = 1;

    private const string PrefabFolder = "Specials/";

    /// <summary>How long a special keeps going after its wind-up, in ticks.</summary>
    public static int SustainTicks(EntitySpecial special)
        => special == EntitySpecial.SpinMove ? SpinMoveTicks : 0;

    /// <summary>How often a sustained special hits, in ticks.</summary>
    public static int PulseTicks(EntitySpecial special)
        => special == EntitySpecial.SpinMove ? SpinMovePulseTicks : 0;

    /// <summary>How long a special waits before it can be used again, in ticks.</summary>
    public static int CooldownTicks(EntitySpecial special)
        => special == EntitySpecial.Rockfall ? RockfallCooldownTicks : 0;

    /// <summary>Whether a raw value names a special.</summary>
    public static bool IsDefined(byte value) => value >= 1 && value <= 4;

    /// <summary>Whether a special shows a cone on the ground while it winds up.</summary>
    public static bool HasGroundCone(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                return true;
            case EntitySpecial.SpinMove:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Whether the entity stands still while winding up.</summary>
    public static bool PlantsWhileWindingUp(EntitySpecial special) => special != EntitySpecial.None;

    public static string DisplayName(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                return "Heavy Blow";
            case EntitySpecial.Taunt:
                return "Taunt";
            case EntitySpecial.Rockfall:
                return "Rockfall";
            case EntitySpecial.SpinMove:
                return "Spin Move";
            default:
                return "Special attack";
        }
    }

    public static int WindUpTicks(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                return HeavyBlowWindUpTicks;
            case EntitySpecial.Taunt:
                return TauntWindUpTicks;
            case EntitySpecial.Rockfall:
                return RockfallWindUpTicks;
            case EntitySpecial.SpinMove:
                return SpinMoveWindUpTicks;
            default:
                return 0;
        }
    }

    /// <summary>How far the entity may turn each tick while winding up, in radians.</summary>
    public static float TurnPerTick(EntitySpecial special)
        => special == EntitySpecial.HeavyBlow ? HeavyBlowTurnRateRadiansPerSecond / SimConstants.TickRate : 0.175f;

    public static float HalfArcRadians(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                // π/6 on each side gives the 60° `HeavyBlowArcDegrees` in total; π on each side,
                // for Spin Move, covers the full circle.
                return MathF.PI / 6f;
            case EntitySpecial.SpinMove:
                return MathF.PI;
            default:
                return MathF.PI / 2f;
        }
    }

    public static float ReachMultiplier(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                return HeavyBlowReachMultiplier;
            case EntitySpecial.SpinMove:
                return SpinMoveReachMultiplier;
            default:
                return 1f;
        }
    }

    public static int DamageMultiplier(EntitySpecial special)
    {
        switch (special)
        {
            case EntitySpecial.HeavyBlow:
                return HeavyBlowDamageMultiplier;
            case EntitySpecial.Rockfall:
                return RockfallDamageMultiplier;
            default:
                return 1;
        }
    }

    /// <summary>Whether a special lands at a place rather than on a target.</summary>
    public static bool LandsAtAPlace(EntitySpecial special) => special == EntitySpecial.Rockfall;

    /// <summary>Whether an interrupted special is used up anyway.</summary>
    public static bool SpentWhenInterrupted(EntitySpecial special) => special == EntitySpecial.Rockfall;

    /// <summary>How many swings come before the next special, for a given roll.</summary>
    public static int SwingsBeforeSpecial(uint roll) => SwingsBetweenSpecials - (int)(roll % 2u);

    /// <summary>How many swings an entity throws before its first special, hashed from its id.</summary>
    public static int FirstSwingsBeforeSpecial(int entityId)
    {
        // An integer hash mix spreads entity ids, so that neighbouring entities do not all start
        // their rhythm in step.
        int hash = unchecked((entityId ^ (entityId >>> 16)) * (int)0x85EBCA6B);
        hash = unchecked((hash ^ (hash >>> 13)) * (int)0xC2B2AE35);
        return SwingsBeforeSpecial((uint)(hash ^ (hash >>> 16)));
    }

    /// <summary>Counts a swing, or resets the rhythm after a special and moves on to the entity's next one.</summary>
    public static void AdvanceRhythm(Entity entity, EntitySpecial special, uint roll)
    {
        if (special == EntitySpecial.None)
        {
            entity.SwingsSinceSpecial++;
            return;
        }
        // Using a special restarts the count and draws a new gap from `roll`.
        entity.SwingsSinceSpecial = 0;
        entity.SpecialDueAfter = SwingsBeforeSpecial(roll);
        IReadOnlyList<EntitySpecial> specials = entity.Def.Combat?.Specials;
        if (specials != null && specials.Count > 0)
            entity.SpecialIndex = (entity.SpecialIndex + 1) % specials.Count;
    }

    public static float ImpactRadius(EntitySpecial special)
        => special == EntitySpecial.Rockfall ? RockfallRadius : 0f;

    public static int FallTicks(EntitySpecial special)
        => special == EntitySpecial.Rockfall ? RockfallFallTicks : 0;

    public static string PrefabPath(EntitySpecial special)
        => special == EntitySpecial.None ? string.Empty : PrefabFolder + special.ToString();

    public static string SoundPath(EntitySpecial special)
        => special == EntitySpecial.None ? string.Empty : "Sounds/Abilities/" + special.ToString();
}
