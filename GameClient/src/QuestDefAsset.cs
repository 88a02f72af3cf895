/*
 * A quest definition asset that holds a quest as authored (steps, gates, prerequisites and
 * rewards) and moves it between the parsed quest script and the runtime GameCore.QuestDef. Fill
 * copies a ParsedQuest into the serialized fields, turning each script key into an asset reference
 * through the resolver callbacks the importer passes in. ToCoreDef goes the other way, reducing
 * every referenced asset to its Id and writing 0 for an empty slot. Validate, ValidateAdvance and
 * ValidateDoorGate report authoring faults as a single sentence, or null when there is none. The
 * last two build a throwaway graph with Roads and check labels and exits against it, and both
 * compare steps only through QuestStep.ComputeId of their labels.
 */
using System;
using GameCore;
using UnityEngine;

namespace GameClient
{
    public class QuestDefAsset : ScriptableObject
    {
        /// <summary>
        /// The quest's key, written by Fill from the script and used as the subject of every
        /// validation message and as the key of both QuestDefs this asset builds.
        /// </summary>
        [UnityEngine.SerializeField] private string key = "";
        [SerializeField] private string questName = "";
        [Tooltip("Where it begins, for the journal's head-of-the-line node — the script's 'start' line.")]
        [SerializeField] private string start = "";
        /// <summary>
        /// Together with requiresLevel, this becomes the SkillRequirement in ToCoreDef, and nothing
        /// else in this class reads it.
        /// </summary>
        [SerializeField] private SkillId requiresSkill;
        [SerializeField] private int requiresLevel;

        // The quests somebody must have FINISHED before they may hear this one — the script's
        // 'require quest' lines. The assets, not their keys, so renaming one from the Assets
        // menu carries every link with it.
        [SerializeField] private QuestDefAsset[] prerequisites = Array.Empty<QuestDefAsset>();

        /// <summary>
        /// Steps in authored order. A step with an empty Next goes to the one stored after it, so
        /// reordering this array can change where an advance leads.
        /// </summary>
        [SerializeField] private Step[] steps = Array.Empty<Step>();

        /// <summary>
        /// One authored step. Which target field counts depends on Objective: Creature for Kill,
        /// Item for Need and Read, and Interactable for Use, Deliver, Ambush and Reach. TargetIdOf
        /// and Validate read only that field.
        /// </summary>
        [Serializable]
        public struct Step
        {
            [Tooltip("The label a conversation names this step by. Its hash is the step's id.")]
            public string Label;
            [TextArea(1, 3)] public string Journal;
            /// <summary>
            /// This decides which target field Fill resolves and TargetIdOf sends to the runtime,
            /// and which checks Validate runs on the step.
            /// </summary>
            public GameCore.QuestObjectiveKind Objective;

            [Tooltip("For 'Kill', which creature.")]
            public EntityDefAsset Creature;
            [Tooltip("For 'Need', which item.")]
            public ItemDefAsset Item;
            [Tooltip("For 'Use', the quest object; for 'Deliver', the collection point; " +
                     "for 'Ambush' and 'Reach', the place.")]
            public InteractableDefAsset Interactable;
            [Tooltip("Kills, items, fish in the barrel, or bodies in the ambush.")]
            public int Count;

            [Tooltip("For 'Deliver', what jumps every haul while on this step; for 'Ambush', " +
                     "what springs at the place. Otherwise empty.")]
            public EntityDefAsset Ambush;

            [Tooltip("What must be worn for this step to complete — the 'wear' lines. Usually empty.")]
            public ItemDefAsset[] Wear;

            [Tooltip("What the one who uses the object must be holding — the 'carry' line: a key, at a door. Kept, not taken. Usually empty.")]
            public ItemDefAsset Carry;
            /// <summary>
            /// Fill sets this to 0 whenever there is no carry key, and ToCoreDef sends 0 when Carry
            /// is empty. Validate treats a positive count with no Carry as an unresolved 'carry'
            /// line.
            /// </summary>
            [Tooltip("How many of it. 1 unless the line said otherwise.")]
            public int CarryCount;

            [Tooltip("An NPC stood at a place while somebody is on this step — the 'summon' line — or empty.")]
            public EntityDefAsset Summon;
            [Tooltip("Where the summoned NPC stands: a placement of this definition.")]
            public InteractableDefAsset SummonAt;

            [Tooltip("Where this step leads — the 'next' line's labels, or 'done'. Empty for " +
                     "the step below it; several for a fork.")]
            public string[] Next;

