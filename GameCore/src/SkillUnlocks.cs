using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// Everything in a world that a skill opens.
///
/// Derived from the requirements in the content definitions - an interactable's,
/// a catchable's, a station part's, a gear item's and a recipe's - so a data edit
/// changes the list with it.
/// </summary>
public sealed class SkillUnlocks
{
    private static readonly Unlock[] NoUnlocks = Array.Empty<Unlock>();

    public static SkillUnlocks Empty { get; } = new(null);

    /// <summary>One opening: the skill, the level it needs, and what it opens.</summary>
    public readonly struct Unlock
    {
        public Unlock(SkillId skill, int level, string name)
        {
            Skill = skill;
            Level = level;
            Name = name ?? string.Empty;
        }

        public SkillId Skill { get; }

        public int Level { get; }

        public string Name { get; }
    }

    /// <summary>Unlocks per skill, ascending by level.</summary>
    private readonly Unlock[][] _bySkill;

    /// <summary>All of them, ascending by level.</summary>
    private readonly Unlock[] _all;

    public SkillUnlocks(ContentDefs defs)
    {
        var collected = new List<Unlock>();
        // A null defs yields an empty table; Empty is built this way.
        if (defs is not null)
        {
            Collect(defs, collected);
        }

        // Level first, then name. The sources hand back no stable order and
        // `List.Sort` is not stable, so without a name tie-break the order
        // would wander between runs.
        collected.Sort(Compare);

        _all = [.. collected];
        _bySkill = Group(_all);
    }

    public int Count => _all.Length;

    /// <summary>Ascending by level. <see cref="NoUnlocks"/>, never <c>null</c>.</summary>
    public IReadOnlyList<Unlock> For(SkillId skill)
    {
        // The cast to byte keeps the index at least zero; the upper bound guards ids past MaxId.
        int index = (byte)skill;
        return index >= 0 && index < _bySkill.Length && _bySkill[index] is not null
            ? _bySkill[index]
            : NoUnlocks;
    }

    /// <summary>
    /// The unlocks whose requirement <paramref name="skills"/> meets, highest level first.
    /// Everything past <paramref name="max"/> is dropped from the lowest end.
    /// </summary>
    public IReadOnlyList<Unlock> Reached(SkillSet skills, int max)
    {
        if (skills is null || max <= 0 || _all.Length == 0)
        {
            return NoUnlocks;
        }

        var reached = new List<Unlock>();
        for (int i = 0; i < _all.Length; i++)
        {
            // Each unlock is tested through SkillRequirement, so Reached agrees with how
            // requirements are checked elsewhere.
            if (new SkillRequirement(_all[i].Skill, _all[i].Level).IsMet(skills))
            {
                reached.Add(_all[i]);
            }
        }

        // Highest first, so the cut drops the lowest.
        reached.Reverse();
        // For example with 12 reached and max 5, the five highest stay and the seven lowest go.
        if (reached.Count > max)
        {
            reached.RemoveRange(max, reached.Count - max);
        }

        return reached;
    }

