/*
 * Turns the text of an NPC conversation script into a ParsedDialogue, or into a list of ParseError
 * entries sorted by line. TryParse reads the text one line at a time and sends each line to its
 * directive. Three pieces of state decide where each line attaches: the current node, the last
 * option added to it, and whether an entry block is open. After the loop it checks whole-script
 * limits, then CheckNodes validates each node and its option ids, and ResolveTargets turns goto
 * labels into numeric node ids. Build runs only when no problem was recorded and copies the drafts
 * into the parsed types.
 */
namespace GameCore;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
///  The authoring surface for NPC conversations.
///  
///  <para>
///  A file is a key, an optional <c>entry</c> block, and any number of nodes:
///  </para>
///  
///  <code>
///  key dialogue.village_guard
///  
///  entry
///    when quest quest.saltiest_stall complete goto thanks
///  
///  node greeting
///    say Greetings, traveller. Fine day for it.
///    option Ask about the border goto border
///    option Give him a gift
///      require skill Fishing 2
///      grant xp Runecraft 120
///      goto gift_thanks
///  
///  node thanks
///    say ...
///  </code>
///  
///  <para>
///  An option words what <i>the player</i> says and leads to the node it names.
///  An entry rule names the node a conversation opens on when its condition holds.
///  <c>end</c> is a target that closes the window.
///  </para>
/// </summary>
public static class DialogueScript
{
    /// <summary>
    /// Directive words in the form Split returns them, already lowercased, so 'Say' and 'SAY' match
    /// these too.
    /// </summary>
    private const string KeyDirective = "key";
    private const string NodeDirective = "node";
    private const string SayDirective = "say";
    private const string OptionDirective = "option";
    private const string GotoDirective = "goto";
    private const string RequireDirective = "require";
    private const string GrantDirective = "grant";
    private const string OpenDirective = "open";
    private const string StartDirective = "start";
    private const string AdvanceDirective = "advance";
    private const string EntryDirective = "entry";
    private const string WhenDirective = "when";
    private const string SharedDirective = "shared";

    /// <summary>
    /// The target label that closes the window instead of naming a node. It is compared
    /// case-insensitively wherever it is checked, resolves to node id 0, and StartNode refuses it
    /// as a node label.
    /// </summary>
    public const string EndLabel = "end";