            [Tooltip("NPCs that are not there for a character on this step — the 'hide' lines. " +
                     "With an ambush, the first body springs in the hidden NPC's place.")]
            public EntityDefAsset[] Hide;
            /// <summary>
            /// Paid when this step completes. ToCoreRewards treats a null array as empty.
            /// </summary>
            public Reward[] Rewards;
        }

        // The payment for finishing the quest — the script's own 'reward' lines. A step's own
        // 'reward' lines are paid when THAT step completes.
        [SerializeField] private Reward[] rewards = Array.Empty<Reward>();

        [Serializable]
        public struct Reward
        {
            /// <summary>
            /// Only Xp is sent as an experience reward, and every other kind goes to the runtime as
            /// an item reward built from Item and Amount.
            /// </summary>
            public QuestRewardKind Kind;
            public SkillId Skill;
            public ItemDefAsset Item;
            public int Amount;
        }

        public int Id => 0;
        public string Key => key;
        public string DisplayName => questName;
        public string Start => start;
        /// <summary>
        /// The number of authored steps, stored array length and nothing more.
        /// </summary>
        public int StepCount => steps.Length;

        /// <summary>
        /// A match compares label hashes rather than label text, so two labels that hash the same
        /// both count as the step.
        /// </summary>
        public bool HasStep(string label) => IndexOfStep(label) >= 0;

        // A door's route gate is the step the key RIDES ON. Reaching a step is completing the one
        // before it, so a gate on that step is met before the key is — and the door opens without
        // it.
        public string ValidateDoorGate(InteractableDefAsset door, string gateLabel)
        {
            // The graph is rebuilt from the serialized steps on every call, so edits in the
            // inspector show up without an import.
            QuestDef roads = Roads();
            uint gate = QuestStep.ComputeId(gateLabel);
            // An unknown gate label or a missing door is not this check's concern, and both return
            // null.
            if (!roads.TryGetStep(gate, out _) || door == null) return null;

            for (int index = 0; index < steps.Length; index++)
            {
                Step step = steps[index];
                // Only steps that turn a key at an object are candidates, meaning a Use step that
                // has both a Carry item and an Interactable.
                if (step.Objective != QuestObjectiveKind.Use || step.Carry == null || step.Interactable == null) continue;
                if (step.Interactable.Id != door.Id) continue;

                uint on = QuestStep.ComputeId(step.Label);
                // The gate is a problem only when the key step is the gate itself or comes after
                // it. A gate past the key step is met only once the key has been turned.
                if (!roads.IsAtOrPast(on, gate)) continue;

                // Two cases: the gate names the key step itself, or it names a step earlier on the
                // route. Both are met before the key is used.
                string reached = gate == on
                    ? "which is the step where " + step.Carry.Key + " is turned at it"
                    : "which is before '" + step.Label + "', where " + step.Carry.Key + " is turned at it";
                // The suggested fix is the step after the unlock. When StepAfter reports
                // uint.MaxValue there is none, and the message names 'complete' instead.
                uint rider = roads.StepAfter(on);
                string name = rider == uint.MaxValue ? "'complete'" : "'" + LabelOf(rider) + "'";
                return "requires step '" + gateLabel + "' of quest '" + key + "', " + reached
                    + ". Reaching a step is completing the one before it, so that gate "
                    + "is met before the key is and the door opens without it. Name the step "
                    + "after the unlock, " + name + ".";
            }
            // No carried-key step at this door lies at or past the gate, so the door gate is
            // accepted.
            return null;
        }

