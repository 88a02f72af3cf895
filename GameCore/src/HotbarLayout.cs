using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The order a player has put their hotbar in, kept per character as text.
///
/// It names abilities rather than slots, so an ability the gear stops granting leaves no hole,
/// and one the layout has never heard of lands after the named ones in catalogue order.
/// </summary>
public sealed class HotbarLayout
{
    private readonly List<AbilityId> _order = new List<AbilityId>();

    /// <summary>
    /// Reads a layout written by <see cref="Save"/>. Empty text, or a name this build does not
    /// know, leaves the default: catalogue order.
    /// </summary>
    public void Load(string saved)
    {
        _order.Clear();
        if (string.IsNullOrEmpty(saved)) return;

        foreach (string name in saved.Split(','))
        {
            if (Enum.TryParse(name.Trim(), out AbilityId ability) && ability != AbilityId.None
                && Abilities.IsDefined((int)ability) && !_order.Contains(ability))
            {
                _order.Add(ability);
            }
        }
    }

    /// <summary>The layout as text, first slot first.</summary>
    public string Save() => string.Join(",", _order);

    /// <summary>
    /// Lays the granted abilities out into <paramref name="slots"/>: the ones this layout names in
    /// its order, then the rest in the order they were granted.
    /// </summary>
    public void Arrange(List<AbilityId> granted, List<AbilityId> slots)
    {
        slots.Clear();
        foreach (AbilityId ability in _order)
        {
            if (granted.Contains(ability)) slots.Add(ability);
        }
        foreach (AbilityId ability in granted)
        {
            if (!slots.Contains(ability)) slots.Add(ability);
        }
    }

    /// <summary>
    /// Takes the bar as it now stands. Abilities the layout named that the bar does not hold right
    /// now keep their names, after it, for when the gear grants them again.
    /// </summary>
    public void Remember(IReadOnlyList<AbilityId> slots)
    {
        var order = new List<AbilityId>(slots);
        foreach (AbilityId ability in _order)
        {
            if (!order.Contains(ability)) order.Add(ability);
        }
        _order.Clear();
        _order.AddRange(order);
    }
}