    /// <summary>
    /// Returns true with a built dialogue and an empty error list, or false with a null dialogue
    /// and every problem found. Parsing never stops at the first error, so one pass reports them
    /// all. A null text is read as an empty script, which yields the 'no key' and 'no nodes'
    /// problems.
    /// </summary>
    public static bool TryParse(string text, out ParsedDialogue parsed, out IReadOnlyList<ParseError> errors)
    {
        // State shared across lines. say, shared and option lines attach to current. goto, require
        // and outcome lines attach to lastOption. when lines are allowed only while inEntry is
        // set. entryLine doubles as a 'seen an entry block' flag, since real line numbers start at
        // 1.
        var problems = new List<ParseError>();
        var key = (string?)null;
        var keyLine = 0;
        var nodes = new List<NodeDraft>();
        var entry = new List<EntryDraft>();
        var current = (NodeDraft?)null;
        var lastOption = (OptionDraft?)null;
        var inEntry = false;
        var entryLine = 0;

        // Splitting on '\n' and trimming '\r' from each line accepts both LF and CRLF files.
        // Indentation is only trimmed away, so what a line belongs to is decided by order and not
        // by indent.
        var lines = (text ?? string.Empty).Split('\n');

        for (var index = 0; index < lines.Length; index++)
        {
            var number = index + 1;
            var line = lines[index].Trim('\r', ' ', '\t');

            // Blank lines and lines starting with '#' are skipped. A '#' later in a line is kept
            // as text.
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            Split(line, out var directive, out var rest);

            switch (directive)
            {
                case KeyDirective:
                    // The first key line wins even when it was empty or too long, so a later key
                    // line is reported as a second one rather than replacing it.
                    if (key is not null)
                    {
                        problems.Add(new(number, line, $"a second 'key' line; this script is already '{key}' from line {keyLine}."));
                        continue;
                    }
                    // key is assigned before the checks below, so an empty key still counts as
                    // present and does not also produce the 'no key' problem after the loop.
                    key = rest;
                    keyLine = number;
                    if (key.Length == 0)
                    {
                        problems.Add(new(number, line, "'key' names nothing. Give it something like 'dialogue.village_guard'."));
                        continue;
                    }
                    if (key.Length > 64)
                    {
                        problems.Add(new(number, line, $"the key is longer than {64} characters, " +
                                                       "which the definition file would cut short."));
                        continue;
                    }
                    continue;
                case EntryDirective:
                    if (entryLine > 0)
                    {
                        problems.Add(new(number, line, $"a second 'entry' block; the first is on line {entryLine}. One block " +
                                                       "holds every rule."));
                        continue;
                    }
                    // Extra words are reported, but the block still opens, so the when lines under
                    // it are still checked.
                    if (rest.Length > 0)
                    {
                        problems.Add(new(number, line, "'entry' takes nothing. The rules go on 'when' lines under it."));
                    }
                    inEntry = true;
                    entryLine = number;
                    // Clearing the node and option means a say, option or goto written after entry
                    // and before the next node is reported instead of attaching to the node above
                    // the block.
                    current = null;
                    lastOption = null;
                    continue;
                case WhenDirective:
                    // inEntry stays true from the entry line until the next node line, so when
                    // lines are accepted anywhere in that span.
                    if (!inEntry)
                    {
                        problems.Add(new(number, line, "'when' outside the entry block. It says which node a conversation opens on; " +
                                                       "put it under 'entry'."));
                        continue;
                    }
                    ReadWhen(entry, rest, number, line, problems);
                    continue;
                case NodeDirective:
                    // A node line closes any entry block and any option, so goto or require lines
                    // after it cannot reach an option of the previous node.
                    inEntry = false;
                    lastOption = null;
                    // StartNode returns a draft even for a bad label, so the lines that follow
                    // still attach somewhere and get checked.
                    current = StartNode(nodes, rest, number, line, problems);
                    continue;
                case SharedDirective:
                    if (current is null)
                    {
                        problems.Add(new(number, line, "'shared' outside a node. It says the party hears this node; open one first."));
                        continue;
                    }
                    if (rest.Length > 0)
                    {
                        problems.Add(new(number, line, "'shared' takes nothing. It marks the node it sits in."));
                    }
                    // The line and source are kept so that CheckNodes can point its 'first node is
                    // shared' problem at this line rather than at the node line.
                    current.Shared = true;
                    current.SharedLine = number;
                    current.SharedSource = line;
                    continue;
                case SayDirective:
                    if (current is null)
                    {
                        problems.Add(new(number, line, "'say' before any 'node'. Open a node first."));
                        continue;
                    }
                    // Successive say lines are joined with a newline: 'say Hello' then 'say Come
                    // in' gives "Hello\nCome in". The separator is skipped while the text is still
                    // empty, so no leading newline appears.
                    if (current.Text.Length > 0)
                    {
                        current.Text.Append('\n');
                    }
                    current.Text.Append(rest);
                    continue;
                case OptionDirective:
                    if (current is null)
                    {
                        problems.Add(new(number, line, "'option' before any 'node'. An option is something said back to a node."));
                        // Clearing lastOption keeps the goto or require lines under this rejected
                        // option from landing on an earlier option.
                        lastOption = null;
                        continue;
                    }
                    // The option is added before its text is checked. A blank or overlong option
                    // therefore still owns the goto, require and outcome lines under it, and they
                    // are not credited to the option before it.
                    lastOption = new OptionDraft { Text = rest, Line = number, Source = line };
                    current.Options.Add(lastOption);
                    if (rest.Length == 0)
                    {
                        problems.Add(new(number, line, "an option with no text. An option is named on the wire by its words, " +
                                                       "so a blank one cannot be picked."));
                        continue;
                    }
                    if (rest.Length > 120)
                    {
                        problems.Add(new(number, line, $"this option is longer than {120} " +
                                                       "characters, which the definition file would cut short — and a cut-short " +
                                                       "option hashes to a different id than the one drawn."));
                        continue;
                    }
                    continue;
                case GotoDirective:
                    if (lastOption is null)
                    {
                        problems.Add(new(number, line, "'goto' outside an option. Only an option leads anywhere."));
                        continue;
                    }
                    // One goto per option; a second one is reported and the first target is kept.
                    if (lastOption.TargetLabel is not null)
                    {
                        problems.Add(new(number, line, $"a second 'goto' for one option; it already leads to '{lastOption.TargetLabel}'."));
                        continue;
                    }
                    if (rest.Length == 0)
                    {
                        problems.Add(new(number, line, "'goto' names no node. Use a node's label, or 'end' to end the conversation."));
                        continue;
                    }
                    // The label is only stored here. Whether it names a node or 'end' is settled
                    // in ResolveTargets once every node has been read. TargetLine and TargetSource
                    // let that problem point at the goto line rather than the option line.
                    lastOption.TargetLabel = rest;
                    lastOption.TargetLine = number;
                    lastOption.TargetSource = line;
                    continue;
                case RequireDirective:
                    if (lastOption is null)
                    {
                        problems.Add(new(number, line, "'require' outside an option. A condition decides whether one may be picked."));
                        continue;
                    }
                    if (lastOption.HasRequire)
                    {
                        problems.Add(new(number, line, "a second 'require' for one option. An option carries one condition."));
                        continue;
                    }
                    // The flag is set before the condition is read, so even a malformed require
                    // blocks a second one on the same option.
                    lastOption.HasRequire = true;
                    ReadCondition(lastOption.Condition, Words(rest), number, line, problems, RequireDirective);
                    continue;
                // grant, open, start and advance share one slot, since an option carries a single
                // outcome. HasOutcome is set before the specific reader runs, so a malformed
                // outcome still blocks a second.
                case GrantDirective or OpenDirective or StartDirective or AdvanceDirective:
                    if (lastOption is null)
                    {
                        problems.Add(new(number, line, $"'{directive}' outside an option. An outcome is what picking one does."));
                        continue;
                    }
                    if (lastOption.HasOutcome)
                    {
                        problems.Add(new(number, line, "a second outcome for one option. An option carries one."));
                        continue;
                    }
                    lastOption.HasOutcome = true;
                    // The continue statements in this inner switch continue the outer for loop and
                    // move on to the next line.
                    switch (directive)
                    {
                        case GrantDirective:
                            ReadGrant(lastOption, rest, number, line, problems);
                            continue;
                        case OpenDirective:
                            ReadOpen(lastOption, rest, number, line, problems);
                            continue;
                        case StartDirective:
                            ReadStart(lastOption, rest, number, line, problems);
                            continue;
                        default:
                            ReadAdvance(lastOption, rest, number, line, problems);
                            continue;
                    }
                default:
                    problems.Add(new(number, line, $"'{directive}' is not a directive. Expected one of key, entry, when, node, " +
                                                   "shared, say, option, goto, require, grant, open, start, advance."));
                    continue;
            }
        }

        if (key is null)
        {
            problems.Add(new(0, string.Empty, "no 'key' line. Every conversation needs one, such as 'key dialogue.village_guard'."));
        }
        if (nodes.Count == 0)
        {
            problems.Add(new(0, string.Empty, "no nodes, so anything pointing at this would offer Talk and then refuse."));
        }
        else if (nodes.Count > 256)
        {
            problems.Add(new(0, string.Empty, $"{nodes.Count} nodes, more than the {256} " +
                                              "the definition file carries."));
        }
        if (entry.Count > 16)
        {
            // The entry count problem is placed on the entry line so it sorts next to the block it
            // concerns.
            problems.Add(new(entryLine, string.Empty, $"{entry.Count} entry rules, more than the {16} " +
                                                      "the definition file carries."));
        }

        // Both checks run even when earlier lines already failed, so duplicate, length and target
        // problems are reported in the same pass.
        CheckNodes(nodes, problems);
        ResolveTargets(nodes, entry, problems);

        if (problems.Count > 0)
        {
            // Problems were added line by line and then check by check, so they are sorted by line
            // before being returned. List.Sort is not stable, so problems that share a line may
            // come out in any order.
            problems.Sort(static (a, b) => a.Line.CompareTo(b.Line));
            parsed = null;
            errors = problems;
            return false;
        }

        // key cannot be null here: a missing key added a problem above, so this line is reached
        // only with one.
        parsed = Build(key!, nodes, entry);
        errors = Array.Empty<ParseError>();

        return true;
    }