        // A step's advance, said through one exit, is an edge out of it.
        //
        //   * A step with one way out asks nothing, and the exit is not worth a word.
        //   * A step with several is a fork, and what THIS advance is has to be said by one of its
        //     exits.
        public string ValidateAdvance(string stepLabel, string exitWord)
        {
            // Like ValidateDoorGate, this returns null for a step label the graph does not have
            // and leaves that fault to other checks.
            QuestDef roads = Roads();
            uint step = QuestStep.ComputeId(stepLabel);
            if (!roads.TryGetStep(step, out _)) return null;

            // An empty exit word becomes exit id 0, which stands for an advance that names no way.
            // TryGetNext then decides whether the step can be left without saying which way.
            uint exit = string.IsNullOrEmpty(exitWord) ? 0u : QuestScript.ExitId(exitWord);
            // An exit the step actually has, or an unnamed exit the step accepts, is valid.
            if (roads.TryGetNext(step, exit, out _)) return null;

            var ways = new System.Collections.Generic.List<string>();
            // The step's exits are listed for the message. An exit of uint.MaxValue prints as
            // 'done', matching the word the script uses. For example, exits to 'left' and to done
            // read "left or done".
            foreach (uint way in roads.ExitsOf(step))
            {
                ways.Add(way == uint.MaxValue ? "done" : LabelOf(way));
            }
            string through = string.Join(" or ", ways);

            // A word was given but does not match any exit, so the message names the word and the
            // valid ones.
            if (exit != 0u)
            {
                return "step '" + stepLabel + "' of '" + key + "' does not lead to '" + exitWord
                    + "'. It leads to " + through + ".";
            }
            // No word was given at a step that needs one. The message spells out the full advance
            // line, such as 'advance quest k s <left or right>'.
            return "step '" + stepLabel + "' of '" + key + "' forks, so this advance has to say which way"
                + " it goes: 'advance quest " + key + " " + stepLabel + " <" + through + ">'.";
        }

        // The definition's graph, exit for exit — one node per step with its label, journal and
        // exits. Both validators need exactly this and no more.
        QuestDef Roads()
        {
            // Each node carries only its label, journal and exits. Objective, targets, rewards and
            // requirements are zero or null because neither validator reads them.
            var roads = new QuestStep[steps.Length];
            for (int index = 0; index < steps.Length; index++)
            {
                roads[index] = new QuestStep(steps[index].Label, steps[index].Journal, default(QuestObjectiveKind),
                    0, 0, 0, null, null, 0, 0, 0, 0, ExitIdsOf(steps[index].Next), null);
            }
            // The quest id, requirements, prerequisites, rewards and start are all left out. That
            // makes this graph suitable for route checks only, never for play.
            return new QuestDef(0, key, questName, roads, default, null, null, null, null);
        }

        /// <summary>
        /// This reverses ComputeId by scanning the steps, returning the first label whose hash
        /// matches or an empty string when none does.
        /// </summary>
        string LabelOf(uint stepId)
        {
            for (int index = 0; index < steps.Length; index++)
            {
                if (QuestStep.ComputeId(steps[index].Label) == stepId) return steps[index].Label;
            }
            return string.Empty;
        }

        /// <summary>
        /// A null Next is treated as empty, which gives a step no explicit exits. Each exit word
        /// goes through QuestScript.ExitId, which also covers 'done'.
        /// </summary>
        static uint[] ExitIdsOf(string[] next)
        {
            next = next ?? Array.Empty<string>();
            var ids = new uint[next.Length];
            for (int index = 0; index < next.Length; index++) ids[index] = QuestScript.ExitId(next[index]);
            return ids;
        }

        /// <summary>
        /// This is a linear scan by label hash, returning the first matching index or -1.
        /// </summary>
        int IndexOfStep(string label)
        {
            uint key = QuestStep.ComputeId(label);
            for (int index = 0; index < steps.Length; index++)
            {
                if (QuestStep.ComputeId(steps[index].Label) == key) return index;
            }
            return -1;
        }

