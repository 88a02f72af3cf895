using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Works out which entities present a quest, from what the data already
    /// says - the quest definitions, the entity definitions, and the dialogues
    /// the entities wear - so the question "what asked me to do this?" needs
    /// nothing authored anywhere.
    /// </summary>
    /// <remarks>
    /// The link runs one way. A dialogue names the quest it offers in a
    /// <see cref="DialogueOutcomeKind.StartQuest"/> option, and an entity
    /// definition names the dialogue it wears. Deriving keeps the giver and
    /// the quest tied by the same piece of authored content: the dialogue.
    /// </remarks>
    public static class QuestGivers
    {
        /// <summary>
        /// A copy of the quest set with every definition's givers filled in,
        /// order kept.
        /// </summary>
        public static QuestDef[] Assign(
            QuestDef[] quests,
            EntityDef[] entities,
            DialogueDef[] dialogues)
        {
            // A null dialogue or entity array simply yields no givers.
            quests = quests ?? Array.Empty<QuestDef>();

            // Which quests each dialogue's options start, then which
            // definitions give each quest. Walking each once means the
            // per-quest loop below is a lookup rather than a rescan of
            // everything.
            var offers = new Dictionary<int, List<int>>();
            if (dialogues != null)
            {
                foreach (var dialogue in dialogues)
                {
                    if (dialogue == null) continue;
                    for (var n = 0; n < dialogue.NodeCount; n++)
                    {
                        var node = dialogue.NodeAt(n);
                        for (var o = 0; o < node.OptionCount; o++)
                        {
                            var outcome = node.OptionAt(o).Outcome;
                            // A quest id of 0 is ignored, and so are options that do anything
                            // other than start a quest.
                            if (outcome.Kind != DialogueOutcomeKind.StartQuest || outcome.A == 0)
                            {
                                continue;
                            }
                            if (!offers.TryGetValue(dialogue.Id, out var started))
                            {
                                started = new List<int>();
                                offers.Add(dialogue.Id, started);
                            }

                            // Several options may start the same quest; list it once.
                            if (!started.Contains(outcome.A))
                            {
                                started.Add(outcome.A);
                            }
                        }
                    }
                }
            }

            var wears = new Dictionary<int, List<int>>();
            if (entities != null)
            {
                foreach (var entity in entities)
                {
                    if (entity == null || entity.DialogueId == 0)
                    {
                        continue;
                    }
                    if (!offers.TryGetValue(entity.DialogueId, out var started))
                    {
                        continue;
                    }
                    foreach (var questId in started)
                    {
                        if (!wears.TryGetValue(questId, out var list))
                        {
                            list = new List<int>();
                            wears.Add(questId, list);
                        }
                        // An entity is not deduplicated here, but each of its dialogue's quests is
                        // listed only once, so one entity is added at most once per quest. Two
                        // entities wearing the same dialogue both become givers.
                        list.Add(entity.Id);
                    }
                }
            }

            // Null slots stay null in the result, so positions line up with the input.
            var result = new QuestDef[quests.Length];
            for (var i = 0; i < quests.Length; i++)
            {
                var quest = quests[i];
                if (quest == null)
                {
                    continue;
                }
                var givers = Array.Empty<int>();
                // A quest no dialogue starts gets an empty giver list rather than keeping the
                // givers it had before.
                if (wears.TryGetValue(quest.Id, out var found))
                {
                    givers = found.ToArray();
                    // Sorted so that the output does not depend on the entity order, and equal
                    // inputs give equal arrays.
                    Array.Sort(givers);
                }
                result[i] = quest.WithGivers(givers);
            }
            return result;
        }

        /// <summary>
        /// Whether any quest <paramref name="entityDefId"/> gives is one the
        /// player can take on now.
        /// </summary>
        public static bool HasQuestFor(
            QuestDefSet quests,
            int entityDefId,
            SkillSet skills,
            QuestLog log)
        {
            // Entity id 0 never gives a quest. This matches IsGivenBy, which rejects 0.
            if (quests == null || log == null || entityDefId == 0)
            {
                return false;
            }
            for (var i = 0; i < quests.Count; i++)
            {
                var quest = quests.At(i);
                if (quest.IsGivenBy(entityDefId) && DialogueCondition.CanTakeOn(quest, skills, log))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
