using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// Walks one creature to where it is going: plans a route over the <see cref="NavGrid"/> with a bounded
/// A* search (spread over ticks when the world's budget runs out), straightens it, hands out the next
/// point to steer at, and stands the creature back while another one passes.
/// </summary>
public sealed class PathFollower
{
    /// <summary>Most nodes one search expands before it settles for the nearest it found.</summary>
    private const int MaxNodes = 8192;

    /// <summary>How many route points ahead a straight walk is tried when the route is straightened.</summary>
    private const int Lookahead = 16;

    /// <summary>How long a creature gives way before it goes on regardless (20 Hz, 1 s).</summary>
    private const int MostWaitTicks = 20;

    /// <summary>The four sides first, then the corners, which are walked only where both sides are.</summary>
    private static readonly (int X, int Z)[] Neighbours =
        { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

    private struct Node
    {
        public int X, Z, Parent;
        public float Floor, Cost;
        public bool Smooth, Closed;
    }

    private readonly Navigation _navigation;
    private readonly BodySize _body;

    // The route walked: waypoints with their floors, the one steered at, and what the search said of it.
    private readonly List<Vector3> _route = new();
    private int _next;
    private bool _hasRoute;
    private bool _noPath;
    private Vector3 _goal;

    // The search under way, carried from tick to tick until it has an answer.
    private bool _searching;
    private readonly List<Node> _nodes = new();
    private readonly Dictionary<long, int> _index = new();
    private readonly PriorityQueue<int, float> _open = new();
    private Vector3 _start;
    private Vector3 _searchGoal;
    private float _goalFloor;
    private float _stride;
    private NavBounds _bounds;
    private int _best;

    private int _waited;

    public PathFollower(Navigation navigation, BodySize body)
    {
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _body = body;
    }

    /// <summary>What the last plan came to; <see cref="NavResult.Deferred"/> while a search waits for budget.</summary>
    internal NavResult Result { get; private set; } = NavResult.NoPath;

    /// <summary>Standing back this tick to let another creature through.</summary>
    public bool Waiting { get; private set; }

    /// <summary>The route walked only reaches part-way to the goal.</summary>
    public bool RouteFallsShort { get; private set; }

    /// <summary>
    /// The point to steer at next on the way from where <paramref name="state"/> stands to
    /// <paramref name="goal"/>, staying inside <paramref name="bounds"/>: a waypoint, or the goal itself.
    /// False when there is no way nearer.
    /// </summary>
    public bool TryAim(in CharacterState state, Vector3 goal, float stepPerTick, NavBounds bounds, out Vector3 aim)
    {
        Vector3 position = state.Position;
        aim = goal;
        Waiting = false;

        // In the water there is no floor to plan over: it swims straight.
        if (state.Swimming)
        {
            Reset();
            return true;
        }

        // A goal that has moved far, for how far off it is, is planned for afresh.
        float replan = MathF.Max(1f, 0.25f * Flat(goal - position));
        if (_searching ? Flat(goal - _searchGoal) > replan : (!_hasRoute && !_noPath) || Flat(goal - _goal) > replan)
            BeginSearch(position, goal, stepPerTick, bounds);

        if (_searching)
        {
            Result = Search();
            if (Result != NavResult.Deferred) Finish();
        }

        if (_noPath) return false;

        if (_hasRoute)
        {
            // A waypoint within this tick's stride, or gone past along its leg, is done with.
            float near = MathF.Max(stepPerTick, 0.1f);
            while (_next < _route.Count && (Flat(_route[_next] - position) <= near || IsPast(_next, position))) _next++;

            // At the end of a route that falls short there is no nearer to go.
            if (_next >= _route.Count && RouteFallsShort) return false;
            if (_next < _route.Count - 1 || (_next == _route.Count - 1 && RouteFallsShort)) aim = _route[_next];
        }

        GiveWay(position, aim);
        return true;
    }

    /// <summary>Whether a creature is beyond waypoint <paramref name="index"/>, seen along the leg that leads to it.</summary>
    private bool IsPast(int index, Vector3 position)
    {
        Vector3 from = index == 0 ? _start : _route[index - 1], to = _route[index];
        return (to.X - from.X) * (position.X - to.X) + (to.Z - from.Z) * (position.Z - to.Z) > 0f;
    }

    /// <summary>Forgets the route and any search, for a creature whose goal has changed.</summary>
    public void Reset()
    {
        _route.Clear();
        _next = 0;
        _hasRoute = false;
        _noPath = false;
        _searching = false;
        RouteFallsShort = false;
        Waiting = false;
        _waited = 0;
    }

    /// <summary>Whether this body can stand at (<paramref name="x"/>, <paramref name="z"/>) on the floor nearest under <paramref name="nearY"/>.</summary>
    public bool CanStand(float x, float z, float nearY)
    {
        var collision = _navigation.Collision;
        return NavGrid.IsStandable(collision, in _body, x, z, collision.SupportHeightAt(x, z, nearY));
    }

    /// <summary>Whether this body can walk straight from one point to another.</summary>
    public bool CanWalk(Vector3 from, Vector3 to, float narrowest) => _navigation.IsWalkableLine(_body, from, to, narrowest);

    /// <summary>
    /// Waits while a creature that moved earlier this tick stands in the way ahead, for at most
    /// <see cref="MostWaitTicks"/>, and claims the cell this one stands in.
    /// </summary>
    private void GiveWay(Vector3 position, Vector3 aim)
    {
        int cellX = NavGrid.CellOf(position.X), cellZ = NavGrid.CellOf(position.Z);
        float dx = aim.X - position.X, dz = aim.Z - position.Z;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        bool blocked = false;
        for (float d = NavGrid.CellSize; length > 1e-4f && d <= _body.Radius + NavGrid.CellSize && !blocked; d += NavGrid.CellSize)
        {
            int aheadX = NavGrid.CellOf(position.X + dx / length * d), aheadZ = NavGrid.CellOf(position.Z + dz / length * d);
            blocked = (aheadX != cellX || aheadZ != cellZ) && _navigation.IsClaimedByOther(aheadX, aheadZ, this);
        }

        // Once it has waited its longest it goes on while the way stays blocked.
        Waiting = blocked && _waited < MostWaitTicks;
        _waited = blocked ? Math.Min(_waited + 1, MostWaitTicks) : 0;
        _navigation.Claim(cellX, cellZ, this);
    }

    private void BeginSearch(Vector3 position, Vector3 goal, float stride, NavBounds bounds)
    {
        _nodes.Clear();
        _index.Clear();
        _open.Clear();
        _searching = true;
        _noPath = false;
        _start = position;
        _searchGoal = goal;
        _stride = stride;
        _bounds = bounds;
        _best = 0;

        var collision = _navigation.Collision;
        _goalFloor = collision.SupportHeightAt(goal.X, goal.Z, goal.Y);
        int x = NavGrid.CellOf(position.X), z = NavGrid.CellOf(position.Z);
        float floor = collision.SupportHeightAt(NavGrid.CentreOf(x), NavGrid.CentreOf(z),
            collision.SupportHeightAt(position.X, position.Z, position.Y));
        Open(x, z, floor, NavGrid.IsSmooth(collision, NavGrid.CentreOf(x), NavGrid.CentreOf(z), floor), -1, 0f);
    }

    /// <summary>
    /// Runs the search on while the tick's budget lasts: the goal reached, the nearest node to it when
    /// the reachable ground (or the node cap) runs out, nothing when none is nearer than the start.
    /// </summary>
    private NavResult Search()
    {
        Span<bool> sides = stackalloc bool[4];
        while (_open.TryPeek(out int n, out _))
        {
            if (_nodes[n].Closed) { _open.Dequeue(); continue; }
            if (!_navigation.TrySpend()) return NavResult.Deferred;
            _open.Dequeue();

            Node node = _nodes[n];
            node.Closed = true;
            _nodes[n] = node;

            if (IsGoal(in node)) { _best = n; return NavResult.Reached; }
            if (Remaining(in node) < Remaining(_nodes[_best])) _best = n;
            if (_nodes.Count >= MaxNodes) break;

            sides.Clear();
            for (int k = 0; k < Neighbours.Length; k++)
            {
                var (dx, dz) = Neighbours[k];
                int x = node.X + dx, z = node.Z + dz;
                if (!_bounds.Contains(NavGrid.CentreOf(x), NavGrid.CentreOf(z))) continue;
                // A diagonal only where both sides of the corner it cuts can be walked.
                if (k >= 4 && !(sides[dx > 0 ? 0 : 1] && sides[dz > 0 ? 2 : 3])) continue;
                if (!_navigation.TryStep(in _body, node.X, node.Z, node.Floor, node.Smooth, x, z, _stride,
                        out float floor, out bool smooth))
                    continue;
                if (k < 4) sides[k] = true;

                float cost = node.Cost + (dx != 0 && dz != 0 ? 1.4142135f : 1f) * NavGrid.CellSize;
                if (_index.TryGetValue(SpawnPlaces.Key(x, z, floor), out int m))
                {
                    Node known = _nodes[m];
                    if (known.Closed || cost >= known.Cost) continue;
                    known.Cost = cost;
                    known.Parent = n;
                    _nodes[m] = known;
                    _open.Enqueue(m, cost + Remaining(in known));
                }
                else
                {
                    Open(x, z, floor, smooth, n, cost);
                }
            }
        }

        return _best == 0 ? NavResult.NoPath : NavResult.Partial;
    }

    private void Open(int x, int z, float floor, bool smooth, int parent, float cost)
    {
        var node = new Node { X = x, Z = z, Floor = floor, Smooth = smooth, Parent = parent, Cost = cost };
        _index[SpawnPlaces.Key(x, z, floor)] = _nodes.Count;
        _nodes.Add(node);
        _open.Enqueue(_nodes.Count - 1, cost + Remaining(in node));
    }

    /// <summary>Flat distance from a node's centre to the goal: the search's estimate of what is left.</summary>
    private float Remaining(in Node node) =>
        Flat(new Vector3(NavGrid.CentreOf(node.X) - _searchGoal.X, 0f, NavGrid.CentreOf(node.Z) - _searchGoal.Z));

    /// <summary>Near enough the goal for the body to stand on it, on its floor.</summary>
    private bool IsGoal(in Node node) =>
        Remaining(in node) <= MathF.Max(_body.Radius, NavGrid.CellSize * 0.75f)
        && MathF.Abs(node.Floor - _goalFloor) <= SimConstants.StepHeight;

    /// <summary>Turns the search's answer into the route: the cells back from the end, straightened.</summary>
    private void Finish()
    {
        _searching = false;
        _goal = _searchGoal;
        _route.Clear();
        _next = 0;
        _noPath = Result == NavResult.NoPath;
        _hasRoute = !_noPath;
        RouteFallsShort = Result == NavResult.Partial;
        if (_noPath) return;

        var cells = new List<Vector3>();
        for (int n = _best; n > 0; n = _nodes[n].Parent)
        {
            Node node = _nodes[n];
            cells.Add(new Vector3(NavGrid.CentreOf(node.X), node.Floor, NavGrid.CentreOf(node.Z)));
        }

        cells.Reverse();
        if (Result == NavResult.Reached)
        {
            if (cells.Count > 0) cells.RemoveAt(cells.Count - 1);
            cells.Add(_searchGoal);
        }

        // Each leg runs to the farthest point ahead that can be walked to straight.
        Vector3 from = _start;
        for (int i = 0; i < cells.Count;)
        {
            int far = i;
            for (int j = Math.Min(cells.Count - 1, i + Lookahead); j > i; j--)
            {
                if (_navigation.IsWalkableLine(_body, from, cells[j], _stride)) { far = j; break; }
            }

            _route.Add(cells[far]);
            from = cells[far];
            i = far + 1;
        }
    }

    private static float Flat(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);
}
