/*
 * Bundles the nine definition sets a world is built from and checks them for consistency. The
 * constructors chain from the two-set form up to the nine-set form, each filling the next missing
 * set with its Empty instance. The nine-set form also swaps any null argument for Empty, so every
 * property is non-null from then on. FirstCatchableMismatch compares the catchable lists of a
 * server bundle against a client bundle. ValidateYields walks every set and uses CheckDropTable,
 * CheckQuestCondition and CheckRewards to gather every unresolved or ill-kinded reference into one
 * list, then throws a single InvalidDataException naming all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GameCore;

/// <summary>
/// Every kind of definition a world is made of, one set per kind. A set
/// that is not given is empty.
/// </summary>
public sealed class ContentDefs
{
    /// <summary>
    /// Each shorter overload supplies the Empty set for its first missing parameter and defers to
    /// the overload with one more parameter. Every call therefore ends in the nine-parameter
    /// constructor, which is the only one that assigns properties.
    /// </summary>
    public ContentDefs(InteractableDefSet interactables, ItemDefSet items)
        : this(interactables, items, EntityDefSet.Empty, DialogueDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities)
        : this(interactables, items, entities, DialogueDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues)
        : this(
            interactables,
            items,
            entities,
            dialogues,
            ShopDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues,
        ShopDefSet shops)
        : this(
            interactables,
            items,
            entities,
            dialogues,
            shops,
            AppearancePieceDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues,
        ShopDefSet shops,
        AppearancePieceDefSet pieces)
        : this(
            interactables,
            items,
            entities,
            dialogues,
            shops,
            pieces,
            StationPartDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues,
        ShopDefSet shops,
        AppearancePieceDefSet pieces,
        StationPartDefSet stationParts)
        : this(
            interactables,
            items,
            entities,
            dialogues,
            shops,
            pieces,
            stationParts,
            QuestDefSet.Empty)
    {
    }

    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues,
        ShopDefSet shops,
        AppearancePieceDefSet pieces,
        StationPartDefSet stationParts,
        QuestDefSet quests)
        : this(
            interactables,
            items,
            entities,
            dialogues,
            shops,
            pieces,
            stationParts,
            quests,
            RecipeDefSet.Empty)
    {
    }

    /// <summary>
    /// The only constructor that stores anything. A null for any set becomes that set's Empty, so
    /// FirstCatchableMismatch, ValidateYields and the helpers read Count and TryGet on every
    /// property without null checks.
    /// </summary>
    public ContentDefs(
        InteractableDefSet interactables,
        ItemDefSet items,
        EntityDefSet entities,
        DialogueDefSet dialogues,
        ShopDefSet shops,
        AppearancePieceDefSet pieces,
        StationPartDefSet stationParts,
        QuestDefSet quests,
        RecipeDefSet recipes)
    {
        Interactables = interactables ?? InteractableDefSet.Empty;
        Items = items ?? ItemDefSet.Empty;
        Entities = entities ?? EntityDefSet.Empty;
        Dialogues = dialogues ?? DialogueDefSet.Empty;
        Shops = shops ?? ShopDefSet.Empty;
        Pieces = pieces ?? AppearancePieceDefSet.Empty;
        StationParts = stationParts ?? StationPartDefSet.Empty;
        Quests = quests ?? QuestDefSet.Empty;
        Recipes = recipes ?? RecipeDefSet.Empty;
    }

    /// <summary>
    /// Get-only, set once in the constructor, so an instance's sets cannot be swapped after
    /// construction.
    /// </summary>
    public InteractableDefSet Interactables { get; }
    public ItemDefSet Items { get; }
    public EntityDefSet Entities { get; }
    public DialogueDefSet Dialogues { get; }
    public ShopDefSet Shops { get; }
    public AppearancePieceDefSet Pieces { get; }
    public StationPartDefSet StationParts { get; }
    public QuestDefSet Quests { get; }
    public RecipeDefSet Recipes { get; }

    /// <summary>
    /// The first server interactable whose catchables the client's set does
    /// not describe the same way, worded for a player, or null when the two
    /// agree. Only interactables are compared; a definition the client lacks
    /// counts as one with no catchables.
    /// </summary>
    public static string FirstCatchableMismatch(ContentDefs server, ContentDefs client)
    {
        // A null bundle on either side reports no mismatch rather than throwing.
        if (server == null || client == null)
        {
            return null;
        }

        // Only the server's interactables drive the walk. A definition present only on the client
        // is never examined.
        for (int i = 0; i < server.Interactables.Count; i++)
        {
            InteractableDef def = server.Interactables.At(i);
            IReadOnlyList<Catchable> serverSide = def.Catchables;
            // The client definition is matched by Id, not by Key, and Key is used only in the
            // message.
            if (!client.Interactables.TryGet(def.Id, out InteractableDef clientDef))
            {
                clientDef = null;
            }
            // An empty pool when the client lacks the definition, so a
            // missing definition reports as a count mismatch.
            IReadOnlyList<Catchable> clientSide =
                clientDef != null ? clientDef.Catchables : Array.Empty<Catchable>();
            // Counts are compared before the element loop, so the index loop below stays inside
            // both lists.
            int count = serverSide.Count;
            if (count != clientSide.Count)
            {
                return $"'{def.Key}' lands {count} things and its client half is told " +
                    $"{clientSide.Count}, so the compendium would not list what the server lands.";
            }
            // Pairs are compared by position, so the same entries in a different order still
            // mismatch. For example, server [item 4 from R1, item 7 from R2] against client [item
            // 7 from R2, item 4 from R1] reports at c = 0, naming items 4 and 7.
            for (int c = 0; c < count; c++)
            {
                if (serverSide[c].ItemId != clientSide[c].ItemId ||
                    serverSide[c].Requires != clientSide[c].Requires)
                {
                    return $"'{def.Key}' lands item {serverSide[c].ItemId} from {serverSide[c].Requires} " +
                        $"and its client half is told item {clientSide[c].ItemId} from " +
                        $"{clientSide[c].Requires}.";
                }
            }
        }
        // Reached only when every server interactable matched in count and in each ItemId and
        // Requires pair.
        return null;
    }

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> naming every id these
    /// definitions reference that their own sets cannot back, and every
    /// reference that points at something of the wrong kind.
    /// </summary>
    public void ValidateYields()
    {
        // Problems are collected rather than thrown one at a time, so a single exception lists
        // every fault in the bundle.
        List<string> dangling = new();

        for (int i = 0; i < Interactables.Count; i++)
        {
            InteractableDef item = Interactables.At(i);

            // An empty QuestRequirement means the interactable is open to anyone, so there is
            // nothing to resolve.
            QuestRequirement need = item.RequiresQuest;
            if (!need.IsEmpty)
            {
                // The quest must exist before its step is looked up. A StepId of uint.MaxValue
                // skips the step lookup, so only the quest itself has to exist.
                if (!Quests.TryGet(need.QuestId, out QuestDef holder))
                {
                    dangling.Add($"'{item.Key}' requires quest {need.QuestId}");
                }
                else if (need.StepId != uint.MaxValue &&
                         !holder.TryGetStep(need.StepId, out _))
                {
                    dangling.Add($"'{item.Key}' requires a step '{holder.Key}' does not have");
                }
            }

            // For gather definitions, an ItemId or SpotDefId of 0 is never looked up. Elsewhere in
            // this method, zero ids are likewise skipped unless a loop says otherwise.
            if (item is GatherDef gather)
            {
                if (gather.ItemId != 0 && !Items.TryGet(gather.ItemId, out _))
                {
                    dangling.Add($"'{gather.Key}' pays item {gather.ItemId}");
                }

                if (gather.SpotDefId != 0 && !Entities.TryGet(gather.SpotDefId, out _))
                {
                    dangling.Add($"'{gather.Key}' shows entity {gather.SpotDefId}");
                }
            }

            // Each vein id must name an interactable in this same set. When it does not, continue
            // prevents a second message about its kind for the same vein.
            if (item is OreFieldDef field)
            {
                for (int v = 0; v < field.Veins.Count; v++)
                {
                    OreFieldVein vein = field.Veins[v];
                    int key = vein.VeinDefId;
                    if (!Interactables.TryGet(key, out InteractableDef veinItem))
                    {
                        dangling.Add($"'{field.Key}' deals vein {key}");
                        continue;
                    }

                    // A vein is the thing the player stands next to and mines.
                    // One that moves is different content wearing this one's clothes.
                    if (veinItem is not GatherDef veinSpot || veinSpot.Moves)
                    {
                        dangling.Add($"'{field.Key}' deals '{veinItem.Key}', which is not a vein you stand at");
                    }
                }
            }

            // Fishing and gather definitions are excluded from this generic catchables check.
            // Their own item ids are checked in their own blocks, above for gather and below for
            // fishing.
            if (item is not FishingDef && item is not GatherDef)
            {
                for (int c = 0; c < item.Catchables.Count; c++)
                {
                    Catchable catchable = item.Catchables[c];
                    if (catchable.ItemId != 0 &&
                        !Items.TryGet(catchable.ItemId, out _))
                    {
                        dangling.Add($"'{item.Key}' lands item {catchable.ItemId}");
                    }
                }
            }

            // A fishing definition is checked for its landed item, its station entity, its haul
            // events and both catch tables. A null table is skipped by the loop condition.
            if (item is FishingDef fish)
            {
                if (fish.ItemId != 0 && !Items.TryGet(fish.ItemId, out _))
                {
                    dangling.Add($"'{fish.Key}' lands item {fish.ItemId}");
                }

                if (fish.StationDefId != 0 &&
                    !Entities.TryGet(fish.StationDefId, out _))
                {
                    dangling.Add($"'{fish.Key}' pitches entity {fish.StationDefId}");
                }

                HaulEventTable events = fish.Events;
                // An event entry is checked only when its Weight is above 0 and its EntityDefId is
                // nonzero. A zero-weight entry naming an unknown entity is therefore not reported.
                for (int e = 0; events != null && e < events.Count; e++)
                {
                    HaulEventTier entry = events.At(e);
                    if (entry.EntityDefId != 0 && entry.Weight > 0 &&
                        !Entities.TryGet(entry.EntityDefId, out _))
                    {
                        dangling.Add($"'{fish.Key}' meets entity {entry.EntityDefId} on its road");
                    }
                }

                CatchTable catches = fish.Catches;
                for (int c = 0; catches != null && c < catches.Count; c++)
                {
                    CatchTier entry = catches.At(c);
                    if (entry.ItemId != 0 && !Items.TryGet(entry.ItemId, out _))
                    {
                        dangling.Add($"'{fish.Key}' lands item {entry.ItemId}");
                    }
                }

                CatchTable finds = fish.Finds;
                // Finds uses the same CatchTier shape as Catches but is worded differently in the
                // message, so the two tables can be told apart.
                for (int f = 0; finds != null && f < finds.Count; f++)
                {
                    CatchTier entry = finds.At(f);
                    if (entry.ItemId != 0 && !Items.TryGet(entry.ItemId, out _))
                    {
                        dangling.Add($"'{fish.Key}' finds item {entry.ItemId}");
                    }
                }
            }
        }

        // Both an entity's combat drops and its contents go through CheckDropTable. A null Combat
        // passes a null table, which CheckDropTable skips.
        for (int e = 0; e < Entities.Count; e++)
        {
            EntityDef entity = Entities.At(e);

            CheckDropTable(entity, entity.Combat?.Drops, "drops", dangling);
            CheckDropTable(entity, entity.Contents, "holds", dangling);
        }

        for (int d = 0; d < Dialogues.Count; d++)
        {
            DialogueDef dialogue = Dialogues.At(d);

            // Entry rules are checked for the quests they ask about.
            for (int e = 0; e < dialogue.EntryCount; e++)
            {
                DialogueEntryRule rule = dialogue.EntryAt(e);
                // The rule number in the message is 1-based (e + 1), while the loop index starts
                // at 0.
                CheckQuestCondition(rule.When,
                    $"'{dialogue.Key}' entry rule {e + 1}", dangling);
            }

            for (int n = 0; n < dialogue.NodeCount; n++)
            {
                DialogueNode node = dialogue.NodeAt(n);

                for (int o = 0; o < node.OptionCount; o++)
                {
                    DialogueOption option = node.OptionAt(o);
                    // The location names the node, not the option index, so problems in several
                    // options of one node read with the same prefix.
                    string where = $"'{dialogue.Key}' node {node.Id}";

                    CheckQuestCondition(option.Condition, where, dangling);

                    DialogueOutcome outcome = option.Outcome;
                    // An outcome whose A is 0 targets nothing, so none of the kind checks below
                    // run for it.
                    if (outcome.A == 0)
                    {
                        continue;
                    }

                    // Each check tests a different Kind, so at most one of these blocks applies to
                    // an outcome.
                    if (outcome.Kind == DialogueOutcomeKind.GrantItem &&
                        !Items.TryGet(outcome.A, out _))
                    {
                        dangling.Add($"{where} pays item {outcome.A}");
                    }

                    if (outcome.Kind == DialogueOutcomeKind.OpenShop &&
                        !Shops.TryGet(outcome.A, out _))
                    {
                        dangling.Add($"{where} opens shop {outcome.A}");
                    }

                    if (outcome.Kind == DialogueOutcomeKind.StartQuest &&
                        !Quests.TryGet(outcome.A, out _))
                    {
                        dangling.Add($"{where} starts quest {outcome.A}");
                    }

                    // AdvanceQuest is checked in three stages: the quest exists, the step belongs
                    // to it, and a next step exists along QuestExit. A missing quest continues to
                    // the next option so the later stages are not attempted.
                    if (outcome.Kind == DialogueOutcomeKind.AdvanceQuest)
                    {
                        if (!Quests.TryGet(outcome.A, out QuestDef quest))
                        {
                            dangling.Add($"{where} advances quest {outcome.A}");
                            continue;
                        }

                        // The step must be one of the quest's own, and must lead
                        // somewhere along the exit the outcome names.
                        if (!quest.TryGetStep(outcome.QuestStep, out QuestStep step))
                        {
                            dangling.Add($"{where} advances a step '{quest.Key}' does not have");
                        }
                        else if (!quest.TryGetNext(outcome.QuestStep, outcome.QuestExit, out _))
                        {
                            dangling.Add(outcome.QuestExit == 0
                                ? $"{where} advances '{quest.Key}' step '{step.Label}', which forks, without saying which way"
                                : $"{where} advances '{quest.Key}' step '{step.Label}' along a road it does not have");
                        }
                    }
                }
            }
        }

        // Shops are checked for currency and stock. The currency check needs the item to exist and
        // to be stackable. A missing currency stops before the stack test.
        for (int s = 0; s < Shops.Count; s++)
        {
            ShopDef shop = Shops.At(s);

            // Money with this engine is stacks of an item, so a currency the
            // world does not bake is a till nobody can pay into: worth naming.
            if (!Items.TryGet(shop.CurrencyItemId, out ItemDef currency))
            {
                dangling.Add($"'{shop.Key}' trades in item {shop.CurrencyItemId}");
            }
            else if (!currency.Stackable)
            {
                dangling.Add($"'{shop.Key}' trades in '{currency.Key}', which does not stack");
            }

            // Every stocked id must name an item whose Value is above 0. A Value of 0 or below is
            // reported, and a missing item skips the value test.
            for (int i = 0; i < shop.StockCount; i++)
            {
                int id = shop.StockAt(i);
                if (!Items.TryGet(id, out ItemDef item))
                {
                    dangling.Add($"'{shop.Key}' stocks item {id}");
                }
                else if (item.Value <= 0)
                {
                    // A stocked item with no value would be free.
                    dangling.Add($"'{shop.Key}' stocks '{item.Key}', which has a value of 0 and would therefore be free");
                }
            }
        }

        for (int q = 0; q < Quests.Count; q++)
        {
            QuestDef quest = Quests.At(q);

            // Each prerequisite id is compared with the quest's own Id before the lookup, so a
            // self-reference gets its own message even though the id would resolve.
            foreach (int need in quest.PrerequisiteQuestIds)
            {
                // A quest that requires another naming an id the set does not
                // hold is dead content, and naming itself would make a quest
                // that could never start, so both are named here.
                if (need == quest.Id)
                {
                    dangling.Add($"'{quest.Key}' requires itself");
                }
                else if (!Quests.TryGet(need, out _))
                {
                    dangling.Add($"'{quest.Key}' requires quest {need}");
                }
            }

            // Each step's target is looked up in the set its objective implies, after casting
            // TargetId to int. Objectives not listed in the switch get no target check.
            for (int s = 0; s < quest.StepCount; s++)
            {
                QuestStep step = quest.StepAt(s);
                string where = $"'{quest.Key}' step '{step.Label}'";

                switch (step.Objective)
                {
                    case QuestObjectiveKind.Kill:
                        if (!Entities.TryGet((int)step.TargetId, out _))
                        {
                            dangling.Add($"{where} kills entity {step.TargetId}");
                        }
                        break;
                    case QuestObjectiveKind.Need:
                        if (!Items.TryGet((int)step.TargetId, out _))
                        {
                            dangling.Add($"{where} needs item {step.TargetId}");
                        }
                        break;
                    case QuestObjectiveKind.Read:
                        if (!Items.TryGet((int)step.TargetId, out ItemDef read))
                        {
                            dangling.Add($"{where} reads item {step.TargetId}");
                        }
                        else if (read.Kind != ItemKind.Readable)
                        {
                            // A read step needs an item with something written in it.
                            dangling.Add($"{where} reads '{read.Key}', which has nothing written in it");
                        }
                        break;
                    case QuestObjectiveKind.Use:
                        // A Use target must exist, must have Quest or Door behaviour, and must
                        // offer Use or Enter. The checks run in that order and the first failure
                        // wins.
                        if (!Interactables.TryGet((int)step.TargetId, out InteractableDef usedAt))
                        {
                            dangling.Add($"{where} uses interactable {step.TargetId}");
                        }
                        else if (usedAt.Behaviour != InteractableBehaviour.Quest &&
                                 usedAt.Behaviour != InteractableBehaviour.Door)
                        {
                            dangling.Add($"{where} uses '{usedAt.Key}', which is not a quest object or a door");
                        }
                        else if (!usedAt.Offers(InteractionOption.Use) &&
                                 !usedAt.Offers(InteractionOption.Enter))
                        {
                            // A place that offers neither verb can never be used.
                            dangling.Add($"{where} uses '{usedAt.Key}', which is a place with no verb and cannot be used");
                        }
                        break;
                    case QuestObjectiveKind.Deliver:
                        // A Deliver target must exist and must have Collect behaviour.
                        if (!Interactables.TryGet((int)step.TargetId, out InteractableDef dropped))
                        {
                            dangling.Add($"{where} delivers to interactable {step.TargetId}");
                        }
                        else if (dropped.Behaviour != InteractableBehaviour.Collect)
                        {
                            dangling.Add($"{where} delivers to '{dropped.Key}', which is not a collection point");
                        }
                        break;
                    case QuestObjectiveKind.Reach:
                        if (!Interactables.TryGet((int)step.TargetId, out _))
                        {
                            dangling.Add($"{where} is reached at interactable {step.TargetId}");
                        }
                        break;
                    case QuestObjectiveKind.Ambush:
                        if (!Interactables.TryGet((int)step.TargetId, out _))
                        {
                            dangling.Add($"{where} is ambushed at interactable {step.TargetId}");
                        }
                        break;
                }

                // AmbushDefId, SummonDefId, SummonAtDefId and CarriedItemId are skipped when 0.
                // The HiddenDefIds and WornItemIds loops look up every entry with no zero skip.
                if (step.AmbushDefId != 0 &&
                    !Entities.TryGet((int)step.AmbushDefId, out _))
                {
                    dangling.Add($"{where} is ambushed by entity {step.AmbushDefId}");
                }

                if (step.SummonDefId != 0 &&
                    !Entities.TryGet((int)step.SummonDefId, out _))
                {
                    dangling.Add($"{where} summons entity {step.SummonDefId}");
                }

                for (int h = 0; h < step.HiddenDefIds.Length; h++)
                {
                    if (!Entities.TryGet(step.HiddenDefIds[h], out _))
                    {
                        dangling.Add($"{where} hides entity {step.HiddenDefIds[h]}");
                    }
                }

                if (step.SummonAtDefId != 0 &&
                    !Interactables.TryGet((int)step.SummonAtDefId, out _))
                {
                    dangling.Add($"{where} summons at interactable {step.SummonAtDefId}");
                }

                for (int w = 0; w < step.WornItemIds.Length; w++)
                {
                    if (!Items.TryGet((int)step.WornItemIds[w], out _))
                    {
                        dangling.Add($"{where} wants item {step.WornItemIds[w]} worn");
                    }
                }

                if (step.CarriedItemId != 0 &&
                    !Items.TryGet((int)step.CarriedItemId, out _))
                {
                    dangling.Add($"{where} wants item {step.CarriedItemId} carried");
                }

                // Per-step rewards are labelled with the step, and the quest's own finishing
                // rewards are checked after all its steps.
                CheckRewards(step.Rewards, where, dangling);
            }

            CheckRewards(quest.Rewards, $"'{quest.Key}' on finish", dangling);
        }

        // A recipe is checked for its inputs, its outputs and its stations. An output quantity
        // above 1 must be of a stackable item, and each station must be an interactable with Craft
        // behaviour.
        for (int i = 0; i < Recipes.Count; i++)
        {
            RecipeDef recipe = Recipes.At(i);
            string where = $"recipe '{recipe.Key}'";

            for (int s = 0; s < recipe.InputCount; s++)
            {
                if (!Items.TryGet(recipe.InputAt(s).ItemId, out _))
                {
                    dangling.Add($"{where} uses item {recipe.InputAt(s).ItemId}");
                }
            }
            for (int s = 0; s < recipe.OutputCount; s++)
            {
                if (!Items.TryGet(recipe.OutputAt(s).ItemId, out ItemDef made))
                {
                    dangling.Add($"{where} makes item {recipe.OutputAt(s).ItemId}");
                }
                else if (recipe.OutputAt(s).Quantity > 1 && !made.Stackable)
                {
                    // Several of a thing that cannot stack is a handful of
                    // separate slots produced for one recipe.
                    dangling.Add($"{where} makes {recipe.OutputAt(s).Quantity} of '{made.Key}', " +
                        "which does not stack");
                }
            }
            for (int s = 0; s < recipe.StationCount; s++)
            {
                int station = recipe.StationAt(s);
                // A recipe that lists a station the interactables do not hold
                // is one nobody can stand at.
                if (!Interactables.TryGet(station, out InteractableDef stationDef))
                {
                    dangling.Add($"{where} is made at interactable {station}");
                }
                else if (stationDef.Behaviour != InteractableBehaviour.Craft)
                {
                    dangling.Add($"{where} is made at '{stationDef.Key}', which is not a crafting station");
                }
            }
        }

        // The exception is thrown only when at least one problem was found. Entries are joined
        // with ", " ahead of the fixed tail, so problems A and B read as "A, B, which this
        // definition set does not contain or cannot support. ...".
        if (dangling.Count > 0)
        {
            throw new InvalidDataException(
                string.Join(", ", dangling) +
                ", which this definition set does not contain or cannot support. " +
                "Gather definitions, drop tables, dialogues, shops, quests, recipes and items " +
                "are baked together from one project, so this is a corrupt or " +
                "hand-edited file rather than a stale one. Re-bake content.");
        }
    }

    /// <summary>
    /// Checks every non-inert entry of one drop table against Items. The verb string ("drops" or
    /// "holds") tells the two tables apart in messages. A null table adds nothing.
    /// </summary>
    private void CheckDropTable(
        EntityDef entity,
        DropTable table,
        string verb,
        List<string> dangling)
    {
        if (table == null)
        {
            return;
        }

        for (int i = 0; i < table.Count; i++)
        {
            DropTableEntry entry = table.At(i);
            // An inert slot names nothing, so there is nothing here to check.
            if (entry.IsInert)
            {
                continue;
            }
            if (!Items.TryGet(entry.ItemId, out ItemDef item))
            {
                dangling.Add($"'{entity.Key}' {verb} item {entry.ItemId}");
                // A missing item skips the stack test, so each entry yields at most one message.
                continue;
            }

            // A count of more than one of something that does not stack is a
            // handful of separate slots produced for what the table was holding
            // as one entry.
            if (entry.MaxQuantity > 1 && !item.Stackable)
            {
                // For example, MaxQuantity 3 of an item with Stackable false is reported, while
                // MaxQuantity 1 of the same item passes.
                dangling.Add($"'{entity.Key}' {verb} up to {entry.MaxQuantity} of '{item.Key}', " +
                    "which does not stack");
            }
        }
    }

    private void CheckQuestCondition(
        in DialogueCondition condition,
        string where,
        List<string> dangling)
    {
        // Only QuestState conditions with a nonzero quest id are checked. Every other condition
        // kind passes untouched.
        if (condition.Kind != DialogueConditionKind.QuestState || condition.A == 0)
        {
            return;
        }

        // The quest must exist first. A QuestStep of 0 or uint.MaxValue skips the step lookup, and
        // any other value must be one of the quest's steps.
        if (!Quests.TryGet(condition.A, out QuestDef holder))
        {
            dangling.Add($"{where} asks about quest {condition.A}");
        }
        else if (condition.QuestStep != 0 &&
                 condition.QuestStep != uint.MaxValue &&
                 !holder.TryGetStep(condition.QuestStep, out _))
        {
            dangling.Add($"{where} asks about a step '{holder.Key}' does not have");
        }
    }

    private void CheckRewards(
        QuestReward[] rewards,
        string where,
        List<string> dangling)
    {
        // A null rewards array adds nothing. Only Item rewards have their A looked up in Items, so
        // the A of other reward kinds is never checked here.
        for (int i = 0; rewards != null && i < rewards.Length; i++)
        {
            if (rewards[i].Kind == QuestRewardKind.Item && !Items.TryGet(rewards[i].A, out _))
            {
                dangling.Add($"{where} pays item {rewards[i].A}");
            }
        }
    }

    /// <summary>
    /// A world with nothing in it.
    /// </summary>
    public static readonly ContentDefs Empty =
        new(InteractableDefSet.Empty, ItemDefSet.Empty);
}
