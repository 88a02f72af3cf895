using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The fixed catalogue of abilities.
    ///
    /// This holds how each ability behaves: what it costs, how long it takes to
    /// prepare, how long before it can be used again, how far it reaches and
    /// how hard it hits. It also holds what a person is shown for it: a name,
    /// a tooltip and the paths of its icon, sound and effects.
    /// </summary>
    public static class Abilities
    {
        /// <summary>
        /// The gap Backstab leaves between the caster and its target.
        /// </summary>
        public const float BackstabGap = 0.25f;

        public const float BackstabAttackDamageScaling = 1f;

        /// <summary>
        /// Sweep's hit, as a fraction of the attack profile - so a harder weapon
        /// sweeps harder.
        /// </summary>
        public const float SweepAttackDamageScaling = 0.5f;

        /// <summary>
        /// The wind-up, in ticks.
        /// </summary>
        public const int SweepCastTicks = 5;

        public const float SweepArcDegrees = 120f;
        public const float SweepReachMultiplier = 1.5f;

        public const float ArcanaEruptionRadius = 3.5f;
        public const float ArcanaEruptionMaxRange = 12f;
        public const int ArcanaEruptionCastTicks = 8;
        public const int ArcanaEruptionDurationTicks = 100;
        public const int ArcanaEruptionPulses = 3;
        public const float ArcanaEruptionMagicDamageScaling = 0.35f;

        public const float StaggerAttackDamageScaling = 0.75f;
        public const int StaggerStunTicks = 20;

        public const int ProvokeTicks = 120;

        /// <summary>
        /// The share of its damage a provoked target deals to whoever provoked it.
        /// </summary>
        public const float ProvokeDamageTakenScaling = 0.5f;

        public const float ProvokeRange = 10f;

        public const float LeapMaxRange = 15f;
        public const float LeapRadius = 3f;
        public const float LeapAttackDamageScaling = 0.5f;
        public const float LeapSpeed = 16f;
        public const int LeapMinFlightTicks = 12;
        public const int LeapMaxFlightTicks = 100;
        public const float LeapMinLaunchSpeed = 5f;
        public const float LeapLandingDip = 0.05f;
        public const int LeapGraceTicks = 20;
        public const float LeapMaxRise = 1.9f;
        public const int LeapSlamShowTicks = 10;

        public const int BleedDurationTicks = 200;
        public const int BleedPulses = 10;
        public const float BleedAttackDamageScaling = 1.5f;

        public const float ArcanePushRadius = 5f;
        public const float ArcanePushMagicDamageScaling = 0.5f;
        public const float ArcanePushDistance = 6f;
        public const int ArcanePushFlightTicks = 10;
        public const int ArcanePushShowTicks = 10;

        public const int SwiftStrikeTicks = 200;
        public const float SwiftStrikeSwingSpeed = 1.5f;

        public const int LifeDrainChannelTicks = 100;
        public const int LifeDrainPulses = 5;
        public const float LifeDrainMagicDamageScaling = 1.5f;
        public const float LifeDrainRange = 10f;
        public const float LifeDrainHealRadius = 10f;

        public const float ChannelDriftAllowance = 1.5f;

        public const float ArcaneBackshotsRange = 10f;

        public const int ArcaneBackshotsStrikeTicks = 10;
        public const float ArcaneBackshotsMagicDamageScaling = 1f;

        public const int EnergyMax = 100;
        public const int EnergyPerBlow = 25;
        public const int EnergyPerHitTaken = 10;
        public const int EnergyDecayPerSecond = 10;

        public const int ManaRegenPerSecondResting = 8;
        public const int ManaRegenPerSecondFighting = 2;

        const string IconFolder = "AbilityIcons/";
        const string SoundFolder = "Sounds/Abilities/";
        const string GroundEffectFolder = "GroundEffects/";
        const string StrikeFolder = "AbilityStrikes/";

        public const int StandardGlobalCooldownTicks = 30;

        /// <summary>
        /// The damage a provoked target deals the one who provoked it: half the
        /// hit and never less than one, so a hit is never rounded to none.
        /// </summary>
        public static int ProvokedDamage(int damage)
        {
            // Zero or negative damage returns 0 before rounding, so the one-point floor below only
            // ever applies to a real hit.
            if (damage <= 0) return 0;

            var taken = (int)MathF.Round(damage * ProvokeDamageTakenScaling,
                MidpointRounding.AwayFromZero);

            // A hit of 1 becomes 0.5 and rounds away from zero to 1, and a hit of 3 becomes 1.5
            // and rounds to 2. The floor catches any product that would still round to 0.
            return taken >= 1 ? taken : 1;
        }

        /// <summary>
        /// How much of Bleed's total lands on a given pulse.
        ///
        /// Cumulative rather than rounded per pulse, so the pulses add back to
        /// exactly <paramref name="total"/>.
        /// </summary>
        public static int BleedPulseDamage(int total, int elapsedTicks)
        {
            if (total <= 0 || elapsedTicks <= 0 || elapsedTicks > BleedDurationTicks) return 0;

            // This is the pulse number rounded up: elapsed times pulses over duration. With 10
            // pulses over 200 ticks, a tick of 20 gives pulse 1 and a tick of 200 gives pulse 10.
            var due = (elapsedTicks * BleedPulses + BleedDurationTicks - 1) / BleedDurationTicks;
            // Only ticks that fall exactly on a pulse boundary (20, 40, ... 200) pass this check.
            // Every tick between pulses deals 0, so a caller may ask on every tick without paying
            // twice.
            if (due < 1 || due > BleedPulses
                || BleedDurationTicks * due / BleedPulses != elapsedTicks)
            {
                return 0;
            }

            // Each pulse is the change in the running share total*due/pulses. A total of 7 gives
            // 0,1,0,1,1,0,1,1,1,1, which sums to exactly 7.
            return total * due / BleedPulses - total * (due - 1) / BleedPulses;
        }

        /// <summary>
        /// How long until the next swing is due once Swift Strike has done what
        /// it can of that swing.
        ///
        /// The wait is shortened by <see cref="SwiftStrikeSwingSpeed"/> while the
        /// buff lasts; whatever part of it would run past the buff's end is
        /// stretched back to its ordinary length. Ticks are rounded half away
        /// from zero, and a quickened wait is never less than one tick.
        /// </summary>
        public static int SwiftStrikeWait(int ordinaryWaitTicks, int quickenedTicksLeft)
        {
            // A non-positive wait, or no buff left, returns the wait unchanged. A non-positive
            // wait therefore comes back as it was and is not raised to one tick.
            if (ordinaryWaitTicks <= 0 || quickenedTicksLeft <= 0) return ordinaryWaitTicks;

            var quickenedWait = ordinaryWaitTicks / SwiftStrikeSwingSpeed;
            // The whole quickened wait fits inside the buff. An ordinary 30 ticks at 1.5x becomes
            // 20.
            if (quickenedWait <= quickenedTicksLeft)
            {
                var ticks = (int)MathF.Round(quickenedWait, MidpointRounding.AwayFromZero);
                return ticks >= 1 ? ticks : 1;
            }

            // Part of the wait runs past the buff. The quickened part past the end is scaled back
            // up by the speed. With an ordinary 30 and 10 ticks of buff left, the quickened wait
            // is 20, so 10 ticks run at speed and the other 10 stretch to 15, giving 25.
            var earned = (quickenedWait - quickenedTicksLeft) * SwiftStrikeSwingSpeed;
            return quickenedTicksLeft
                + (int)MathF.Round(earned, MidpointRounding.AwayFromZero);
        }

        public static bool IsChannel(AbilityId ability)
        {
            return ability == AbilityId.LifeDrain;
        }

        public static int ChannelTicks(AbilityId ability)
        {
            return ability == AbilityId.LifeDrain ? LifeDrainChannelTicks : 0;
        }

        /// <summary>
        /// Whether the input asks the character to move: any walking direction
        /// or a jump.
        /// </summary>
        public static bool AsksToMove(in InputCommand input)
        {
            return input.MoveX != 0 || input.MoveZ != 0
                || (input.Buttons & InputButtons.Jump) != 0;
        }

        public static bool CanHoldChannel(in CharacterState state, in InputCommand input)
        {
            return state.OnGround && !state.Swimming && state.LeapTicks == 0
                && !AsksToMove(in input);
        }

        /// <summary>
        /// How much of Life Drain's harm lands at <paramref name="elapsedTicks"/>:
        /// fifths of it, rounded so the five add back to exactly what the target
        /// was drained for.
        /// </summary>
        public static int LifeDrainPulseDamage(int total, int elapsedTicks)
        {
            if (total <= 0 || elapsedTicks <= 0 || elapsedTicks > LifeDrainChannelTicks)
            {
                return 0;
            }

            // This is the same cumulative pulse scheme as Bleed. The five pulses fall on ticks 20,
            // 40, 60, 80 and 100.
            var due = (elapsedTicks * LifeDrainPulses + LifeDrainChannelTicks - 1)
                / LifeDrainChannelTicks;
            // Ticks between pulses give 0, and so does any tick past the channel's end.
            if (due < 1 || due > LifeDrainPulses
                || LifeDrainChannelTicks * due / LifeDrainPulses != elapsedTicks)
            {
                return 0;
            }

            // A total of 7 gives 1,1,2,1,2. These are differences of floor(7*k/5), so they always
            // add back to 7.
            return total * due / LifeDrainPulses - total * (due - 1) / LifeDrainPulses;
        }

        public static int ManaCost(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.ArcanaEruption: return StandardGlobalCooldownTicks;
                case AbilityId.ArcanePush: return EnergyPerBlow;
                case AbilityId.LifeDrain: return StandardGlobalCooldownTicks;
                case AbilityId.ArcaneBackshots: return 20;
                default: return 0;
            }
        }

        public static int EnergyCost(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.EmpowerNextBlow: return EnergyPerBlow;
                case AbilityId.SiphonNextBlow: return 50;
                default: return 0;
            }
        }

        public static int CastTicks(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.Sweep: return SweepCastTicks;
                case AbilityId.ArcanaEruption: return ArcanaEruptionCastTicks;
                default: return 0;
            }
        }

        /// <summary>
        /// When the outcome is decided relative to the cast starting.
        ///
        /// For Stagger and Bleed this is the attack animation's wind-up, for
        /// Arcane Backshots the dagger's strike delay, and for everything else
        /// the cast time.
        /// </summary>
        public static int LandsAfterTicks(AbilityId ability, AttackAnimation motion)
        {
            switch (ability)
            {
                case AbilityId.Stagger: return AttackAnimations.WindUpTicks(AttackAnimation.Stagger);
                case AbilityId.Bleed: return AttackAnimations.WindUpTicks(motion);
                case AbilityId.ArcaneBackshots: return ArcaneBackshotsStrikeTicks;
                default: return CastTicks(ability);
            }
        }

        /// <summary>
        /// Whether the ability strikes an arc in front of the caster.
        /// </summary>
        public static bool HasGroundCone(AbilityId ability)
        {
            return ability == AbilityId.Sweep;
        }

        public static float HalfArcRadians(AbilityId ability)
        {
            // Half of the 120-degree arc is 60 degrees, which is PI/3 radians. Abilities without a
            // cone get PI/2, a half-plane either side of facing.
            return ability == AbilityId.Sweep
                ? SweepArcDegrees * MathF.PI / 360f
                : MathF.PI / 2f;
        }

        public static float ReachMultiplier(AbilityId ability)
        {
            return ability == AbilityId.Sweep ? SweepReachMultiplier : 1f;
        }

        /// <summary>
        /// Damage as a share of an attack profile's attack damage, rounded half
        /// away from zero.
        /// </summary>
        public static int ScaleByAttackDamage(int attackDamage, float scaling)
        {
            // A non-positive attack damage or scaling gives 0 rather than a negative hit.
            if (attackDamage <= 0 || scaling <= 0f) return 0;

            return (int)MathF.Round(attackDamage * scaling, MidpointRounding.AwayFromZero);
        }

        public static bool IsDefined(int value)
        {
            // This relies on AbilityId values being contiguous from just above None up to
            // ArcaneBackshots. A new ability added after ArcaneBackshots would fail this check
            // until the bound moves.
            return value > (int)AbilityId.None && value <= (int)AbilityId.ArcaneBackshots;
        }

        /// <summary>
        /// What a person is shown for the ability. Never what is sent.
        /// </summary>
        public static string DisplayName(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.BasicAttack: return "Basic Attack";
                case AbilityId.EmpowerNextBlow: return "Empower";
                case AbilityId.SiphonNextBlow: return "Siphon";
                case AbilityId.Backstab: return "Backstab";
                case AbilityId.Sweep: return "Sweep";
                case AbilityId.ArcanaEruption: return "Arcana Eruption";
                case AbilityId.Stagger: return "Stagger";
                case AbilityId.Provoke: return "Provoke";
                case AbilityId.Leap: return "Leap";
                case AbilityId.Bleed: return "Bleed";
                case AbilityId.ArcanePush: return "Arcane Push";
                case AbilityId.SwiftStrike: return "Swift Strike";
                case AbilityId.LifeDrain: return "Life Drain";
                case AbilityId.ArcaneBackshots: return "Arcane Backshots";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// What the tooltip says about the ability.
        ///
        /// Built from the same constants and rules the ability itself uses, so
        /// the figure shown is the one that applies.
        /// </summary>
        public static string Describe(AbilityId ability, in AttackProfile profile)
        {
            switch (ability)
            {
                case AbilityId.BasicAttack:
                    return "Swing at your target and keep swinging, for "
                        + $"{profile.MinDamage}-{profile.MaxDamage} damage every "
                        + (profile.SwingTicks * LeapLandingDip).ToString("0.0", CultureInfo.InvariantCulture)
                        + " s. Press Escape or walk away to stop. Every blow you land builds "
                        + $"{EnergyPerBlow} Energy.";
                case AbilityId.EmpowerNextBlow:
                    return "Your next blow is a guaranteed critical hit, for "
                        + 1.5f.ToString("0.##", CultureInfo.InvariantCulture)
                        + $"x its damage - {CombatRules.ApplyCrit(profile.MinDamage)}-{CombatRules.ApplyCrit(profile.MaxDamage)} "
                        + $"on an ordinary swing. It waits until a blow lands, however long that "
                        + $"takes. Costs {EnergyCost(AbilityId.EmpowerNextBlow)} Energy.";
                case AbilityId.SiphonNextBlow:
                    return "Your next blow deals no damage. You heal for what it would have taken "
                        + $"off - {profile.MinDamage}-{profile.MaxDamage}, or the critical hit if "
                        + $"Empower is armed too. Costs {EnergyCost(AbilityId.SiphonNextBlow)} "
                        + "Energy.";
                case AbilityId.Backstab:
                    return "Step behind your target at once and strike for "
                        + Share(in profile, BackstabAttackDamageScaling)
                        + " damage. It costs you no swing, and it starts the fight if you were not "
                        + "already in one.";
                case AbilityId.Sweep:
                    return "Wind up for "
                        + (SweepCastTicks * LeapLandingDip).ToString("0.##", CultureInfo.InvariantCulture)
                        + " s, then hit everything in a "
                        + SweepArcDegrees.ToString("0", CultureInfo.InvariantCulture)
                        + "-degree arc in front of you for "
                        + Share(in profile, SweepAttackDamageScaling) + " damage each, reaching "
                        + SweepReachMultiplier.ToString("0.##", CultureInfo.InvariantCulture)
                        + "x as far as your weapon. It spends no charge.";
                case AbilityId.ArcanaEruption:
                    return "Open the ground anywhere within "
                        + ArcanaEruptionMaxRange.ToString("0", CultureInfo.InvariantCulture)
                        + " m for "
                        + (ArcanaEruptionDurationTicks * LeapLandingDip).ToString("0.#", CultureInfo.InvariantCulture)
                        + " s. Arcana erupts " + ArcanaEruptionPulses + " times, hurting everything standing "
                        + "in the "
                        + (ArcanaEruptionRadius * 2).ToString("0.#", CultureInfo.InvariantCulture)
                        + " m circle for " + Share(in profile, ArcanaEruptionMagicDamageScaling)
                        + " magic damage each time. Costs "
                        + ManaCost(AbilityId.ArcanaEruption) + " Mana.";
                case AbilityId.Stagger:
                    return "Drive your sword into your target for "
                        + Share(in profile, StaggerAttackDamageScaling)
                        + " damage and stun it for "
                        + (StaggerStunTicks * LeapLandingDip).ToString("0.##", CultureInfo.InvariantCulture)
                        + " s. It lands "
                        + (AttackAnimations.WindUpTicks(AttackAnimation.Stagger) * LeapLandingDip)
                            .ToString("0.##", CultureInfo.InvariantCulture)
                        + " s after you press it, and the stun interrupts whatever it was winding "
                        + "up.";
                case AbilityId.Provoke:
                    return "Provoke your target from up to "
                        + ProvokeRange.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m away. For "
                        + (ProvokeTicks * LeapLandingDip).ToString("0.#", CultureInfo.InvariantCulture)
                        + " s it attacks only you, whoever else hits it, and deals you "
                        + (ProvokeDamageTakenScaling * 100f).ToString("0", CultureInfo.InvariantCulture)
                        + "% less damage. It stops attacking whoever it was fighting, and costs you "
                        + "no swing.";
                case AbilityId.Leap:
                    return "Leap to a spot up to "
                        + LeapMaxRange.ToString("0", CultureInfo.InvariantCulture)
                        + " m away and slam down, hitting everything within "
                        + LeapRadius.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m of where you land for "
                        + Share(in profile, LeapAttackDamageScaling)
                        + " damage each. Only from the ground, and never more than "
                        + LeapMaxRise.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m up; a leap off a height hurts like the fall.";
                case AbilityId.Bleed:
                    return "Cut your target and leave it bleeding for "
                        + Share(in profile, BleedAttackDamageScaling) + " damage over "
                        + (BleedDurationTicks * LeapLandingDip).ToString("0.#", CultureInfo.InvariantCulture)
                        + " s, in " + BleedPulses + " pulses. The cut itself does no damage and spends no "
                        + "charge, and it starts the fight if you were not already in one.";
                case AbilityId.ArcanePush:
                    return "Release a burst of Arcana around you: everything within "
                        + ArcanePushRadius.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m takes " + Share(in profile, ArcanePushMagicDamageScaling)
                        + " magic damage and is thrown "
                        + ArcanePushDistance.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m away from you. Costs "
                        + ManaCost(AbilityId.ArcanePush) + " Mana.";
                case AbilityId.SwiftStrike:
                    return "For "
                        + (SwiftStrikeTicks * LeapLandingDip).ToString("0.#", CultureInfo.InvariantCulture)
                        + " s you swing "
                        + ((SwiftStrikeSwingSpeed - 1f) * 100f).ToString("0", CultureInfo.InvariantCulture)
                        + "% faster: every "
                        + (SwiftStrikeWait(profile.SwingTicks, SwiftStrikeTicks) * LeapLandingDip)
                            .ToString("0.##", CultureInfo.InvariantCulture)
                        + " s instead of every "
                        + (profile.SwingTicks * LeapLandingDip).ToString("0.##", CultureInfo.InvariantCulture)
                        + " s. The swing you are already in speeds up too. Needs no target.";
                case AbilityId.LifeDrain:
                    return "Channel for "
                        + (LifeDrainChannelTicks * LeapLandingDip).ToString("0.#", CultureInfo.InvariantCulture)
                        + " s, draining " + Share(in profile, LifeDrainMagicDamageScaling)
                        + " magic damage from a target up to "
                        + LifeDrainRange.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m away, in " + LifeDrainPulses + " pulses. Each pulse heals you "
                        + "and every party member within "
                        + LifeDrainHealRadius.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m by what it drained. Moving or using another ability ends it, and you "
                        + "do not auto-attack while it runs. Costs "
                        + ManaCost(AbilityId.LifeDrain) + " Mana.";
                case AbilityId.ArcaneBackshots:
                    return "Conjure an arcane dagger behind a target up to "
                        + ArcaneBackshotsRange.ToString("0.#", CultureInfo.InvariantCulture)
                        + " m away. "
                        + (ArcaneBackshotsStrikeTicks * LeapLandingDip).ToString("0.##", CultureInfo.InvariantCulture)
                        + " s later it stabs for "
                        + Share(in profile, ArcaneBackshotsMagicDamageScaling)
                        + " magic damage. Costs "
                        + ManaCost(AbilityId.ArcaneBackshots) + " Mana.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The scaled hit and the rule it came from, as Describe writes it.
        /// </summary>
        static string Share(in AttackProfile profile, float scaling)
        {
            // The text shows the rounded figure and then its source, for example "38 (75 AD x
            // 0.5)", with the scaling as written to two places.
            return $"{ScaleByAttackDamage(profile.AttackDamage, scaling)} "
                + $"({profile.AttackDamage} AD x {scaling.ToString("0.##", CultureInfo.InvariantCulture)})";
        }

        public static StatLine[] Stats(AbilityId ability)
        {
            var cooldown = CooldownTicks(ability);
            var energy = EnergyCost(ability);
            var mana = ManaCost(ability);
            // Abilities with no cost and no cooldown share one empty array, so nothing is
            // allocated for them.
            if (cooldown <= 0 && energy <= 0 && mana <= 0) return NoStats;

            var results = new List<StatLine>(3);
            if (energy > 0)
                results.Add(new StatLine("Energy", energy.ToString(CultureInfo.InvariantCulture)));
            if (mana > 0)
                results.Add(new StatLine("Mana", mana.ToString(CultureInfo.InvariantCulture)));
            if (cooldown > 0)
            {
                results.Add(new StatLine("Cooldown",
                    (cooldown * LeapLandingDip).ToString("0.0", CultureInfo.InvariantCulture)
                    + " s"));
            }

            return results.ToArray();
        }

        static readonly StatLine[] NoStats = Array.Empty<StatLine>();

        public static string IconPath(AbilityId ability)
        {
            // The path is the folder plus the enum member's name, so renaming a member renames the
            // asset it looks for.
            return ability == AbilityId.None ? string.Empty : IconFolder + ability.ToString();
        }

        public static string SoundPath(AbilityId ability)
        {
            return ability == AbilityId.None ? string.Empty : SoundFolder + ability.ToString();
        }

        public static string GroundEffectPath(AbilityId ability)
        {
            return ability == AbilityId.None ? string.Empty : GroundEffectFolder + ability.ToString();
        }

        public static string StrikePath(AbilityId ability)
        {
            return ability == AbilityId.None ? string.Empty : StrikeFolder + ability.ToString();
        }

        /// <summary>
        /// How long before the ability can be used again, in ticks. Zero is
        /// ready, which is what Basic Attack always is.
        /// </summary>
        public static int CooldownTicks(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.BasicAttack: return 0;
                case AbilityId.EmpowerNextBlow: return 80;
                case AbilityId.SiphonNextBlow: return 160;
                case AbilityId.Backstab: return 300;
                case AbilityId.Sweep: return 240;
                case AbilityId.ArcanaEruption: return 240;
                case AbilityId.Stagger: return 240;
                case AbilityId.Provoke: return 300;
                case AbilityId.Leap: return 400;
                case AbilityId.Bleed: return 300;
                case AbilityId.ArcanePush: return 300;
                case AbilityId.SwiftStrike: return 600;
                case AbilityId.LifeDrain: return 400;
                case AbilityId.ArcaneBackshots: return 200;
                default: return 0;
            }
        }

        public static int GlobalCooldownTicks(AbilityId ability)
        {
            // This relies on enum order: None and BasicAttack, and anything numbered at or below
            // them, never trigger the shared window.
            return ability <= AbilityId.BasicAttack
                ? 0
                : StandardGlobalCooldownTicks;
        }

        public static bool IsOnGlobalCooldown(AbilityId ability)
        {
            return GlobalCooldownTicks(ability) > 0;
        }

        public static bool IsContinuous(AbilityId ability)
        {
            return ability == AbilityId.BasicAttack;
        }

        public static bool NeedsTarget(AbilityId ability)
        {
            return ability == AbilityId.BasicAttack
                || ability == AbilityId.Backstab
                || ability == AbilityId.Stagger
                || ability == AbilityId.Provoke
                || ability == AbilityId.Bleed
                || ability == AbilityId.LifeDrain
                || ability == AbilityId.ArcaneBackshots;
        }

        /// <summary>
        /// How far away the ability's *target* may be, in metres.
        /// </summary>
        /// <remarks>
        /// For every single-target ability without a range of its own this is
        /// the same <paramref name="weaponRange"/> Basic Attack checks, so the
        /// ability and the auto-attack that follows it can never disagree
        /// about whether a target is close enough. It is a parameter rather
        /// than read off the weapon, which this assembly does not know about.
        /// </remarks>
        public static float TargetRange(AbilityId ability, float weaponRange)
        {
            switch (ability)
            {
                case AbilityId.Provoke:
                    return ProvokeRange;
                case AbilityId.LifeDrain:
                    return LifeDrainRange;
                case AbilityId.ArcaneBackshots:
                    return ArcaneBackshotsRange;
                default:
                    // A ground or self ability that needs no target gets range 0, which
                    // IsTargetInReach treats as never in reach.
                    return NeedsTarget(ability) ? weaponRange : 0f;
            }
        }

        /// <summary>
        /// Whether <paramref name="to"/>'s body is close enough for
        /// <paramref name="ability"/> - one check for both the server, which
        /// decides, and the client, which predicts.
        /// </summary>
        public static bool IsTargetInReach(AbilityId ability, float weaponRange,
            Vector3 from, Vector3 to, in BodySize target)
        {
            var range = TargetRange(ability, weaponRange);
            // A range of 0 short-circuits before any distance is measured. The caster is always
            // measured as a player-sized body.
            return range > 0f
                && CombatRules.IsWithinReach(from, in BodySize.Player, to, in target, range);
        }

        public static bool IsUniversal(AbilityId ability)
        {
            return ability == AbilityId.BasicAttack;
        }

        public static bool NeedsGroundPoint(AbilityId ability)
        {
            return ability == AbilityId.ArcanaEruption || ability == AbilityId.Leap;
        }

        /// <summary>
        /// <paramref name="point"/> is where the ground effect will sit. Only the
        /// horizontal distance to it is measured.
        ///
        /// A leap additionally must start from the ground, out of the water and
        /// not already leaping, and may land at most <see cref="LeapMaxRise"/>
        /// above the caster.
        /// </summary>
        public static bool IsGroundPointInReach(AbilityId ability, in CharacterState caster,
            Vector3 point)
        {
            var range = MaxGroundRange(ability);
            if (range <= 0f) return false;

            var dx = point.X - caster.Position.X;
            var dz = point.Z - caster.Position.Z;
            // The hundredth-metre slack lets a point picked exactly at maximum range pass despite
            // float error. Comparing squared distances avoids a square root.
            var allowance = range + 0.01f;

            // Height is ignored here. Only Leap limits it, and only upward.
            if (dx * dx + dz * dz > allowance * allowance) return false;

            if (ability == AbilityId.Leap)
            {
                if (!caster.OnGround || caster.Swimming || caster.LeapTicks > 0) return false;
                // A target lower than the caster always passes. Only a rise above LeapMaxRise is
                // refused.
                if (point.Y - caster.Position.Y > LeapMaxRise) return false;
            }

            return true;
        }

        public static float GroundRadius(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.ArcanaEruption: return ArcanaEruptionRadius;
                case AbilityId.Leap: return LeapRadius;
                case AbilityId.ArcanePush: return ArcanePushRadius;
                default: return 0f;
            }
        }

        public static float MaxGroundRange(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.ArcanaEruption: return ArcanaEruptionMaxRange;
                case AbilityId.Leap: return LeapMaxRange;
                default: return 0f;
            }
        }

        public static bool IsSpell(AbilityId ability)
        {
            return ability == AbilityId.ArcanaEruption
                || ability == AbilityId.ArcanePush
                || ability == AbilityId.LifeDrain
                || ability == AbilityId.ArcaneBackshots;
        }

        /// <summary>
        /// When a pulse happens, cumulatively by integer division so the pulses
        /// land at exact fractions of the duration and never drift.
        /// </summary>
        public static int PulseTickOffset(AbilityId ability, int pulse)
        {
            // Only Arcana Eruption pulses. Any other ability, or a pulse outside 1..3, gives
            // offset 0.
            if (ability != AbilityId.ArcanaEruption || pulse < 1 || pulse > ArcanaEruptionPulses)
                return 0;

            // Over 100 ticks with 3 pulses this gives 33, 66 and 100. The last pulse always lands
            // on the final tick of the ground effect.
            return ArcanaEruptionDurationTicks * pulse / ArcanaEruptionPulses;
        }

        /// <summary>
        /// How long the ground effect exists. Its pulses all land inside this.
        /// </summary>
        public static int GroundDurationTicks(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.ArcanaEruption: return ArcanaEruptionDurationTicks;
                case AbilityId.Leap: return LeapSlamShowTicks;
                case AbilityId.ArcanePush: return ArcanePushShowTicks;
                default: return 0;
            }
        }

        /// <summary>
        /// How far a pushed character is pushed. The flight takes
        /// <see cref="PushFlightTicks"/>.
        /// </summary>
        public static float PushDistance(AbilityId ability)
        {
            return ability == AbilityId.ArcanePush ? ArcanePushDistance : 0f;
        }

        public static int PushFlightTicks(AbilityId ability)
        {
            return ability == AbilityId.ArcanePush ? ArcanePushFlightTicks : 0;
        }

        /// <summary>
        /// Every ability, in catalogue order.
        /// </summary>
        public static readonly AbilityId[] All =
        {
            AbilityId.BasicAttack,
            AbilityId.EmpowerNextBlow,
            AbilityId.SiphonNextBlow,
            AbilityId.Backstab,
            AbilityId.Sweep,
            AbilityId.ArcanaEruption,
            AbilityId.Stagger,
            AbilityId.Provoke,
            AbilityId.Leap,
            AbilityId.Bleed,
            AbilityId.ArcanePush,
            AbilityId.SwiftStrike,
            AbilityId.LifeDrain,
            AbilityId.ArcaneBackshots
        };
    }

    /// <summary>
    /// Which abilities a set of equipment puts in front of someone. Nothing is
    /// stored: the list is worked out from what is worn.
    /// </summary>
    public static class AbilityGrants
    {
        /// <summary>
        /// The abilities <paramref name="equipment"/> gives its wearer, in
        /// <see cref="Abilities.All"/> order, into <paramref name="results"/>,
        /// replacing whatever it held.
        ///
        /// <para>
        /// Universal abilities are always present and come first. They are
        /// never read out of the equipment, so taking a sword off can never
        /// take "attack" away.
        /// </para>
        /// </summary>
        public static void Resolve(Equipment equipment, ItemDefSet items, List<AbilityId> results)
        {
            // A null list is left alone rather than thrown on. The list is cleared only once there
            // is one to fill.
            if (results == null) return;
            results.Clear();

            // The universal ones, first and in the catalogue's own order.
            var known = Abilities.All;
            for (var ability = 0; ability < known.Length; ability++)
            {
                if (Abilities.IsUniversal(known[ability])) results.Add(known[ability]);
            }

            // A missing equipment or item set still leaves the universal abilities in place.
            if (equipment == null || items == null) return;

            var slots = EquipSlots.All;
            for (var slot = 0; slot < slots.Length; slot++)
            {
                var itemId = equipment.ItemIdAt(slots[slot]);
                // An empty slot (id 0) or an item unknown to the set is skipped. So is anything
                // that is not gear, on the next line.
                if (itemId == 0 || !items.TryGet(itemId, out var def)) continue;
                if (!(def is GearDef gear)) continue;

                foreach (AbilityId ability in gear.GrantedAbilityIds)
                {
                    // Two pieces granting the same ability yield it once.
                    if (ability == AbilityId.None || results.Contains(ability)) continue;
                    Insert(results, ability);
                }
            }
        }

        // Keep `Abilities.All` order however the grants arrive.
        static void Insert(List<AbilityId> results, AbilityId ability)
        {
            for (var i = 0; i < results.Count; i++)
            {
                // Universal entries are always at the front and are stepped over, so a granted
                // ability never lands before them even if its id is smaller.
                if (Abilities.IsUniversal(results[i])) continue;
                if (results[i] > ability)
                {
                    results.Insert(i, ability);
                    return;
                }
            }

            // No larger id was found, so the ability goes at the end. This also covers the empty
            // or all-universal list.
            results.Add(ability);
        }

        /// <summary>
        /// Whether <paramref name="ability"/> is granted by
        /// <paramref name="equipment"/>. An ability the equipment does not grant
        /// is one the character may not use, whatever its hotbar happens to say.
        /// </summary>
        public static bool IsGranted(AbilityId ability, Equipment equipment, ItemDefSet items)
        {
            if (ability == AbilityId.None) return false;
            // A universal ability is granted even with no equipment at all, matching Resolve.
            if (Abilities.IsUniversal(ability)) return true;
            if (equipment == null || items == null) return false;

            var slots = EquipSlots.All;
            for (var slot = 0; slot < slots.Length; slot++)
            {
                // These are the same skip rules as Resolve, so IsGranted and Resolve agree on
                // which items count.
                var itemId = equipment.ItemIdAt(slots[slot]);
                if (itemId == 0 || !items.TryGet(itemId, out var def)) continue;
                if (!(def is GearDef gear)) continue;

                foreach (var granted in gear.GrantedAbilityIds)
                {
                    if (granted == ability) return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// When each ability becomes usable again, counted in ticks from whatever
    /// moment 0 has meant to the caller.
    ///
    /// <para>
    /// An ability is ready exactly when now is at or past its expiry tick, so a
    /// cooldown that has finished can never still hold up the next cast. A
    /// shared global window runs beside the per-ability ones.
    /// </para>
    /// </summary>
    public sealed class Cooldowns
    {
        readonly Dictionary<int, uint> _readyAt = new Dictionary<int, uint>();
        readonly List<int> _scratch = new List<int>();
        uint _globalReadyAt;
        int _globalLengthTicks;

        /// <summary>
        /// Starts a cooldown that ends at <paramref name="nowTick"/> plus
        /// <paramref name="durationTicks"/>. A zero duration is no cooldown at
        /// all and clears whatever was running.
        /// </summary>
        public void Begin(int abilityId, uint nowTick, int durationTicks)
        {
            // A zero or negative duration removes the entry rather than storing one that is
            // already expired.
            if (durationTicks <= 0)
            {
                _readyAt.Remove(abilityId);
                return;
            }

            // The expiry is absolute, so IsReady needs no per-tick update.
            _readyAt[abilityId] = nowTick + (uint)durationTicks;
        }

        public bool IsReady(int abilityId, uint nowTick)
        {
            // An ability never begun counts as ready.
            return !_readyAt.TryGetValue(abilityId, out var readyAt) || nowTick >= readyAt;
        }

        /// <summary>
        /// Ticks left before the ability is ready; zero when it already is.
        /// </summary>
        public int RemainingTicks(int abilityId, uint nowTick)
        {
            if (!_readyAt.TryGetValue(abilityId, out var readyAt) || nowTick >= readyAt)
            {
                return 0;
            }

            return (int)(readyAt - nowTick);
        }

        /// <summary>
        /// Begins the shared window, lasting <paramref name="durationTicks"/>
        /// from <paramref name="nowTick"/>.
        /// </summary>
        public void BeginGlobal(uint nowTick, int durationTicks)
        {
            BeginGlobal(nowTick, durationTicks, durationTicks);
        }

        /// <summary>
        /// Restores a saved window without pretending it began now: it ends
        /// <paramref name="remainingTicks"/> from <paramref name="nowTick"/> and
        /// remembers it as <paramref name="lengthTicks"/> long, or as long as
        /// what remains if that is more.
        /// </summary>
        public void BeginGlobal(uint nowTick, int remainingTicks, int lengthTicks)
        {
            // A non-positive remaining time leaves any current window untouched rather than
            // clearing it.
            if (remainingTicks <= 0) return;

            _globalReadyAt = nowTick + (uint)remainingTicks;
            // The recorded length is never shorter than what remains, so a dial's remaining
            // fraction stays within 0-1.
            _globalLengthTicks = lengthTicks > remainingTicks ? lengthTicks : remainingTicks;
        }

        public int GlobalRemainingTicks(uint nowTick)
        {
            return nowTick < _globalReadyAt ? (int)(_globalReadyAt - nowTick) : 0;
        }

        /// <summary>
        /// How long the window currently ticking away was begun at, so a dial
        /// can say what fraction of it is left.
        /// </summary>
        public int GlobalLengthTicks(uint nowTick)
        {
            // Once the window has run out, the length reads 0 even though the last value is still
            // stored.
            return GlobalRemainingTicks(nowTick) > 0 ? _globalLengthTicks : 0;
        }

        /// <summary>
        /// Whether <paramref name="ability"/> may be activated at
        /// <paramref name="nowTick"/>, considering both its own cooldown and
        /// the shared one.
        /// </summary>
        public bool CanActivate(AbilityId ability, uint nowTick)
        {
            // Basic Attack and None ignore the shared window, but still respect their own entry if
            // one was begun.
            return IsReady((int)ability, nowTick)
                && (!Abilities.IsOnGlobalCooldown(ability) || GlobalRemainingTicks(nowTick) == 0);
        }

        /// <summary>
        /// Whether a meal may be started at <paramref name="nowTick"/>: only
        /// once the shared window has run out.
        /// </summary>
        public bool CanEat(uint nowTick)
        {
            return GlobalRemainingTicks(nowTick) == 0;
        }

        /// <summary>
        /// Everything still cooling down, in ability order so the result is
        /// stable from call to call. Finished cooldowns are dropped on the way.
        /// </summary>
        public void CopyActive(List<AbilityCooldown> results, uint nowTick)
        {
            // The caller's list is cleared first and always reflects only this call.
            results.Clear();
            _scratch.Clear();

            // Keys are copied out first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var pair in _readyAt)
            {
                _scratch.Add(pair.Key);
            }

            for (var i = 0; i < _scratch.Count; i++)
            {
                var abilityId = _scratch[i];
                var remaining = RemainingTicks(abilityId, nowTick);
                if (remaining <= 0)
                {
                    // Expired entries are pruned here, so the dictionary does not grow with
                    // finished cooldowns.
                    _readyAt.Remove(abilityId);
                    continue;
                }

                results.Add(new AbilityCooldown { AbilityId = abilityId, RemainingTicks = remaining });
            }

            // Dictionary enumeration order is not guaranteed, so the sort is what makes the output
            // stable.
            results.Sort((a, b) => a.AbilityId.CompareTo(b.AbilityId));
        }

        /// <summary>
        /// Forgets every cooldown, the shared window included.
        /// </summary>
        public void Clear()
        {
            _readyAt.Clear();
            _globalReadyAt = 0;
            _globalLengthTicks = 0;
        }
    }

    /// <summary>
    /// A character's Energy: the charge the next blow is shaped by, between
    /// zero and <see cref="Abilities.EnergyMax"/>.
    /// </summary>
    public sealed class Energy
    {
        public int Value { get; private set; }

        public bool Gain(int amount)
        {
            // This returns false when nothing changes: at full charge, or for a non-positive
            // amount.
            if (amount <= 0 || Value >= Abilities.EnergyMax) return false;

            var next = Value + amount;
            // Overflow past the maximum is clamped, so a 25-point blow at 90 leaves 100.
            Value = next > Abilities.EnergyMax ? Abilities.EnergyMax : next;
            return true;
        }

        /// <summary>
        /// Whether <paramref name="cost"/> is there to spend, without spending
        /// it.
        /// </summary>
        public bool CanAfford(int cost)
        {
            // A zero or negative cost is always affordable.
            return cost <= 0 || Value >= cost;
        }

        public bool TrySpend(int cost)
        {
            if (!CanAfford(cost)) return false;
            // A non-positive cost succeeds without touching the value, so a negative cost can
            // never add charge.
            if (cost > 0) Value -= cost;
            return true;
        }

        /// <summary>
        /// Loses <paramref name="amount"/>, never going below zero. Returns
        /// whether anything was lost.
        /// </summary>
        public bool Decay(int amount)
        {
            if (amount <= 0 || Value <= 0) return false;

            // Decaying 10 from 4 leaves 0, not -6.
            Value = Value > amount ? Value - amount : 0;
            return true;
        }

        /// <summary>
        /// Tops the charge up to full. Returns whether anything changed.
        /// </summary>
        public bool Fill()
        {
            if (Value >= Abilities.EnergyMax) return false;

            Value = Abilities.EnergyMax;
            return true;
        }

        /// <summary>
        /// Empties the charge.
        /// </summary>
        public void Clear()
        {
            Value = 0;
        }

        /// <summary>
        /// Put back exactly where it stood, clamped to the valid range.
        /// </summary>
        public void Set(int value)
        {
            // A value below zero becomes 0, and one above EnergyMax becomes EnergyMax.
            Value = value < 0 ? 0 : value > Abilities.EnergyMax ? Abilities.EnergyMax : value;
        }

        /// <summary>
        /// 0-1, for the bar.
        /// </summary>
        public float Fraction => Value / (float)Abilities.EnergyMax;
    }
}
