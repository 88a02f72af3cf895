using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Every recipe in the world: what it uses, what it makes, the skill it trains and the
    /// stations it is made at.
    ///
    /// A station never lists its recipes. Ticking a station in a recipe's list is what puts
    /// that recipe on the station.
    /// </summary>
    [CreateAssetMenu(menuName = "Prividor/Recipe Book", fileName = "NewRecipeBook")]
    public class RecipeBookAsset : ScriptableObject
    {
        [Serializable]
        public class Recipe
        {
            [Tooltip("The recipe's identity, such as recipe.bronze_bar. Lower case and dotted. Its permanent id is looked up by this key, so renaming it gives the recipe a new id.")]
            public string key = "";

            [Tooltip("The skill this recipe trains and gates on. It pays its experience in this skill, and appears on this skill's compendium page as what it makes.")]
            public SkillId skill = SkillId.Artifice;

            [Tooltip("The level in that skill a character needs to make it. 1 refuses nobody and still puts the recipe at the top of the skill's compendium page.")]
            public int level = 1;

            [Tooltip("What the craft uses up.")]
            public List<Ingredient> inputs = new List<Ingredient>();

            [Tooltip("What the craft makes. Usually one row; the first row is what the recipe is called.")]
            public List<Ingredient> outputs = new List<Ingredient>();

            [Tooltip("Experience paid in the skill, per craft. The server's alone: the client is never told it, so the recipe window cannot show it.")]
            public int xp;

            [Tooltip("The stations this is made at. A station's recipe list is every row that ticks it.")]
            public List<CraftingDefAsset> madeAt = new List<CraftingDefAsset>();
        }

        [Serializable]
        public struct Ingredient
        {
            [Tooltip("The item.")]
            public ItemDefAsset item;

            [Tooltip("How many of it.")]
            public int quantity;
        }

        [SerializeField] private List<Recipe> recipes = new List<Recipe>();
        public IReadOnlyList<Recipe> Recipes => recipes;

        /// <summary>
        /// The first thing in this book that cannot ship, said in the designer's words, or
        /// null if there is none. Every row must be valid and every key must be unique.
        /// </summary>
        public string Validate()
        {
            // Ordinal, so keys differing only in case are distinct; keys are compared after
            // trimming, as they are stored.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < recipes.Count; i++)
            {
                string reason = ValidateRow(recipes[i]);
                if (reason != null)
                {
                    // Rows are counted from 1 in messages, as a designer sees them.
                    return "recipe " + (i + 1) + " (" + Describe(recipes[i]) + ") " + reason;
                }

                // Checked after ValidateRow so the key is known non-null here.
                if (!keys.Add(recipes[i].key.Trim()))
                {
                    // Stops at the first problem; later rows are not checked.
                    return "has two recipes keyed '" + recipes[i].key.Trim() + "'. Every recipe needs its own key; a duplicated row keeps the key it was copied from.";
                }
            }

            return null;
        }

        /// <summary>
        /// What is worth saying about a book that is legal but probably not what was meant:
        /// an empty book, or recipes made at no station. Null if there is nothing to say.
        /// </summary>
        public string Warn()
        {
            if (recipes.Count == 0)
            {
                return "has no recipes in it yet.";
            }

            int idle = 0;
            foreach (Recipe recipe in recipes)
            {
                if (recipe != null && !MadeAnywhere(recipe))
                {
                    idle++;
                }
            }

            if (idle != 0)
            {
                return "has " + idle + " recipe(s) made at no station, which nobody can make. That is allowed " +
                       "while a station is still to be built.";
            }

            return null;
        }

        /// <summary>
        /// Whether this recipe is made anywhere. A recipe with none in its list is legal
        /// and is the honest way to write one for a station that does not exist yet.
        /// </summary>
        public static bool MadeAnywhere(Recipe recipe)
        {
            // A null list and a list of only empty slots both count as made nowhere.
            if (recipe?.madeAt == null)
            {
                return false;
            }

            foreach (CraftingDefAsset asset in recipe.madeAt)
            {
                if (asset != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Why a recipe cannot ship, or null if it can.
        /// </summary>
        public static string ValidateRow(Recipe recipe)
        {
            if (recipe == null)
            {
                return "is empty.";
            }

            string key = (recipe.key ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                return "has no key. Give it something like 'recipe.bronze_bar'.";
            }

            // The key needs a dot after its first character and must not end on one: "recipe.bar"
            // passes, ".bar", "bar" and "recipe." fail.
            if (key.IndexOf('.') <= 0 || key.EndsWith(".", StringComparison.Ordinal))
            {
                return "is keyed '" + key + "'. Keys are dotted, like 'recipe.bronze_bar'.";
            }

            if (key.Length > 64)
            {
                return "has a key longer than " + 64 + " characters.";
            }

            if (recipe.skill == SkillId.None || !Skill.IsDefined((byte)recipe.skill))
            {
                return "trains no skill. A recipe pays its experience in the skill it needs.";
            }

            // Levels run 1 to 100 inclusive.
            if (recipe.level < 1 || recipe.level > XpCurve.MaxLevel)
            {
                return "needs " + recipe.skill + " level " + recipe.level + ", which is not a level. Use 1 to " + XpCurve.MaxLevel + '.';
            }

            if (recipe.xp < 0)
            {
                return "pays " + recipe.xp + " experience. Use 0 or more.";
            }

            string needs = ValidateIngredients(recipe.inputs, "uses");
            if (needs != null)
            {
                return needs;
            }

            string makes = ValidateIngredients(recipe.outputs, "makes");
            if (makes != null)
            {
                return makes;
            }

            // More than one of an item that does not stack cannot be made at once.
            foreach (Ingredient output in recipe.outputs)
            {
                if (output.quantity > 1 && !Stacks(output.item))
                {
                    return "makes " + output.quantity + " of '" + output.item.Key + "', which does not stack. Make one, or make the item stackable.";
                }
            }

            if (recipe.madeAt != null)
            {
                if (recipe.madeAt.Count > 8)
                {
                    return "is made at " + recipe.madeAt.Count + " stations; the most is " + 8 + '.';
                }

                foreach (CraftingDefAsset station in recipe.madeAt)
                {
                    if (station == null)
                    {
                        return "has an empty station slot.";
                    }

                    // Ids of zero or less are unassigned and cannot be written into a runtime
                    // definition.
                    if (station.Id <= 0)
                    {
                        return "is made at '" + station.Key + "', which has no id yet. Run Prividor > Assign Missing Definition Ids.";
                    }
                }
            }

            return null;
        }

        private static string ValidateIngredients(List<Ingredient> list, string verb)
        {
            if (list == null || list.Count == 0)
            {
                // The verb picks the message, so callers must pass exactly "uses" or "makes".
                return verb == "uses" ? "uses nothing. A recipe takes at least one thing." : "makes nothing. A recipe makes at least one thing.";
            }

            // At most 8 distinct rows per list; the same item in two rows counts twice.
            if (list.Count > 8)
            {
                return verb + ' ' + list.Count + " different things; the most is " + 8 + '.';
            }

            foreach (Ingredient ingredient in list)
            {
                if (ingredient.item == null)
                {
                    return verb + " an empty item slot.";
                }

                if (ingredient.quantity < 1)
                {
                    return verb + ' ' + ingredient.quantity + " of '" + ingredient.item.Key + "'. Use 1 or more.";
                }

                if (ingredient.item.Id <= 0)
                {
                    return verb + " '" + ingredient.item.Key + "', which has no id yet. Run Prividor > Assign Missing Definition Ids.";
                }
            }

            return null;
        }

        /// <summary>
        /// Whether more than one of this item fits in a stack: it must be stackable and
        /// must not be gear.
        /// </summary>
        public static bool Stacks(ItemDefAsset item)
        {
            // Gear never stacks here, even when flagged stackable.
            return item != null && item.Stackable && !(item is GearDefAsset);
        }

        /// <summary>
        /// What a recipe is called in a message, whether or not anyone has keyed it yet.
        /// </summary>
        public static string Describe(Recipe recipe)
        {
            if (recipe == null)
            {
                return "empty";
            }

            if (!string.IsNullOrWhiteSpace(recipe.key))
            {
                return "'" + recipe.key.Trim() + "'";
            }

            return recipe.outputs != null && recipe.outputs.Count > 0 && recipe.outputs[0].item != null
                ? "making " + recipe.outputs[0].item.DisplayName
                : "with no key";
        }

        /// <summary>
        /// Expects a row that passed ValidateRow: a null key, list or item would throw here.
        /// </summary>
        public static RecipeDef ToCoreDef(Recipe recipe, int id)
        {
            List<int> stations = new List<int>();
            if (recipe.madeAt != null)
            {
                foreach (CraftingDefAsset station in recipe.madeAt)
                {
                    // Duplicate and empty station slots are dropped, so each station id appears
                    // once.
                    if (station != null && !stations.Contains(station.Id))
                    {
                        stations.Add(station.Id);
                    }
                }
            }

            return new RecipeDef(id, recipe.key.Trim(), ToStacks(recipe.inputs), ToStacks(recipe.outputs),
                new SkillRequirement(recipe.skill, recipe.level), recipe.xp, stations.ToArray());
        }

        private static ItemStack[] ToStacks(List<Ingredient> list)
        {
            ItemStack[] stacks = new ItemStack[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                stacks[i] = ItemStack.Of(list[i].item.Id, list[i].quantity);
            }

            return stacks;
        }
    }
}