    /// <summary>
    /// Runs the per-node checks in script order: duplicate labels, empty or overlong text, too many
    /// options, a shared first node, and colliding option ids. Labels compare case-insensitively,
    /// matching how ResolveTargets looks them up.
    /// </summary>
    private static void CheckNodes(List<NodeDraft> nodes, List<ParseError> problems)
    {
        var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];

            // Empty labels were already reported by StartNode and are left out of the duplicate
            // check.
            if (node.Label.Length > 0)
            {
                // A duplicate is reported on the later node and names the line of the first, which
                // is the one ResolveTargets resolves to.
                if (labels.TryGetValue(node.Label, out var first))
                {
                    problems.Add(new(node.Line, node.Source, $"a second node labelled '{node.Label}'; the first is on line {first}. " +
                                                             "A 'goto' could not say which was meant."));
                }
                else
                {
                    labels.Add(node.Label, node.Line);
                }
            }

            var text = node.Text.ToString();

            // Whitespace-only text counts as silent. The 640 limit below counts the joining
            // newlines between say lines too.
            if (text.Trim().Length == 0)
            {
                problems.Add(new(node.Line, node.Source, "this node says nothing, so the NPC would open its mouth and stay silent. Add a 'say' line."));
            }
            else if (text.Length > 640)
            {
                problems.Add(new(node.Line, node.Source, $"this node says more than {640} characters, " +
                                                         "which the definition file would cut short. Split it into two nodes."));
            }

