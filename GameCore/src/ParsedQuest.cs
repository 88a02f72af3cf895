/*
 * Holds one quest as parsed from its source, still naming prerequisites by key and its skill gate
 * as a raw skill and level, with every reference-typed field defaulted so that none is null.
 */
using System;

namespace GameCore
{
    /// <summary>
    /// A quest as its authored file describes it, before any of it is resolved
    /// to a definition.
    /// </summary>
    public sealed class ParsedQuest
    {
        public ParsedQuest(
            string key,
            string name,
            SkillId requiresSkill,
            int requiresLevel,
            string[] prerequisiteKeys,
            ParsedStep[] steps,
            ParsedReward[] rewards,
            string start = null)
        {
            // Null strings become empty and null arrays become empty arrays, so readers can test
            // Length without a null check; arrays that are not null are stored as given, not
            // copied.
            Key = key ?? string.Empty;
            Name = name ?? string.Empty;
            RequiresSkill = requiresSkill;
            RequiresLevel = requiresLevel;
            PrerequisiteKeys = prerequisiteKeys ?? Array.Empty<string>();
            Steps = steps ?? Array.Empty<ParsedStep>();
            Rewards = rewards ?? Array.Empty<ParsedReward>();
            Start = start ?? string.Empty;
        }

        public string Key { get; }
        public string Name { get; }
        public string Start { get; }

        public SkillId RequiresSkill { get; }
        public int RequiresLevel { get; }
        public string[] PrerequisiteKeys { get; }
        public ParsedStep[] Steps { get; }
        public ParsedReward[] Rewards { get; }
    }
}