        // Script keys, resolved to their assets by the importer — which holds the registry, and is
        // where an unknown key gets a name in its error rather than reaching the runtime.
        public void Fill(GameCore.ParsedQuest parsed,
            Func<string, ItemDefAsset> resolveItem, Func<string, EntityDefAsset> resolveEntity,
            Func<string, InteractableDefAsset> resolveInteractable, Func<string, QuestDefAsset> resolveQuest)
        {
            // Every field below is overwritten and not merged, so re-importing a script replaces
            // the whole asset's content.
            if (parsed == null) throw new ArgumentNullException(nameof(parsed));

            key = parsed.Key;
            questName = parsed.Name;
            start = parsed.Start;
            requiresSkill = parsed.RequiresSkill;
            requiresLevel = parsed.RequiresLevel;
            // Prerequisites are resolved in script order. Whatever resolveQuest returns for an
            // unknown key is stored as is, and Validate reports a null entry.
            prerequisites = new QuestDefAsset[parsed.PrerequisiteKeys.Length];
            for (int index = 0; index < parsed.PrerequisiteKeys.Length; index++)
            {
                prerequisites[index] = resolveQuest(parsed.PrerequisiteKeys[index]);
            }

            // A target is resolved only for the objectives that use it, so the other target fields
            // stay null. For example, a Kill step gets Creature, while Item and Interactable stay
            // null. Item is also filled for Read steps, not only for Need.
            steps = new Step[parsed.Steps.Length];
            for (int index = 0; index < parsed.Steps.Length; index++)
            {
                ParsedStep step = parsed.Steps[index];
                steps[index] = new Step
                {
                    Label = step.Label,
                    Journal = step.Journal,
                    Objective = step.Objective,
                    Creature = step.Objective == QuestObjectiveKind.Kill ? resolveEntity(step.TargetKey) : null,
                    Item = step.Objective == QuestObjectiveKind.Need
                        || step.Objective == QuestObjectiveKind.Read ? resolveItem(step.TargetKey) : null,
                    Interactable = step.Objective == QuestObjectiveKind.Use
                        || step.Objective == QuestObjectiveKind.Deliver
                        || step.Objective == QuestObjectiveKind.Ambush
                        || step.Objective == QuestObjectiveKind.Reach
                        ? resolveInteractable(step.TargetKey) : null,
                    Count = step.Count,
                    Ambush = string.IsNullOrEmpty(step.AmbushKey) ? null : resolveEntity(step.AmbushKey),
                    Wear = FillWear(step.WearKeys, resolveItem),
                    Carry = string.IsNullOrEmpty(step.CarryKey) ? null : resolveItem(step.CarryKey),
                    CarryCount = string.IsNullOrEmpty(step.CarryKey) ? 0 : step.CarryCount,
                    Summon = string.IsNullOrEmpty(step.SummonKey) ? null : resolveEntity(step.SummonKey),
                    SummonAt = string.IsNullOrEmpty(step.SummonAtKey) ? null : resolveInteractable(step.SummonAtKey),
                    Next = step.Exits ?? Array.Empty<string>(),
                    Hide = FillEntities(step.HideKeys, resolveEntity),
                    Rewards = FillRewards(step.Rewards, resolveItem),
                };
            }
            // Quest-level rewards are resolved last, with the same rule as step rewards, where
            // only Item kinds look up an item.
            rewards = FillRewards(parsed.Rewards, resolveItem);
        }

        /// <summary>
        /// A null key list becomes an empty array, and each key is resolved in order, so the result
        /// has exactly one slot per key.
        /// </summary>
        static EntityDefAsset[] FillEntities(string[] keys, Func<string, EntityDefAsset> resolveEntity)
        {
            keys = keys ?? Array.Empty<string>();
            var assets = new EntityDefAsset[keys.Length];
            for (int index = 0; index < keys.Length; index++) assets[index] = resolveEntity(keys[index]);
            return assets;
        }

        static ItemDefAsset[] FillWear(string[] keys, Func<string, ItemDefAsset> resolveItem)
        {
            keys = keys ?? Array.Empty<string>();
            var assets = new ItemDefAsset[keys.Length];
            for (int index = 0; index < keys.Length; index++) assets[index] = resolveItem(keys[index]);
            return assets;
        }

        /// <summary>
        /// Only rewards of kind Item resolve their ItemKey. Xp rewards keep a null Item, and their
        /// Skill and Amount are copied straight across.
        /// </summary>
        static Reward[] FillRewards(ParsedReward[] parsed, Func<string, ItemDefAsset> resolveItem)
        {
            var rewards = new Reward[parsed.Length];
            for (int index = 0; index < parsed.Length; index++)
            {
                rewards[index] = new Reward
                {
                    Kind = parsed[index].Kind,
                    Skill = parsed[index].Skill,
                    Item = parsed[index].Kind == QuestRewardKind.Item
                        ? resolveItem(parsed[index].ItemKey) : null,
                    Amount = parsed[index].Amount,
                };
            }
            return rewards;
        }

        /// <summary>
        /// Each step becomes a runtime QuestStep whose references are reduced to ids. An empty
        /// reference becomes 0, and a CarryCount without a Carry is dropped to 0.
        /// </summary>
        public GameCore.QuestDef ToCoreDef()
        {
            var steps = new GameCore.QuestStep[this.steps.Length];
            for (int index = 0; index < this.steps.Length; index++)
            {
                Step step = this.steps[index];
                steps[index] = new GameCore.QuestStep(
                    step.Label, step.Journal, step.Objective, TargetIdOf(step),
                    step.Count, step.Ambush != null ? step.Ambush.Id : 0,
                    ToCoreRewards(step.Rewards), WornIdsOf(step.Wear),
                    step.Summon != null ? step.Summon.Id : 0,
                    step.SummonAt != null ? step.SummonAt.Id : 0,
                    step.Carry != null ? step.Carry.Id : 0,
                    step.Carry != null ? step.CarryCount : 0,
                    ExitIdsOf(step.Next), HiddenIdsOf(step.Hide));
            }

            // A missing prerequisite is written as id 0 and not skipped, so the id array stays the
            // same length as the authored list.
            var prerequisiteIds = new int[prerequisites.Length];
            for (int index = 0; index < prerequisites.Length; index++)
            {
                prerequisiteIds[index] = prerequisites[index] != null ? prerequisites[index].Id : 0;
            }
            // The quest-level rewards and the start label go to the runtime alongside the steps.
            return new GameCore.QuestDef(Id, key, questName, steps,
                new SkillRequirement(requiresSkill, requiresLevel), prerequisiteIds, ToCoreRewards(rewards), start, null);
        }

