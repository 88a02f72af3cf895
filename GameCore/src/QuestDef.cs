using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// A quest - a name, an entry gate, and a series of steps joined by exit
    /// edges.
    /// </summary>
    /// <remarks>
    /// A step with no exits of its own falls through to the step that follows
    /// it, so a linear quest is just an ordered list of steps with nothing
    /// extra at a join.
    /// </remarks>
    public sealed class QuestDef
    {
        /// <summary>
        /// Steps are kept as given, not copied, and exits and parents are computed once here. A
        /// null array of any kind becomes empty, so no member needs a null check later.
        /// </summary>
        public QuestDef(
            int id,
            string key,
            string name,
            QuestStep[] steps,
            SkillRequirement requires = default,
            int[] prerequisiteQuestIds = null,
            QuestReward[] rewards = null,
            string start = null,
            int[] givers = null)
        {
            Id = id;
            Key = key ?? string.Empty;
            Name = name ?? string.Empty;
            _steps = steps ?? Array.Empty<QuestStep>();
            Requires = requires;
            PrerequisiteQuestIds = prerequisiteQuestIds ?? Array.Empty<int>();
            Rewards = rewards ?? Array.Empty<QuestReward>();
            Start = start ?? string.Empty;
            Givers = givers ?? Array.Empty<int>();

            // One exit list and one parent slot per step, indexed by list position rather than
            // step id.
            _exits = new uint[_steps.Length][];
            _parent = new int[_steps.Length];

            for (var i = 0; i < _steps.Length; i++)
            {
                var declared = _steps[i].Exits;
                // A step that declares no exits falls through to the next step in the list, or to
                // done if it is the last. Three undeclared steps A, B, C therefore give A->B,
                // B->C, C->done.
                _exits[i] = declared.Length != 0
                    ? declared
                    : i + 1 < _steps.Length ? new[] { _steps[i + 1].Id } : OnlyDone;
                _parent[i] = -1;
                // One step with two or more exits marks the whole quest as branching.
                Branches |= _exits[i].Length > 1;
            }

            // First edge found wins: a step's parent is the earliest step
            // whose exits lead to it.
            for (var i = 0; i < _steps.Length; i++)
            {
                var exits = _exits[i];
                for (var e = 0; e < exits.Length; e++)
                {
                    // The first step never gets a parent, so every parent walk ends there. Edges
                    // to done or to unknown ids are skipped, and so are self-loops and edges into
                    // a step that already has a parent. Back edges therefore cannot form a cycle
                    // of parents.
                    if (!TryGetStep(exits[e], out _, out var to) || to == 0 || to == i || _parent[to] >= 0)
                    {
                        continue;
                    }
                    _parent[to] = i;
                }
            }
        }

        /// <summary>1-based, assigned by the registry. 0 = not authored.</summary>
        public int Id { get; }
        public string Key { get; }
        public string Name { get; }
        public string Start { get; }

        /// <summary>
        /// The entity definitions that present this quest, sorted by id - the
        /// quest's givers, derived from what the dialogues do rather than
        /// authored on either side. See <see cref="QuestGivers"/>.
        /// </summary>
        public int[] Givers { get; }

        /// <summary>
        /// A copy of this definition with its givers set. The copy carries the
        /// same id, so every quest the player already holds still names it.
        /// </summary>
        public QuestDef WithGivers(int[] givers)
            => new QuestDef(Id, Key, Name, _steps, Requires, PrerequisiteQuestIds, Rewards, Start, givers);

        /// <summary>Whether the definition at this id presents the quest.</summary>
        public bool IsGivenBy(int entityDefId)
            => entityDefId != 0 && Array.IndexOf(Givers, entityDefId) >= 0;

        public SkillRequirement Requires { get; }
        public int[] PrerequisiteQuestIds { get; }
        public QuestReward[] Rewards { get; }

        /// <summary>
        /// Counts steps only; done is not a step.
        /// </summary>
        public int StepCount => _steps.Length;

        /// <summary>Whether any step has more than one exit.</summary>
        public bool Branches { get; }

        /// <summary>The step at this position in definition order.</summary>
        public QuestStep StepAt(int index) => _steps[index];
        /// <summary>
        /// 0 means the quest has no steps, since 0 is never matched by a real step below.
        /// </summary>
        public uint FirstStepId => _steps.Length == 0 ? 0u : _steps[0].Id;
        /// <summary>
        /// The last step in list order, which on a branching quest need not be the only ending.
        /// </summary>
        public QuestStep LastStep => _steps.Length == 0 ? null : _steps[_steps.Length - 1];

        public bool TryGetStep(uint stepId, out QuestStep step)
            => TryGetStep(stepId, out step, out _);

        /// <summary>
        /// A linear scan, so each lookup costs O(steps). Duplicate ids resolve to the first match.
        /// </summary>
        public bool TryGetStep(uint stepId, out QuestStep step, out int index)
        {
            for (var i = 0; i < _steps.Length; i++)
            {
                if (_steps[i].Id == stepId)
                {
                    step = _steps[i];
                    index = i;
                    return true;
                }
            }
            step = null;
            index = -1;
            return false;
        }

        /// <summary>
        /// By the label source text refers to a step by - see
        /// <see cref="QuestStep.ComputeId"/>.
        /// </summary>
        public bool TryGetStep(string label, out QuestStep step)
            => TryGetStep(QuestStep.ComputeId(label), out step);

        /// <summary>
        /// The step a quest moves to from <c>stepId</c> along its first exit -
        /// <see cref="uint.MaxValue"/> (done) at the end, or for a step this
        /// quest has not got.
        /// </summary>
        public uint StepAfter(uint stepId)
        {
            if (!TryGetStep(stepId, out _, out var i))
            {
                return uint.MaxValue;
            }
            // Every known step has at least one exit, either declared or filled in, so index 0
            // always exists.
            return _exits[i][0];
        }

        /// <summary>
        /// The edges out of a step, in the order the author wrote them. Empty
        /// only for a step this quest has not got - the last step of a quest
        /// is a single edge to done.
        /// </summary>
        public IReadOnlyList<uint> ExitsOf(uint stepId)
        {
            return TryGetStep(stepId, out _, out var i) ? _exits[i] : Array.Empty<uint>();
        }

        /// <summary>
        /// Whether <c>mark</c> is <c>stepId</c> or comes after it - the
        /// "already past that beat" test.
        /// </summary>
        /// <remarks>
        /// This follows each step's parent edge back toward the first step
        /// rather than the list position, because a branch makes the list order
        /// meaningless. A mark that names no step of this quest reads as
        /// nothing having happened rather than everything - a quest can fall
        /// behind its own story, never run ahead of it. An unknown
        /// <c>stepId</c> returns <c>true</c>, so a gate on a beat no longer
        /// named anywhere does not hold a quest back.
        /// </remarks>
        public bool IsAtOrPast(uint mark, uint stepId)
        {
            // Done is past every step.
            if (mark == uint.MaxValue)
            {
                return true;
            }

            // Nothing except done is past done, and done was handled above.
            if (stepId == uint.MaxValue)
            {
                return false;
            }

            if (!TryGetStep(stepId, out _, out var target))
            {
                return true;
            }

            if (!TryGetStep(mark, out _, out var at))
            {
                return false;
            }

            // The hop cap bounds the walk at steps+1 even if the parent links were ever cyclic.
            for (var hop = 0; at >= 0 && hop <= _steps.Length; hop++)
            {
                if (at == target)
                {
                    return true;
                }
                at = _parent[at];
            }
            return false;
        }

        /// <summary>
        /// Whether <c>step</c> lies at or after <c>from</c> (the first step
        /// when <c>from</c> is 0), and before <paramref name="through"/> when
        /// that bound is given. On a tree this confines the answer to the
        /// branch the bounds are on.
        /// </summary>
        public bool IsWithin(uint step, uint from, uint through)
        {
            if (step == 0u || step == uint.MaxValue || !TryGetStep(step, out _))
            {
                return false;
            }

            // Example: on A->B->C with from = 0 and through = C, A and B are within, C is within
            // because it equals the bound, and nothing past C is.
            var start = from != 0u ? from : FirstStepId;
            if (!IsAtOrPast(step, start))
            {
                return false;
            }
            // The bound is exclusive for steps past it but inclusive for the bound itself.
            return through == 0u || step == through || !IsAtOrPast(step, through);
        }

        /// <summary>
        /// Resolves an exit taken from a step to the step it moves the quest
        /// on to. <c>exit = 0</c> is a step's only way forward and only
        /// resolves on a step with exactly one - a fork has to be chosen by
        /// name, and guessing one is how a quest advances somewhere the author
        /// did not write.
        /// </summary>
        public bool TryGetNext(uint stepId, uint exit, out uint next)
        {
            next = 0u;
            if (!TryGetStep(stepId, out _, out var i))
            {
                return false;
            }

            var exits = _exits[i];
            if (exit == 0u)
            {
                // A fork has no default exit, and the last step's single exit to done does resolve
                // here.
                if (exits.Length != 1)
                {
                    return false;
                }
                next = exits[0];
                return true;
            }

            for (var e = 0; e < exits.Length; e++)
            {
                if (exits[e] == exit)
                {
                    // Only an exit this step actually declares is accepted, even if it names done.
                    next = exit;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// How many parent edges a step sits from the first step - -1 for a
        /// step this definition has not got.
        /// </summary>
        public int DepthOf(uint stepId)
        {
            if (!TryGetStep(stepId, out _, out var i))
            {
                return -1;
            }
            var depth = 0;
            // The cap keeps the count finite; on a well-formed tree the depth is below the step
            // count.
            for (var hops = 0; _parent[i] >= 0 && hops < _steps.Length; hops++, i = _parent[i])
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// The steps from the first one to <c>stepId</c> along its parent
        /// edges, in quest order. <see cref="uint.MaxValue"/> reads as the
        /// trunk alone; a step this definition has not got leaves
        /// <c>into</c> empty.
        /// </summary>
        public void CopyRouteTo(uint stepId, List<QuestStep> into)
        {
            into.Clear();
            if (stepId == uint.MaxValue)
            {
                CopyTrunkTo(into);
                return;
            }

            if (!TryGetStep(stepId, out _, out var i))
            {
                return;
            }
            // The step is added before its parents, so the list runs backwards until it is
            // reversed.
            for (var hops = 0; i >= 0 && hops <= _steps.Length; hops++, i = _parent[i])
            {
                into.Add(_steps[i]);
            }
            // Walked from the step back to the start, then written in quest order.
            into.Reverse();
        }

        /// <summary>
        /// The steps from the first one for as long as each has a single exit
        /// to another step. <c>into</c> is cleared and filled in quest order.
        /// On a linear quest this is every step; on a branching one it stops
        /// at the first fork.
        /// </summary>
        public void CopyTrunkTo(List<QuestStep> into)
        {
            into.Clear();
            var i = _steps.Length > 0 ? 0 : -1;
            for (var hops = 0; i >= 0 && hops < _steps.Length; hops++)
            {
                into.Add(_steps[i]);
                var exits = _exits[i];
                // Stops at a fork, at done, or at an exit naming an unknown step. Because out i is
                // written on the failed lookup as well, the loop relies on the break rather than
                // on i.
                if (exits.Length != 1 || !TryGetStep(exits[0], out _, out i))
                {
                    break;
                }
            }
        }

        // The exit of a last step that declares none: done.
        private static readonly uint[] OnlyDone = { uint.MaxValue };

        private readonly QuestStep[] _steps;
        private readonly uint[][] _exits;
        private readonly int[] _parent;
    }
}