            if (node.Options.Count > 12)
            {
                problems.Add(new(node.Line, node.Source, $"this node has {node.Options.Count} options, more than the " +
                                                         $"{12} a node may have."));
            }

            // The problem is placed on the 'shared' line itself through SharedLine and
            // SharedSource.
            if (index == 0 && node.Shared)
            {
                problems.Add(new(node.SharedLine, node.SharedSource, "the first node is shared, but a conversation opens on it before " +
                                                                     "anybody could gather the party. A story is entered through an option: " +
                                                                     "keep the greeting personal and put 'shared' on the node that option leads to."));
            }

            CheckOptionIds(node, problems);
        }
    }

    /// <summary>
    /// Computes each option's id from its text with DialogueOption.ComputeId and reports any two
    /// options in the same node whose ids are equal, naming the line of the first. Ids are only
    /// compared inside one node, so the same words may appear in different nodes.
    /// </summary>
    private static void CheckOptionIds(NodeDraft node, List<ParseError> problems)
    {
        var ids = new Dictionary<uint, int>();

        foreach (var option in node.Options)
        {
            // Blank options were reported when read, and are skipped here so they do not also
            // collide with each other.
            if (option.Text.Length == 0)
            {
                continue;
            }

            var id = DialogueOption.ComputeId(option.Text);

            if (ids.TryGetValue(id, out var first))
            {
                problems.Add(new(option.Line, option.Source, $"this option and the one on line {first} name the same thing on the wire. " +
                                                             "Reword one of them."));
                continue;
            }

            ids.Add(id, option.Line);
        }
    }

    /// <summary>
    /// Gives every node the id index + 1, so id 0 stays free for 'end'. In a script whose nodes are
    /// greeting, border and thanks, 'goto thanks' resolves to 3 and 'goto end' to 0. Option targets
    /// are filled in, and entry rules are also refused when they lead to end or to a shared node.
    /// </summary>
    private static void ResolveTargets(List<NodeDraft> nodes, List<EntryDraft> entry, List<ParseError> problems)
    {
        var nodeIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < nodes.Count; index++)
        {
            // Only the first of any duplicate labels gets an id; CheckNodes reported the later
            // one.
            if (nodes[index].Label.Length > 0 && !nodeIds.ContainsKey(nodes[index].Label))
            {
                nodeIds.Add(nodes[index].Label, index + 1);
            }
        }

        foreach (var node in nodes)
        {
            foreach (var option in node.Options)
            {
                // An option that never got a goto line is reported on the option's own line.
                if (option.TargetLabel is null)
                {
                    problems.Add(new(option.Line, option.Source, "this option leads nowhere. Add 'goto <node>', or 'goto end' to end the conversation."));
                    continue;
                }
                if (string.Equals(option.TargetLabel, EndLabel, StringComparison.OrdinalIgnoreCase))
                {
                    option.TargetNodeId = 0;
                    continue;
                }
                if (!nodeIds.TryGetValue(option.TargetLabel, out var target))
                {
                    problems.Add(new(option.TargetLine, option.TargetSource, $"'goto {option.TargetLabel}' names no node in this script."));
                    continue;
                }
                option.TargetNodeId = target;
            }
        }

        foreach (var rule in entry)
        {
            // A null label means ReadWhen already reported the when line as malformed, so nothing
            // more is said about it.
            if (rule.TargetLabel is null)
            {
                continue;
            }
            if (string.Equals(rule.TargetLabel, EndLabel, StringComparison.OrdinalIgnoreCase))
            {
                problems.Add(new(rule.Line, rule.Source, "an entry rule leading to 'end'. A conversation that refuses to open is an NPC that " +
                                                         "offers Talk and says nothing; name a node."));
                continue;
            }
            if (!nodeIds.TryGetValue(rule.TargetLabel, out var target))
            {
                problems.Add(new(rule.Line, rule.Source, $"'goto {rule.TargetLabel}' names no node in this script."));
                continue;
            }
            // target is one-based, so target - 1 indexes back into nodes.
            if (nodes[target - 1].Shared)
            {
                problems.Add(new(rule.Line, rule.Source, $"an entry rule opening on '{rule.TargetLabel}', which is shared. A story is entered " +
                                                         "through an option, so the party can be gathered first: open on a personal node " +
                                                         "and lead into the shared one from there."));
                continue;
            }
            rule.TargetNodeId = target;
        }
    }

    /// <summary>
    /// Reads 'when &lt;condition&gt; goto &lt;label&gt;'. The first 'goto' word, matched
    /// case-insensitively, splits the line, and exactly one word must follow it. For 'quest
    /// quest.saltiest_stall complete goto thanks' there are five words and gotoAt is 3. Since 3 + 1
    /// equals 5 - 1, the condition is the first three words and the target is 'thanks'.
    /// </summary>
    private static void ReadWhen(List<EntryDraft> entry, string rest, int number, string line, List<ParseError> problems)
    {
        var words = Words(rest);
        var gotoAt = -1;

        for (var index = 0; index < words.Length; index++)
        {
            if (string.Equals(words[index], GotoDirective, StringComparison.OrdinalIgnoreCase))
            {
                gotoAt = index;
                break;
            }
        }

        // The rule is added before its shape is checked, so a malformed rule still counts toward
        // the 16-rule limit. Its TargetLabel stays null, and ResolveTargets skips it.
        var draft = new EntryDraft { Line = number, Source = line };

        entry.Add(draft);

        // This rejects a line with no goto, with nothing after goto, or with more than one word
        // after it.
        if (gotoAt < 0 || gotoAt + 1 != words.Length - 1)
        {
            problems.Add(new(number, line, "expected 'when <condition> goto <node>', such as " +
                                           "'when quest quest.saltiest_stall complete goto thanks'."));
            return;
        }

        // When goto is the first word, the condition is empty and ReadCondition reports that it
        // asks nothing.
        var condition = new string[gotoAt];

        Array.Copy(words, condition, gotoAt);

        ReadCondition(draft.Condition, condition, number, line, problems, WhenDirective);

        // The target is stored even if the condition failed, so it is still resolved and checked.
        draft.TargetLabel = words[gotoAt + 1];
    }

    /// <summary>
    /// Fills a ConditionDraft from the words after require, or from the words before goto in a when
    /// line; directive only shapes the messages. The first word is matched case-sensitively. Each
    /// kind has a guarded case for the right word count, followed by a fallback case that reports
    /// the expected form. On any problem Kind is left unset, which Build never sees because it only
    /// runs without problems.
    /// </summary>
    private static void ReadCondition(ConditionDraft into, string[] words, int number, string line,
        List<ParseError> problems, string directive)
    {
        if (words.Length == 0)
        {
            problems.Add(new(number, line, $"'{directive}' asks nothing. Expected '{directive} skill <skill> <level>', " +
                                           $"'{directive} item <key> <count>', '{directive} wearing <key>' or " +
                                           $"'{directive} quest <key> <notstarted|complete|step>'."));
            return;
        }

        switch (words[0])
        {
            // 'skill Fishing 2' sets SkillAtLeast with the parsed skill and amount 2. 'skill
            // Fishing' has only two words and falls to the next case.
            case "skill" when words.Length == 3:
                if (!Skill.TryParse(words[1], out var skill))
                {
                    problems.Add(new(number, line, $"'{words[1]}' is not a skill."));
                    return;
                }
                if (!TryReadAmount(words[2], number, line, "a level", problems, out var level))
                {
                    return;
                }
                into.Kind = DialogueConditionKind.SkillAtLeast;
                into.Skill = skill;
                into.Amount = level;
                return;
            case "skill":
                problems.Add(new(number, line, $"expected '{directive} skill <skill> <level>'."));
                return;
            case "item" when words.Length == 3:
                if (!TryReadAmount(words[2], number, line, "a count", problems, out var count))
                {
                    return;
                }
                into.Kind = DialogueConditionKind.HasItem;
                into.ItemKey = words[1];
                into.Amount = count;
                return;
            case "item":
                problems.Add(new(number, line, $"expected '{directive} item <key> <count>'."));
                return;
            case "wearing" when words.Length == 2:
                into.Kind = DialogueConditionKind.Wearing;
                into.ItemKey = words[1];
                return;
            case "wearing":
                problems.Add(new(number, line, $"expected '{directive} wearing <key>'."));
                return;
            // Only 'done' is refused as a state. Any other word, a step label included, is stored
            // as given.
            case "quest" when words.Length == 3:
                if (string.Equals(words[2], "done", StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add(new(number, line, $"'{words[2]}' is not a state a conversation can ask about. " +
                                                   "Use 'complete' for a finished quest."));
                    return;
                }
                into.Kind = DialogueConditionKind.QuestState;
                into.QuestKey = words[1];
                into.QuestState = words[2];
                return;
            case "quest":
                problems.Add(new(number, line, $"expected '{directive} quest <key> <notstarted|complete|step>'."));
                return;
            default:
                problems.Add(new(number, line, $"'{directive} {words[0]}' asks nothing this game can answer. Expected skill, item, wearing or quest."));
                return;
        }
    }

    /// <summary>
    /// Reads 'xp &lt;skill&gt; &lt;amount&gt;' or 'item &lt;key&gt; &lt;count&gt;' into the
    /// option's outcome fields. Both paths use TryReadAmount, so the number must be a positive
    /// integer.
    /// </summary>
    private static void ReadGrant(OptionDraft option, string rest, int number, string line, List<ParseError> problems)
    {
        var words = Words(rest);

        if (words.Length == 0)
        {
            problems.Add(new(number, line, "'grant' pays nothing. Expected 'grant xp <skill> <amount>' or 'grant item <key> <count>'."));
            return;
        }

        switch (words[0])
        {
            case "xp" when words.Length == 3:
                if (!Skill.TryParse(words[1], out var skill))
                {
                    problems.Add(new(number, line, $"'{words[1]}' is not a skill."));
                    return;
                }
                if (!TryReadAmount(words[2], number, line, "an amount", problems, out var amount))
                {
                    return;
                }
                option.OutcomeKind = DialogueOutcomeKind.GrantXp;
                option.OutcomeSkill = skill;
                option.OutcomeAmount = amount;
                return;
            case "xp":
                problems.Add(new(number, line, "expected 'grant xp <skill> <amount>'."));
                return;
            case "item" when words.Length == 3:
                if (!TryReadAmount(words[2], number, line, "a count", problems, out var count))
                {
                    return;
                }
                option.OutcomeKind = DialogueOutcomeKind.GrantItem;
                option.OutcomeItemKey = words[1];
                option.OutcomeAmount = count;
                return;
            case "item":
                problems.Add(new(number, line, "expected 'grant item <key> <count>'."));
                return;
            default:
                problems.Add(new(number, line, $"'grant {words[0]}' pays nothing this game has. Expected xp or item."));
                return;
        }
    }

    /// <summary>
    /// The guarded cases come before their fallbacks, because a switch takes the first case that
    /// matches. 'shop' reaches the later 'shop' case only when its word count is wrong.
    /// </summary>
    private static void ReadOpen(OptionDraft option, string rest, int number, string line, List<ParseError> problems)
    {
        var words = Words(rest);

        if (words.Length == 0)
        {
            problems.Add(new(number, line, "'open' opens nothing. Expected 'open shop <key>', 'open wardrobe', 'open bank' or 'open outfitter'."));
            return;
        }

        switch (words[0])
        {
            case "shop" when words.Length == 2:
                option.OutcomeKind = DialogueOutcomeKind.OpenShop;
                option.OutcomeShopKey = words[1];
                return;
            case "wardrobe" when words.Length == 1:
                option.OutcomeKind = DialogueOutcomeKind.OpenWardrobe;
                return;
            case "wardrobe":
                problems.Add(new(number, line, "'open wardrobe' takes nothing — every tailor offers the same wardrobe."));
                return;
            case "bank" when words.Length == 1:
                option.OutcomeKind = DialogueOutcomeKind.OpenBank;
                return;
            case "bank":
                problems.Add(new(number, line, "'open bank' takes nothing — every banker reaches the same container."));
                return;
            case "outfitter" when words.Length == 1:
                option.OutcomeKind = DialogueOutcomeKind.OpenOutfitter;
                return;
            case "outfitter":
                problems.Add(new(number, line, "'open outfitter' takes nothing — every outfitter offers the same parts, and which a " +
                                               "player may pick is decided by their skills."));
                return;
            case "shop":
                problems.Add(new(number, line, "expected 'open shop <key>'."));
                return;
            default:
                problems.Add(new(number, line, $"'open {words[0]}' is not a window this game has. Expected shop, wardrobe, bank or outfitter."));
                return;
        }
    }

    /// <summary>
    /// Unlike the switches in ReadCondition and ReadGrant, this check matches 'quest'
    /// case-insensitively.
    /// </summary>
    private static void ReadStart(OptionDraft option, string rest, int number, string line, List<ParseError> problems)
    {
        var words = Words(rest);

        if (words.Length != 2 || !string.Equals(words[0], "quest", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new(number, line, "expected 'start quest <key>'."));
            return;
        }

        option.OutcomeKind = DialogueOutcomeKind.StartQuest;
        option.OutcomeQuestKey = words[1];
    }

    /// <summary>
    /// Reads 'quest &lt;key&gt; &lt;step&gt;' or, at a fork, 'quest &lt;key&gt; &lt;step&gt;
    /// &lt;next step&gt;'. 'advance quest quest.saltiest_stall gather' leaves the exit empty. A
    /// fourth word of 'done' becomes the exit, while 'notstarted' and 'complete' are refused there.
    /// </summary>
    private static void ReadAdvance(OptionDraft option, string rest, int number, string line, List<ParseError> problems)
    {
        var words = Words(rest);

        if ((words.Length != 3 && words.Length != 4) || !string.Equals(words[0], "quest", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new(number, line, "expected 'advance quest <key> <step>', or 'advance quest <key> <step> <next step>' at a fork. " +
                                           "An advance names its step, so an option somebody forgot to guard cannot complete whatever " +
                                           "step the player is on."));
            return;
        }

        var step = words[2];

        // A step must be a label, so all three state words are refused. 'done' is allowed as an
        // exit below but not as a step.
        if (string.Equals(step, "notstarted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(step, "complete", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(step, "done", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new(number, line, $"'{step}' is a state and not a step. An advance completes one step by its label."));
            return;
        }

        // An empty exit marks a plain advance with no fork.
        var exit = words.Length == 4 ? words[3] : string.Empty;

        if (string.Equals(exit, "notstarted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(exit, "complete", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new(number, line, $"'{exit}' is a state and not a step. A fork leads to a step, or to 'done' where that road " +
                                           "ends the quest."));
            return;
        }

        option.OutcomeKind = DialogueOutcomeKind.AdvanceQuest;
        option.OutcomeQuestKey = words[1];
        option.OutcomeQuestStep = step;
        option.OutcomeQuestExit = exit;
    }

    /// <summary>
    /// Parses with int.TryParse, so a value outside the int range or with stray characters is
    /// reported as 'not a number'. Zero and negatives are refused too: '0' read as a count gives 'a
    /// count of 0 means nothing here'. Each failure records one problem and returns false, and
    /// callers then leave their draft unset.
    /// </summary>
    internal static bool TryReadAmount(string word, int number, string line, string what,
        List<ParseError> problems, out int amount)
    {
        if (!int.TryParse(word, out amount))
        {
            problems.Add(new(number, line, $"'{word}' is not a number."));
            return false;
        }

        if (amount <= 0)
        {
            problems.Add(new(number, line, $"{what} of {amount} means nothing here. Use a number above zero, or drop the line."));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks that the label is present, is not 'end', and is a single word. The draft is added and
    /// returned in every case, so parsing continues under it. A bad label stays as written, and the
    /// duplicate and id lookups skip an empty one.
    /// </summary>
    private static NodeDraft StartNode(List<NodeDraft> nodes, string label, int number, string line,
        List<ParseError> problems)
    {
        if (label.Length == 0)
        {
            problems.Add(new(number, line, "'node' has no label. Give it a name a 'goto' can use, such as 'node greeting'."));
        }
        else if (string.Equals(label, EndLabel, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(new(number, line, $"'{EndLabel}' is what ends a conversation, so it cannot also be a node."));
        }
        else if (Words(label).Length != 1)
        {
            problems.Add(new(number, line, $"'{label}' is not a label. A label is one word, which is what a 'goto' names."));
        }

        var draft = new NodeDraft { Label = label, Line = number, Source = line };

        nodes.Add(draft);

        return draft;
    }

    /// <summary>
    /// Copies each draft into its parsed form in script order, so node i of the result is the node
    /// ResolveTargets gave id i + 1. Build is only called when no problems were recorded, so every
    /// option target is resolved. Options without a require keep the condition draft's default
    /// values, and options without an outcome keep the default OutcomeKind.
    /// </summary>
    private static ParsedDialogue Build(string key, List<NodeDraft> nodes, List<EntryDraft> entry)
    {
        var built = new ParsedNode[nodes.Count];

        for (var index = 0; index < nodes.Count; index++)
        {
            var node = nodes[index];
            var options = new ParsedOption[node.Options.Count];

            for (var option = 0; option < node.Options.Count; option++)
            {
                var draft = node.Options[option];

                options[option] = new()
                {
                    Text = draft.Text,
                    Line = draft.Line,
                    TargetNodeId = draft.TargetNodeId,
                    ConditionKind = draft.Condition.Kind,
                    ConditionSkill = draft.Condition.Skill,
                    ConditionItemKey = draft.Condition.ItemKey,
                    ConditionAmount = draft.Condition.Amount,
                    ConditionQuestKey = draft.Condition.QuestKey,
                    ConditionQuestState = draft.Condition.QuestState,
                    OutcomeKind = draft.OutcomeKind,
                    OutcomeSkill = draft.OutcomeSkill,
                    OutcomeItemKey = draft.OutcomeItemKey,
                    OutcomeShopKey = draft.OutcomeShopKey,
                    OutcomeAmount = draft.OutcomeAmount,
                    OutcomeQuestKey = draft.OutcomeQuestKey,
                    OutcomeQuestStep = draft.OutcomeQuestStep,
                    OutcomeQuestExit = draft.OutcomeQuestExit,
                };
            }

            built[index] = new()
            {
                Label = node.Label,
                Text = node.Text.ToString(),
                Line = node.Line,
                Options = options,
                Shared = node.Shared,
            };
        }

        var rules = new ParsedEntryRule[entry.Count];

        for (var index = 0; index < entry.Count; index++)
        {
            var draft = entry[index];

            rules[index] = new()
            {
                Line = draft.Line,
                ConditionKind = draft.Condition.Kind,
                ConditionSkill = draft.Condition.Skill,
                ConditionItemKey = draft.Condition.ItemKey,
                ConditionAmount = draft.Condition.Amount,
                ConditionQuestKey = draft.Condition.QuestKey,
                ConditionQuestState = draft.Condition.QuestState,
                TargetNodeId = draft.TargetNodeId,
            };
        }

        return new(key, built, rules);
    }

    /// <summary>
    /// Splits at the first space or tab: 'Say  Hello there' gives 'say' and 'Hello there'. The
    /// directive is lowercased with the invariant culture, so matching does not depend on locale. A
    /// line with no space or tab is all directive, with an empty rest.
    /// </summary>
    internal static void Split(string line, out string directive, out string rest)
    {
        var space = line.IndexOfAny(new[] { ' ', '\t' });

        if (space < 0)
        {
            directive = line.ToLowerInvariant();
            rest = string.Empty;

            return;
        }

        directive = line[..space].ToLowerInvariant();
        rest = line[(space + 1)..].Trim();
    }

    /// <summary>
    /// Runs of spaces and tabs count as one separator, so 'skill  Fishing 2' gives three words; an
    /// empty string gives none.
    /// </summary>
    internal static string[] Words(string rest) => rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Mutable state for one node while lines are read; Text grows with each say line.
    /// </summary>
    private sealed class NodeDraft
    {
        public int Line;
        public bool Shared;
        public int SharedLine;
        public string Label = string.Empty;
        public string Source = string.Empty;
        public readonly StringBuilder Text = new();
        public readonly List<OptionDraft> Options = new();
        public string SharedSource = string.Empty;
    }

    /// <summary>
    /// Holds an option between reading and Build. TargetNodeId only means something after
    /// ResolveTargets, and 0 then stands for 'end'. HasRequire and HasOutcome enforce one of each
    /// per option.
    /// </summary>
    private sealed class OptionDraft
    {
        public int Line;
        public string Text = string.Empty;
        public string Source = string.Empty;
        /// <summary>
        /// Null until a goto line is read for this option.
        /// </summary>
        public string? TargetLabel;
        public int TargetLine;
        public string TargetSource = string.Empty;
        public int TargetNodeId;
        public bool HasRequire;
        public bool HasOutcome;
        public readonly ConditionDraft Condition = new();
        public DialogueOutcomeKind OutcomeKind;
        public SkillId OutcomeSkill;
        public string OutcomeItemKey = string.Empty;
        public string OutcomeShopKey = string.Empty;
        public int OutcomeAmount;
        public string OutcomeQuestKey = string.Empty;
        public string OutcomeQuestStep = string.Empty;
        public string OutcomeQuestExit = string.Empty;
    }

    /// <summary>
    /// Shared shape for option requirements and entry rule conditions; which fields are filled
    /// depends on Kind.
    /// </summary>
    private sealed class ConditionDraft
    {
        public DialogueConditionKind Kind;
        public SkillId Skill;
        public string ItemKey = string.Empty;
        public int Amount;
        public string QuestKey = string.Empty;
        public string QuestState = string.Empty;
    }

    /// <summary>
    /// One when rule. TargetLabel stays null when the line was malformed, and TargetNodeId is
    /// filled in by ResolveTargets.
    /// </summary>
    private sealed class EntryDraft
    {
        public int Line;
        public string Source = string.Empty;
        public string? TargetLabel;
        public int TargetNodeId;
        public readonly ConditionDraft Condition = new();
    }
}
