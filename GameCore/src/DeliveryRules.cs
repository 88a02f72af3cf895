using System.Collections.Generic;

namespace GameCore;

/// <summary>One lump of experience for one skill.</summary>
public readonly struct SkillXp
{
    public readonly SkillId Skill;
    public readonly int Xp;
    public SkillXp(SkillId skill, int xp) { Skill = skill; Xp = xp; }
}

/// <summary>
/// The experience delivered items are worth, worked out once per skill.
/// </summary>
public static class DeliveryRules
{
    /// <summary>
    /// The experience one stack is worth, if it has one — the quarry's skill, and its experience times the quantity.
    /// </summary>
    public static bool TryValueOf(ItemDef item, int quantity, out SkillId skill, out int xp)
    {
        skill = SkillId.None;
        xp = 0;
        // Only quarry items with a skill and positive experience are worth anything; every other
        // item returns false with zero xp.
        if (quantity <= 0 || !(item is QuarryDef q) || q.Skill == SkillId.None || q.Xp <= 0) return false;

        skill = q.Skill;
        // Experience per item times quantity, with no widening; 50 xp times 3 is 150.
        xp = q.Xp * quantity;
        return true;
    }

    /// <summary>
    /// Adds one stack's worth to a running total, one lump per skill.
    /// </summary>
    public static void Add(ItemDef item, int quantity, List<SkillXp> running)
    {
        if (running == null) return;
        if (!TryValueOf(item, quantity, out SkillId skill, out int xp)) return;

        for (int i = 0; i < running.Count; i++)
        {
            // Merges into the skill's existing lump so the list holds at most one entry per skill.
            if (running[i].Skill == skill) { running[i] = new SkillXp(skill, running[i].Xp + xp); return; }
        }
        running.Add(new SkillXp(skill, xp));
    }

    /// <summary>
    /// What a container is worth, one lump per skill. The skill is read <b>off the def</b> of each stack.
    /// </summary>
    public static void ValueOf(Bank container, ItemDefSet items, List<SkillXp> into)
    {
        if (into == null) return;
        into.Clear();
        if (container == null || items == null) return;

        for (int i = 0; i < container.Capacity; i++)
        {
            ItemStack stack = container.At(i);
            if (stack.IsEmpty) continue;
            // An unknown id leaves def as whatever TryGet returns for a miss, and Add then skips
            // it through TryValueOf.
            items.TryGet(stack.ItemId, out ItemDef def);
            Add(def, stack.Quantity, into);
        }
    }

    /// <summary>
    /// A lump with a bonus in permille applied — <b>whole, never a fraction</b>. A zero
    /// bonus and a zero lump both mean nothing to add.
    /// </summary>
    public static int WithBonus(int xp, int bonusPermille)
    {
        if (xp <= 0 || bonusPermille <= 0) return xp;
        // Integer division drops the fraction; 333 xp at 150 permille adds 49, giving 382.
        return xp + xp * bonusPermille / 1000;
    }

    /// <summary>The whole of a list of lumps, for a readout that wants one number.</summary>
    public static int Total(List<SkillXp> earned)
    {
        if (earned == null) return 0;
        int total = 0;
        for (int i = 0; i < earned.Count; i++) total += earned[i].Xp;
        return total;
    }
}
