/*
 * Holds one conversation as serialised, inspector-editable data and converts it in both
 * directions. Fill builds it from a parsed script, turning each key the script names into an asset
 * reference through the lookups the caller passes in. ToCoreDef turns those references back into
 * the integer-based DialogueDef, with nodes numbered by position. Options carry a condition and an
 * outcome whose fields are read according to their kind, and entry rules carry a condition and the
 * node to start at. Validate reads the stored fields and returns the first problem it finds as a
 * sentence fragment, or null when it finds none.
 */
using System;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A conversation, as an asset — a <c>.dlg</c> file pulled in by the importer.
    /// </summary>
    public class DialogueDefAsset : ScriptableObject
    {
        public int Id => 0;
        public string Key => key;

        [SerializeField] private string key = "";
        /// <summary>
        /// ToCoreDef and Validate read nodes.Length without a null check, so nodes starts as an
        /// empty array rather than null.
        /// </summary>
        [SerializeField] private Node[] nodes = Array.Empty<Node>();
        [SerializeField] private EntryRule[] entry = Array.Empty<EntryRule>();

        /// <summary>
        /// An entry rule in serialised form — the script's <c>when</c> line, as fields.
        /// </summary>
        [Serializable]
        public struct EntryRule
        {
            /// <summary>
            /// Only the fields the kind uses are read (see ToCondition). SkillAtLeast reads
            /// ConditionSkill and ConditionAmount, QuestState reads ConditionQuest and
            /// ConditionQuestStep, and every other kind reads ConditionItem and ConditionAmount.
            /// </summary>
            public DialogueConditionKind ConditionKind;
            public SkillId ConditionSkill;
            public ItemDefAsset ConditionItem;
            public int ConditionAmount;
            public QuestDefAsset ConditionQuest;
            public int ConditionQuestStep;
            /// <summary>
            /// Copied unchanged from the script. ToCoreDef gives nodes[i] the id i + 1, so a target
            /// of 1 names the first node in the array.
            /// </summary>
            public int TargetNode;
        }

        [Serializable]
        public struct Node
        {
            [TextArea(2, 6)] public string Text;
            public Option[] Options;
            [Tooltip("Whether the speaker's party hears this node.")]
            public bool Shared;
        }

        [Serializable]
        public struct Option
        {
            [TextArea(1, 3)] public string Text;
            /// <summary>
            /// Uses the same numbering as TargetNode on an entry rule: 1 names nodes[0], 2 names
            /// nodes[1], and so on.
            /// </summary>
            public int TargetNode;

            public DialogueConditionKind ConditionKind;
            public SkillId ConditionSkill;
            public ItemDefAsset ConditionItem;
            public int ConditionAmount;
            [Tooltip("For 'Quest state', which quest.")]
            public QuestDefAsset ConditionQuest;
            [Tooltip("For 'Quest state': 0 for not started, -1 for finished, or a step id's bits.")]
            public int ConditionQuestStep;

            /// <summary>
            /// OutcomeKind decides which fields become the core outcome. GrantXp sends OutcomeSkill
            /// and OutcomeAmount, OpenShop sends the shop and OutcomeAmount, and StartQuest sends
            /// the quest and OutcomeAmount. AdvanceQuest sends the quest, OutcomeQuestStep and
            /// OutcomeQuestExit. Every other kind sends OutcomeItem and OutcomeAmount.
            /// </summary>
            public DialogueOutcomeKind OutcomeKind;
            public SkillId OutcomeSkill;
            public ItemDefAsset OutcomeItem;
            public ShopDefAsset OutcomeShop;
            public int OutcomeAmount;
            [Tooltip("For 'Start quest' and 'Advance quest', which quest.")]
            public QuestDefAsset OutcomeQuest;
            [Tooltip("For 'Advance quest', the step's id bits.")]
            public int OutcomeQuestStep;
            [Tooltip("For 'Advance quest' at a fork, the id bits of the road it takes — a step, "
                   + "or 'done'. 0 for a step with one way out.")]
            public int OutcomeQuestExit;
        }

        /// <summary>
        /// Fills from a parsed file, resolving every key the script cites through the supplied
        /// lookups. The lookups are the round trip: a script names an item or a quest by its
        /// stable key, and nothing in a definition is the integer.
        /// </summary>
        public void Fill(ParsedDialogue parsed, Func<string, ItemDefAsset> resolveItem,
                         Func<string, ShopDefAsset> resolveShop, Func<string, QuestDefAsset> resolveQuest)
        {
            // The null check comes before any field is touched, so a null parse throws and leaves
            // the asset exactly as it was.
            if (parsed == null) throw new ArgumentNullException(nameof(parsed));

            key = parsed.Key;
            // The nodes array is rebuilt from scratch rather than merged, and so is entry further
            // down. A node or rule dropped from the script is therefore gone from the asset after
            // the next fill.
            nodes = new Node[parsed.Nodes.Length];

            for (int i = 0; i < parsed.Nodes.Length; i++)
            {
                ParsedNode node = parsed.Nodes[i];
                Option[] options = new Option[node.Options.Length];

                for (int j = 0; j < node.Options.Length; j++)
                {
                    ParsedOption option = node.Options[j];
                    // Every key goes through its resolver whether or not the option's kind uses
                    // it. The resolver decides what an absent or unknown key becomes. Validate
                    // later catches a reference the kind needs but that was left null.
                    options[j] = new Option
                    {
                        Text = option.Text,
                        TargetNode = option.TargetNodeId,
                        ConditionKind = option.ConditionKind,
                        ConditionSkill = option.ConditionSkill,
                        ConditionItem = resolveItem(option.ConditionItemKey),
                        ConditionAmount = option.ConditionAmount,
                        ConditionQuest = resolveQuest(option.ConditionQuestKey),
                        ConditionQuestStep = StepBits(option.ConditionQuestState),
                        OutcomeKind = option.OutcomeKind,
                        OutcomeSkill = option.OutcomeSkill,
                        OutcomeItem = resolveItem(option.OutcomeItemKey),
                        OutcomeShop = resolveShop(option.OutcomeShopKey),
                        OutcomeAmount = option.OutcomeAmount,
                        OutcomeQuest = resolveQuest(option.OutcomeQuestKey),
                        OutcomeQuestStep = StepBits(option.OutcomeQuestStep),
                        // A state name, where a step sends the talker down a branch.
                        OutcomeQuestExit = (int)(string.IsNullOrEmpty(option.OutcomeQuestExit)
                            ? 0 : QuestScript.ExitId(option.OutcomeQuestExit))
                    };
                }

                // The node's position in the parsed array is kept, and that position is what later
                // becomes its id in ToCoreDef.
                nodes[i] = new Node { Text = node.Text, Options = options, Shared = node.Shared };
            }

            // Entry rules resolve their keys the same way options do. StepBits turns the quest
            // state into 0 for not started, -1 for complete, or a step id's bits.
            entry = new EntryRule[parsed.Entry.Length];
            for (int i = 0; i < parsed.Entry.Length; i++)
            {
                ParsedEntryRule rule = parsed.Entry[i];
                entry[i] = new EntryRule
                {
                    ConditionKind = rule.ConditionKind,
                    ConditionSkill = rule.ConditionSkill,
                    ConditionItem = resolveItem(rule.ConditionItemKey),
                    ConditionAmount = rule.ConditionAmount,
                    ConditionQuest = resolveQuest(rule.ConditionQuestKey),
                    ConditionQuestStep = StepBits(rule.ConditionQuestState),
                    TargetNode = rule.TargetNodeId
                };
            }
        }

        /// <summary>A quest state, as the bits <see cref="DialogueCondition"/> matches against.</summary>
        // Unstarted is 0, finished is -1 (every bit set), and anything else is a step id's bits.
        private static int StepBits(string state) =>
            string.IsNullOrEmpty(state)
            || string.Equals(state, "notstarted", StringComparison.OrdinalIgnoreCase)
                ? 0
                : string.Equals(state, "complete", StringComparison.OrdinalIgnoreCase)
                    ? -1
                    : (int)QuestStep.ComputeId(state);

        /// <summary>
        /// Builds the core definition from the stored fields. Asset references become integers
        /// through IdOf, so an unset reference turns into 0 rather than failing here.
        /// </summary>
        public DialogueDef ToCoreDef()
        {
            Node[] clientNodes = nodes;
            DialogueNode[] coreNodes = new DialogueNode[clientNodes.Length];

            for (int i = 0; i < clientNodes.Length; i++)
            {
                Node node = clientNodes[i];
                // A null options array is treated as no options, so the node converts to one with
                // an empty option list.
                Option[] clientOptions = node.Options ?? Array.Empty<Option>();
                DialogueOption[] options = new DialogueOption[clientOptions.Length];

                for (int j = 0; j < clientOptions.Length; j++)
                    options[j] = ToCoreOption(clientOptions[j]);

                // Node ids are written 1, 2, 3 ... and stay in definition order.
                coreNodes[i] = new DialogueNode(i + 1, node.Text, options, node.Shared);
            }

            // A null entry array likewise gives a core def with no entry rules.
            EntryRule[] rules = entry ?? Array.Empty<EntryRule>();
            DialogueEntryRule[] entryRules = new DialogueEntryRule[rules.Length];
            for (int i = 0; i < rules.Length; i++)
                entryRules[i] = new DialogueEntryRule
                {
                    When = ToCondition(rules[i].ConditionKind, rules[i].ConditionSkill,
                                       rules[i].ConditionItem, rules[i].ConditionAmount,
                                       rules[i].ConditionQuest, rules[i].ConditionQuestStep),
                    NodeId = rules[i].TargetNode
                };

            return new DialogueDef(Id, key, coreNodes, entryRules);
        }

        /// <summary>
        /// Both the condition and the outcome become plain numbers, and which stored field fills
        /// each number depends on the kind.
        /// </summary>
        private static DialogueOption ToCoreOption(Option option)
        {
            DialogueCondition condition = ToCondition(option.ConditionKind, option.ConditionSkill,
                                                      option.ConditionItem, option.ConditionAmount,
                                                      option.ConditionQuest, option.ConditionQuestStep);

            // For example, an AdvanceQuest option with quest id 7, step bits S and exit 0 becomes
            // A = 7, B = S, C = 0. A GrantItem option with item id 4 and amount 3 becomes A = 4, B
            // = 3, C = 0.
            var outcome = new DialogueOutcome
            {
                Kind = option.OutcomeKind,
                A = OutcomeA(option),
                // Advancing a quest carries the step in B and the exit it takes in C.
                B = option.OutcomeKind == DialogueOutcomeKind.AdvanceQuest
                    ? option.OutcomeQuestStep : option.OutcomeAmount,
                C = option.OutcomeKind == DialogueOutcomeKind.AdvanceQuest
                    ? option.OutcomeQuestExit : 0
            };

            return new DialogueOption(option.Text, option.TargetNode, condition, outcome);
        }

        /// <summary>
        /// Shared by options and entry rules, so one condition is encoded the same way wherever it
        /// appears.
        /// </summary>
        private static DialogueCondition ToCondition(DialogueConditionKind kind, SkillId skill,
                                                     ItemDefAsset item, int amount,
                                                     QuestDefAsset quest, int questStep)
        {
            switch (kind)
            {
                // A is the skill's byte value, so a skill condition needs no asset reference.
                case DialogueConditionKind.SkillAtLeast:
                    // B carries the required level.
                    return new DialogueCondition { Kind = kind, A = (byte)skill, B = amount };

                case DialogueConditionKind.QuestState:
                    // A is the quest, B the bits the step must hold — or 0, or -1 (see StepBits).
                    return new DialogueCondition { Kind = kind, A = IdOf(quest), B = questStep };

                // Every kind not named above lands here, HasItem among them, and reads the item
                // and amount. An unset item gives A = 0.
                default:
                    return new DialogueCondition
                    {
                        Kind = kind,
                        A = IdOf(item),
                        B = amount
                    };
            }
        }

        /// <summary>
        /// The outcome's first number, whose meaning depends on its kind: a skill's byte value,
        /// or the integer id the picked reference holds.
        /// </summary>
        private static int OutcomeA(Option option)
        {
            // Picks the reference that the outcome's kind points at. Only GrantXp uses a skill
            // rather than an asset.
            switch (option.OutcomeKind)
            {
                case DialogueOutcomeKind.GrantXp: return (byte)option.OutcomeSkill;
                case DialogueOutcomeKind.OpenShop: return IdOf(option.OutcomeShop);
                case DialogueOutcomeKind.StartQuest:
                case DialogueOutcomeKind.AdvanceQuest: return IdOf(option.OutcomeQuest);
                // GrantItem and every other kind not listed above fall here and read OutcomeItem.
                default: return IdOf(option.OutcomeItem);
            }
        }

        /// <summary>0 for an unset reference, which leaves the condition or outcome without a target.</summary>
        private static int IdOf(ItemDefAsset item) => item != null ? item.Id : 0;
        private static int IdOf(ShopDefAsset shop) => shop != null ? shop.Id : 0;
        private static int IdOf(QuestDefAsset quest) => quest != null ? quest.Id : 0;

        /// <summary>
        /// The point of picking references rather than typing numbers: a question about an item
        /// the project does not have fails here, naming the asset, rather than in a condition
        /// that quietly never holds.
        /// </summary>
        public string Validate()
        {
            // The checks run in a fixed order: key, id, nodes, each option, then entry rules. Only
            // the first failure is reported, so fixing it can reveal the next one on the following
            // run.
            if (string.IsNullOrWhiteSpace(key))
                return "has no key. Give it a 'key' line, such as 'key dialogue.village_guard'.";

            if (Id <= 0)
                return "has no id. Run Glimgoria > Assign Missing Definition Ids, which records "
                     + "this key in the dialogue ledger.";

            // An asset with no nodes is rejected outright, because its entry rules and targets
            // would have nothing to land on.
            if (nodes.Length == 0)
                return "has no nodes, so anything pointing at it would offer Talk and then refuse. " +
                       "If its script failed to import, the console says why.";

            // The node number passed on is i + 1, the same id ToCoreDef assigns, so a message
            // names the node the way the script's targets do.
            for (int i = 0; i < nodes.Length; i++)
            {
                Option[] options = nodes[i].Options ?? Array.Empty<Option>();
                foreach (Option option in options)
                {
                    string problem = ValidateOption(option, i + 1);
                    if (problem != null) return problem;
                }
            }

            EntryRule[] validRules = entry ?? Array.Empty<EntryRule>();
            // Entry rules are reported by their 1-based position in stored order.
            for (int i = 0; i < validRules.Length; i++)
            {
                // Only QuestState and HasItem conditions hold a reference that can be missing. A
                // SkillAtLeast rule carries only a skill and a level, so it passes.
                if (validRules[i].ConditionKind == DialogueConditionKind.QuestState
                    && validRules[i].ConditionQuest == null)
                    return $"entry rule {i + 1} asks about a quest its 'when' line named but this " +
                           "project does not have.";

                if (validRules[i].ConditionKind == DialogueConditionKind.HasItem
                    && validRules[i].ConditionItem == null)
                    return $"entry rule {i + 1} asks about an item its 'when' line named but this " +
                           "project does not have.";
            }

            return null;
        }

        /// <summary>
        /// Conditions are checked before outcomes. If an option lacks both its condition item and
        /// its shop, only the condition is reported. GrantXp and SkillAtLeast hold no asset and
        /// never fail here.
        /// </summary>
        private static string ValidateOption(Option option, int nodeId)
        {
            if (option.ConditionKind == DialogueConditionKind.HasItem
                && option.ConditionItem == null)
                return $"node {nodeId} has an option conditioned on an item its 'require' line " +
                       "named but this project does not have.";

            if (option.ConditionKind == DialogueConditionKind.QuestState
                && option.ConditionQuest == null)
                return $"node {nodeId} has an option conditioned on a quest its 'require' line " +
                       "named but this project does not have.";

            if (option.OutcomeKind == DialogueOutcomeKind.GrantItem && option.OutcomeItem == null)
                return $"node {nodeId} has an option granting an item its 'grant' line named but " +
                       "this project does not have.";

            if (option.OutcomeKind == DialogueOutcomeKind.OpenShop && option.OutcomeShop == null)
                return $"node {nodeId} has an option opening a shop its 'open' line named but this " +
                       "project does not have. It would end the conversation and open nothing.";

            // StartQuest and AdvanceQuest both need OutcomeQuest, so one message covers both.
            if ((option.OutcomeKind == DialogueOutcomeKind.StartQuest
                 || option.OutcomeKind == DialogueOutcomeKind.AdvanceQuest)
                && option.OutcomeQuest == null)
                return $"node {nodeId} has an option starting or advancing a quest its line named " +
                       "but this project does not have.";

            return null;
        }
    }
}
