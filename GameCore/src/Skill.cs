namespace GameCore
{
    /// <summary>
    /// A skill: a permanent level carved from the experience earned doing what it measures.
    /// </summary>
    public static class Skill
    {
        /// <summary>
        /// How many skills there are, constitution included — the size of a skill set.
        /// </summary>
        public static int Count { get { return All.Length; } }

        /// <summary>
        /// Cast to byte to match the wire width that IsDefined compares against.
        /// </summary>
        private static int ComputeMaxId()
        {
            int max = 0;
            for (int i = 0; i < All.Length; i++)
            {
                if ((byte)All[i] > max)
                {
                    max = (byte)All[i];
                }
            }
            return max;
        }

        /// <summary>
        /// Every skill, constitution first. Equipment requirements are chosen from this list.
        /// </summary>
        public static readonly SkillId[] All =
        {
            SkillId.Constitution,
            SkillId.Arcana,
            SkillId.Attack,
            SkillId.Fishing,
            SkillId.Mining,
            SkillId.Tending,
            SkillId.Cooking,
            SkillId.Artifice,
            SkillId.Alchemy,
            SkillId.Wayfaring,
        };

        /// <summary>
        /// The largest id among <see cref="All"/>.
        /// </summary>
        public static readonly int MaxId = ComputeMaxId();

        /// <summary>
        /// Whether a byte read off the wire is a skill this build knows how to name.
        /// </summary>
        public static bool IsDefined(byte value)
        {
            for (int i = 0; i < All.Length; i++)
            {
                if ((byte)All[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The skill with this display name, ignoring case.
        /// </summary>
        public static bool TryParse(string name, out SkillId skill)
        {
            if (!string.IsNullOrEmpty(name))
            {
                for (int i = 0; i < All.Length; i++)
                {
                    if (string.Equals(DisplayName(All[i]), name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        skill = All[i];
                        return true;
                    }
                }
            }

            skill = SkillId.None;
            return false;
        }

        /// <summary>
        /// How the skill is named to the player.
        /// </summary>
        public static string DisplayName(SkillId skill) => skill switch
        {
            SkillId.Constitution => "Constitution",
            SkillId.Arcana => "Arcana",
            SkillId.Attack => "Attack",
            SkillId.Fishing => "Fishing",
            SkillId.Wayfaring => "Wayfaring",
            SkillId.Mining => "Mining",
            SkillId.Tending => "Tending",
            SkillId.Cooking => "Cooking",
            SkillId.Artifice => "Artifice",
            SkillId.Alchemy => "Alchemy",
            _ => "Unknown",
        };
    }
}
