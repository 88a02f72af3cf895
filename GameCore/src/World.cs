using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Authoritative simulation state. Owns characters and advances them a fixed
/// tick at a time.
/// </summary>
public sealed class World : ICharacterPositions
{
    /// <summary>
    /// Enough to absorb the bursts a held key or a stalled frame can produce
    /// without letting a misbehaving client queue unbounded work.
    /// </summary>
    public const int MaxQueuedInputs = 64;

    readonly CollisionWorld _collision;
    /// <summary>
    /// Ids are kept sorted so that stepping, snapshots, id copies and nearest-character ties all
    /// follow ascending id order.
    /// </summary>
    readonly List<int> _ids = new();
    readonly Dictionary<int, Entry> _characters = new();

    public World(CollisionWorld collision)
    {
        _collision = collision ?? throw new ArgumentNullException(nameof(collision));
    }

    /// <summary>Ticks simulated so far. The next call to <see cref="Step"/> produces this value + 1.</summary>
    public uint Tick { get; private set; }

    public int CharacterCount => _ids.Count;

    public CollisionWorld Collision => _collision;

    public void AddCharacter(int id, in CharacterState initial)
    {
        if (_characters.ContainsKey(id))
        {
            throw new ArgumentException($"Character {id} already exists.", nameof(id));
        }

        // The id is known to be absent, so BinarySearch returns the complement of its insertion
        // point.
        var index = _ids.BinarySearch(id);
        _ids.Insert(~index, id);
        _characters[id] = new Entry { State = initial };
    }

    public bool RemoveCharacter(int id)
    {
        if (!_characters.Remove(id))
        {
            return false;
        }

        // Removing from the sorted list is a linear search, while the dictionary removal is
        // constant time.
        _ids.Remove(id);
        return true;
    }

    /// <summary>
    /// Overwrites a character's state.
    /// </summary>
    public bool SetState(int id, in CharacterState state)
    {
        if (!_characters.TryGetValue(id, out var entry))
        {
            return false;
        }

        // Only the state is replaced. Queued inputs, the last applied input and the sequence
        // high-water mark are kept.
        entry.State = state;
        return true;
    }

    /// <summary>
    /// Copies the ids present in the simulated world, in ascending order.
    /// </summary>
    public void CopyCharacterIds(List<int> results)
    {
        results.Clear();
        results.AddRange(_ids);
    }

    public bool TryGetState(int id, out CharacterState state)
    {
        if (_characters.TryGetValue(id, out var entry))
        {
            state = entry.State;
            return true;
        }

        state = default;
        return false;
    }

    public bool TryGetPosition(int id, out Vector3 position)
    {
        if (_characters.TryGetValue(id, out var entry))
        {
            position = entry.State.Position;
            return true;
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Finds the simulated character nearest to <paramref name="from"/> within
    /// <paramref name="radius"/> (exclusive). Ties go to the lowest id, which
    /// keeps the result independent of dictionary ordering.
    /// </summary>
    public bool TryFindNearest(Vector3 from, float radius, out int characterId, out Vector3 position)
    {
        characterId = default;
        position = default;
        // Written this way so that NaN, zero and negative radii all return false.
        if (!(radius > 0f))
        {
            return false;
        }

        // `_ids` ascends, so a strict improvement keeps the lowest id on a tie.
        var best = radius * radius;
        var found = false;
        for (var i = 0; i < _ids.Count; i++)
        {
            var id = _ids[i];
            var candidate = _characters[id].State.Position;
            var distance = Vector3.DistanceSquared(from, candidate);
            if (distance < best)
            {
                best = distance;
                characterId = id;
                position = candidate;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Queues an input for the next tick. Commands at or below the last one
    /// already queued are discarded.
    /// </summary>
    public void SubmitInput(int id, in InputCommand command)
    {
        if (!_characters.TryGetValue(id, out var entry))
        {
            return;
        }

        // LastQueuedSequence starts at -1, so sequence 0 is accepted. Duplicates and out-of-order
        // commands are dropped, even if an earlier one was already discarded by overflow.
        if (command.Sequence <= entry.LastQueuedSequence)
        {
            return;
        }

        entry.LastQueuedSequence = command.Sequence;
        entry.Pending.Enqueue(command);

        // On overflow the oldest queued input is dropped, keeping the newest 64.
        if (entry.Pending.Count > MaxQueuedInputs)
        {
            entry.Pending.Dequeue();
        }
    }

    public int InputBacklogOf(int id)
    {
        // Unknown ids report no backlog.
        return _characters.TryGetValue(id, out var entry) ? entry.Backlog : 0;
    }

    /// <summary>
    /// The input the character ran on its most recently simulated tick.
    /// </summary>
    public bool TryGetLastInput(int id, out InputCommand input)
    {
        if (_characters.TryGetValue(id, out var entry))
        {
            input = entry.LastApplied;
            return true;
        }

        input = default;
        return false;
    }

    /// <summary>
    /// Whether any input still queued to run for the character satisfies a
    /// predicate.
    /// </summary>
    public bool AnyInputWaiting(int id, Func<InputCommand, bool> matches)
    {
        if (!_characters.TryGetValue(id, out var entry))
        {
            return false;
        }

        foreach (var input in entry.Pending)
        {
            if (matches(input))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Advances the simulation by one fixed tick.
    /// </summary>
    public void Step()
    {
        for (var i = 0; i < _ids.Count; i++)
        {
            var entry = _characters[_ids[i]];

            // The backlog is recorded before dequeuing, so it counts the input about to run. If
            // one was queued and one is consumed, it reads 1.
            entry.Backlog = entry.Pending.Count;

            if (entry.Pending.Count > 0)
            {
                entry.LastApplied = entry.Pending.Dequeue();
            }
            else
            {
                // Keep the last heading so a late packet does not stop a character.
                const InputButtons OneShotMask = InputButtons.Jump;
                // A repeated input keeps its movement but loses Jump, so a single jump press never
                // fires twice. Its Sequence is unchanged, so snapshots still acknowledge the last
                // real command.
                entry.LastApplied.Buttons &= ~OneShotMask;
            }

            // Each character runs exactly one input per tick, whatever its backlog, with the same
            // fixed step value and player body size.
            entry.State = Movement.Step(entry.State, entry.LastApplied, SimConstants.TickDelta, _collision, BodySize.Player);
        }

        // The tick is incremented after all characters have moved, so a snapshot taken now carries
        // the tick just completed.
        Tick++;
    }

    public SnapshotMessage CreateSnapshot()
    {
        var characters = new CharacterSnapshot[_ids.Count];
        for (var i = 0; i < _ids.Count; i++)
        {
            var entry = _characters[_ids[i]];
            characters[i] = new CharacterSnapshot
            {
                CharacterId = _ids[i],
                State = entry.State,
                LastAppliedSequence = entry.LastApplied.Sequence
            };
        }

        return new SnapshotMessage { Tick = Tick, Characters = characters };
    }

    sealed class Entry
    {
        public CharacterState State;
        public InputCommand LastApplied;
        public int Backlog;
        public readonly Queue<InputCommand> Pending = new();
        public long LastQueuedSequence = -1;
    }
}
