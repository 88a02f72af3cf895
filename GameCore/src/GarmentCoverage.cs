using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Whether a body triangle is worn without its surface being painted twice.
    /// </summary>
    /// <remarks>
    /// Where a garment mesh and the body mesh under it coincide, the two
    /// materials fight for the same pixels. Hiding is decided from geometry
    /// alone, per triangle: a triangle is hidden only when all three corners
    /// are covered and the garment is also found over its centre.
    ///
    /// The ray along the normal is the common case; the short ray against it
    /// is the tolerance for a garment authored slightly inside the body.
    /// </remarks>
    public static class GarmentCoverage
    {
        /// <summary>Metres along a body normal searched for the garment.</summary>
        public const float Reach = 0.25f;

        /// <summary>
        /// How far the garment may sit behind the body's surface, against its
        /// outward normal, and still count as covering it.
        /// </summary>
        public const float Tolerance = 0.03f;

        /// <summary>
        /// The weld distance, in metres. Generated meshes are split at seams, so
        /// one point is often several vertices sharing a position.
        /// </summary>
        public const float WeldDistance = 0.0005f;

        /// <summary>
        /// One bit per triangle, in the body mesh's own order: whether each
        /// triangle is covered.
        /// </summary>
        public static bool[] HiddenTriangles(
            Vector3[] bodyVertices,
            Vector3[] bodyNormals,
            int[] bodyTriangles,
            Vector3[] garmentVertices,
            int[] garmentTriangles)
        {
            // A null for any array is rejected before work starts.
            if (bodyVertices == null || bodyNormals == null || bodyTriangles == null
                || garmentVertices == null || garmentTriangles == null)
            {
                throw new ArgumentNullException();
            }
            if (bodyNormals.Length != bodyVertices.Length)
            {
                throw new ArgumentException("One normal per body vertex.", nameof(bodyNormals));
            }

            // Any trailing one or two indices beyond a whole triangle are ignored.
            var triangleCount = bodyTriangles.Length / 3;
            var hidden = new bool[triangleCount];

            // Triangles share most of their corners, and ray tracing is most
            // of the cost: compute each vertex once.
            var cache = new byte[bodyVertices.Length]; // 0 unknown, 1 no, 2 yes.

            // A triangle is left shown as soon as one corner is uncovered; || stops early, so
            // later corners are not traced.
            for (var t = 0; t < triangleCount; t++)
            {
                var a = bodyTriangles[t * 3];
                var b = bodyTriangles[t * 3 + 1];
                var c = bodyTriangles[t * 3 + 2];

                if (!CornerCovered(a, bodyVertices, bodyNormals, garmentVertices, garmentTriangles, cache) ||
                    !CornerCovered(b, bodyVertices, bodyNormals, garmentVertices, garmentTriangles, cache) ||
                    !CornerCovered(c, bodyVertices, bodyNormals, garmentVertices, garmentTriangles, cache))
                {
                    continue;
                }

                // All three corners are worn; the centre is checked too, along
                // the averaged corner normal, or the face normal if those cancel.
                var centre = (bodyVertices[a] + bodyVertices[b] + bodyVertices[c]) / 3f;
                // Normals are summed, not averaged; the length does not matter because the result
                // is normalised before use.
                var normal = bodyNormals[a] + bodyNormals[b] + bodyNormals[c];
                // Opposing corner normals can cancel, for example on a thin fold.
                if (normal.LengthSquared() < 1e-12f)
                {
                    normal = Vector3.Cross(bodyVertices[b] - bodyVertices[a], bodyVertices[c] - bodyVertices[a]);
                    // A degenerate triangle has no direction to cast along and stays shown.
                    if (normal.LengthSquared() < 1e-12f)
                    {
                        continue;
                    }
                }

                hidden[t] = IsCovered(centre, Vector3.Normalize(normal), garmentVertices, garmentTriangles);
            }

            return hidden;
        }

        private static bool CornerCovered(
            int index, Vector3[] vertices, Vector3[] normals,
            Vector3[] garmentVertices, int[] garmentTriangles, byte[] cache)
        {
            // Each vertex is traced at most once for the whole mesh, however many triangles share
            // it.
            if (cache[index] == 0)
            {
                var covered = IsCovered(vertices[index], normals[index], garmentVertices, garmentTriangles);
                cache[index] = covered ? (byte)2 : (byte)1;
            }
            return cache[index] == 2;
        }

        /// <summary>
        /// Whether the garment is over the point: first along the direction the
        /// body is facing, failing that back along it within the tolerance.
        /// </summary>
        /// <seealso cref="Tolerance"/>
        public static bool IsCovered(Vector3 point, Vector3 normal, Vector3[] garmentVertices, int[] garmentTriangles)
        {
            // A zero normal gives no direction, so the point counts as uncovered.
            if (normal.LengthSquared() < 1e-12f) return false;

            if (RayHitsAny(point, normal, Reach, garmentVertices, garmentTriangles)) return true;
            // The backward ray only reaches Tolerance (0.03 m) rather than Reach (0.25 m), so a
            // garment well inside the body is not counted.
            return RayHitsAny(point, -normal, Tolerance, garmentVertices, garmentTriangles);
        }

        /// <summary>Whether the ray meets any triangle within <paramref name="maxDistance"/>.</summary>
        public static bool RayHitsAny(
            Vector3 origin, Vector3 direction, float maxDistance,
            Vector3[] vertices, int[] triangles)
        {
            // Stepping in threes skips a trailing partial triangle.
            for (var t = 0; t + 2 < triangles.Length; t += 3)
            {
                var v0 = vertices[triangles[t]];
                var edge1 = vertices[triangles[t + 1]] - v0;
                var edge2 = vertices[triangles[t + 2]] - v0;

                var h = Vector3.Cross(direction, edge2);
                var det = Vector3.Dot(edge1, h);

                // Either winding counts; only a ray parallel to the triangle is skipped.
                if (det > -1e-9f && det < 1e-9f) continue;

                // u and v are barycentric coordinates; the hit lies inside the triangle only when
                // u ≥ 0, v ≥ 0 and u + v ≤ 1.
                var inv = 1f / det;
                var offset = origin - v0;
                var u = Vector3.Dot(offset, h) * inv;
                if (u < 0f || u > 1f) continue;

                var q = Vector3.Cross(offset, edge1);
                var v = Vector3.Dot(direction, q) * inv;
                if (v < 0f || u + v > 1f) continue;

                // Distance along the ray, in metres when the direction has unit length.
                var distance = Vector3.Dot(edge2, q) * inv;

                // Strictly above zero, or a vertex resting exactly in the mesh
                // would count as covered by itself.
                if (distance > 1e-6f && distance <= maxDistance) return true;
            }
            return false;
        }

        /// <summary>
        /// How far along <paramref name="from"/>→<paramref name="to"/>, sampled
        /// every <paramref name="step"/> metres, the garment stays over the
        /// segment: the last covered sample before the first uncovered one.
        /// </summary>
        /// <remarks>
        /// The normal at each sample is blended between the two end normals.
        /// </remarks>
        public static float CoveredLengthAlong(
            Vector3 from, Vector3 fromNormal, Vector3 to, Vector3 toNormal,
            Vector3[] garmentVertices, int[] garmentTriangles, float step)
        {
            if (step <= 0f) throw new ArgumentOutOfRangeException(nameof(step));

            var span = to - from;
            // Below one micrometre the segment has no length to sample.
            var span_length = span.Length();
            if (span_length < 1e-6f) return 0f;

            var direction = span / span_length;
            var covered = 0f;

            // Samples fall at 0, step, 2·step, and so on; the end point is hit only when the
            // length is a whole multiple of the step. A 1 m span with a 0.3 m step samples 0, 0.3,
            // 0.6 and 0.9.
            for (var s = 0f; s <= span_length; s += step)
            {
                var across = s / span_length;
                // Linear blend: at across = 0.5 the normal is half of each end normal.
                var normal = fromNormal * (1f - across) + toNormal * across;
                // Opposed end normals cancel midway, which stops the walk there.
                if (normal.LengthSquared() < 1e-12f) break;

                if (!IsCovered(from + direction * s, Vector3.Normalize(normal), garmentVertices, garmentTriangles))
                {
                    break;
                }
                // The sample's distance, not a running sum, so the result never exceeds the span.
                covered = s;
            }
            return covered;
        }

        /// <summary>
        /// The smallest vertex index at each position.
        /// </summary>
        /// <seealso cref="WeldDistance"/>
        public static int[] Weld(Vector3[] vertices, float distance)
        {
            var count = vertices.Length;
            var ordered = new int[count];
            for (var i = 0; i < count; i++) ordered[i] = i;

            // Sorting by X lets each vertex look back only until X differs by more than the weld
            // distance.
            Array.Sort(ordered, (a, b) => vertices[a].X.CompareTo(vertices[b].X));

            var representative = new int[count];
            var squared = distance * distance;

            for (var k = 0; k < count; k++)
            {
                var index = ordered[k];
                representative[index] = index;

                // Scans earlier vertices in X order and keeps the first one within distance.
                for (var p = k - 1; p >= 0; p--)
                {
                    var candidate = ordered[p];
                    if (vertices[index].X - vertices[candidate].X > distance) break;

                    // A candidate already carries its own representative, so the
                    // weld only asks whether it is at this position too.
                    if (Vector3.DistanceSquared(vertices[index], vertices[candidate]) <= squared)
                    {
                        // Chains through the candidate's representative, so every vertex at one
                        // position ends up with the same index.
                        representative[index] = representative[candidate];
                        break;
                    }
                }
            }
            return representative;
        }

        /// <summary>
        /// Every edge bordered by exactly one triangle, grouped into connected
        /// loops, by welded position rather than by index: two triangles meeting
        /// at a seam carry the same position at different indices, and counting
        /// by index would report both edges open.
        /// </summary>
        public static List<int[]> OpenEdgeLoops(Vector3[] vertices, int[] triangles, float weldDistance)
        {
            // Edges are keyed by representative indices so split seam vertices count as one point.
            var representative = Weld(vertices, weldDistance);
            var faces = new Dictionary<(int, int), int>();

            for (var t = 0; t + 2 < triangles.Length; t += 3)
            {
                CountEdge(faces, representative[triangles[t]], representative[triangles[t + 1]]);
                CountEdge(faces, representative[triangles[t + 1]], representative[triangles[t + 2]]);
                CountEdge(faces, representative[triangles[t + 2]], representative[triangles[t]]);
            }

            var open = new Dictionary<int, List<int>>();
            foreach (var edge in faces)
            {
                if (edge.Value != 1) continue;
                // Each open edge is linked both ways, giving an undirected graph of open edges.
                Link(open, edge.Key.Item1, edge.Key.Item2);
                Link(open, edge.Key.Item2, edge.Key.Item1);
            }

            var loops = new List<int[]>();
            var visited = new HashSet<int>();

            foreach (var start in open.Keys)
            {
                // A vertex already reached from an earlier start belongs to that loop.
                if (!visited.Add(start)) continue;

                var loop = new List<int> { start };
                var stack = new Stack<int>();
                stack.Push(start);

                // Depth-first search, so a loop lists connected vertices but not necessarily in
                // order round the boundary.
                while (stack.Count > 0)
                {
                    var at = stack.Pop();
                    foreach (var next in open[at])
                    {
                        if (!visited.Add(next)) continue;
                        loop.Add(next);
                        stack.Push(next);
                    }
                }

                loops.Add(loop.ToArray());
            }

            return loops;
        }

        private static void CountEdge(Dictionary<(int, int), int> faces, int a, int b)
        {
            // An edge collapsed by welding joins a point to itself and is not counted.
            if (a == b) return;
            // Ordered key, so both windings of an edge count toward the same entry.
            var key = a < b ? (a, b) : (b, a);
            faces.TryGetValue(key, out var count);
            faces[key] = count + 1;
        }

        private static void Link(Dictionary<int, List<int>> open, int from, int to)
        {
            if (!open.TryGetValue(from, out var edges))
            {
                edges = new List<int>();
                open.Add(from, edges);
            }
            edges.Add(to);
        }
    }
}
