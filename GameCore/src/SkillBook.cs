using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Everything the client knows about skills: one&#39;s own, the last set seen for each
    /// other character, and where each gain is in its passage toward the bar.
    /// </summary>
    public sealed class SkillBook
    {
        /// <summary>
        /// How long a level-up stays in the book before it is taken away, in seconds.
        /// </summary>
        public const double LevelUpSeconds = 6.0;

        /// <summary>
        /// How long a stack must go without a gain before it is released while the player is
        /// not busy, in seconds.
        /// </summary>
        public const double StackReadSeconds = 1.5;

        /// <summary>
        /// How long a stack that has stopped receiving gains waits before it is released,
        /// busy or not, in seconds.
        /// </summary>
        public const double StackQuietSeconds = 6.0;

        /// <summary>
        /// The longest any stack stays before it is released, however many gains refresh it,
        /// in seconds.
        /// </summary>
        public const double StackLongestSeconds = 20.0;

        /// <summary>
        /// How long a released stack takes to land, in seconds.
        /// </summary>
        public const double StackFlightSeconds = 1.35;

        /// <summary>
        /// Negative marks a stack not yet released; the clock starts at zero and only grows, so a
        /// release time is never negative.
        /// </summary>
        private const double NotReleased = -1.0;

        /// <summary>
        /// Our own skill set, replaced wholesale by every <see cref="SkillsMessage"/> for our
        /// own character.
        /// </summary>
        public SkillSet Own { get; private set; } = new SkillSet();

        /// <summary>
        /// The last known set for each <i>other</i> character, by character id.
        /// </summary>
        private readonly Dictionary<int, SkillSet> _inspected = new Dictionary<int, SkillSet>();

        /// <returns>
        /// Whether a set for this character has been seen this session.
        /// </returns>
        public bool TryGetInspected(int characterId, out SkillSet skills)
        {
            return _inspected.TryGetValue(characterId, out skills);
        }

        public void Forget(int characterId)
        {
            _inspected.Remove(characterId);
        }

        private readonly List<LevelUp> _levelUps = new List<LevelUp>();
        private readonly List<XpStack> _stacks = new List<XpStack>();
        private long _nextStackId = 1;
        private long _nextLevelUpId = 1;
        private WorldClient _drainedFor;
        private double _clock;

        /// <summary>
        /// Every level reached but not yet acknowledged, oldest first.
        /// </summary>
        public IReadOnlyList<LevelUp> LevelUps { get { return _levelUps; } }

        /// <summary>
        /// The XP of a skill that has landed: its total less what is still on the way in
        /// stacks, never below zero.
        /// </summary>
        public long LandedXpOf(SkillId skill)
        {
            long onTheWay = 0;
            for (int i = 0; i < _stacks.Count; i++)
            {
                if (_stacks[i].Skill == skill)
                {
                    onTheWay += _stacks[i].Amount;
                }
            }
            // Clamped at zero in case queued amounts exceed the total Own holds.
            return Math.Max(0L, Own.GetXp(skill) - onTheWay);
        }

        /// <summary>
        /// The XP stacks still on their way, oldest stack first.
        /// </summary>
        public IReadOnlyList<XpStack> Stacks { get { return _stacks; } }

        /// <summary>
        /// Loop-owned seconds, exposed so the presentation ages stacks in the same clock the
        /// book ages levels in.
        /// </summary>
        public double Clock { get { return _clock; } }

        /// <summary>
        /// XP gains for one skill gathered together until they are released and land.
        /// </summary>
        public struct XpStack
        {
            public SkillId Skill;
            public int Amount;
            public int LastGain;
            public int Gains;

            /// <summary>
            /// Stack identity. Skill cannot be the key: a released stack and a new one for
            /// the same skill may exist at once.
            /// </summary>
            public long Id;
            public double StartedAt;
            public double LastGainAt;
            public double ReleasedAt;
            public bool IsReleased { get { return ReleasedAt >= 0.0; } }
            public double LandsAt { get { return ReleasedAt + StackFlightSeconds; } }
        }

        /// <summary>
        /// A level earned and not yet put away.
        /// </summary>
        public struct LevelUp
        {
            public SkillId Skill;
            public int Level;
            public int Previous;
            public long Id;
            internal double ExpiresAt;
        }

        /// <param name="busy">
        /// Whether the player is busy, so a stack is not released merely for having gone
        /// without a gain for <see cref="StackReadSeconds"/>.
        /// </param>
        /// <param name="held">
        /// Whether the player holds the stacks, so none is released this update.
        /// </param>
        public void Update(WorldClient client, double elapsedSeconds, bool busy = false, bool held = false)
        {
            _clock += elapsedSeconds;

            // A new client clears all per-connection state; Own is left and waits to be replaced
            // by the next skills message.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                _inspected.Clear();
                _levelUps.Clear();
                _stacks.Clear();
            }

            if (client == null || !client.IsReady)
            {
                return;
            }

            SkillsMessage message;
            while (client.TryDequeueSkills(out message))
            {
                Apply(client, in message);
            }

            XpGainMessage gain;
            while (client.TryDequeueXpGain(out gain))
            {
                Apply(in gain);
            }

            // Release runs before Land, so a stack released this update does not land until
            // StackFlightSeconds have passed.
            Release(busy, held);
            Land(client);
            ExpireLevelUps();
        }

        private void Apply(WorldClient client, in SkillsMessage message)
        {
            // The full, current set — never a delta.
            SkillSet set = new SkillSet();
            SkillEntry[] entries = message.Entries;
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    set.Load(entries[i].Skill, entries[i].Xp);
                }
            }

            // Our own set replaces Own; any other character's set replaces that character's
            // inspected entry.
            if (message.CharacterId == client.CharacterId)
            {
                Own = set;
                return;
            }
            _inspected[message.CharacterId] = set;
        }

        private void Apply(in XpGainMessage gain)
        {
            // Own takes the server's new total at once; the stack only delays how much of it
            // counts as landed.
            Own.Load(gain.Skill, gain.NewXp);
            Stack(in gain);
        }

        private void Stack(in XpGainMessage gain)
        {
            // Gains of zero or less update the total but start no stack.
            if (gain.Amount <= 0)
            {
                return;
            }

            for (int i = 0; i < _stacks.Count; i++)
            {
                XpStack stack = _stacks[i];
                // Only an unreleased stack for the skill takes more; once one is released, the
                // next gain opens a fresh stack.
                if (stack.Skill != gain.Skill || stack.IsReleased)
                {
                    continue;
                }
                stack.Amount += gain.Amount;
                stack.LastGain = gain.Amount;
                stack.Gains++;
                stack.LastGainAt = _clock;
                _stacks[i] = stack;
                return;
            }

            _stacks.Add(new XpStack
            {
                Skill = gain.Skill,
                Amount = gain.Amount,
                LastGain = gain.Amount,
                Gains = 1,
                Id = _nextStackId++,
                StartedAt = _clock,
                LastGainAt = _clock,
                ReleasedAt = NotReleased,
            });
        }

        private void Release(bool busy, bool held)
        {
            // Held stacks all stay where they are.
            if (held)
            {
                return;
            }

            for (int i = 0; i < _stacks.Count; i++)
            {
                XpStack stack = _stacks[i];
                if (stack.IsReleased)
                {
                    continue;
                }
                double sinceGain = _clock - stack.LastGainAt;
                double age = _clock - stack.StartedAt;
                // A stack is released when read (idle, not busy), quiet, or too old: e.g. a stack
                // refreshed every second still goes at 20 seconds.
                bool read = !busy && sinceGain >= StackReadSeconds;
                bool quiet = sinceGain >= StackQuietSeconds;
                bool tooOld = age >= StackLongestSeconds;
                if (!read && !quiet && !tooOld)
                {
                    continue;
                }
                stack.ReleasedAt = _clock;
                _stacks[i] = stack;
            }
        }

        private void Land(WorldClient client)
        {
            // Released stacks land once their flight is over; a landing that lifts the level
            // records a level-up.
            for (int i = 0; i < _stacks.Count;)
            {
                XpStack stack = _stacks[i];
                if (!stack.IsReleased || _clock < stack.LandsAt)
                {
                    i++;
                    continue;
                }

                // Levels are measured before and after removal, so a level-up is counted only when
                // this landing crosses a boundary.
                int before = XpCurve.LevelForXp(LandedXpOf(stack.Skill));
                _stacks.RemoveAt(i);
                int now = XpCurve.LevelForXp(LandedXpOf(stack.Skill));
                if (now > before)
                {
                    _levelUps.Add(new LevelUp
                    {
                        Skill = stack.Skill,
                        Level = now,
                        Previous = before,
                        Id = _nextLevelUpId++,
                        ExpiresAt = _clock + LevelUpSeconds,
                    });
                    client.ShowLevelUp(stack.Skill, now);
                }
            }
        }

        private void ExpireLevelUps()
        {
            // Expiries are added in clock order with a fixed lifetime, so only the front of the
            // list needs checking.
            while (_levelUps.Count > 0 && _clock >= _levelUps[0].ExpiresAt)
            {
                _levelUps.RemoveAt(0);
            }
        }
    }
}
