using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// A thing in the world that can be interacted with: a definition placed at
/// a position with a radius.
/// </summary>
public struct Interactable
{
    public int DefId;
    public Vector3 Position;
    public float Radius;

    /// <summary>
    /// Squared, so compare it with Radius * Radius, not Radius.
    /// </summary>
    public float DistanceSquaredTo(Vector3 point)
        => Vector3.DistanceSquared(Position, point);
}

/// <summary>
/// An interactable's identity and the interactions it offers, immutable
/// and shared by every placement that instances it.
/// </summary>
public class InteractableDef
{
    /// <summary>
    /// Never null; a null array passed in becomes empty.
    /// </summary>
    private readonly InteractionOption[] _options;

    public InteractableDef(
        int id,
        string key,
        string displayName,
        InteractableBehaviour behaviour,
        InteractionOption[] options,
        SkillRequirement requires = default,
        QuestRequirement requiresQuest = default,
        Catchable[] catchables = null,
        string lookKey = null,
        string emptiedLookKey = null)
    {
        Id = id;
        // Every string is replaced with empty when null, so callers need no null checks.
        Key = key ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        Behaviour = behaviour;
        _options = options ?? Array.Empty<InteractionOption>();
        Requires = requires;
        RequiresQuest = requiresQuest;
        Catchables = catchables ?? Array.Empty<Catchable>();
        LookKey = lookKey ?? string.Empty;
        EmptiedLookKey = emptiedLookKey ?? string.Empty;
    }

    /// <summary>
    /// The localization key for the text a player reads when looking at this
    /// thing, or an empty string when it has none.
    /// </summary>
    public string LookKey { get; }

    /// <summary>
    /// The localization key for the look text once this thing has been
    /// emptied, or an empty string when it has none.
    /// </summary>
    public string EmptiedLookKey { get; }

    /// <summary>
    /// The catchables this definition can deliver on a successful gather.
    /// Empty for interactables that land nothing.
    /// </summary>
    public IReadOnlyList<Catchable> Catchables { get; }

    public int Id { get; }
    public string Key { get; }
    public string DisplayName { get; }
    public InteractableBehaviour Behaviour { get; }
    public SkillRequirement Requires { get; }

    /// <summary>
    /// A quest this thing is only open within while a character is on it.
    /// Empty for a thing that is open to whoever turns up.
    /// </summary>
    public QuestRequirement RequiresQuest { get; }

    public int OptionCount => _options.Length;
    public InteractionOption OptionAt(int index) => _options[index];

    /// <summary>
    /// The first option is the default; with no options it is None.
    /// </summary>
    public InteractionOption DefaultOption =>
        _options.Length == 0 ? InteractionOption.None : _options[0];

    /// <summary>
    /// A linear scan; option lists are expected to be short.
    /// </summary>
    public bool Offers(InteractionOption option)
    {
        for (int i = 0; i < _options.Length; i++)
        {
            if (_options[i] == option)
            {
                return true;
            }
        }
        return false;
    }
}
