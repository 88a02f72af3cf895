/*
 * Parses a line-based quest script into a ParsedQuest, collecting every problem instead of
 * stopping at the first. TryParse reads the text one line at a time and splits off the directive.
 * It either records quest-wide facts (key, name, start text, requirements) or hands the rest of
 * the line to a reader that fills the StepDraft currently open, while the finish flag sends
 * rewards to the quest's completion instead. Once every line is read, CheckSteps, CheckRoads and
 * CheckFinish judge the drafts as a whole. If anything was reported, the errors come back sorted
 * by line and no quest is built; otherwise Build freezes the drafts into ParsedStep values.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GameCore
{
    /// <summary>
    /// A quest as readable text, read the way an NPC's conversation is read: a word for what a
    /// line says and what is after it.
    /// 
    /// # The mine beneath Emberwatch.
    /// 
    /// key    quest.crown_of_ash
    /// name   The Crown of Ash
    /// 
    /// require quest quest.embers_first
    /// 
    /// # The player's book once this quest is taken.
    /// 
    /// start  Go below Emberwatch and find out what the warden has been guarding.
    /// 
    /// step clear_the_tunnel
    /// journal The mine is empty of people and full of rats. Clear it out.
    /// kill   giant_rat 8
    /// reward xp mining 120
    /// 
    /// step find_the_warden
    /// journal The warden stood here forty years and does not come in for a fight.
    /// use     quest.crown_of_ash.warden
    /// reward xp thieving 150
    /// 
    /// step bring_the_crown
    /// journal Take what you found back to Emberwatch.
    /// deliver emberwatch.smith 8
    /// reward xp smithing 200
    /// 
    /// finish
    /// reward xp attack 300
    /// 
    /// Steps run in the order they are written unless a 'next' line says otherwise:
    /// 'reach <interactable key>' asks a character to stand at a place, and
    /// 'carry <item key>' on a 'use' step asks them to hold a key at the door.
    /// 'require quest <key>' names another quest rather than a skill.
    /// </summary>
    public static class QuestScript
    {
        /// <summary>
        /// 'finish' opens the block of rewards for completing the quest. 'notstarted', 'complete'
        /// and 'done' are reserved: none of them may label a step, and of the three only 'done' may
        /// follow 'next'.
        /// </summary>
        public const string FinishDirective = "finish";
        public const string NotStartedWord = "notstarted";
        public const string CompleteWord = "complete";
        public const string DoneWord = "done";
        /// <summary>
        /// Each private directive word is one case of the switch in TryParse. 'at' is not a
        /// directive but the separator inside 'ambush ... at' and 'summon ... at', matched ignoring
        /// case.
        /// </summary>
        private const string KeyDirective = "key";
        private const string NameDirective = "name";
        private const string StartDirective = "start";
        private const string RequireDirective = "require";
        private const string StepDirective = "step";
        private const string JournalDirective = "journal";
        private const string KillDirective = "kill";
        private const string NeedDirective = "need";
        private const string UseDirective = "use";
        private const string DeliverDirective = "deliver";
        private const string ReadDirective = "read";
        private const string ReachDirective = "reach";
        private const string AmbushDirective = "ambush";
        private const string WearDirective = "wear";
        private const string CarryDirective = "carry";
        private const string SummonDirective = "summon";
        private const string HideDirective = "hide";
        private const string NextDirective = "next";
        private const string RewardDirective = "reward";
        private const string AtWord = "at";

        /// <summary>
        /// The id an exit is written as: 'done', which ends the quest, is its own value rather
        /// than a step's id.
        /// </summary>
        public static uint ExitId(string word)
        {
            // Trimming and ignoring case apply only to the 'done' test, so " Done " gives
            // uint.MaxValue. Any other word goes to QuestStep.ComputeId exactly as passed,
            // including null.
            return string.Equals((word ?? string.Empty).Trim(), DoneWord, StringComparison.OrdinalIgnoreCase)
                ? uint.MaxValue
                : QuestStep.ComputeId(word);
        }

        /// <summary>
        /// Reads a quest script, keeping every problem rather than stopping at the first, so all
        /// of them can be reported at once, sorted by line.
        /// </summary>
        public static bool TryParse(string text, out ParsedQuest parsed, out IReadOnlyList<ParseError> errors)
        {
            // Every reader appends to this one list instead of ending the parse. Its count alone
            // decides success at the end.
            List<ParseError> problems = new List<ParseError>();

            // Key and name stay null until their line is seen. The null test after the loop
            // therefore tells "never written" apart from "written empty", and keyLine and nameLine
            // remember where the first one was so that duplicate messages can point back to it.
            string key = null;
            int keyLine = 0;
            string name = null;
            int nameLine = 0;
            // Several 'start' lines are joined here with newlines into one text, whose total
            // length is what the 240 limit checks.
            StringBuilder start = new StringBuilder();
            // A quest has at most one skill gate. requiresLine stays zero until ReadRequire
            // accepts a gate, and ReadRequire uses it to refuse a second one.
            SkillId requiresSkill = SkillId.None;
            int requiresLevel = 0;
            int requiresLine = 0;
            List<string> prerequisites = new List<string>();
            // Every draft is kept in script order, even one with a bad label, because order
            // decides fall-through and the first step is where every road begins.
            List<StepDraft> steps = new List<StepDraft>();
            // This is the step that later step-level lines attach to. It is null before the first
            // 'step' and again after 'finish', and that null is how those lines know they are out
            // of place.
            StepDraft current = null;
            // Once set, this flag is never cleared. It sends 'reward' lines to finishRewards and
            // turns any later 'step', 'start' or 'require' line into an error.
            bool writingFinish = false;
            int finishLine = 0;
            List<ParsedReward> finishRewards = new List<ParsedReward>();

            // Null text reads as a single empty line. Splitting on '\n' alone and then trimming
            // '\r' below lets files with either line ending parse the same.
            string[] lines = (text ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Line numbers are one-based so they match an editor. 0 is kept for problems that
                // belong to the whole script.
                int number = i + 1;
                string line = lines[i].Trim('\r', ' ', '\t');
                // Only a '#' in the first non-blank column makes a comment. A '#' later in a line
                // stays part of that line's text.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // Split yields the directive that the switch below matches by exact string
                // equality, and the rest of the line, which the readers take.
                DialogueScript.Split(line, out string directive, out string rest);

                switch (directive)
                {
                    case KeyDirective:
                        // A second key is reported and ignored, so the first key stays the one
                        // named in messages and used by ReadRequire.
                        if (key != null)
                        {
                            problems.Add(new ParseError(number, line, string.Format("a second 'key' line; this script is already '{0}' from line {1}.", key, keyLine)));
                        }
                        else
                        {
                            // An empty key is still assigned, so the missing-key check after the
                            // loop does not report the same mistake a second time.
                            key = rest;
                            keyLine = number;
                            if (key.Length == 0)
                            {
                                problems.Add(new ParseError(number, line, "'key' names nothing. Give it something like 'quest.saltiest_stall'."));
                            }
                            else if (key.Length > 64)
                            {
                                // An over-long key is still kept. The error alone is enough to
                                // fail the parse, because success needs an empty problem list.
                                problems.Add(new ParseError(number, line, string.Format("the key is longer than {0} characters, ", 64) + "which the definition file would cut short."));
                            }
                        }
                        break;

                    case NameDirective:
                        // A second name is reported and ignored, so the first name stays the one
                        // quoted in the message.
                        if (name != null)
                        {
                            problems.Add(new ParseError(number, line, string.Format("a second 'name' line; this quest is already called '{0}' from line {1}.", name, nameLine)));
                        }
                        else
                        {
                            // An empty name is assigned like an empty key, which keeps the "no
                            // 'name' line" check after the loop from firing as well.
                            name = rest;
                            nameLine = number;
                            if (name.Length == 0)
                            {
                                problems.Add(new ParseError(number, line, "'name' says nothing. It is what the journal calls this quest."));
                            }
                            else if (name.Length > 48)
                            {
                                problems.Add(new ParseError(number, line, string.Format("the name is longer than {0} characters, ", 48) + "which the definition file would cut short."));
                            }
                        }
                        break;

                    case StartDirective:
                        // 'start' is before the first step on purpose: it is what the journal
                        // shows a player who has not started this quest, not a step of it.
                        if (current != null || writingFinish)
                        {
                            problems.Add(new ParseError(number, line, "'start' belongs at the top of the script, before the first step: it is where the journal sends a player who has not started this quest, not a step of it."));
                        }
                        else if (rest.Length == 0)
                        {
                            problems.Add(new ParseError(number, line, "'start' says nothing. It is the sentence the journal shows ahead of the first step, such as 'start Speak to Rhys at the Saltiest Stall.'"));
                        }
                        else
                        {
                            // For example, two start lines of 150 and 100 characters make 150 + 1
                            // + 100 = 251, over 240, so the error lands on the second line.
                            // Because the check uses the running total, every further start line
                            // reports again.
                            if (start.Length > 0)
                            {
                                start.Append('\n');
                            }

                            start.Append(rest);
                            if (start.Length > 240)
                            {
                                problems.Add(new ParseError(number, line, string.Format("the start line is longer than {0} ", 240) + "characters, which the definition file would cut short."));
                            }
                        }
                        break;

                    case RequireDirective:
                        // Like 'start', a requirement is only accepted before the first step and
                        // never after 'finish'. ReadRequire is given the key read so far to
                        // compare against 'require quest' names.
                        if (current != null || writingFinish)
                        {
                            problems.Add(new ParseError(number, line, "'require' belongs at the top of the script, before the first step: it is what a character needs to take the quest on, not a step of it."));
                            break;
                        }
                        ReadRequire(rest, number, line, key, problems, prerequisites, ref requiresSkill, ref requiresLevel, ref requiresLine);
                        break;

                    case StepDirective:
                        // No step may follow 'finish', because current stays null from there on
                        // and every step-level line under it would be out of place.
                        if (writingFinish)
                        {
                            problems.Add(new ParseError(number, line, string.Format("a step after '{0}' on line {1}. The finish block ", FinishDirective, finishLine) + "ends the steps; put every step before it."));
                            break;
                        }
                        // StartStep returns a new draft even for a bad label. The lines under it
                        // therefore still attach somewhere, and their own mistakes are still
                        // found.
                        current = StartStep(steps, rest, number, line, problems);
                        break;

                    case JournalDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'journal' outside a step. A journal line is what a step says in the player's book; open a step first."));
                            break;
                        }
                        // Journal lines join with '\n'. The length limit is checked later in
                        // CheckSteps on the whole joined text.
                        if (current.Journal.Length > 0)
                        {
                            current.Journal.Append('\n');
                        }
                        current.Journal.Append(rest);
                        break;

                    case UseDirective:
                    case NeedDirective:
                    case KillDirective:
                    case ReadDirective:
                    case ReachDirective:
                    case DeliverDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'" + directive + "' outside a step. An objective is what a step asks for; open a step first."));
                            break;
                        }
                        // Objective is only set when a reader accepts a line. A line that failed
                        // to parse therefore does not block the next one, and the first accepted
                        // objective is the one kept. The place form of 'ambush' sets it too.
                        if (current.Objective != QuestObjectiveKind.None)
                        {
                            problems.Add(new ParseError(number, line, "a second objective for one step. A step asks for one thing; split it into two steps."));
                            break;
                        }
                        ReadObjective(current, directive, rest, number, line, problems);
                        break;

                    case AmbushDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'ambush' outside a step. It says what jumps a character on a step — on the road of a deliver step, or at a place; open a step first."));
                            break;
                        }
                        // ReadAmbush takes the whole step because its place form fills the
                        // objective as well as the ambush fields.
                        ReadAmbush(current, rest, number, line, problems);
                        break;

                    case WearDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'wear' outside a step. It says what a character must have on for a step to complete; open a step first."));
                            break;
                        }
                        ReadWear(current, rest, number, line, problems);
                        break;

                    case CarryDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'carry' outside a step. It says what a character must be holding for a step to complete; open a step first."));
                            break;
                        }
                        ReadCarry(current, rest, number, line, problems);
                        break;

                    case SummonDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'summon' outside a step. It stands an NPC at a place while a character is on a step; open one first."));
                            break;
                        }
                        ReadSummon(current, rest, number, line, problems);
                        break;

                    case HideDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'hide' outside a step. It says which NPCs are not there for a character on a step; open a step first."));
                            break;
                        }
                        ReadHide(current, rest, number, line, problems);
                        break;

                    case NextDirective:
                        if (current == null)
                        {
                            problems.Add(new ParseError(number, line, "'next' outside a step. It says where a step leads; open a step first."));
                            break;
                        }
                        ReadNext(current, rest, number, line, problems);
                        break;

                    case RewardDirective:
                        // A reward needs somewhere to go: the open step, or the finish block.
                        if (current == null && !writingFinish)
                        {
                            problems.Add(new ParseError(number, line, "'reward' before any step. A reward belongs to a step, or to the 'finish' block for what completing the quest pays."));
                            break;
                        }
                        // After 'finish', current is null and writingFinish is true, so rewards go
                        // to the finish list. Before it they belong to the open step, which the
                        // check above guarantees is not null.
                        ReadReward(writingFinish ? finishRewards : current.Rewards, rest, number, line, problems);
                        break;

                    case FinishDirective:
                        if (writingFinish)
                        {
                            problems.Add(new ParseError(number, line, string.Format("a second '{0}'; the first is on line {1}.", FinishDirective, finishLine)));
                            break;
                        }
                        // An argument after 'finish' is reported, but the block still opens, so
                        // the rewards under it are still read and checked.
                        if (rest.Length > 0)
                        {
                            problems.Add(new ParseError(number, line, "'finish' takes nothing. The rewards go on the lines under it."));
                        }
                        if (steps.Count == 0)
                        {
                            // Nothing has begun yet, so a quest whose 'finish' came first has
                            // nothing to finish.
                            problems.Add(new ParseError(number, line, "'finish' before any step. There is nothing to finish."));
                        }
                        // The flag is set even when 'finish' came before any step. Later 'step'
                        // lines are then refused as coming after finish rather than being parsed.
                        writingFinish = true;
                        finishLine = number;
                        // Clearing current makes every step-level line below 'finish' an
                        // out-of-step error, except 'reward', which the flag redirects.
                        current = null;
                        break;

                    default:
                        // The message lists every directive the switch accepts, so a typo shows
                        // its intended spelling alongside it.
                        problems.Add(new ParseError(number, line, "'" + directive + "' is not a directive. Expected one of " + KeyDirective + ", " + NameDirective + ", " + StartDirective + ", " + RequireDirective + ", " + StepDirective + ", " + JournalDirective + ", " + KillDirective + ", " + NeedDirective + ", " + UseDirective + ", " + DeliverDirective + ", " + ReadDirective + ", " + ReachDirective + ", " + AmbushDirective + ", " + WearDirective + ", " + CarryDirective + ", " + SummonDirective + ", " + HideDirective + ", " + NextDirective + ", " + RewardDirective + ", " + FinishDirective + "."));
                        break;
                }
            }

            if (key == null)
            {
                problems.Add(new ParseError(0, string.Empty, "no 'key' line. Every quest needs one, such as 'key quest.saltiest_stall'."));
            }

            if (name == null)
            {
                problems.Add(new ParseError(0, string.Empty, "no 'name' line. The journal has to call this quest something."));
            }

            // A script with too many steps still goes through every other check, so its author
            // sees the rest of its problems too.
            if (steps.Count == 0)
            {
                problems.Add(new ParseError(0, string.Empty, "no steps, so nothing could ever start this quest."));
            }
            else if (steps.Count > 32)
            {
                problems.Add(new ParseError(0, string.Empty, string.Format("{0} steps, more than the {1} ", steps.Count, 32) + "the definition file carries."));
            }

            // finishRewards can only be filled after a 'finish' line, so finishLine is always set
            // when this error fires.
            if (finishRewards.Count > 8)
            {
                problems.Add(new ParseError(finishLine, string.Empty, string.Format("{0} rewards on finish, more than the ", finishRewards.Count) + string.Format("{0} the definition file carries.", 8)));
            }

            if (prerequisites.Count > 8)
            {
                problems.Add(new ParseError(0, string.Empty, string.Format("{0} required quests, more than the ", prerequisites.Count) + string.Format("{0} the definition file carries.", 8)));
            }

            // These checks run even when line problems were already found, so one pass reports
            // line mistakes and whole-quest mistakes together. CheckFinish reads each step's exits
            // itself and does not depend on the results of CheckRoads.
            CheckSteps(steps, problems);
            CheckRoads(steps, problems);
            CheckFinish(steps, finishRewards, finishLine, problems);

            if (problems.Count > 0)
            {
                problems.Sort(delegate (ParseError a, ParseError b) { return a.Line.CompareTo(b.Line); });
                parsed = null;
                errors = problems;
                return false;
            }

            // Build is reached only with no problems at all, so key and name are non-null here and
            // every value has passed its checks.
            parsed = Build(key, name, start.ToString(), requiresSkill, requiresLevel, prerequisites, steps, finishRewards);
            errors = Array.Empty<ParseError>();
            return true;
        }

        /// <summary>
        /// 'require skill <skill> <level>' or 'require quest <key>'. Gates a quest on a
        /// character's skill, or on another quest.
        /// </summary>
        private static void ReadRequire(string rest, int number, string line, string key, List<ParseError> problems, List<string> prerequisites, ref SkillId requiresSkill, ref int requiresLevel, ref int requiresLine)
        {
            // The rest of the line is split into words. The first word chooses the form, and the
            // remaining words are its arguments.
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'require' asks nothing. Expected 'require skill <skill> <level>' or 'require quest <key>'."));
                return;
            }

            switch (words[0])
            {
                case "skill":
                    // The skill form is exactly three words, such as 'require skill mining 30'.
                    if (words.Length != 3)
                    {
                        problems.Add(new ParseError(number, line, "expected 'require skill <skill> <level>'."));
                        return;
                    }

                    // The duplicate gate is refused before the skill name or level is read, so a
                    // second gate reports only this one message.
                    if (requiresLine > 0)
                    {
                        problems.Add(new ParseError(number, line, string.Format("a second skill gate; this quest already requires one from line {0}. ", requiresLine) + "A quest carries one level gate, like everything else that has one."));
                        return;
                    }

                    if (!Skill.TryParse(words[1], out SkillId skill))
                    {
                        problems.Add(new ParseError(number, line, "'" + words[1] + "' is not a skill."));
                        return;
                    }

                    // TryReadAmount receives the problem list, and this reader adds no message of
                    // its own when it fails.
                    if (!DialogueScript.TryReadAmount(words[2], number, line, "a level", problems, out int level))
                    {
                        return;
                    }

                    // The three values are written together only after every check passes, so a
                    // rejected gate leaves none of them half set.
                    requiresSkill = skill;
                    requiresLevel = level;
                    requiresLine = number;
                    break;

                case "quest":
                    if (words.Length != 2)
                    {
                        problems.Add(new ParseError(number, line, "expected 'require quest <key>'."));
                        return;
                    }

                    // The comparison ignores case, so 'Quest.Crown_Of_Ash' still counts as this
                    // quest when the key is 'quest.crown_of_ash'.
                    if (string.Equals(words[1], key, StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add(new ParseError(number, line, "this quest requires itself, which nobody could ever satisfy."));
                        return;
                    }

                    // Duplicates are matched ignoring case. The limit of eight prerequisites is
                    // checked in TryParse after the loop, so every name is collected first.
                    for (int i = 0; i < prerequisites.Count; i++)
                    {
                        if (string.Equals(prerequisites[i], words[1], StringComparison.OrdinalIgnoreCase))
                        {
                            problems.Add(new ParseError(number, line, "'" + words[1] + "' is already required by this quest."));
                            return;
                        }
                    }

                    prerequisites.Add(words[1]);
                    break;

                default:
                    problems.Add(new ParseError(number, line, "'require " + words[0] + "' asks nothing this game can answer. Expected skill or quest."));
                    break;
            }
        }

        /// <summary>
        /// The objective words. Each names a key, and those that take a count read it here.
        /// </summary>
        private static void ReadObjective(StepDraft step, string directive, string rest, int number, string line, List<ParseError> problems)
        {
            // Only the six objective directives reach this switch. Each case sets Objective,
            // TargetKey and Count together at the end, so a rejected line leaves the step with no
            // objective.
            string[] words = DialogueScript.Words(rest);
            switch (directive)
            {
                case KillDirective:
                    // When the word count is wrong, the || skips TryReadAmount and only the shape
                    // error below is added; when the count word is bad, this method adds nothing
                    // itself. For example, 'kill giant_rat 8' gives TargetKey giant_rat and Count
                    // 8.
                    if (words.Length != 2 || !DialogueScript.TryReadAmount(words[1], number, line, "a count", problems, out int kills))
                    {
                        if (words.Length != 2)
                        {
                            problems.Add(new ParseError(number, line, "expected 'kill <creature key> <count>'."));
                        }
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Kill;
                    step.TargetKey = words[0];
                    step.Count = kills;
                    break;

                case NeedDirective:
                    // This has the same shape as 'kill': 'need <item key> <count>', with the count
                    // read by TryReadAmount.
                    if (words.Length != 2 || !DialogueScript.TryReadAmount(words[1], number, line, "a count", problems, out int needed))
                    {
                        if (words.Length != 2)
                        {
                            problems.Add(new ParseError(number, line, "expected 'need <item key> <count>'."));
                        }
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Need;
                    step.TargetKey = words[0];
                    step.Count = needed;
                    break;

                case UseDirective:
                    // A 'use' line takes a single key, and Count stays zero.
                    if (words.Length != 1)
                    {
                        problems.Add(new ParseError(number, line, "expected 'use <interactable key>'."));
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Use;
                    step.TargetKey = words[0];
                    break;

                case DeliverDirective:
                    // Here the count is the least number of fish in the barrel, and the key names
                    // the collector, as in 'deliver emberwatch.smith 8'.
                    if (words.Length != 2 || !DialogueScript.TryReadAmount(words[1], number, line, "a fish count", problems, out int fish))
                    {
                        if (words.Length != 2)
                        {
                            problems.Add(new ParseError(number, line, "expected 'deliver <collector key> <least fish in the barrel>'."));
                        }
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Deliver;
                    step.TargetKey = words[0];
                    step.Count = fish;
                    break;

                case ReadDirective:
                    // No count: an item read is read, the way an item opened is opened.
                    if (words.Length != 1)
                    {
                        problems.Add(new ParseError(number, line, "expected 'read <item key>'."));
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Read;
                    step.TargetKey = words[0];
                    break;

                case ReachDirective:
                    // No count: a place is either stood on or not, the way a read is.
                    if (words.Length != 1)
                    {
                        problems.Add(new ParseError(number, line, "expected 'reach <interactable key>'."));
                        return;
                    }
                    step.Objective = QuestObjectiveKind.Reach;
                    step.TargetKey = words[0];
                    break;
            }
        }

        /// <summary>
        /// 'ambush <creature key>' puts a creature on a delivery's road; 'ambush <creature key>
        /// <count> at <interactable key>' puts a fight at a place, as the step's objective.
        /// </summary>
        private static void ReadAmbush(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);

            if (words.Length == 1)
            {
                // The road form; whether the step is a delivery is checked once the step is
                // whole.
                if (step.AmbushKey.Length > 0)
                {
                    problems.Add(new ParseError(number, line, "a second 'ambush' for one step. A step has one ambush on it."));
                    return;
                }

                // AmbushLine and AmbushSource let CheckSteps point back at this line when it later
                // finds that the step is not a delivery.
                step.AmbushKey = words[0];
                step.AmbushLine = number;
                step.AmbushSource = line;
                return;
            }

            // The place form is four words with 'at' third, in any case. For example, 'ambush
            // giant_rat 3 at mine.entrance' springs three giant_rat at mine.entrance.
            if (words.Length != 4 || !string.Equals(words[2], AtWord, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(new ParseError(number, line, "expected 'ambush <creature key>' on a deliver step, for the road, or 'ambush <creature key> <count> at <interactable key>' for an ambush at a place."));
                return;
            }

            // An ambush at a place is the step's one objective, so it may not sit beside one.
            if (step.Objective != QuestObjectiveKind.None)
            {
                problems.Add(new ParseError(number, line, "a second objective for one step. A step asks for one thing; split it into two steps."));
                return;
            }

            // A road ambush written earlier on this step blocks the place form too, because both
            // use the step's one AmbushKey.
            if (step.AmbushKey.Length > 0)
            {
                problems.Add(new ParseError(number, line, "a second 'ambush' for one step. A step has one ambush on it."));
                return;
            }

            // As in ReadRequire, a bad number is left to TryReadAmount and ends the read with
            // nothing stored.
            if (!DialogueScript.TryReadAmount(words[1], number, line, "an ambush", problems, out int count))
            {
                return;
            }

            if (count > QuestRules.MaxAmbushSize)
            {
                problems.Add(new ParseError(number, line, string.Format("an ambush of {0} is a crowd. At most {1} spring at once; ", count, QuestRules.MaxAmbushSize) + "for more, use two steps."));
                return;
            }

            // TargetKey is the place, Count is the number of creatures and AmbushKey is the
            // creature. AmbushKey being set on an Ambush step is why CheckSteps accepts it there.
            step.Objective = QuestObjectiveKind.Ambush;
            step.TargetKey = words[3];
            step.Count = count;
            step.AmbushKey = words[0];
            step.AmbushLine = number;
            step.AmbushSource = line;
        }

        /// <summary>
        /// 'wear' names what a character must have on for a step to complete: one item key, or
        /// several for a whole outfit.
        /// </summary>
        private static void ReadWear(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'wear' names nothing. Expected 'wear <item key>', with more keys after it if the step wants a whole outfit."));
                return;
            }

            // Each word is checked on its own. A duplicate, ignoring case, is reported and skipped
            // while the rest of the line is still read, and keys build up across several 'wear'
            // lines.
            for (int i = 0; i < words.Length; i++)
            {
                bool already = false;
                for (int j = 0; j < step.WearKeys.Count; j++)
                {
                    if (string.Equals(step.WearKeys[j], words[i], StringComparison.OrdinalIgnoreCase))
                    {
                        already = true;
                        break;
                    }
                }

                if (already)
                {
                    problems.Add(new ParseError(number, line, "'" + words[i] + "' is already worn on this step."));
                    continue;
                }

                // At eight keys the rest of the line is dropped with a single error, not one error
                // for each extra key.
                if (step.WearKeys.Count >= 8)
                {
                    problems.Add(new ParseError(number, line, string.Format("more than {0} things to wear on one step, ", 8) + "which is more than the definition file carries — and more than a character has slots."));
                    return;
                }

                step.WearKeys.Add(words[i]);
            }
        }

        /// <summary>
        /// 'carry' names what a character must be holding for a step to complete.
        /// </summary>
        private static void ReadCarry(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            // The count — 'carry <item key> <count>' — is optional and is one when left out.
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0 || words.Length > 2)
            {
                problems.Add(new ParseError(number, line, "expected 'carry <item key>', or 'carry <item key> <count>' for more than one."));
                return;
            }

            // count starts at one for the one-word form. For two words, TryReadAmount's out
            // parameter replaces it, and a failure returns before anything is stored.
            int count = 1;
            if (words.Length == 2 && !DialogueScript.TryReadAmount(words[1], number, line, "a count", problems, out count))
            {
                return;
            }

            // Shape and count are checked before this test, so a malformed second 'carry' reports
            // its shape rather than being treated as a duplicate.
            if (step.CarryKey.Length > 0)
            {
                problems.Add(new ParseError(number, line, "a second 'carry' for one step. A step asks to be holding one thing; if the door wants two keys, that is two doors."));
                return;
            }

            // CarryLine and CarrySource let CheckSteps report a carry on a step that is not a
            // 'use' at this line.
            step.CarryKey = words[0];
            step.CarryCount = count;
            step.CarryLine = number;
            step.CarrySource = line;
        }

        /// <summary>
        /// 'summon <creature key> at <interactable key>' stands an NPC at a place while a
        /// character is on the step.
        /// </summary>
        private static void ReadSummon(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);
            // Exactly three words with 'at' in the middle, matched ignoring case. For example,
            // 'summon warden at mine.gate' stores warden as SummonKey and mine.gate as
            // SummonAtKey.
            if (words.Length != 3 || !string.Equals(words[1], AtWord, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(new ParseError(number, line, "expected 'summon <creature key> at <interactable key>'."));
                return;
            }

            // Summon is not tied to any objective kind, but a step holds only one summon.
            if (step.SummonKey.Length > 0)
            {
                problems.Add(new ParseError(number, line, "a second 'summon' for one step. A step stands one NPC at one place; give the second its own step."));
                return;
            }

            step.SummonKey = words[0];
            step.SummonAtKey = words[2];
        }

        /// <summary>
        /// 'hide' takes creature keys, so an NPC who is already standing somewhere can be lifted
        /// off the place while a character is on the step.
        /// </summary>
        private static void ReadHide(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'hide' names nothing. Expected 'hide <creature key>', with more keys after it for more than one."));
                return;
            }

            // The duplicate scan runs over every stored key, ignoring case. A repeated key is
            // reported and skipped, and the rest of the line is still read.
            for (int i = 0; i < words.Length; i++)
            {
                bool already = false;
                for (int j = 0; j < step.HideKeys.Count; j++)
                {
                    already |= string.Equals(step.HideKeys[j], words[i], StringComparison.OrdinalIgnoreCase);
                }

                if (already)
                {
                    problems.Add(new ParseError(number, line, "'" + words[i] + "' is already hidden on this step."));
                    continue;
                }

                // Four hidden NPCs is the most a step carries. The rest of the line is dropped
                // with a single error.
                if (step.HideKeys.Count >= 4)
                {
                    problems.Add(new ParseError(number, line, string.Format("more than {0} NPCs hidden on one step, ", 4) + "which is more than the definition file carries."));
                    return;
                }

                step.HideKeys.Add(words[i]);
            }
        }

        /// <summary>
        /// A step's exits. 'next done' ends the quest from this step. A state word is refused:
        /// a road leads to a step, not to 'notstarted' or 'complete', which are what an NPC says.
        ///
        /// Several steps, separated by spaces, fork: the conversation option that completes the
        /// step names which one the character takes.
        /// </summary>
        private static void ReadNext(StepDraft step, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'next' names nothing. Expected 'next <step>', 'next done' to end the quest there, or several steps for a fork."));
                return;
            }

            // NextLine is non-zero once a 'next' line has been accepted. It also serves as the
            // line that CheckRoads reports road errors on.
            if (step.NextLine > 0)
            {
                problems.Add(new ParseError(number, line, string.Format("a second 'next' for one step; the first is on line {0}. Put every way ", step.NextLine) + "out on one line."));
                return;
            }

            // A line with more than four words is refused outright, and none of its exits is
            // stored.
            if (words.Length > 4)
            {
                problems.Add(new ParseError(number, line, string.Format("{0} ways out of one step, more than the {1} ", words.Length, 4) + "the definition file carries."));
                return;
            }

            // The line is recorded before its words are checked. A 'next' whose every word was
            // refused still counts as the step's one 'next', leaves Exits empty, and the step then
            // falls through.
            step.NextLine = number;
            step.NextSource = line;
            for (int i = 0; i < words.Length; i++)
            {
                // 'done' is not refused here. It passes as an exit and is turned into the end of
                // the quest in CheckRoads.
                if (string.Equals(words[i], NotStartedWord, StringComparison.OrdinalIgnoreCase) || string.Equals(words[i], CompleteWord, StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add(new ParseError(number, line, "'" + words[i] + "' is a state and not a step. A road leads to a step, or to 'done' where the quest ends."));
                    continue;
                }

                bool duplicate = false;
                for (int j = 0; j < step.Exits.Count; j++)
                {
                    // Two words count as the same exit when they match ignoring case or when
                    // QuestStep.ComputeId gives them the same id, because CheckRoads resolves
                    // exits by id.
                    if (QuestStep.ComputeId(step.Exits[j]) == QuestStep.ComputeId(words[i]) || string.Equals(step.Exits[j], words[i], StringComparison.OrdinalIgnoreCase))
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (duplicate)
                {
                    problems.Add(new ParseError(number, line, "'" + words[i] + "' is named twice. Each way out of a step goes somewhere different."));
                    continue;
                }

                // Exits are stored as written. Whether they name real steps is only known once the
                // whole script is read, in CheckRoads.
                step.Exits.Add(words[i]);
            }
        }

        /// <summary>
        /// A reward's words. Xp and item are the payments this game pays; any other kind is
        /// refused.
        /// </summary>
        private static void ReadReward(List<ParsedReward> into, string rest, int number, string line, List<ParseError> problems)
        {
            string[] words = DialogueScript.Words(rest);
            if (words.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'reward' pays nothing. Expected 'reward xp <skill> <amount>' or 'reward item <key> <count>'."));
                return;
            }

            // The first word picks the payment. Both forms are exactly three words.
            switch (words[0])
            {
                case "xp":
                    if (words.Length != 3)
                    {
                        problems.Add(new ParseError(number, line, "expected 'reward xp <skill> <amount>'."));
                        return;
                    }
                    if (!Skill.TryParse(words[1], out SkillId skill))
                    {
                        problems.Add(new ParseError(number, line, "'" + words[1] + "' is not a skill."));
                        return;
                    }
                    if (!DialogueScript.TryReadAmount(words[2], number, line, "an amount", problems, out int amount))
                    {
                        return;
                    }
                    // For example, 'reward xp mining 120' stores Xp, mining and 120. Line is kept
                    // so the item checks in CheckSteps and CheckFinish can point at the reward's
                    // own line.
                    into.Add(new ParsedReward { Kind = QuestRewardKind.Xp, Skill = skill, Amount = amount, Line = number });
                    break;

                case "item":
                    if (words.Length != 3)
                    {
                        problems.Add(new ParseError(number, line, "expected 'reward item <key> <count>'."));
                        return;
                    }
                    if (!DialogueScript.TryReadAmount(words[2], number, line, "a count", problems, out int count))
                    {
                        return;
                    }
                    // The item key is stored unchecked. Only the count goes through TryReadAmount.
                    into.Add(new ParsedReward { Kind = QuestRewardKind.Item, ItemKey = words[1], Amount = count, Line = number });
                    break;

                default:
                    problems.Add(new ParseError(number, line, "'reward " + words[0] + "' pays nothing this game has. Expected xp or item."));
                    break;
            }
        }

        /// <summary>
        /// Opens a draft for a 'step' line. Only the first label problem that applies is reported,
        /// tested in order: empty, more than one word, a reserved state word, longer than 32. The
        /// draft joins steps in every case with the label as written, so it keeps its place for
        /// fall-through and reachability.
        /// </summary>
        private static StepDraft StartStep(List<StepDraft> steps, string label, int number, string line, List<ParseError> problems)
        {
            if (label.Length == 0)
            {
                problems.Add(new ParseError(number, line, "'step' has no label. Give it a name a conversation can use, such as 'step clear_the_pier'."));
            }
            else if (DialogueScript.Words(label).Length != 1)
            {
                // One word: a label is what a conversation names, so it cannot itself carry a
                // space.
                problems.Add(new ParseError(number, line, "'" + label + "' is not a label. A label is one word, which is what a conversation names."));
            }
            else if (IsReservedLabel(label))
            {
                problems.Add(new ParseError(number, line, "'" + label + "' is a word a conversation uses to name a quest's state, so it cannot also be a step."));
            }
            else if (label.Length > 32)
            {
                problems.Add(new ParseError(number, line, string.Format("the label is longer than {0} characters, ", 32) + "which the definition file would cut short."));
            }

            // Source keeps the trimmed text of the 'step' line, so later checks can quote it in
            // their errors.
            StepDraft step = new StepDraft { Label = label, Line = number, Source = line };
            steps.Add(step);
            return step;
        }

        private static bool IsReservedLabel(string label)
        {
            // These are the three state words, compared ignoring case. A step labelled 'done'
            // could never be reached by name, because 'next done' always means the end of the
            // quest.
            return string.Equals(label, NotStartedWord, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, CompleteWord, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, DoneWord, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What a step must keep, because each of these is the silent failure a designer would
        /// otherwise hit in the game: two labels the database cannot tell apart, a step that
        /// says nothing in the journal, an ambush or a carry on a step that has no use for it,
        /// too many rewards, or an item reward a full bag could not refuse.
        /// </summary>
        private static void CheckSteps(List<StepDraft> steps, List<ParseError> problems)
        {
            // byLabel maps each label, ignoring case, to the line where it first appears. byId
            // maps each ComputeId value to the line of the label that produced it, so that
            // different labels sharing an id are caught.
            Dictionary<string, int> byLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<uint, int> byId = new Dictionary<uint, int>();

            for (int i = 0; i < steps.Count; i++)
            {
                StepDraft step = steps[i];

                // Empty labels skip both checks, because StartStep has already reported them.
                if (step.Label.Length > 0)
                {
                    if (byLabel.TryGetValue(step.Label, out int first))
                    {
                        problems.Add(new ParseError(step.Line, step.Source, string.Format("a second step labelled '{0}'; the first is on line {1}. ", step.Label, first) + "A conversation could not say which was meant, and neither could the database."));
                    }
                    else
                    {
                        // Only the first of two equal labels enters byId. A repeated label is
                        // therefore reported once as a duplicate and not again as an id clash.
                        byLabel.Add(step.Label, step.Line);

                        // Two labels with the same id would be one row in the database and two
                        // labels in the script, which is a script that does not mean what it says.
                        uint id = QuestStep.ComputeId(step.Label);
                        if (byId.TryGetValue(id, out int clashing))
                        {
                            problems.Add(new ParseError(step.Line, step.Source, string.Format("this step and the one on line {0} name the same thing in the ", clashing) + "database. Reword one of the labels."));
                        }
                        else
                        {
                            byId.Add(id, step.Line);
                        }
                    }
                }

                // A journal of only spaces counts as empty. The length limit is measured on the
                // untrimmed joined text, newlines included.
                string journal = step.Journal.ToString();
                if (journal.Trim().Length == 0)
                {
                    // A step the player reads nothing about leaves them a blank line in their
                    // book.
                    problems.Add(new ParseError(step.Line, step.Source, "this step says nothing in the journal, so a player on it would have a blank line in their book. Add a 'journal' line."));
                }
                else if (journal.Length > 240)
                {
                    problems.Add(new ParseError(step.Line, step.Source, string.Format("this step's journal is longer than {0} ", 240) + "characters, which the definition file would cut short."));
                }

                if (step.AmbushKey.Length > 0 && step.Objective != QuestObjectiveKind.Deliver && step.Objective != QuestObjectiveKind.Ambush)
                {
                    // Only a delivery walks anywhere, so only a delivery has a road an ambush
                    // could wait on; at a place the form is 'ambush <who> <count> at <where>'.
                    problems.Add(new ParseError(step.AmbushLine, step.AmbushSource, "'ambush <creature key>' on a step that is not a delivery. That form is the road, and only a 'deliver' step has one. For an ambush at a place, write 'ambush <creature key> <count> at <interactable key>'."));
                }

                if (step.CarryKey.Length > 0 && step.Objective != QuestObjectiveKind.Use)
                {
                    // The item asked for is not handed over — it is a key kept — so it only makes
                    // sense on a step that uses an object.
                    problems.Add(new ParseError(step.CarryLine, step.CarrySource, "'carry' on a step that is not a 'use'. What must be held is asked of whoever uses the object — a key at a door — so put it on the step that uses one, or use 'need' for an item that is handed over."));
                }

                // A step may pay at most eight rewards, the same limit the finish block has.
                if (step.Rewards.Count > 8)
                {
                    problems.Add(new ParseError(step.Line, step.Source, string.Format("this step pays {0} rewards, more than the ", step.Rewards.Count) + string.Format("{0} the definition file carries.", 8)));
                }

                // A reward is paid the moment a step completes, so an item on a step with no
                // press to refuse it on could not be turned away by a full bag.
                if (!QuestStep.CanRefuseAReward(step.Objective))
                {
                    // Each item reward adds its own error at the reward's line, so two item
                    // rewards on one such step give two messages.
                    foreach (ParsedReward reward in step.Rewards)
                    {
                        if (reward.Kind == QuestRewardKind.Item)
                        {
                            problems.Add(new ParseError(reward.Line, string.Empty, "an item reward on a step with nothing to refuse it on. A kill, a delivery, an ambush and a read pay out with no press to answer 'your bag is full' to, and a reward that cannot be paid is one nobody can put back — pay the item at a turn-in or on a 'use' step, or pay experience here."));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// What a quest's roads must add up to: every 'next' names a real step other than its
        /// own, no road leads back to the first step, roads may split but never meet again, and
        /// every step can be reached from the first.
        /// </summary>
        private static void CheckRoads(List<StepDraft> steps, List<ParseError> problems)
        {
            int count = steps.Count;
            if (count == 0)
            {
                return;
            }

            // Each label's id maps to the index of its first step. Empty labels are left out, so
            // an exit can never resolve to an unlabelled step, and a repeated label resolves to
            // its first step.
            Dictionary<uint, int> byId = new Dictionary<uint, int>();
            for (int i = 0; i < count; i++)
            {
                uint id = QuestStep.ComputeId(steps[i].Label);
                if (steps[i].Label.Length > 0 && !byId.ContainsKey(id))
                {
                    byId.Add(id, i);
                }
            }

            // The transitions out of each step; -1 is the end of the quest.
            List<int>[] exits = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                StepDraft step = steps[i];
                exits[i] = new List<int>();

                if (step.Exits.Count == 0)
                {
                    // A step with no 'next' falls through to the step below it, and the last
                    // one ends the quest.
                    exits[i].Add(i + 1 < count ? i + 1 : -1);
                    continue;
                }

                if (step.Exits.Count > 1 && !QuestStep.CanBranch(step.Objective))
                {
                    // Only a step completed by a conversation's answer can fork: nothing else
                    // chooses.
                    problems.Add(new ParseError(step.NextLine, step.NextSource, "'" + step.Label + "' forks, but nobody chooses anything when a step like it completes. The road is picked by the conversation option that finishes a step, so only a talk step or a 'need' turn-in can fork. Put the fork on the conversation after it."));
                }

                // Every way out must be 'done' or a real step other than this one.
                for (int j = 0; j < step.Exits.Count; j++)
                {
                    // 'done' is matched ignoring case and becomes -1, the end of the quest.
                    if (string.Equals(step.Exits[j], DoneWord, StringComparison.OrdinalIgnoreCase))
                    {
                        exits[i].Add(-1);
                        continue;
                    }

                    // An exit reaches a step when ComputeId gives the exit and the step's label
                    // the same id.
                    if (!byId.TryGetValue(QuestStep.ComputeId(step.Exits[j]), out int target))
                    {
                        problems.Add(new ParseError(step.NextLine, step.NextSource, "'" + step.Exits[j] + "' is not a step of this quest. A road leads to a step's label, or to 'done'."));
                        continue;
                    }

                    // A road back to the same step is reported and left out of the graph, so it
                    // cannot also show up as a merge.
                    if (target == i)
                    {
                        problems.Add(new ParseError(step.NextLine, step.NextSource, "'" + step.Label + "' leads to itself, which is a step nobody could ever leave."));
                        continue;
                    }

                    exits[i].Add(target);
                }
            }

            // stepInto[t] holds the index of the first step found leading into step t, or -1. A
            // second step leading in is a merge, and fall-through roads count just as much as
            // written ones.
            int[] stepInto = new int[count];
            for (int i = 0; i < count; i++)
            {
                stepInto[i] = -1;
            }

            // Forbidding any road into the first step while allowing every other step at most one
            // road in means the steps reachable from the first form a tree, so no road through a
            // valid quest can loop.
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < exits[i].Count; j++)
                {
                    int target = exits[i][j];
                    if (target < 0)
                    {
                        continue;
                    }

                    StepDraft step = steps[i];
                    // Road errors point at the 'next' line when there is one. Otherwise they point
                    // at the 'step' line, because a fall-through road is written nowhere.
                    int line = step.NextLine > 0 ? step.NextLine : step.Line;
                    string source = step.NextLine > 0 ? step.NextSource : step.Source;

                    if (target == 0)
                    {
                        // The quest starts here, so this road turns the character back round to
                        // the start.
                        problems.Add(new ParseError(line, source, "'" + step.Label + "' leads back to '" + steps[0].Label + "', where the quest starts. A road that comes back round is a loop, and a character on it could never finish."));
                        continue;
                    }

                    if (stepInto[target] < 0)
                    {
                        stepInto[target] = i;
                        continue;
                    }

                    // For example, with steps A 'next C', B with no 'next', and C, A reaches C
                    // first and B then falls into C. C is reported as reached twice, with the hint
                    // about B, and B is reported below as unreachable.
                    StepDraft other = steps[stepInto[target]];
                    string merge = step.Exits.Count == 0 ? " '" + step.Label + "' has no 'next', so it falls into the step below it; if its road ends there, give it 'next done'." : other.Exits.Count == 0 ? " '" + other.Label + "' has no 'next', so it falls into the step below it; if its road ends there, give it 'next done'." : string.Empty;
                    problems.Add(new ParseError(line, source, "'" + steps[target].Label + "' is reached both from '" + other.Label + "' and from '" + step.Label + "'. Roads through a quest may split but never meet again, because the step a character stands on is the only record of which way they went." + merge));
                }
            }

            // A step nothing leads to is one no character could ever be on.
            bool[] seen = new bool[count];
            // A depth-first walk from the first step over the resolved exits, including roads
            // already reported as loops or merges. -1 exits are ignored.
            Stack<int> stack = new Stack<int>();
            stack.Push(0);
            seen[0] = true;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                for (int j = 0; j < exits[i].Count; j++)
                {
                    int target = exits[i][j];
                    if (target >= 0 && !seen[target])
                    {
                        seen[target] = true;
                        stack.Push(target);
                    }
                }
            }

            // Each step the walk never reached is reported at its own 'step' line.
            for (int i = 0; i < count; i++)
            {
                if (!seen[i])
                {
                    problems.Add(new ParseError(steps[i].Line, steps[i].Source, "nothing leads to '" + steps[i].Label + "', so no character could ever be on it. Name it in the 'next' line of the step before it."));
                }
            }
        }

        /// <summary>
        /// Tells whether a step can end the quest. A step without 'next' ends it only when it is
        /// last, since otherwise it falls through. A step with exits ends it when any exit is
        /// 'done', even if it also forks to real steps.
        /// </summary>
        private static bool EndsTheQuest(List<StepDraft> steps, int i)
        {
            StepDraft step = steps[i];
            if (step.Exits.Count == 0)
            {
                return i == steps.Count - 1;
            }

            for (int j = 0; j < step.Exits.Count; j++)
            {
                if (string.Equals(step.Exits[j], DoneWord, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A finish block's item reward is paid on whichever step ends the quest, so each such
        /// step must be one that can refuse it when the bag is full.
        /// </summary>
        private static void CheckFinish(List<StepDraft> steps, List<ParsedReward> rewards, int finishLine, List<ParseError> problems)
        {
            // Returns early unless the finish block pays at least one item, because experience
            // needs no refusal.
            bool hasItem = false;
            foreach (ParsedReward reward in rewards)
            {
                hasItem |= reward.Kind == QuestRewardKind.Item;
            }

            if (!hasItem)
            {
                return;
            }

            for (int i = 0; i < steps.Count; i++)
            {
                StepDraft step = steps[i];
                // Every step that can end the quest is checked, reachable or not. Each such step
                // that cannot refuse adds one error per item reward at that reward's line, so two
                // item rewards and two such steps give four messages.
                if (EndsTheQuest(steps, i) && !QuestStep.CanRefuseAReward(step.Objective))
                {
                    for (int j = 0; j < rewards.Count; j++)
                    {
                        if (rewards[j].Kind == QuestRewardKind.Item)
                        {
                            problems.Add(new ParseError(rewards[j].Line, string.Empty, "an item reward on finish, but the quest can end on '" + step.Label + "', which has nothing to refuse it on, so a full bag could not say no. End the quest on a talk step or a turn-in — somebody to report back to — or on a 'use' step, or pay experience."));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each draft into a ParsedStep, turning the journal builder into a string and each
        /// list into a new array, so the result does not hold the drafts' lists. start is the
        /// joined text, or empty when no start line was written.
        /// </summary>
        private static ParsedQuest Build(string key, string name, string start, SkillId requiresSkill, int requiresLevel, List<string> prerequisites, List<StepDraft> steps, List<ParsedReward> rewards)
        {
            ParsedStep[] parsedSteps = new ParsedStep[steps.Count];
            for (int i = 0; i < steps.Count; i++)
            {
                StepDraft step = steps[i];
                parsedSteps[i] = new ParsedStep
                {
                    Label = step.Label,
                    Line = step.Line,
                    Journal = step.Journal.ToString(),
                    Objective = step.Objective,
                    TargetKey = step.TargetKey,
                    Count = step.Count,
                    AmbushKey = step.AmbushKey,
                    WearKeys = step.WearKeys.ToArray(),
                    CarryKey = step.CarryKey,
                    CarryCount = step.CarryCount,
                    SummonKey = step.SummonKey,
                    SummonAtKey = step.SummonAtKey,
                    Exits = step.Exits.ToArray(),
                    HideKeys = step.HideKeys.ToArray(),
                    Rewards = step.Rewards.ToArray(),
                };
            }

            // With no skill gate, requiresSkill is still SkillId.None and requiresLevel is still
            // 0, as TryParse set them.
            return new ParsedQuest(key, name, requiresSkill, requiresLevel, prerequisites.ToArray(), parsedSteps, rewards.ToArray(), start);
        }

        /// <summary>
        /// A step as the script writes it, with the parts that arrive as several lines
        /// collected: a journal page and its rewards can each run on, and so can what must be
        /// worn or hidden.
        /// </summary>
        private sealed class StepDraft
        {
            /// <summary>
            /// Stays empty for a bare 'step' line, and checks that use the label skip empty ones.
            /// </summary>
            public string Label = string.Empty;
            public int Line;
            /// <summary>
            /// The trimmed text of the 'step' line, quoted in errors about the step as a whole.
            /// </summary>
            public string Source = string.Empty;
            public readonly StringBuilder Journal = new StringBuilder();
            /// <summary>
            /// Set once, by ReadObjective or by the place form of ReadAmbush. From then on it
            /// blocks any other objective on the step.
            /// </summary>
            public QuestObjectiveKind Objective;
            /// <summary>
            /// The objective's key: creature, item, interactable or collector depending on the
            /// objective, and the place for an ambush at a place.
            /// </summary>
            public string TargetKey = string.Empty;
            /// <summary>
            /// The number asked for by kill, need, deliver and a place ambush. It stays zero for
            /// use, read and reach.
            /// </summary>
            public int Count;
            /// <summary>
            /// The creature on a delivery's road, or the one that springs at a place.
            /// </summary>
            public string AmbushKey = string.Empty;
            /// <summary>
            /// Where the 'ambush' line was written, so a problem with it is reported there.
            /// </summary>
            public int AmbushLine;
            /// <summary>
            /// The text of the 'ambush' line, quoted when CheckSteps rejects a road ambush.
            /// </summary>
            public string AmbushSource = string.Empty;
            /// <summary>
            /// Up to eight distinct keys, gathered across every 'wear' line of the step.
            /// </summary>
            public readonly List<string> WearKeys = new List<string>();
            public string CarryKey = string.Empty;
            /// <summary>
            /// One unless the 'carry' line gave a count.
            /// </summary>
            public int CarryCount;
            /// <summary>
            /// Where the 'carry' line was, so CheckSteps can report it there when the step is not a
            /// 'use'.
            /// </summary>
            public int CarryLine;
            public string CarrySource = string.Empty;
            /// <summary>
            /// The NPC and the place from the step's one 'summon' line. Both stay empty when there
            /// is none.
            /// </summary>
            public string SummonKey = string.Empty;
            public string SummonAtKey = string.Empty;
            /// <summary>
            /// Exit words as written, resolved by id only in CheckRoads. An empty list means the
            /// step falls through to the next one, or ends the quest if it is last.
            /// </summary>
            public readonly List<string> Exits = new List<string>();
            /// <summary>
            /// Up to four distinct creature keys, gathered across every 'hide' line of the step.
            /// </summary>
            public readonly List<string> HideKeys = new List<string>();
            /// <summary>
            /// Zero until a 'next' line is accepted. It is both the guard against a second 'next'
            /// and the location of road errors.
            /// </summary>
            public int NextLine;
            public string NextSource = string.Empty;
            /// <summary>
            /// At most eight rewards pass CheckSteps. Item rewards are only allowed on steps that
            /// QuestStep.CanRefuseAReward accepts.
            /// </summary>
            public readonly List<ParsedReward> Rewards = new List<ParsedReward>();
        }
    }
}
