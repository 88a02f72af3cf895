using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Drains a client's combat stream and holds what the player should see about combat:
    /// who they are fighting, their health, when the next blow lands, and the last short
    /// notices - why a fight ended, and that a blow got through. The server owns all of it;
    /// this holds only what the client has been told.
    /// </summary>
    public sealed class CombatState
    {
        /// <summary>How long a "fight over" notice stays up.</summary>
        public const float EndNoticeSeconds = 3f;

        /// <summary>How long the death notice stays up.</summary>
        public const float DeathNoticeSeconds = 6f;

        /// <summary>The target the client is fighting, or None.</summary>
        public InteractTarget Target { get; private set; }

        /// <summary>
        /// Fighting means only that the server has named a target.
        /// </summary>
        public bool IsFighting => !Target.IsEmpty;

        /// <summary>
        /// Why the last fight ended. None until the player's first fight ends, and reset
        /// to None whenever a new client is drained.
        /// </summary>
        public CombatEnd LastEnd { get; private set; }

        /// <summary>Whether the player was in a fight when the last one ended.</summary>
        public bool LastEndWasFighting { get; private set; }

        /// <summary>Seconds since the last fight ended.</summary>
        public float LastEndSecondsAgo { get; private set; } = float.PositiveInfinity;

        /// <summary>Whether the "fight over" notice should be showing.</summary>
        public bool ShowEndNotice => LastEndSecondsAgo < EndNoticeSeconds;

        public int Health { get; private set; } = 100;

        /// <summary>Seconds since the player last died.</summary>
        public float DiedSecondsAgo { get; private set; } = float.PositiveInfinity;

        /// <summary>Seconds since a blow last got through.</summary>
        public float HurtSecondsAgo { get; private set; } = float.PositiveInfinity;

        /// <summary>
        /// The player's health ceiling from their own skills and what they wear.
        /// </summary>
        public int MaxHealthFrom(SkillBook skills, EquipmentStats worn)
        {
            // A null skill book passes null on to CombatRules.MaxHealthFor.
            return CombatRules.MaxHealthFor(skills?.Own, worn);
        }

        /// <summary>Whether the "you died" notice should be showing.</summary>
        public bool ShowDeathNotice => DiedSecondsAgo < DeathNoticeSeconds;

        /// <summary>Damage the last blow through landed for.</summary>
        public int LastDamageTaken { get; private set; }

        /// <summary>How many blows have landed on the player.</summary>
        public int DamageTakenCount { get; private set; }

        /// <summary>How many fights ended with the target dead.</summary>
        public int KillCount { get; private set; }

        /// <summary>
        /// How far the next blow has wound up, 0 just swung to 1 due.
        /// </summary>
        public float SwingFraction(uint nowTick)
        {
            // With no known interval, or once the due tick has passed, the blow counts as fully
            // wound up.
            if (_blowIntervalTicks <= 0 || nowTick >= _blowDueAtTick)
            {
                return 1f;
            }
            // For an interval of 20 ticks with 5 ticks left, the fraction is 0.75.
            float left = _blowDueAtTick - nowTick;
            float fraction = 1f - left / _blowIntervalTicks;
            return fraction < 0f ? 0f : fraction;
        }

        /// <summary>
        /// The abilities the next blow will carry, as the server last announced them.
        /// </summary>
        public IReadOnlyList<AbilityId> Armed => _armed;

        /// <summary>How long the player's attack-speed buff has left, in ticks - 0 when there is
        /// none.</summary>
        public int QuickenedTicksLeft(uint nowTick) =>
            _quickenedUntilTick > nowTick ? (int)(_quickenedUntilTick - nowTick) : 0;

        /// <summary>Whether that buff is in force at <paramref name="nowTick"/>.</summary>
        public bool IsQuickened(uint nowTick) => QuickenedTicksLeft(nowTick) > 0;

        /// <summary>
        /// Advances the notice clocks and applies whatever the stream has queued.
        /// </summary>
        public void Poll(WorldClient client, float elapsedSeconds)
        {
            if (elapsedSeconds > 0f)
            {
                // Infinity marks a notice that has never fired; it is left alone so it does not
                // count as a recent event.
                if (!float.IsPositiveInfinity(DiedSecondsAgo))
                {
                    DiedSecondsAgo += elapsedSeconds;
                }
                if (!float.IsPositiveInfinity(HurtSecondsAgo))
                {
                    HurtSecondsAgo += elapsedSeconds;
                }
                if (!float.IsPositiveInfinity(LastEndSecondsAgo))
                {
                    LastEndSecondsAgo += elapsedSeconds;
                }
            }

            // A different client means a new session: its target, end and blow timing are dropped
            // so no state is kept from the old stream. Health, the death and hurt clocks and the
            // counters are kept.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                Target = InteractTarget.None;
                LastEnd = CombatEnd.None;
                LastEndWasFighting = false;
                LastEndSecondsAgo = float.PositiveInfinity;
                _blowDueAtTick = 0;
                _blowIntervalTicks = 0;
                _quickenedUntilTick = 0;
                _armed.Clear();
            }
            if (client == null)
            {
                return;
            }

            while (client.TryDequeueCombat(out CombatMessage message))
            {
                // Read before Target is replaced, so it tells whether the fight the message ends
                // was under way.
                bool wasFighting = IsFighting;
                if (message.Reason == CombatEnd.TargetDied)
                {
                    KillCount++;
                }
                Target = message.Target;
                // A message that names a target and gives no end reason starts a fight and ends none.
                if (message.Reason != CombatEnd.None || message.Target.IsEmpty)
                {
                    LastEndWasFighting = wasFighting;
                    LastEnd = message.Reason;
                    LastEndSecondsAgo = 0f;
                }
            }
            while (client.TryDequeuePlayerHealth(out PlayerHealthMessage message))
            {
                // A death counts only when health crosses from above zero to zero or below, so
                // repeated zero readings start the notice once.
                if (message.Health <= 0 && Health > 0)
                {
                    DiedSecondsAgo = 0f;
                }
                // Only a drop in health counts as a blow; healing and unchanged readings leave the
                // hurt clock and counters alone.
                int loss = Health - message.Health;
                if (loss > 0)
                {
                    LastDamageTaken = loss;
                    HurtSecondsAgo = 0f;
                    DamageTakenCount++;
                }
                Health = message.Health;
            }
            while (client.TryDequeueNextBlow(out NextBlowMessage message))
            {
                // The message gives ticks relative to the latest server tick the client has seen;
                // they become an absolute due tick here.
                _blowDueAtTick = client.LatestServerTick + message.Ticks;
                _blowIntervalTicks = message.IntervalTicks;
                _quickenedUntilTick = message.QuickenedTicks > 0
                    ? client.LatestServerTick + (uint)message.QuickenedTicks : 0;
                _armed.Clear();
                if (message.Armed != null)
                {
                    foreach (int raw in message.Armed)
                    {
                        // Raw ability values the client does not define are dropped.
                        if (Abilities.IsDefined(raw))
                        {
                            _armed.Add((AbilityId)(byte)raw);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The nearest attackable entity within the attack profile's own reach, to preselect
        /// when combat is entered.
        /// </summary>
        public static bool TryFindTarget(
            WorldClient client,
            EntityTable entities,
            in AttackProfile profile,
            out InteractTarget target)
        {
            target = InteractTarget.None;
            if (client == null || entities == null)
            {
                return false;
            }

            CharacterState state = client.PredictedState;
            float bestDistanceSquared = float.MaxValue;
            for (int i = 0; i < entities.Ids.Count; i++)
            {
                int id = entities.Ids[i];
                if (!entities.TryGet(id, out EntityTable.Known known)
                    || known.Def == null
                    || !known.Def.Offers(InteractionOption.Attack)
                    || known.Def.Combat == null
                    || !client.TryGetEntityRenderState(id, out System.Numerics.Vector3 position, out _))
                {
                    continue;
                }

                // Reach takes the bodies of the player and of the target into account
                // (CombatRules.ReachBetween).
                float reach = CombatRules.ReachBetween(
                    profile.Range, BodySize.Player, known.Def.Body);
                float distanceSquared = System.Numerics.Vector3.DistanceSquared(position, state.Position);
                // Distances are compared squared to avoid a square root. Only a strictly nearer
                // entity replaces the best, so at equal distance the first in the table is kept.
                if (distanceSquared > reach * reach || distanceSquared >= bestDistanceSquared)
                {
                    continue;
                }

                bestDistanceSquared = distanceSquared;
                target = InteractTarget.Entity(id);
            }
            return !target.IsEmpty;
        }

        /// <summary>
        /// Whether the client's nearest read of <paramref name="target"/> puts them in
        /// attack range. Returns false when the target is not attackable at all; true
        /// otherwise, with <paramref name="inReach"/> false when no position is known.
        /// </summary>
        public static bool TryGetAttackRange(
            WorldClient client,
            EntityTable entities,
            in AttackProfile profile,
            in InteractTarget target,
            out bool inReach)
        {
            inReach = false;
            if (client == null
                || entities == null
                || target.Kind != TargetKind.Entity
                || !entities.TryGet(target.Id, out EntityTable.Known known)
                || known.Def == null
                || !known.Def.Offers(InteractionOption.Attack)
                || known.Def.Combat == null)
            {
                return false;
            }
            if (!client.TryGetEntityRenderState(target.Id, out System.Numerics.Vector3 position, out _))
            {
                // No position to test reach against: attackable, but no verdict.
                return true;
            }

            // Reach takes the bodies of the player and of the target into account
            // (CombatRules.ReachBetween).
            float reach = CombatRules.ReachBetween(
                profile.Range, BodySize.Player, known.Def.Body);
            float distanceSquared = System.Numerics.Vector3.DistanceSquared(
                position, client.PredictedState.Position);
            inReach = distanceSquared <= reach * reach;
            return true;
        }

        /// <summary>
        /// The target a key press should request: nothing for an empty candidate or for
        /// the target already being fought, the candidate otherwise.
        /// </summary>
        /// <param name="candidate">What the cursor resolved to this frame.</param>
        /// <param name="request">The target a key press should queue, when the method
        /// returned true.</param>
        public bool TryResolveKeyPress(in InteractTarget candidate, out InteractTarget request)
        {
            // A press on the target already being fought would only repeat the request, so it
            // sends nothing.
            if (candidate.IsEmpty || (IsFighting && candidate.Equals(Target)))
            {
                request = InteractTarget.None;
                return false;
            }
            request = candidate;
            return true;
        }

        private WorldClient _drainedFor;

        private uint _blowDueAtTick;
        private int _blowIntervalTicks;

        /// <summary>The abilities announced for the next blow.</summary>
        private readonly List<AbilityId> _armed = new List<AbilityId>();

        /// <summary>When the attack-speed buff runs out, in server ticks; 0 for none.</summary>
        private uint _quickenedUntilTick;
    }
}