        /// <summary>
        /// This picks the id from the field that matches the objective, or 0 when that field is
        /// empty or the objective has no target.
        /// </summary>
        static int TargetIdOf(Step step)
        {
            switch (step.Objective)
            {
                case GameCore.QuestObjectiveKind.Kill: return step.Creature != null ? step.Creature.Id : 0;
                case GameCore.QuestObjectiveKind.Need:
                case GameCore.QuestObjectiveKind.Read: return step.Item != null ? step.Item.Id : 0;
                case GameCore.QuestObjectiveKind.Use:
                case GameCore.QuestObjectiveKind.Deliver:
                case GameCore.QuestObjectiveKind.Ambush:
                case GameCore.QuestObjectiveKind.Reach: return step.Interactable != null ? step.Interactable.Id : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Null arrays give an empty id array, and a null element gives id 0 in its slot.
        /// </summary>
        static int[] HiddenIdsOf(EntityDefAsset[] hidden)
        {
            hidden = hidden ?? Array.Empty<EntityDefAsset>();
            var ids = new int[hidden.Length];
            for (int index = 0; index < hidden.Length; index++) ids[index] = hidden[index] != null ? hidden[index].Id : 0;
            return ids;
        }

        static int[] WornIdsOf(ItemDefAsset[] worn)
        {
            worn = worn ?? Array.Empty<ItemDefAsset>();
            var ids = new int[worn.Length];
            for (int index = 0; index < worn.Length; index++) ids[index] = worn[index] != null ? worn[index].Id : 0;
            return ids;
        }

        /// <summary>
        /// A reward of any kind other than Xp becomes an item reward. An empty Item gives item id 0
        /// with the authored Amount.
        /// </summary>
        static GameCore.QuestReward[] ToCoreRewards(Reward[] authored)
        {
            authored = authored ?? Array.Empty<Reward>();
            var rewards = new GameCore.QuestReward[authored.Length];
            for (int index = 0; index < authored.Length; index++)
            {
                rewards[index] = authored[index].Kind == QuestRewardKind.Xp
                    ? GameCore.QuestReward.Xp(authored[index].Skill, authored[index].Amount)
                    : GameCore.QuestReward.Item(authored[index].Item != null ? authored[index].Item.Id : 0,
                        authored[index].Amount);
            }
            return rewards;
        }

        // The first fault only — telling the author about everything at once would bury the one
        // they were looking at.
        public string Validate()
        {
            // Checks run in a fixed order: the key, the id, having any steps, prerequisites, each
            // step in turn, and finally the quest rewards. The first failing check decides the
            // message.
            if (string.IsNullOrWhiteSpace(key)) return "has no key. Give it a 'key' line, such as 'key quest.saltiest_stall'.";
            if (Id <= 0) return "has no id. Run Prividor > Assign Missing Definition Ids, which records this key in the quest ledger.";
            // Nothing could start a quest with no steps. A script whose import failed can leave an
            // empty quest with its key and nothing under it.
            if (steps.Length == 0) return "has no steps, so nothing could start it. If its script failed to import, the console says why.";
            for (int index = 0; index < prerequisites.Length; index++)
            {
                if (prerequisites[index] == null) return "requires a quest its 'require quest' line named but this project does not have.";
            }

            // For each step, the objective's target is checked first, then wear, carry, hide,
            // summon and the step's own rewards.
            for (int index = 0; index < steps.Length; index++)
            {
                Step step = steps[index];
                switch (step.Objective)
                {
                    case GameCore.QuestObjectiveKind.Kill:
                        if (step.Creature == null) return "step '" + step.Label + "' kills a creature its 'kill' line named but this project does not have.";
                        break;
                    case GameCore.QuestObjectiveKind.Need:
                        if (step.Item == null) return "step '" + step.Label + "' needs an item its 'need' line named but this project does not have.";
                        break;
                    case GameCore.QuestObjectiveKind.Read:
                        // Checked, not trusted: a 'read' on an item that was never going to be
                        // readable would be a quest nobody could finish.
                        if (step.Item == null) return "step '" + step.Label + "' reads an item its 'read' line named but this project does not have.";
                        // A resolved item must also be a ReadableDefAsset for a read step to pass.
                        if (step.Item is not ReadableDefAsset)
                            return "step '" + step.Label + "' reads '" + step.Item.Key + "', which is not a readable and has nothing written in it.";
                        break;
                    case GameCore.QuestObjectiveKind.Use:
                        // Only a quest object or a door may be the thing to turn.
                        if (step.Interactable == null) return "step '" + step.Label + "' uses an object its 'use' line named but this project does not have.";
                        // Any behaviour other than Quest or Door fails, even though the
                        // interactable itself resolved.
                        if (step.Interactable.Behaviour != InteractableBehaviour.Quest
                            && step.Interactable.Behaviour != InteractableBehaviour.Door)
                            return "step '" + step.Label + "' uses '" + step.Interactable.Key + "', which is not a quest object or a door.";
                        break;
                    case GameCore.QuestObjectiveKind.Deliver:
                        if (step.Interactable == null) return "step '" + step.Label + "' delivers to a collection point its 'deliver' line named but this project does not have.";
                        if (step.Interactable.Behaviour != InteractableBehaviour.Collect)
                            return "step '" + step.Label + "' delivers to '" + step.Interactable.Key + "', which is not a collection point.";
                        break;
                    case GameCore.QuestObjectiveKind.Ambush:
                        // Both the creature and the place.
                        if (step.Ambush == null) return "step '" + step.Label + "' is an ambush by a creature its 'ambush' line named but this project does not have.";
                        if (step.Interactable == null) return "step '" + step.Label + "' is an ambush at a place its 'ambush' line named but this project does not have.";
                        break;
                    case GameCore.QuestObjectiveKind.Reach:
                        // Nothing else: nobody has to DO anything here. It completes by arriving.
                        if (step.Interactable == null) return "step '" + step.Label + "' is reached at a place its 'reach' line named but this project does not have.";
                        break;
                }

                // The null check on Wear lets an array left null by the inspector pass as empty.
                for (int badge = 0; step.Wear != null && badge < step.Wear.Length; badge++)
                {
                    if (step.Wear[badge] == null) return "step '" + step.Label + "' wants an item worn that its 'wear' line named but this project does not have.";
                }

                // A carry is checked through CarryCount because Fill sets CarryCount to 0 when the
                // script had no carry key. A positive count with a null Carry therefore means the
                // key failed to resolve.
                if (step.CarryCount > 0 && step.Carry == null)
                {
                    return "step '" + step.Label + "' wants an item carried that its 'carry' line named but this project does not have.";
                }

                for (int kept = 0; step.Hide != null && kept < step.Hide.Length; kept++)
                {
                    if (step.Hide[kept] == null) return "step '" + step.Label + "' hides an NPC its 'hide' line named but this project does not have.";
                }

                // Summon and SummonAt must be set together. With only the NPC set, the message
                // says the place is missing, and with only the place set, it says the creature is
                // missing.
                if ((step.Summon != null) != (step.SummonAt != null))
                    return "step '" + step.Label + "' summons " + (step.Summon != null ? "at a place" : "a creature") + " its 'summon'"
                        + " line named but this project does not have.";

                // Step rewards are labelled with the step's label, and the quest's own rewards are
                // labelled "finish".
                string stepFault = ValidateRewards(step.Rewards, "step '" + step.Label + "'");
                if (stepFault != null) return stepFault;
            }
            // This returns null when every check passes, because ValidateRewards returns null on a
            // clean list.
            return ValidateRewards(rewards, "finish");
        }

        /// <summary>
        /// A null array counts as empty. Only Item rewards need an asset, so an Xp reward never
        /// fails here.
        /// </summary>
        static string ValidateRewards(Reward[] authored, string where)
        {
            for (int index = 0; authored != null && index < authored.Length; index++)
            {
                if (authored[index].Kind == GameCore.QuestRewardKind.Item && authored[index].Item == null)
                    return where + " pays an item its 'reward' line named but this project does not have.";
            }
            return null;
        }
    }
}
