/*
 * Holds the crafting rules shared by client and server: recipe and station definitions, and a
 * dry-run craft that works out whether a recipe can be made. RecipeDefSet is built once from the
 * recipe list; it rejects bad ids and keys and indexes recipes by id and by station. RecipesAt
 * reads a station's recipe list from that index. TryCraft checks a recipe against skills, item
 * definitions and a bag, then applies it to a clone of the bag. Check and CountMakeable both reuse
 * TryCraft, and CountMakeable feeds each successful clone into the next attempt.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    public static class CraftMethods
    {
        /// <summary>
        /// Only the value 1 passes; 0 and anything above 1 are rejected.
        /// </summary>
        public static bool IsDefined(byte value) => value != 0 && value <= 1;
    }

    /// <summary>
    /// A place that crafts. Its <see cref="Method"/> names how it makes things.
    /// </summary>
    public sealed class CraftingDef : InteractableDef
    {
        /// <summary>
        /// The behaviour passed to the base is always Craft, whatever options are given.
        /// </summary>
        public CraftingDef(int id, string key, string displayName, InteractionOption[] options, CraftMethod method, SkillRequirement requires = default, QuestRequirement requiresQuest = default)
            : base(id, key, displayName, InteractableBehaviour.Craft, options, requires, requiresQuest)
        {
            Method = method;
        }

        public CraftMethod Method { get; }
    }

    /// <summary>
    /// The crafting rules shared by client and server.
    /// </summary>
    public static class CraftingRules
    {
        /// <summary>The most crafts one request may ask for.</summary>
        public const int MaxCraftsPerRequest = 255;

        public static IReadOnlyList<RecipeDef> RecipesAt(RecipeDefSet recipes, int stationDefId)
        {
            // A null recipe set falls back to the empty set, so callers get an empty list instead
            // of an exception.
            return (recipes ?? RecipeDefSet.Empty).MadeAt(stationDefId);
        }

        /// <summary>
        /// Makes <paramref name="recipe"/> once on a copy of <paramref name="bag"/>. The
        /// copy is handed back in <paramref name="after"/> only when the craft succeeds;
        /// the bag itself is never changed.
        /// </summary>
        public static CraftEnd TryCraft(RecipeDef recipe, SkillSet skills, Inventory bag, ItemDefSet items, out Inventory after)
        {
            after = null;
            // The checks run in a fixed order: availability, then level, then item definitions,
            // then inputs, then room. The first one that fails decides the reason returned.
            if (recipe == null || bag == null || items == null || recipe.InputCount == 0 || recipe.OutputCount == 0)
            {
                return CraftEnd.Unavailable;
            }
            // The level is checked before the items are looked up, so a recipe that needs a higher
            // level and also names an unknown item reports NeedsLevel.
            if (!recipe.Requires.IsMet(skills))
            {
                return CraftEnd.NeedsLevel;
            }
            // Every input and every output must be a non-empty stack of an item that items
            // defines, or the recipe is Unavailable.
            for (int i = 0; i < recipe.InputCount; i++)
            {
                ItemStack input = recipe.InputAt(i);
                if (input.IsEmpty || !items.TryGet(input.ItemId, out _))
                {
                    return CraftEnd.Unavailable;
                }
            }
            for (int i = 0; i < recipe.OutputCount; i++)
            {
                ItemStack output = recipe.OutputAt(i);
                if (output.IsEmpty || !items.TryGet(output.ItemId, out _))
                {
                    return CraftEnd.Unavailable;
                }
            }

            // All changes go to this clone. An early return drops it, so bag is untouched and
            // after stays null.
            Inventory working = bag.Clone();
            for (int i = 0; i < recipe.InputCount; i++)
            {
                ItemStack input = recipe.InputAt(i);
                // All inputs are taken out before any output goes in, so the room checks below see
                // the bag with its inputs already gone.
                if (!working.TryRemove(input.ItemId, input.Quantity))
                {
                    return CraftEnd.MissingInputs;
                }
            }
            for (int i = 0; i < recipe.OutputCount; i++)
            {
                ItemStack output = recipe.OutputAt(i);
                // The result is ignored because the output loop above has already confirmed every
                // output id resolves.
                items.TryGet(output.ItemId, out ItemDef def);
                // A partial add counts as failure too: if fewer than the full quantity fit, the
                // craft is InventoryFull.
                if (!working.HasRoomFor(def, output.Quantity)
                    || !working.TryAdd(def, output.Quantity, out int added)
                    || added != output.Quantity)
                {
                    return CraftEnd.InventoryFull;
                }
            }
            after = working;
            return CraftEnd.None;
        }

        /// <summary>
        /// A dry run: the same checks as TryCraft, with the resulting bag thrown away.
        /// </summary>
        public static CraftEnd Check(RecipeDef recipe, SkillSet skills, Inventory bag, ItemDefSet items)
        {
            return TryCraft(recipe, skills, bag, items, out _);
        }

        /// <summary>
        /// How many crafts in a row succeed, up to <paramref name="max"/>, and why the
        /// next one would not.
        /// </summary>
        public static int CountMakeable(RecipeDef recipe, SkillSet skills, Inventory bag, ItemDefSet items, int max, out CraftEnd stopped)
        {
            // Each success's copy becomes the bag for the next try. Example: a bag of 7 logs and a
            // recipe taking 3 gives 4 logs, then 1, then MissingInputs, so the result is 2 with
            // stopped set to MissingInputs. If max is reached, or max is 0 or less, stopped stays
            // None.
            stopped = CraftEnd.None;
            int made = 0;
            Inventory current = bag;
            for (; made < max; made++)
            {
                stopped = TryCraft(recipe, skills, current, items, out Inventory next);
                if (stopped != CraftEnd.None)
                {
                    break;
                }
                current = next;
            }
            return made;
        }
    }

    /// <summary>
    /// One recipe: what it takes, what it gives, the skill it needs, the experience it
    /// grants and the stations it is made at.
    /// </summary>
    public sealed class RecipeDef
    {
        public RecipeDef(int id, string key, ItemStack[] inputs, ItemStack[] outputs, SkillRequirement requires, int xp, int[] madeAt)
        {
            Id = id;
            // Null arrays become empty and a negative xp becomes 0. The arrays are kept as passed
            // in.
            Key = key ?? string.Empty;
            _inputs = inputs ?? Array.Empty<ItemStack>();
            _outputs = outputs ?? Array.Empty<ItemStack>();
            Requires = requires;
            Xp = xp > 0 ? xp : 0;
            _madeAt = madeAt ?? Array.Empty<int>();
        }

        public int Id { get; }
        public string Key { get; }
        public SkillRequirement Requires { get; }
        public int Xp { get; }

        public int InputCount => _inputs.Length;
        public ItemStack InputAt(int index) => _inputs[index];

        public int OutputCount => _outputs.Length;
        public ItemStack OutputAt(int index) => _outputs[index];

        public int StationCount => _madeAt.Length;
        public int StationAt(int index) => _madeAt[index];

        /// <summary>
        /// A station id of 0 or less never matches, even if madeAt lists it.
        /// </summary>
        public bool IsMadeAt(int stationDefId)
        {
            if (stationDefId <= 0)
            {
                return false;
            }
            for (int i = 0; i < _madeAt.Length; i++)
            {
                if (_madeAt[i] == stationDefId)
                {
                    return true;
                }
            }
            return false;
        }

        private readonly ItemStack[] _inputs;
        private readonly ItemStack[] _outputs;
        private readonly int[] _madeAt;
    }

    /// <summary>
    /// Every recipe, by id and by station. A station's recipes are listed by skill, then
    /// level, then id.
    /// </summary>
    public sealed class RecipeDefSet
    {
        public static readonly RecipeDefSet Empty = new RecipeDefSet(Array.Empty<RecipeDef>());
        /// <summary>
        /// Returned for any station with no recipes, so MadeAt never returns null.
        /// </summary>
        private static readonly RecipeDef[] NoRecipes = Array.Empty<RecipeDef>();

        public RecipeDefSet(RecipeDef[] defs)
        {
            // A null definition, an id of 0 or less, a repeated id, or a repeated non-empty key
            // throws. Several recipes may share an empty key.
            defs = defs ?? Array.Empty<RecipeDef>();
            _byId = new Dictionary<int, RecipeDef>(defs.Length);
            Dictionary<string, RecipeDef> byKey = new Dictionary<string, RecipeDef>(defs.Length, StringComparer.Ordinal);
            foreach (RecipeDef def in defs)
            {
                if (def == null)
                {
                    throw new ArgumentException("Recipe set holds a null definition.", nameof(defs));
                }
                if (def.Id <= 0)
                {
                    throw new ArgumentException($"Recipe '{def.Key}' has id {def.Id}; ids are assigned by the ledger and start at 1.", nameof(defs));
                }
                if (_byId.ContainsKey(def.Id))
                {
                    throw new ArgumentException($"Recipes '{_byId[def.Id].Key}' and '{def.Key}' share id {def.Id}. Ids are assigned once and never reused — the ledger asset has been edited by hand.", nameof(defs));
                }
                if (def.Key.Length > 0 && byKey.TryGetValue(def.Key, out RecipeDef other))
                {
                    throw new ArgumentException($"Recipes {other.Id} and {def.Id} are both keyed '{def.Key}'. Every recipe needs its own key.", nameof(defs));
                }
                _byId.Add(def.Id, def);
                if (def.Key.Length > 0)
                {
                    byKey.Add(def.Key, def);
                }
            }

            // Sorting a copy by id makes At(index) walk the recipes in id order, whatever order
            // they were passed in.
            _ordered = new RecipeDef[defs.Length];
            Array.Copy(defs, _ordered, defs.Length);
            Array.Sort(_ordered, (a, b) => a.Id.CompareTo(b.Id));

            Dictionary<int, List<RecipeDef>> byStation = new Dictionary<int, List<RecipeDef>>();
            // Pages are built from the id-ordered list, and the Contains check drops a station
            // listed twice in one recipe's madeAt.
            foreach (RecipeDef def in _ordered)
            {
                for (int i = 0; i < def.StationCount; i++)
                {
                    int station = def.StationAt(i);
                    if (!byStation.TryGetValue(station, out List<RecipeDef> list))
                    {
                        byStation[station] = list = new List<RecipeDef>();
                    }
                    if (!list.Contains(def))
                    {
                        list.Add(def);
                    }
                }
            }

            _byStation = new Dictionary<int, RecipeDef[]>(byStation.Count);
            foreach (KeyValuePair<int, List<RecipeDef>> pair in byStation)
            {
                RecipeDef[] page = pair.Value.ToArray();
                // Each station's page is re-sorted from id order into skill, level, id order.
                Array.Sort(page, ComparePageOrder);
                _byStation.Add(pair.Key, page);
            }
        }

        public int Count => _ordered.Length;

        public RecipeDef At(int index) => _ordered[index];

        public bool TryGet(int recipeId, out RecipeDef def) => _byId.TryGetValue(recipeId, out def);

        public IReadOnlyList<RecipeDef> MadeAt(int stationDefId)
        {
            if (!_byStation.TryGetValue(stationDefId, out RecipeDef[] recipes))
            {
                return NoRecipes;
            }
            return recipes;
        }

        /// <summary>
        /// Example: two recipes for the same skill that need levels 5 and 1 put the level 1 recipe
        /// first. Only when skill and level are equal does the lower id win.
        /// </summary>
        private static int ComparePageOrder(RecipeDef left, RecipeDef right)
        {
            int bySkill = SkillOrder(left.Requires.Skill).CompareTo(SkillOrder(right.Requires.Skill));
            if (bySkill != 0)
            {
                return bySkill;
            }
            if (left.Requires.Level != right.Requires.Level)
            {
                return left.Requires.Level.CompareTo(right.Requires.Level);
            }
            return left.Id.CompareTo(right.Id);
        }

        private static int SkillOrder(SkillId skill)
        {
            int index = Array.IndexOf(Skill.All, skill);
            // A skill missing from Skill.All sorts after every listed skill.
            return index >= 0 ? index : int.MaxValue;
        }

        private readonly Dictionary<int, RecipeDef> _byId;
        private readonly RecipeDef[] _ordered;
        private readonly Dictionary<int, RecipeDef[]> _byStation;
    }
}
