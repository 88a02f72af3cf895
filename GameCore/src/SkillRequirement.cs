using System;

namespace GameCore
{
    /// <summary>
    /// One gate on what someone may wear: a skill, and the level it must have reached.
    /// </summary>
    public readonly struct SkillRequirement : IEquatable<SkillRequirement>
    {
        public SkillRequirement(SkillId skill, int level)
        {
            Skill = skill;
            // Levels outside 1 to 100 are clamped: 0 becomes 1 and 250 becomes 100; no skill
            // always gives level zero.
            Level = skill == SkillId.None ? 0 : Math.Clamp(level, 1, XpCurve.MaxLevel);
        }

        public SkillId Skill { get; }

        /// <summary>
        /// What the skill must have reached, from 1 to 100, or zero when there is no
        /// requirement at all.
        /// </summary>
        public int Level { get; }

        /// <summary>
        /// The definition with no requirement on it, which is the common case and the
        /// default for an item that never authored one.
        /// </summary>
        public static SkillRequirement None => default;

        public bool IsEmpty => Skill == SkillId.None;

        /// <summary>
        /// Whether this set of skills clears the requirement.
        /// </summary>
        public bool IsMet(SkillSet skills)
        {
            if (IsEmpty)
            {
                return true;
            }

            // A null skill set never meets a real requirement.
            return skills != null && skills.LevelOf(Skill) >= Level;
        }

        public bool Equals(SkillRequirement other)
        {
            return Skill == other.Skill && Level == other.Level;
        }

        public override bool Equals(object obj)
        {
            return obj is SkillRequirement other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Combines skill and level so equal requirements hash alike, as Equals requires.
            return unchecked(((int)Skill * 397) ^ Level);
        }

        public static bool operator ==(SkillRequirement left, SkillRequirement right) => left.Equals(right);

        public static bool operator !=(SkillRequirement left, SkillRequirement right) => !left.Equals(right);

        public override string ToString()
        {
            return IsEmpty ? "no requirement" : $"{Skill} {Level}";
        }
    }
}
