using System;
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The stable-integer record of every recipe, persisted in imported crafts.
    /// </summary>
    /// <remarks>
    /// A recipe's save is the integer from <see cref="RecipeBook.StableId"/>, and an integer
    /// names whatever it named on the day it was written. Sorting could keep that true while
    /// nobody added a recipe, and this keeps it true when somebody does — so an id must be
    /// written down before the first save that depends on it, and this is where it is written.
    ///
    /// Append-only: new recipes get the next number and an existing row is never edited. The
    /// file exists so that reordering a book later, or renaming the asset, cannot silently
    /// change what an id refers to.
    /// </remarks>
    [CreateAssetMenu(menuName = "Glimgoria/Recipe Registry", fileName = "RecipeDefRegistry")]
    public class RecipeDefRegistry : ScriptableObject
    {
        public const string AssetPath = "Assets/Content/RecipeDefRegistry.asset";

        [Tooltip("Every id ever handed out. Append only — do not edit or reorder this by hand, "
               + "and do not delete rows for recipes you have removed.")]
        [SerializeField] private List<Entry> entries = new List<Entry>();
        [Tooltip("The next id to hand out. Only ever increases.")]
        [SerializeField] private int nextId = 1;

        [System.Serializable]
        public struct Entry
        {
            [Tooltip("The number. Permanent, and never reused even if the recipe is gone.")]
            public int Id;
            [Tooltip("The recipe key it was assigned to.")]
            public string Key;
            [Tooltip("The book the recipe was last seen in, or empty if it has since been "
                   + "deleted. A missing one is not an error — the id stays retired either way.")]
            public RecipeBookAsset Book;
        }

        /// <summary>Every recipe ever assigned an id, ordered as recorded.</summary>
        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>The id recorded for a key, and false if none has been.</summary>
        public bool TryGetId(string key, out int id)
        {
            key = key?.Trim();
            if (!string.IsNullOrEmpty(key))
                foreach (var entry in entries)
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    {
                        id = entry.Id;
                        return true;
                    }
            id = 0;
            return false;
        }

        /// <summary>
        /// Returns the id for a key, recording a new one if it has none. A key that already has
        /// an id always returns that id; an empty key returns false rather than recording one.
        /// </summary>
        /// <remarks>
        /// New ids are the next unused positive integer and are never reused — removing a recipe
        /// retires its number rather than handing it to whatever is added next, because an id
        /// already written into a save still names the recipe that had it.
        /// </remarks>
        public bool EnsureId(string key, RecipeBookAsset book)
        {
            key = key?.Trim();
            if (string.IsNullOrEmpty(key) || key.IndexOf('.') <= 0 || key.EndsWith(".", StringComparison.Ordinal))
                return false;

            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].Key, key, StringComparison.Ordinal))
                {
                    // Keep the record pointing at where the recipe currently lives, so a book
                    // that gets its recipes moved does not leave a lookup running against
                    // nothing.
                    if (entries[i].Book != book)
                    {
                        var updated = entries[i];
                        updated.Book = book;
                        entries[i] = updated;
                        return true;
                    }
                    return false;
                }

            entries.Add(new Entry { Id = nextId++, Key = key, Book = book });
            return true;
        }

        /// <summary>Assigns ids for every recipe a book holds, returning whether any were new.</summary>
        /// <remarks>Called after a book is sorted, so an id survives the order changing.</remarks>
        public bool EnsureIds(RecipeBookAsset book)
        {
            bool changed = false;
            if (book == null) return false;

            foreach (var recipe in book.Recipes)
                if (recipe != null && EnsureId(recipe.key, book))
                    changed = true;
            return changed;
        }

        /// <summary>The record's own mistakes, phrased for the console.</summary>
        public List<string> Problems()
        {
            var problems = new List<string>();
            var idToKey = new Dictionary<int, string>();
            var keys = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var entry in entries)
            {
                if (entry.Id <= 0)
                    problems.Add($"An entry for '{entry.Key}' has id {entry.Id}; ids start at 1.");
                else
                {
                    if (entry.Id >= nextId)
                        problems.Add($"'{entry.Key}' has id {entry.Id}, at or beyond the next id to hand out "
                                   + $"({nextId}). The next assignment would collide with it.");

                    if (!string.IsNullOrWhiteSpace(entry.Key))
                    {
                        if (keys.TryGetValue(entry.Key, out int existing))
                            problems.Add($"'{entry.Key}' is recorded twice, as id {existing} and id "
                                       + $"{entry.Id}. Only the first would ever be found.");
                        else keys.Add(entry.Key, entry.Id);
                    }

                    if (idToKey.TryGetValue(entry.Id, out string other))
                        problems.Add($"Id {entry.Id} is recorded for both '{other}' and '{entry.Key}'.");
                    else idToKey.Add(entry.Id, entry.Key);
                }
            }

            return problems;
        }
    }
}
