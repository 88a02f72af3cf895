/*
 * Turns a hand-written definitions file into a ContentDefs for one half of the world. Each line
 * outside a quest or dialogue block becomes a Record, whose typed readers mark every field they
 * ask for, so that Done can refuse any field no reader took. Quest and dialogue blocks are only
 * cut out as raw text in the first pass, and their scripts are parsed once every line is read. Key
 * references are resolved through the keys table, built as records and quests are read, by the
 * local Find. Errors are rethrown as InvalidDataException, with the file line number where one is
 * known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GameCore;

/// <summary>
/// Reads one half of a world's definitions, <c>defs.client</c> or <c>defs.server</c>: text written
/// by hand, one definition a line.
/// <code>
/// # a comment
/// half server
/// item   | id=101 | key=coins | name=Coins | stack | value=1
/// gather | id=202 | key=bush.berry | name=Berry Bush | options=Gather | skill=Tending | xp=5 | interval=60 | item=105 | qty=1
/// dialogue | id=401
///   key dialogue.shopkeeper
///   node greeting
///   ...
/// end
/// </code>
/// <para>
/// A line is its kind, then fields split by '|': <c>name=value</c>, or a bare name for a flag that
/// is on. A list is split by ',' and each entry's parts by ':'; a skill requirement is
/// <c>Skill:level</c>, a quest gate <c>questId:step</c> (or <c>:complete</c>). Records name what they
/// reference by id. A <c>quest</c> or <c>dialogue</c> line opens a block, written in
/// <see cref="QuestScript"/>'s or <see cref="DialogueScript"/>'s own syntax up to a line reading
/// <c>end</c>, which names things by key as those scripts do.
/// </para>
/// <para>
/// The first line names the half. A file of the other half, any line that cannot be read, and on
/// the simulation half a reference its own sets cannot back, are refused with
/// <see cref="InvalidDataException"/>.
/// </para>
/// </summary>
public static class InteractableDefData
{
    public static ContentDefs Read(Stream stream, DefFileHalf half)
    {
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF files; the Trim below strips it
        // for record lines, but block text is joined from these raw lines.
        string[] lines = new StreamReader(stream).ReadToEnd().Split('\n');
        var interactables = new List<InteractableDef>();
        var items = new List<ItemDef>();
        var entities = new List<EntityDef>();
        var shops = new List<ShopDef>();
        var pieces = new List<AppearancePieceDef>();
        var parts = new List<StationPartDef>();
        var recipes = new List<RecipeDef>();
        // Line is the opening line's 1-based file number, so adding a script's own error line to
        // it points back into the file.
        var blocks = new List<(string Kind, int Id, int Line, string Text)>();
        // The scripts name things by key; "kind:key" to id, for every definition read.
        var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The first line that is neither blank nor a '#' comment must equal this exactly, after
        // trimming.
        string header = half == DefFileHalf.Client ? "half client" : "half server";
        bool headed = false;

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int at = i + 1;
            try
            {
                // A header mismatch throws inside the try, so the catch below reports it with its
                // line number.
                if (!headed)
                {
                    if (line != header) throw new InvalidDataException($"expected '{header}' first; this is not the {half} half of the definitions.");
                    headed = true;
                    continue;
                }

                var r = new Record(line);
                // A block opener may carry only its id; Done refuses any other field on it.
                if (r.Kind == "quest" || r.Kind == "dialogue")
                {
                    int id = r.Int("id");
                    r.Done();
                    // Leaves i on the "end" line, so the loop's own i++ resumes on the line after
                    // it.
                    while (++i < lines.Length && lines[i].Trim() != "end") { }
                    if (i == lines.Length) throw new InvalidDataException($"the {r.Kind} has no 'end' line.");
                    // The text runs from the line after the opener up to, but not including,
                    // "end". With the opener at index 5 (at = 6) and "end" at index 9, it takes
                    // indices 6, 7 and 8.
                    blocks.Add((r.Kind, id, at, string.Join("\n", lines, at, i - at)));
                    continue;
                }

                // id, key and name are read for every kind, so Done never refuses them, even on a
                // recipe, whose constructor takes no name.
                int defId = r.Int("id");
                string key = r.Str("key"), name = r.Str("name");
                // A field missing from the line reads as 0, null or the enum's default; a list
                // field left out gives null, so no HaulEventTable, DropTable or CatchTable is
                // built. The entity kind always gets EntityBehaviour.Idle.
                object def = r.Kind switch
                {
                    "interactable" => new InteractableDef(defId, key, name, r.Pick<InteractableBehaviour>("behaviour"),
                        r.List("options", Option), r.One("requires", Skill), r.One("quest", Gate),
                        r.List("catch", p => new Catchable(N(p, 0), SkillAt(p, 1))), r.Str("look"), r.Str("emptied")),
                    "gather" => new GatherDef(defId, key, name, r.List("options", Option), r.Pick<SkillId>("skill"),
                        r.Int("xp"), r.Int("interval"), r.Int("item"), r.Int("qty"), r.One("requires", Skill),
                        r.One("quest", Gate), r.Int("spot"), r.Int("stay"), r.Pick<ToolKind>("tool")),
                    "fishing" => new FishingDef(defId, key, name, r.List("options", Option), r.Pick<SkillId>("skill"),
                        r.Int("xp"), r.Int("item"), r.Int("qty"), r.Int("station"), Catches(r, "catches"),
                        r.Pick<ToolKind>("tool"), r.Int("piece"), r.One("requires", Skill), r.Int("eventchance"),
                        r.List("events", p => new HaulEventTier(Parse<HaulEvent>(p[0]), N(p, 1), N(p, 2))) is { } tiers
                            ? new HaulEventTable(tiers) : null,
                        r.One("quest", Gate), Catches(r, "finds")),
                    "collect" => new CollectDef(defId, key, name, r.List("options", Option), r.Pick<SkillId>("accepts"),
                        r.One("requires", Skill), r.One("quest", Gate)),
                    "craft" => new CraftingDef(defId, key, name, r.List("options", Option), r.Pick<CraftMethod>("method"),
                        r.One("requires", Skill), r.One("quest", Gate)),
                    "orefield" => new OreFieldDef(defId, key, name,
                        r.List("veins", p => new OreFieldVein(N(p, 0), N(p, 1), N(p, 2))), r.Int("live"), r.Int("stay")),
                    "item" => new ItemDef(defId, key, name, r.Has("stack"), r.Str("icon"), r.Str("inspect"),
                        r.Str("ground"), r.Int("value")),
                    "food" => new ConsumableDef(defId, key, name, r.Has("stack"), r.Int("heal"), r.Str("icon"),
                        r.Str("inspect"), r.Str("ground"), r.Int("value")),
                    "quarry" => new QuarryDef(defId, key, name, r.Has("stack"), r.Pick<SkillId>("skill"), r.Int("xp"),
                        r.Str("icon"), r.Str("inspect"), r.Str("ground"), r.Int("value"), r.Int("grams")),
                    "readable" => new ReadableDef(defId, key, name, r.Has("stack"), r.Str("text"), r.Str("icon"),
                        r.Str("inspect"), r.Str("ground"), r.Int("value")),
                    "gear" => new GearDef(defId, key, name, r.Pick<EquipSlot>("slot"), r.Int("protection"), r.Int("damage"),
                        r.Str("icon"), r.Str("inspect"), r.Str("ground"), r.Float("range"), r.Int("swing"), r.Int("value"),
                        r.List("abilities", p => Parse<AbilityId>(p[0])), r.Pick<AttackAnimation>("attack"),
                        r.Pick<SkillId>("combat"), r.Int("piece"), r.Has("hideshair"), r.Has("hidesface"),
                        r.One("requires", Skill), default, r.Pick<ToolKind>("tool"), r.Int("finer")),
                    "entity" => new EntityDef(defId, key, name, r.Str("prefab"), r.List("options", Option),
                        EntityBehaviour.Idle, r.One<BodySize?>("body", Body), r.Int("dialogue"), Combat(r),
                        r.Int("respawn"), default, r.Str("billboard"), Drops(r, "contents")),
                    "wander" => new WanderDef(defId, key, name, r.Str("prefab"), r.List("options", Option),
                        r.Float("roam"), r.Int("pausemin"), r.Int("pausemax"), r.One<BodySize?>("body", Body),
                        r.Int("dialogue"), Combat(r), r.Int("respawn"), default, r.Str("billboard"),
                        Drops(r, "contents"), r.Has("roams")),
                    "shop" => new ShopDef(defId, key, name, r.Int("currency"), r.Int("markup"), r.List("stock", p => N(p, 0))),
                    "piece" => new AppearancePieceDef(defId, key, name, r.Pick<AppearanceSlot>("slot"), r.Str("prefab"),
                        r.Has("tailor"), r.Pick<PieceCut>("cut"), r.Str("female")),
                    "part" => new StationPartDef(defId, key, name, r.Pick<StationPartSlot>("slot"),
                        r.One("requires", Skill), r.Str("prefab")),
                    "recipe" => new RecipeDef(defId, key, r.List("in", Stack), r.List("out", Stack),
                        r.One("requires", Skill), r.Int("xp"), r.List("at", p => N(p, 0))),
                    _ => throw new InvalidDataException($"'{r.Kind}' is not a kind of definition."),
                };
                // This check comes after the constructor call so that every field the chosen kind
                // reads has been marked first.
                r.Done();

                // Only interactables, items, entities and shops get keys, so only those can be
                // named from scripts. A repeated key overwrites the earlier id.
                switch (def)
                {
                    case InteractableDef x: interactables.Add(x); keys["interactable:" + x.Key] = x.Id; break;
                    case ItemDef x: items.Add(x); keys["item:" + x.Key] = x.Id; break;
                    case EntityDef x: entities.Add(x); keys["entity:" + x.Key] = x.Id; break;
                    case ShopDef x: shops.Add(x); keys["shop:" + x.Key] = x.Id; break;
                    case AppearancePieceDef x: pieces.Add(x); break;
                    case StationPartDef x: parts.Add(x); break;
                    case RecipeDef x: recipes.Add(x); break;
                }
            }
            catch (Exception e)
            {
                // Any failure while reading the line is rewrapped with its 1-based number: a bad
                // number, an unknown enum word or an index past a list entry's parts. The original
                // is kept as the inner exception.
                throw new InvalidDataException($"Definitions line {at}: {e.Message}", e);
            }
        }
        // Reached when the file is empty or holds only blank and comment lines.
        if (!headed) throw new InvalidDataException($"No definitions: expected '{header}' first.");

        // Every quest key is known before a dialogue or another quest names it.
        var quests = new List<(int Id, ParsedQuest Quest)>();
        var dialogues = new List<(int Id, ParsedDialogue Dialogue)>();
        // Blocks are parsed in file order. Only their keys are registered here; references inside
        // them are resolved later, through Find.
        foreach (var block in blocks)
        {
            // Set by whichever TryParse ran. A failed quest does not fall through to the dialogue
            // parser, and only the first reported error is thrown.
            IReadOnlyList<ParseError> errors;
            if (block.Kind == "quest")
            {
                if (QuestScript.TryParse(block.Text, out ParsedQuest quest, out errors))
                {
                    quests.Add((block.Id, quest));
                    // Dialogue keys are never registered, so nothing in a script can name a
                    // dialogue by key.
                    keys["quest:" + quest.Key] = block.Id;
                    continue;
                }
            }
            else if (DialogueScript.TryParse(block.Text, out ParsedDialogue dialogue, out errors))
            {
                dialogues.Add((block.Id, dialogue));
                continue;
            }
            throw new InvalidDataException($"Definitions line {block.Line + errors[0].Line}: {errors[0].Message}");
        }

        // A null or empty key means "none" and gives 0. Lookups ignore case, so with the example
        // above Find("item", "COINS") gives 101, while an unknown key throws.
        int Find(string kind, string key) =>
            string.IsNullOrEmpty(key) ? 0
            : keys.TryGetValue(kind + ":" + key, out int id) ? id
            : throw new InvalidDataException($"Definitions name {kind} '{key}', which they do not hold.");

        // Only ArgumentException is rewrapped here. The InvalidDataException that Find throws
        // passes through unchanged, without a line number.
        try
        {
            QuestDef[] questDefs = quests.ConvertAll(q => ToQuest(q.Id, q.Quest, Find)).ToArray();
            DialogueDef[] dialogueDefs = dialogues.ConvertAll(d => ToDialogue(d.Id, d.Dialogue, Find)).ToArray();
            EntityDef[] entityDefs = entities.ToArray();
            var defs = new ContentDefs(
                new InteractableDefSet(interactables.ToArray()), new ItemDefSet(items.ToArray()),
                new EntityDefSet(entityDefs), new DialogueDefSet(dialogueDefs), new ShopDefSet(shops.ToArray()),
                new AppearancePieceDefSet(pieces.ToArray()), new StationPartDefSet(parts.ToArray()),
                new QuestDefSet(QuestGivers.Assign(questDefs, entityDefs, dialogueDefs)),
                new RecipeDefSet(recipes.ToArray()));
            // The simulation half is what the server acts on, so it must back its own references.
            if (half == DefFileHalf.SimulationOnly) defs.ValidateYields();
            return defs;
        }
        catch (ArgumentException e)
        {
            // No line number is known at this stage, so the message only gains a prefix.
            throw new InvalidDataException("Definitions: " + e.Message, e);
        }
    }

    /// <summary>The quest a script describes, its keys resolved as <c>QuestDefAsset</c> resolves them.</summary>
    private static QuestDef ToQuest(int id, ParsedQuest quest, Func<string, string, int> find)
    {
        // Each step keeps the script's step order.
        var steps = new QuestStep[quest.Steps.Length];
        for (int i = 0; i < steps.Length; i++)
        {
            ParsedStep s = quest.Steps[i];
            string target = s.Objective switch
            {
                QuestObjectiveKind.None => null,
                QuestObjectiveKind.Kill => "entity",
                QuestObjectiveKind.Need or QuestObjectiveKind.Read => "item",
                _ => "interactable",
            };
            // The objective picks which key space the target is looked up in: Kill looks in
            // entities, Need and Read look in items, and None skips the lookup and gives 0. Every
            // other objective looks in interactables. CarryCount is kept only when a carry key is
            // given.
            steps[i] = new QuestStep(s.Label, s.Journal, s.Objective, target == null ? 0 : find(target, s.TargetKey),
                s.Count, find("entity", s.AmbushKey), Rewards(s.Rewards, find), Ids(s.WearKeys, "item", find),
                find("entity", s.SummonKey), find("interactable", s.SummonAtKey), find("item", s.CarryKey),
                string.IsNullOrEmpty(s.CarryKey) ? 0 : s.CarryCount,
                Array.ConvertAll(s.Exits ?? Array.Empty<string>(), QuestScript.ExitId), Ids(s.HideKeys, "entity", find));
        }
        // The quest's skill and level become a single requirement; prerequisites resolve as quest
        // keys.
        return new QuestDef(id, quest.Key, quest.Name, steps, new SkillRequirement(quest.RequiresSkill, quest.RequiresLevel),
            Ids(quest.PrerequisiteKeys, "quest", find), Rewards(quest.Rewards, find), quest.Start);
    }

    /// <summary>The conversation a script describes, its keys resolved as <c>DialogueDefAsset</c> resolves them.</summary>
    private static DialogueDef ToDialogue(int id, ParsedDialogue dialogue, Func<string, string, int> find)
    {
        // Each option's outcome is packed into A, B and C, and what A holds depends on the kind.
        // GrantXp stores the skill's numeric value, the item, shop and quest kinds store a
        // resolved id, and any other kind stores 0.
        var nodes = new DialogueNode[dialogue.Nodes.Length];
        for (int i = 0; i < nodes.Length; i++)
        {
            ParsedNode node = dialogue.Nodes[i];
            var options = Array.ConvertAll(node.Options, o => new DialogueOption(o.Text, o.TargetNodeId,
                Condition(o.ConditionKind, o.ConditionSkill, o.ConditionItemKey, o.ConditionAmount,
                    o.ConditionQuestKey, o.ConditionQuestState, find),
                new DialogueOutcome
                {
                    Kind = o.OutcomeKind,
                    A = o.OutcomeKind switch
                    {
                        DialogueOutcomeKind.GrantXp => (byte)o.OutcomeSkill,
                        DialogueOutcomeKind.GrantItem => find("item", o.OutcomeItemKey),
                        DialogueOutcomeKind.OpenShop => find("shop", o.OutcomeShopKey),
                        DialogueOutcomeKind.StartQuest or DialogueOutcomeKind.AdvanceQuest => find("quest", o.OutcomeQuestKey),
                        _ => 0,
                    },
                    // Advancing carries the step in B and the road it takes in C.
                    B = o.OutcomeKind == DialogueOutcomeKind.AdvanceQuest
                        ? (int)QuestStep.ComputeId(o.OutcomeQuestStep) : o.OutcomeAmount,
                    C = o.OutcomeKind == DialogueOutcomeKind.AdvanceQuest && !string.IsNullOrEmpty(o.OutcomeQuestExit)
                        ? (int)QuestScript.ExitId(o.OutcomeQuestExit) : 0,
                }));
            // Node i is id i + 1, as the script's targets count.
            nodes[i] = new DialogueNode(i + 1, node.Text, options, node.Shared);
        }
        // Entry rules keep the script's order and carry its target node id unchanged, which is
        // 1-based like the node ids.
        var entry = Array.ConvertAll(dialogue.Entry, e => new DialogueEntryRule
        {
            When = Condition(e.ConditionKind, e.ConditionSkill, e.ConditionItemKey, e.ConditionAmount,
                e.ConditionQuestKey, e.ConditionQuestState, find),
            NodeId = e.TargetNodeId,
        });
        return new DialogueDef(id, dialogue.Key, nodes, entry);
    }

    /// <summary>
    /// Any kind other than None, SkillAtLeast and QuestState is built as an item condition, with
    /// the item id in A and the amount in B.
    /// </summary>
    private static DialogueCondition Condition(DialogueConditionKind kind, SkillId skill, string itemKey, int amount,
        string questKey, string questState, Func<string, string, int> find) => kind switch
    {
        DialogueConditionKind.None => default,
        DialogueConditionKind.SkillAtLeast => DialogueCondition.SkillAtLeast(skill, amount),
        DialogueConditionKind.QuestState => DialogueCondition.QuestState(find("quest", questKey), StepId(questState)),
        _ => new DialogueCondition { Kind = kind, A = find("item", itemKey), B = amount },
    };

    /// <summary>
    /// A null list gives no rewards. An Xp reward keeps its skill and amount, and every other
    /// reward kind is built as an item reward.
    /// </summary>
    private static QuestReward[] Rewards(ParsedReward[] rewards, Func<string, string, int> find) =>
        Array.ConvertAll(rewards ?? Array.Empty<ParsedReward>(), r => r.Kind == QuestRewardKind.Xp
            ? QuestReward.Xp(r.Skill, r.Amount) : QuestReward.Item(find("item", r.ItemKey), r.Amount));

    /// <summary>
    /// A null list gives an empty array, and an empty key inside it resolves to 0.
    /// </summary>
    private static int[] Ids(string[] keys, string kind, Func<string, string, int> find) =>
        Array.ConvertAll(keys ?? Array.Empty<string>(), key => find(kind, key));

    /// <summary>A quest state as a step id: 0 for not started, all bits for complete.</summary>
    private static uint StepId(string state) =>
        string.IsNullOrEmpty(state) || string.Equals(state, QuestScript.NotStartedWord, StringComparison.OrdinalIgnoreCase) ? 0u
        : string.Equals(state, QuestScript.CompleteWord, StringComparison.OrdinalIgnoreCase) ? uint.MaxValue
        : QuestStep.ComputeId(state);

    /// <summary>
    /// Combat exists only when "health" is present. Without it none of the combat fields are read,
    /// so a damage or range field on such an entity is refused by Done.
    /// </summary>
    private static CombatDef Combat(Record r) => r.Has("health")
        ? new CombatDef(r.Int("health"), r.Int("damage"), r.Float("range"), r.Int("swing"), r.Float("leash"),
            r.Int("mindamage"), Drops(r, "drops"), r.List("specials", p => Parse<EntitySpecial>(p[0])),
            r.Pick<AttackAnimation>("attack"), r.Has("standsground"), r.Int("defence"), r.Int("accuracy"),
            r.Has("magic"), r.Float("aggro"), r.Has("rallies"), r.Float("hearing"))
        : null;

    /// <summary>
    /// A missing field gives null, and "contents=" with nothing after it gives an empty table.
    /// Missing parts of an entry read as 0.
    /// </summary>
    private static DropTable Drops(Record r, string name) =>
        r.List(name, p => new DropTableEntry(N(p, 0), N(p, 1), N(p, 2), N(p, 3))) is { } entries ? new DropTable(entries) : null;

    /// <summary>
    /// Parts 3 and 4 form the tier's skill requirement, so "5:1:2" has none and "5:1:2:Fishing:10"
    /// needs Fishing level 10.
    /// </summary>
    private static CatchTable Catches(Record r, string name) =>
        r.List(name, p => new CatchTier(N(p, 0), N(p, 1), N(p, 2), SkillAt(p, 3))) is { } tiers ? new CatchTable(tiers) : null;

    /// <summary>
    /// Only the first part is used; any parts after a ':' are ignored.
    /// </summary>
    private static InteractionOption Option(string[] p) => Parse<InteractionOption>(p[0]);
    private static ItemStack Stack(string[] p) => ItemStack.Of(N(p, 0), N(p, 1));
    private static BodySize? Body(string[] p) => new BodySize(F(p, 0), F(p, 1));
    private static SkillRequirement Skill(string[] p) => SkillAt(p, 0);
    /// <summary>
    /// A part missing at position at gives the empty requirement, and a missing level reads as 0.
    /// For example, "Tending:5" is Tending at level 5.
    /// </summary>
    private static SkillRequirement SkillAt(string[] p, int at) =>
        at < p.Length ? new SkillRequirement(Parse<SkillId>(p[at]), N(p, at + 1)) : default;
    /// <summary>
    /// A gate needs both parts; "12" alone indexes past the array and is reported with its line.
    /// "12:complete" becomes uint.MaxValue through StepId.
    /// </summary>
    private static QuestRequirement Gate(string[] p) => new QuestRequirement(N(p, 0), StepId(p[1]));

    /// <summary>
    /// Names match regardless of case, and Enum.Parse also accepts a numeric string.
    /// </summary>
    private static T Parse<T>(string word) where T : struct, Enum => Enum.Parse<T>(word, true);
    /// <summary>
    /// The invariant culture keeps number parsing the same whatever the machine's regional
    /// settings; F takes '.' as the decimal point.
    /// </summary>
    private static int N(string[] p, int at) => at < p.Length ? int.Parse(p[at], CultureInfo.InvariantCulture) : 0;
    private static float F(string[] p, int at) => at < p.Length ? float.Parse(p[at], CultureInfo.InvariantCulture) : 0f;

    /// <summary>One line's fields; a field nothing read is refused by <see cref="Done"/>.</summary>
    private sealed class Record
    {
        /// <summary>
        /// Names ignore case, so "ID=1" and "id=2" on one line count as the same field given twice.
        /// </summary>
        private readonly Dictionary<string, string> _fields = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);

        public Record(string line)
        {
            // The kind is lowercased, so "Item" and "item" are the same kind.
            string[] parts = line.Split('|');
            Kind = parts[0].Trim().ToLowerInvariant();
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                int equals = part.IndexOf('=');
                // A bare flag is stored with an empty value, so Has sees it; "stack" becomes
                // ("stack", ""). Only the first '=' splits, so a value may itself contain '='.
                string name = equals < 0 ? part : part[..equals].Trim();
                if (!_fields.TryAdd(name, equals < 0 ? string.Empty : part[(equals + 1)..].Trim()))
                    throw new InvalidDataException($"'{name}' is given twice.");
            }
        }

        public string Kind { get; }

        /// <summary>
        /// A field is marked read even when it is absent, which is why Done never objects to a
        /// field that is merely missing.
        /// </summary>
        private string Raw(string name)
        {
            _read.Add(name);
            return _fields.TryGetValue(name, out string value) ? value : null;
        }

        public bool Has(string name) => Raw(name) != null;
        /// <summary>
        /// A literal backslash followed by n in the file becomes a real line break.
        /// </summary>
        public string Str(string name) => Raw(name)?.Replace("\\n", "\n");
        /// <summary>
        /// A field written as a bare flag has an empty value, and parsing that throws.
        /// </summary>
        public int Int(string name) => Raw(name) is string v ? int.Parse(v, CultureInfo.InvariantCulture) : 0;
        public float Float(string name) => Raw(name) is string v ? float.Parse(v, CultureInfo.InvariantCulture) : 0f;
        public T Pick<T>(string name) where T : struct, Enum => Raw(name) is string v ? Parse<T>(v) : default;
        /// <summary>
        /// The value is split on ':' with the parts trimmed. An absent field gives default, which
        /// for BodySize? is null.
        /// </summary>
        public T One<T>(string name, Func<string[], T> parse) =>
            Raw(name) is string v ? parse(v.Split(':', StringSplitOptions.TrimEntries)) : default;
        /// <summary>
        /// Empty entries are dropped, so "a,,b" gives two entries. An absent field gives null
        /// rather than an empty array, which lets the callers above build no table at all.
        /// </summary>
        public T[] List<T>(string name, Func<string[], T> parse) =>
            Raw(name) is string v
                ? Array.ConvertAll(v.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                    entry => parse(entry.Split(':', StringSplitOptions.TrimEntries)))
                : null;

        /// <summary>
        /// Must run after all of a kind's readers, since any field given on the line but never
        /// asked for throws.
        /// </summary>
        public void Done()
        {
            foreach (string name in _fields.Keys)
            {
                if (!_read.Contains(name)) throw new InvalidDataException($"'{name}' is not a field of '{Kind}'.");
            }
        }
    }
}