    private static void Collect(ContentDefs defs, List<Unlock> into)
    {
        // ---- interactables and the catchables they carry ----
        // An interactable with a requirement is listed under its own name unless it is a
        // gathering spot with catchables; each catchable is listed under its item's name,
        // at the lowest level it is found.
        var seen = new Dictionary<(SkillId, string), int>();
        for (int i = 0; i < defs.Interactables.Count; i++)
        {
            InteractableDef interactable = defs.Interactables.At(i);
            if (interactable is null)
            {
                continue;
            }

            // A gathering spot with catchables is listed through its catchables instead, so it
            // does not appear twice.
            bool fromCatchables = interactable.Behaviour == InteractableBehaviour.Gather
                && interactable.Catchables.Count > 0;

            if (!interactable.Requires.IsEmpty && !fromCatchables && !string.IsNullOrEmpty(interactable.DisplayName))
            {
                into.Add(new Unlock(interactable.Requires.Skill, interactable.Requires.Level, interactable.DisplayName));
            }

            IReadOnlyList<Catchable> catchables = interactable.Catchables;
            for (int j = 0; j < catchables.Count; j++)
            {
                // A catchable's own requirement is taken relative to the spot's requirement.
                SkillRequirement need = catchables[j].At(interactable.Requires);
                if (need.IsEmpty)
                {
                    continue;
                }

                ItemDef item;
                if (!defs.Items.TryGet(catchables[j].ItemId, out item) || string.IsNullOrEmpty(item.DisplayName))
                {
                    continue;
                }

                var key = (need.Skill, item.DisplayName);
                int recorded;
                // The same item under the same skill from several spots keeps only its lowest
                // level.
                if (!seen.TryGetValue(key, out recorded) || need.Level < recorded)
                {
                    seen[key] = need.Level;
                }
            }
        }

        // Dictionary order is not fixed; the sort in the constructor gives the final order.
        foreach (KeyValuePair<(SkillId, string), int> entry in seen)
        {
            into.Add(new Unlock(entry.Key.Item1, entry.Value, entry.Key.Item2));
        }

        // ---- station parts ----
        for (int i = 0; i < defs.StationParts.Count; i++)
        {
            StationPartDef part = defs.StationParts.At(i);
            if (part is not null && !part.Requires.IsEmpty && !string.IsNullOrEmpty(part.DisplayName))
            {
                into.Add(new Unlock(part.Requires.Skill, part.Requires.Level, part.DisplayName));
            }
        }

        // ---- gear ----
        for (int i = 0; i < defs.Items.Count; i++)
        {
            if (defs.Items.At(i) is GearDef gear && !gear.Requires.IsEmpty && !string.IsNullOrEmpty(gear.DisplayName))
            {
                into.Add(new Unlock(gear.Requires.Skill, gear.Requires.Level, gear.DisplayName));
            }
        }

        // ---- recipes ----
        // Listed under the first output's name, at the lowest level it is made.
        var recipes = new Dictionary<(SkillId, string), int>();
        for (int i = 0; i < defs.Recipes.Count; i++)
        {
            RecipeDef recipe = defs.Recipes.At(i);
            // A recipe with no outputs has no name to list under.
            if (recipe is null || recipe.Requires.IsEmpty || recipe.OutputCount == 0)
            {
                continue;
            }

            ItemDef product;
            if (!defs.Items.TryGet(recipe.OutputAt(0).ItemId, out product) || string.IsNullOrEmpty(product.DisplayName))
            {
                continue;
            }

            var key = (recipe.Requires.Skill, product.DisplayName);
            int recorded;
            // Several recipes for the same product and skill collapse to the lowest level.
            if (!recipes.TryGetValue(key, out recorded) || recipe.Requires.Level < recorded)
            {
                recipes[key] = recipe.Requires.Level;
            }
        }

        foreach (KeyValuePair<(SkillId, string), int> entry in recipes)
        {
            into.Add(new Unlock(entry.Key.Item1, entry.Value, entry.Key.Item2));
        }
    }

    private static int Compare(Unlock left, Unlock right)
    {
        // Ordinal comparison keeps the order the same whatever the culture.
        return left.Level != right.Level
            ? left.Level.CompareTo(right.Level)
            : string.CompareOrdinal(left.Name, right.Name);
    }

    private static Unlock[][] Group(Unlock[] all)
    {
        var buckets = new List<Unlock>[Skill.MaxId + 1];
        for (int i = 0; i < all.Length; i++)
        {
            int id = (byte)all[i].Skill;
            // Unlocks for ids past MaxId are left out of the groups but stay in the full list.
            if (id >= 0 && id < buckets.Length)
            {
                (buckets[id] ??= []).Add(all[i]);
            }
        }

        var grouped = new Unlock[buckets.Length][];
        for (int i = 0; i < buckets.Length; i++)
        {
            // Empty skills share NoUnlocks so For never returns null.
            grouped[i] = buckets[i] is null ? NoUnlocks : [.. buckets[i]];
        }

        return grouped;
    }
}
