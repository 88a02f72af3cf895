using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// How safely one player beats one pull of creatures: the player's health against
    /// the damage taken while killing the pull in the best order.
    ///
    /// Damage per hit comes straight from CombatRules. The two sides swing at different
    /// rates and are drawn per second (FightEstimate.YourDamagePerSecond,
    /// TheirDamagePerSecond); the foe's specials and the pauses they force are folded
    /// into each side's pace. What the player wears is Totals; a definition that no
    /// longer resolves adds nothing.
    /// </summary>
    public static class FightMargin
    {
        /// <summary>
        /// The lower bounds of the margin bands: stand there, normal, play it and hard.
        /// Anything under HardFrom is not soloable.
        /// </summary>
        public const double StandThereFrom = 3.0;
        /// <summary>
        /// Bands are tested from the top down, so each constant must stay below the one before it
        /// or a band can never be reached.
        /// </summary>
        public const double NormalFrom = 1.5;
        public const double PlayItFrom = 0.8;
        /// <summary>
        /// A margin of 0.5 means the pull deals twice the player's health before the last foe dies.
        /// </summary>
        public const double HardFrom = 0.5;

        /// <summary>Seconds per server tick.</summary>
        private const double TickSeconds = SimConstants.TickDelta;

        /// <summary>
        /// Estimates a fight between the player in <paramref name="worn"/> and every
        /// creature of <paramref name="pull"/>, from the definitions alone.
        /// </summary>
        public static FightEstimate Estimate(Equipment worn, ItemDefSet items, SkillSet skills, IReadOnlyList<EntityDef> pull)
        {
            // Every argument is checked up front so a bad call fails before any estimate is built.
            if (worn == null)
            {
                throw new ArgumentNullException(nameof(worn));
            }
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            if (skills == null)
            {
                throw new ArgumentNullException(nameof(skills));
            }
            if (pull == null || pull.Count == 0)
            {
                throw new ArgumentException("A pull needs at least one creature.", nameof(pull));
            }

            EquipmentStats you = worn.Totals(items);
            AttackProfile swing = CombatRules.ProfileFor(worn, items, skills);
            // Ticks become seconds here; a 4-tick swing at 0.05 seconds a tick is 0.2 seconds.
            double secondsPerSwing = swing.SwingTicks * TickSeconds;

            // Crit is averaged into every swing rather than drawn per swing.
            int critInTenThousand = CombatRules.CritChanceInTenThousand(swing.Agility);

            // Each foe is estimated on its own first, because the kill order needs every foe's
            // time to kill and damage per second.
            FoeEstimate[] foes = new FoeEstimate[pull.Count];
            for (int i = 0; i < pull.Count; i++)
            {
                EntityDef def = pull[i];
                // A creature without combat data has no health or defence to estimate against, so
                // the whole pull is refused.
                if (def == null || def.Combat == null)
                {
                    throw new ArgumentException((def == null ? "A null creature" : def.Key) + " cannot be fought.", nameof(pull));
                }

                CombatDef combat = def.Combat;
                FoeEstimate foe = new FoeEstimate(def);

                // They swing on their own clock, and their specials change both sides' pace.
                AttackProfile theirSwing = CombatRules.EnemyProfileFor(combat);
                // Rhythm must run before the damage per second below, which it scales by YourPace
                // and TheirPace.
                Rhythm(combat, theirSwing, swing, foe);

                // The player's side, against this foe's defence.
                foe.YourFloor = swing.FloorAgainst(combat.Defence);
                foe.YourMax = swing.MaxDamage;
                foe.YourCritChance = critInTenThousand / 10000d;
                foe.YourAverageHit = AverageHit(foe.YourFloor, foe.YourMax, critInTenThousand, 0);
                foe.YourDamagePerSecond = foe.YourAverageHit / secondsPerSwing * foe.YourPace;
                // Seconds to kill is health over damage per second; 100 health at 20 damage a
                // second is 5 seconds.
                foe.SecondsToKill = combat.MaxHealth / foe.YourDamagePerSecond;

                // Theirs, against what this player carries.
                foe.TheirFloor = theirSwing.FloorAgainst(you.Defence);
                foe.TheirMax = theirSwing.MaxDamage;
                foe.TheirDamageIsMagic = theirSwing.DealsMagicDamage;
                foe.TheirAverageHit = AverageHit(
                    foe.TheirFloor,
                    foe.TheirMax,
                    0,
                    theirSwing.DealsMagicDamage ? you.MagicResist : you.Protection);
                foe.TheirSwingSeconds = theirSwing.SwingTicks * TickSeconds;
                foe.TheirDamagePerSecond = foe.TheirAverageHit / foe.TheirSwingSeconds
                    * foe.TheirPace;

                foes[i] = foe;
            }

            // Foes are killed one after another, so every foe still alive keeps dealing damage
            // until it dies.
            FoeEstimate[] order = KillOrder(foes);
            double seconds = 0;
            double taken = 0;
            foreach (FoeEstimate foe in order)
            {
                seconds += foe.SecondsToKill;
                foe.DiesAtSecond = seconds;
                // A foe hits for the whole time up to its own death, not just while it is the one
                // being killed; with kill times 5 and 3, the second foe deals damage for 8
                // seconds.
                foe.DamageToYou = foe.TheirDamagePerSecond * seconds;
                taken += foe.DamageToYou;
            }

            int health = CombatRules.MaxHealthFor(skills, you);
            // A pull that deals no damage gives an infinite margin, which BandOf puts in
            // StandThere.
            double margin = taken > 0 ? health / taken : double.PositiveInfinity;
            return new FightEstimate
            {
                Health = health,
                You = swing,
                Worn = you,
                Wearing = NamesOf(worn, items),
                AttackLevel = skills.LevelOf(SkillId.Attack),
                ArcanaLevel = skills.LevelOf(SkillId.Arcana),
                ConstitutionLevel = skills.LevelOf(SkillId.Constitution),
                KillOrder = order,
                Seconds = seconds,
                DamageTaken = taken,
                Margin = margin,
                Band = BandOf(margin),
            };
        }

        /// <summary>
        /// A margin exactly on a lower bound belongs to the higher band; 1.5 is Normal, not PlayIt.
        /// </summary>
        public static MarginBand BandOf(double margin)
        {
            if (margin >= StandThereFrom)
            {
                return MarginBand.StandThere;
            }
            if (margin >= NormalFrom)
            {
                return MarginBand.Normal;
            }
            if (margin >= PlayItFrom)
            {
                return MarginBand.PlayIt;
            }
            if (margin >= HardFrom)
            {
                return MarginBand.Hard;
            }
            return MarginBand.NotSolo;
        }

        public static string Describe(MarginBand band)
        {
            switch (band)
            {
                case MarginBand.StandThere:
                    return "stand there: you win with most of your health left";
                case MarginBand.Normal:
                    return "normal: you win standing there and lose a real chunk";
                case MarginBand.PlayIt:
                    return "play it: standing there loses or scrapes by, the kit wins it";
                case MarginBand.Hard:
                    return "hard: very good play, food, a friend or better gear";
                default:
                    return "not soloable in this gear";
            }
        }

        /// <summary>
        /// The damage one swing of a flat range averages: each whole amount between the
        /// floor and the ceiling, both ends included, once at its own damage and once
        /// at a critical's, weighted by the crit chance and mitigated.
        /// </summary>
        private static double AverageHit(int floor, int max, int critInTenThousand, int mitigation)
        {
            // A range whose ceiling is below its floor is treated as a fixed hit at the floor, so
            // there is never a division by zero.
            if (max < floor)
            {
                max = floor;
            }
            double fraction = critInTenThousand / 10000d;
            double total = 0;
            for (int amount = floor; amount <= max; amount++)
            {
                // Each amount is weighted by the crit chance; at 25% crit, a 10 counts three
                // quarters as itself and one quarter as its crit, both after mitigation.
                total += (1 - fraction) * CombatRules.MitigateDamage(amount, mitigation)
                    + fraction * CombatRules.MitigateDamage(CombatRules.ApplyCrit(amount), mitigation);
            }
            // Every whole amount in the range is equally likely; 3 to 5 averages over three
            // values.
            return total / (max - floor + 1);
        }

        /// <summary>
        /// The two sides' pace against a foe with specials: every combination of the
        /// specials' draws is walked as one cycle of blows, and the foe's blows per tick
        /// and the player's paused ticks are averaged over all of them.
        /// </summary>
        private static void Rhythm(CombatDef combat, AttackProfile enemy, AttackProfile player, FoeEstimate foe)
        {
            // Paces start at 1, so a foe without specials changes neither side's rate.
            foe.TheirPace = 1;
            foe.YourPace = 1;
            IReadOnlyList<EntitySpecial> specials = combat.Specials;
            if (specials == null || specials.Count == 0)
            {
                return;
            }
            int count = specials.Count;

            // The first special with a cooldown starts the cycle.
            int start = 0;
            for (int i = 0; i < count; i++)
            {
                // When no special has a cooldown, the cycle starts at the first special.
                if (EntitySpecials.CooldownTicks(specials[i]) > 0)
                {
                    start = i;
                    break;
                }
            }

            // Blows are spaced by the swing cadence or the wind-up plus one tick,
            // whichever is longer.
            int cadence = enemy.SwingTicks;
            int windUp = AttackAnimations.WindUpTicks(combat.Attack);
            // A cadence of 4 ticks with a 5-tick wind-up spaces blows 6 ticks apart.
            int beat = Math.Max(cadence, windUp + 1);

            const int Choices = 2;
            int cycles = 1;
            // Every special gets two possible draws, so there are 2 to the count of specials
            // cycles; three specials make 8.
            for (int i = 0; i < count; i++)
            {
                cycles *= Choices;
            }
            long ticks = 0;
            long blows = 0;
            long held = 0;
            for (int cycle = 0; cycle < cycles; cycle++)
            {
                // The bits of the cycle number give each special's draw in turn, lowest bit first.
                int draw = cycle;
                long at = 0;   // the tick the cycle's current stretch starts on
                long clear = 0; // the tick the last special with a cooldown clears on

                for (int k = 0; k < count; k++)
                {
                    // The specials are taken in turn from the start, wrapping around; second is
                    // the special that follows first.
                    EntitySpecial first = specials[(start + k) % count];
                    EntitySpecial second = specials[(start + k + 1) % count];
                    int firstCooldown = EntitySpecials.CooldownTicks(first);

                    bool holds = EntitySpecials.CooldownTicks(first) > 0;
                    if (holds)
                    {
                        clear = at + firstCooldown;
                    }

                    // The special's wind-up and sustain before the next blow.
                    long began = at + EntitySpecials.WindUpTicks(first) + EntitySpecials.SustainTicks(first);

                    // How long the special holds the player's swing.
                    held += PauseTicks(first, player, enemy);

                    // This draw's number of blows before the next special; 3 when none is given.
                    int window = EntitySpecials.SwingsBeforeSpecial((uint)(draw % Choices));
                    draw /= Choices;
                    if (window <= 0)
                    {
                        window = 3;
                    }

                    // The next special waits for its own cooldown to clear as well.
                    long first_blow = began + cadence;
                    long held_over = EntitySpecials.CooldownTicks(second) > 0 ? clear : long.MinValue;
                    // Counts the blows needed to reach the cooldown's end at one beat each,
                    // rounded up; it is 0 when the cooldown is already over.
                    long wait = held_over > first_blow
                        ? (held_over - first_blow - 1) / beat + 1
                        : 0;
                    long spaced = Math.Max(window, wait);
                    long second_blow = first_blow + (spaced - 1) * beat;
                    blows += spaced;

                    // The next stretch starts after the last blow's wind-up, or once the cooldown
                    // has cleared, whichever comes later.
                    at = Math.Max(second_blow + windUp + 1, held_over);
                }

                ticks += at;
            }

            // Blows are counted over the cycle's ticks against one blow per cadence; 10 blows at
            // cadence 4 in 50 ticks is a pace of 0.8.
            foe.TheirPace = blows * (double)cadence / ticks;
            // Your pace is the share of ticks in which your swing is not held.
            foe.YourPace = 1 - held / (double)ticks;
            foe.CycleSeconds = ticks / (double)cycles * TickSeconds;
            foe.BlowsPerCycle = blows / (double)cycles;
            foe.YourPauseSeconds = held / (double)cycles * TickSeconds;
        }

        /// <summary>
        /// How long one special holds the player's swing: a taunt always holds it, a spin
        /// only while the player stands within the spin's reach.
        /// </summary>
        private static int PauseTicks(EntitySpecial special, AttackProfile you, AttackProfile it)
        {
            if (special == EntitySpecial.Taunt)
            {
                return 60;
            }
            if (special == EntitySpecial.SpinMove
                && you.Range <= it.Range * EntitySpecials.ReachMultiplier(special))
            {
                return EntitySpecials.SustainTicks(special);
            }
            return 0;
        }

        /// <summary>
        /// The order the foes are best killed in: the lowest kill time per damage per
        /// second first. Ties keep the pull's own order.
        /// </summary>
        private static FoeEstimate[] KillOrder(FoeEstimate[] foes)
        {
            int[] indices = new int[foes.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = i;
            }
            // Array.Sort is not stable, so ties are broken by the index in the pull to keep the
            // pull's own order.
            Array.Sort(indices, (a, b) =>
            {
                int byRatio = Ratio(foes[a]).CompareTo(Ratio(foes[b]));
                return byRatio != 0 ? byRatio : a.CompareTo(b);
            });

            FoeEstimate[] order = new FoeEstimate[foes.Length];
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = foes[indices[i]];
            }
            return order;
        }

        /// <summary>
        /// Seconds to kill a foe over the damage it deals per second. A foe that deals
        /// no damage sorts last.
        /// </summary>
        private static double Ratio(FoeEstimate foe)
        {
            // A low ratio means a foe dies fast for the damage it deals, so killing it first saves
            // the most damage taken.
            return foe.TheirDamagePerSecond > 0 ? foe.SecondsToKill / foe.TheirDamagePerSecond : double.PositiveInfinity;
        }

        private static IReadOnlyList<string> NamesOf(Equipment worn, ItemDefSet items)
        {
            List<string> names = new List<string>();
            foreach (EquipSlot slot in EquipSlots.All)
            {
                int id = worn.ItemIdAt(slot);
                // Empty slots and items that no longer resolve are left out of the names.
                if (id != 0 && items.TryGet(id, out ItemDef def))
                {
                    names.Add(def.DisplayName);
                }
            }
            return names;
        }
    }
}
