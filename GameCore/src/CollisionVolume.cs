using System;
using System.Numerics;

namespace GameCore;

/// <summary>
/// A static collision body of fixed size: <see cref="CollisionVolume.Center"/> is the middle of the
/// volume and <see cref="CollisionVolume.HalfY"/> extends from there both up and down.
/// </summary>
/// <remarks>
/// <para>
/// <b>Footprint</b> (the XZ shape) is what blocks movement; <see cref="CollisionVolume.BottomY"/> and
/// <see cref="CollisionVolume.TopY"/> only describe how tall that footprint is. The two are deliberately
/// separate: a character walking over a two-metre boulder is standing <i>on</i> it, not inside it, even
/// though the boulder's footprint covers the character's feet.
/// </para>
/// </remarks>
public struct CollisionVolume
{
    /// <summary>
    /// The most vertices a <see cref="VolumeShape.Prism"/> footprint may have.
    /// </summary>
    public const int MaxFootprintVertices = 16;

    /// <summary>
    /// The most nodes a <see cref="VolumeShape.River"/> centerline may have.
    /// </summary>
    public const int MaxRiverNodes = 256;

    /// <summary>
    /// The XZ shape the volume presents to movement. <see cref="VolumeShape.Prism"/> uses
    /// <see cref="CollisionVolume.Footprint"/>; every other shape ignores it.
    /// </summary>
    public VolumeShape Shape;

    /// <summary>
    /// The middle of the volume: X and Z are the center of the footprint, and Y lies halfway between
    /// <see cref="CollisionVolume.BottomY"/> and <see cref="CollisionVolume.TopY"/>.
    /// </summary>
    public Vector3 Center;

    /// <summary>
    /// Half of <see cref="VolumeShape.Cuboid"/>'s X extent, or the radius of a
    /// <see cref="VolumeShape.Cylinder"/> or of the circle around a <see cref="VolumeShape.River"/>.
    /// </summary>
    public float HalfX;

    /// <summary>
    /// Half the volume's full height: <see cref="CollisionVolume.BottomY"/> and
    /// <see cref="CollisionVolume.TopY"/> lie this far below and above <see cref="CollisionVolume.Center"/>.
    /// </summary>
    public float HalfY;

    /// <summary>
    /// Half of <see cref="VolumeShape.Cuboid"/>'s Z extent, or a <see cref="VolumeShape.River"/>'s depth
    /// below its surface; ignored by <see cref="VolumeShape.Cylinder"/>.
    /// </summary>
    public float HalfZ;

    /// <summary>
    /// Rotation of a <see cref="VolumeShape.Cuboid"/> about world Y, counter-clockwise viewed from
    /// above (+X toward -Z); ignored by every other shape.
    /// </summary>
    public float YawRadians;

    /// <summary>
    /// The convex footprint of a <see cref="VolumeShape.Prism"/>, counter-clockwise viewed from above,
    /// with its vertices relative to <see cref="CollisionVolume.Center"/>.
    /// </summary>
    public Vector2[]? Footprint;

    /// <summary>
    /// The centerline of a <see cref="VolumeShape.River"/>, in order from one end to the other.
    /// </summary>
    public RiverNode[]? Nodes;

    /// <summary>
    /// Builds one river from its centerline nodes and the depth of water below its surface.
    /// </summary>
    public static CollisionVolume River(RiverNode[] nodes, float depth)
    {
        if (nodes == null || nodes.Length < 2)
        {
            throw new ArgumentException("A river needs at least two nodes.", nameof(nodes));
        }

        if (nodes.Length > MaxRiverNodes)
        {
            throw new ArgumentException($"A river may have at most {MaxRiverNodes} nodes.", nameof(nodes));
        }

        // Written as a negated comparison so that a NaN depth is rejected along with zero and
        // negative depths.
        if (!(depth > 0f))
        {
            throw new ArgumentException("A river needs a depth below its surface.", nameof(depth));
        }

        float minX = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float minZ = float.PositiveInfinity;
        float maxZ = float.NegativeInfinity;
        float maxSurface = float.NegativeInfinity;
        float minSurface = float.PositiveInfinity;
        for (int i = 0; i < nodes.Length; i++)
        {
            RiverNode node = nodes[i];
            if (!node.IsValid)
            {
                throw new ArgumentException($"River node {i} is not valid: {node}.", nameof(nodes));
            }

            minX = MathF.Min(minX, node.X - node.HalfWidth);
            maxX = MathF.Max(maxX, node.X + node.HalfWidth);
            minZ = MathF.Min(minZ, node.Z - node.HalfWidth);
            maxZ = MathF.Max(maxZ, node.Z + node.HalfWidth);
            maxSurface = MathF.Max(maxSurface, node.SurfaceY);
            minSurface = MathF.Min(minSurface, node.SurfaceY);
        }

        // The center is the middle of the box around every node's width, not the mean of the
        // nodes. That gives one circle that TryGetSurface can use to reject far points before
        // walking the spans.
        float centerX = (minX + maxX) * 0.5f;
        float centerZ = (minZ + maxZ) * 0.5f;
        float radius = 0f;
        for (int i = 0; i < nodes.Length; i++)
        {
            float dx = nodes[i].X - centerX;
            float dz = nodes[i].Z - centerZ;
            // The radius reaches the far side of each node's width. For example, a node 6 from the
            // center with half-width 2 needs a radius of 8. Points between nodes lie inside the
            // circle for the same reason, as long as every span stays within its end nodes'
            // widths.
            radius = MathF.Max(radius, MathF.Sqrt(dx * dx + dz * dz) + nodes[i].HalfWidth);
        }

        // The water column runs from the highest surface down to the lowest surface minus the
        // depth. Every point of the river therefore fits inside BottomY and TopY.
        float topY = maxSurface;
        float bottomY = minSurface - depth;
        return new CollisionVolume
        {
            Shape = VolumeShape.River,
            Center = new Vector3(centerX, (topY + bottomY) * 0.5f, centerZ),
            HalfX = radius,
            HalfY = (topY - bottomY) * 0.5f,
            HalfZ = depth,
            YawRadians = 0f,
            Nodes = nodes,
        };
    }

    /// <summary>
    /// The surface height at an XZ point. A river's surface is interpolated along the nearest span whose
    /// width covers the point; every other shape reports its top face wherever its footprint holds the point.
    /// </summary>
    public bool TryGetSurface(float x, float z, out float surfaceY)
    {
        if (Shape != VolumeShape.River)
        {
            surfaceY = TopY;
            return ContainsPoint(x, z);
        }

        surfaceY = 0f;
        float dx = x - Center.X;
        float dz = z - Center.Z;
        // Quick reject: a point outside the bounding circle cannot be within any span's width.
        if (dx * dx + dz * dz > HalfX * HalfX)
        {
            return false;
        }

        bool found = false;
        float nearest = float.PositiveInfinity;
        for (int i = 0; i + 1 < Nodes!.Length; i++)
        {
            RiverNode start = Nodes[i];
            RiverNode end = Nodes[i + 1];
            float spanX = end.X - start.X;
            float spanZ = end.Z - start.Z;
            float lengthSquared = spanX * spanX + spanZ * spanZ;
            // A span of zero length would divide by zero, so it is treated as a single point at
            // its start node.
            float t = lengthSquared > 0f ? ((x - start.X) * spanX + (z - start.Z) * spanZ) / lengthSquared : 0f;
            // Clamping t keeps the projection on the span. Past either end, the distance is
            // measured to that end node.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            float offsetX = x - (start.X + spanX * t);
            float offsetZ = z - (start.Z + spanZ * t);
            float distanceSquared = offsetX * offsetX + offsetZ * offsetZ;
            // Width and surface both vary linearly along the span. At t = 0.5, with half-widths 2
            // and 4, the half-width is 3.
            float halfWidth = start.HalfWidth + (end.HalfWidth - start.HalfWidth) * t;
            // Where spans overlap, such as at a bend, the span whose centerline is nearest decides
            // the surface height. A tie keeps the earlier span.
            if (distanceSquared <= halfWidth * halfWidth && distanceSquared < nearest)
            {
                nearest = distanceSquared;
                surfaceY = start.SurfaceY + (end.SurfaceY - start.SurfaceY) * t;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// The top and bottom of the water at an XZ point: a river reaches <see cref="HalfZ"/> below its
    /// surface, any other shape down to <see cref="BottomY"/>.
    /// </summary>
    public bool TryGetWaterColumn(float x, float z, out float top, out float bottom)
    {
        if (!TryGetSurface(x, z, out top))
        {
            bottom = 0f;
            return false;
        }

        // Only a river has water of a fixed depth below a sloping surface. Every other shape holds
        // water down to its bottom face.
        bottom = Shape == VolumeShape.River ? top - HalfZ : BottomY;
        return true;
    }

    /// <summary>
    /// The horizontal area of the footprint. A prism's comes from the shoelace formula and is always
    /// positive, whatever the winding; a river's is the length of each span times its mean width.
    /// </summary>
    public float FootprintArea
    {
        get
        {
            switch (Shape)
            {
                case VolumeShape.Cylinder:
                    return MathF.PI * HalfX * HalfX;
                case VolumeShape.Prism:
                    float twiceArea = 0f;
                    for (int i = 0; i < Footprint!.Length; i++)
                    {
                        Vector2 a = Footprint[i];
                        // The last vertex wraps around to the first, which closes the polygon.
                        Vector2 b = Footprint[i + 1 == Footprint.Length ? 0 : i + 1];
                        twiceArea += a.X * b.Y - b.X * a.Y;
                    }

                    // The sum is twice the signed area: positive for counter-clockwise winding,
                    // negative for clockwise.
                    return MathF.Abs(twiceArea) * 0.5f;
                case VolumeShape.River:
                    float area = 0f;
                    for (int i = 0; i + 1 < Nodes!.Length; i++)
                    {
                        float dx = Nodes[i + 1].X - Nodes[i].X;
                        float dz = Nodes[i + 1].Z - Nodes[i].Z;
                        // The sum of the two half-widths is the span's mean full width. For
                        // example, a span of length 10 with half-widths 1 and 3 contributes 10 × 4
                        // = 40.
                        area += MathF.Sqrt(dx * dx + dz * dz)
                            * (Nodes[i].HalfWidth + Nodes[i + 1].HalfWidth);
                    }

                    return area;
                default:
                    // Cuboid: the full extents multiplied, (2·HalfX)(2·HalfZ). Yaw does not change
                    // the area.
                    return 4f * HalfX * HalfZ;
            }
        }
    }

    /// <summary>
    /// World-space Y of the bottom face.
    /// </summary>
    public float BottomY => Center.Y - HalfY;

    /// <summary>
    /// World-space Y of the top face: how high anything standing on this volume is carried, and so the
    /// boulder's tallest point.
    /// </summary>
    public float TopY => Center.Y + HalfY;

    /// <summary>
    /// The radius of the smallest circle around <see cref="Center"/> that the footprint fits in.
    /// </summary>
    public float FootprintRadius
    {
        get
        {
            if (Shape == VolumeShape.Cylinder || Shape == VolumeShape.River)
            {
                return HalfX;
            }

            if (Shape == VolumeShape.Prism)
            {
                float furthest = 0f;
                for (int i = 0; i < Footprint!.Length; i++)
                {
                    float distance = Footprint[i].LengthSquared();
                    if (distance > furthest)
                    {
                        furthest = distance;
                    }
                }

                // Distances are compared squared, and only one square root is taken at the end.
                return MathF.Sqrt(furthest);
            }

            // A cuboid's farthest point is a corner, whatever its yaw. Half-extents of 3 and 4
            // give 5.
            return MathF.Sqrt(HalfX * HalfX + HalfZ * HalfZ);
        }
    }

    /// <summary>
    /// Whether an XZ point lies inside the footprint. Height is deliberately ignored: a point above the
    /// top face is <i>inside the footprint</i>. Whether that counts as colliding is the mover's decision,
    /// and it is made with <see cref="TopY"/>, not here.
    /// </summary>
    public bool ContainsPoint(float x, float z)
    {
        if (Shape == VolumeShape.River)
        {
            return TryGetSurface(x, z, out _);
        }

        float dx = x - Center.X;
        float dz = z - Center.Z;
        if (Shape == VolumeShape.Cylinder)
        {
            return dx * dx + dz * dz <= HalfX * HalfX;
        }

        if (Shape == VolumeShape.Prism)
        {
            for (int i = 0; i < Footprint!.Length; i++)
            {
                // For a counter-clockwise footprint, a negative cross product means the point lies
                // to the right of that edge, which is outside. Points exactly on an edge count as
                // inside.
                if (SignedArea(i, dx, dz) < 0f)
                {
                    return false;
                }
            }

            return true;
        }

        // The box test is done in the cuboid's own frame, where its faces line up with the axes.
        ToLocal(dx, dz, out float lx, out float lz);
        return MathF.Abs(lx) <= HalfX && MathF.Abs(lz) <= HalfZ;
    }

    /// <summary>
    /// Whether the step from <c>(fromX, fromZ)</c> to <c>(toX, toZ)</c> passes through the footprint when
    /// it starts outside it. This is what catches a step long enough to tunnel clean through a boulder.
    /// Rivers never count.
    /// </summary>
    public bool CrossesFootprint(float fromX, float fromZ, float toX, float toZ)
    {
        // A step that starts inside is left to ContainsPoint and Resolve, so only entry from
        // outside is reported here.
        if (Shape == VolumeShape.River || ContainsPoint(fromX, fromZ))
        {
            return false;
        }

        float ox = fromX - Center.X;
        float oz = fromZ - Center.Z;
        float dx = toX - fromX;
        float dz = toZ - fromZ;
        if (Shape == VolumeShape.Cylinder)
        {
            float a = dx * dx + dz * dz;
            // This finds the point on the step closest to the center. t is the projection
            // parameter, clamped to the segment; a zero-length step uses its start.
            float t = a > 0f ? (-ox * dx - oz * dz) / a : 0f;
            t = Math.Clamp(t, 0f, 1f);
            float px = ox + dx * t;
            float pz = oz + dz * t;
            return px * px + pz * pz <= HalfX * HalfX;
        }

        if (Shape == VolumeShape.Prism)
        {
            float entering = 0f;
            float exiting = 1f;
            int vertices = Footprint!.Length;
            for (int i = 0; i < vertices; i++)
            {
                Vector2 a = Footprint[i];
                Vector2 b = Footprint[i + 1 == vertices ? 0 : i + 1];
                float edgeX = b.X - a.X;
                float edgeZ = b.Y - a.Y;
                // (edgeZ, -edgeX) is each edge's outward normal when the footprint is
                // counter-clockwise.
                float normalX = edgeZ;
                float normalZ = -edgeX;
                float along = normalX * dx + normalZ * dz;
                // A positive depth means the step's origin lies outside this edge's line.
                float depth = normalX * (ox - a.X) + normalZ * (oz - a.Y);
                if (along is > -1e-9f and < 1e-9f)
                {
                    // When the step runs parallel to an edge and starts outside it, it can never
                    // cross that edge's line, so it misses.
                    if (depth > 0f)
                    {
                        return false;
                    }
                }
                else
                {
                    // t is where the step meets this edge's line. Moving against the outward
                    // normal enters the half-plane there, which raises the latest entry. Moving
                    // with it leaves the half-plane, which lowers the earliest exit.
                    float t = -depth / along;
                    if (along < 0f)
                    {
                        if (t > entering)
                        {
                            entering = t;
                        }
                    }
                    else if (t < exiting)
                    {
                        exiting = t;
                    }

                    // Once the latest entry comes after the earliest exit, no part of the step
                    // lies inside every edge.
                    if (entering > exiting)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        ToLocal(ox, oz, out float lx, out float lz);
        ToLocal(dx, dz, out float ldx, out float ldz);

        // Clip the segment to the local box, one axis at a time.
        float enter = 0f;
        float exit = 1f;
        // The step crosses the box only if the two axes' inside intervals still overlap within [0,
        // 1].
        return ClipSlab(lx, ldx, HalfX, ref enter, ref exit)
            && ClipSlab(lz, ldz, HalfZ, ref enter, ref exit);
    }

    /// <summary>
    /// Narrows <c>[enter, exit]</c> by the two faces of one axis. Direction zero means the segment runs
    /// parallel to those faces for the whole step, so it either always or never lies between them.
    /// </summary>
    private static bool ClipSlab(float origin, float direction, float half, ref float enter, ref float exit)
    {
        // Division by a near-zero direction is avoided. The parallel case is decided by the start
        // position alone.
        if (direction is > -1e-9f and < 1e-9f)
        {
            return origin >= -half && origin <= half;
        }

        // These are the t values where the segment meets each face. For example, origin -5,
        // direction 10 and half 1 give t from 0.4 to 0.6.
        float t1 = (-half - origin) / direction;
        float t2 = (half - origin) / direction;
        // A negative direction reaches the +half face first, so the two values are ordered before
        // narrowing.
        if (t1 > t2)
        {
            (t1, t2) = (t2, t1);
        }

        if (t1 > enter)
        {
            enter = t1;
        }

        if (t2 < exit)
        {
            exit = t2;
        }

        return enter <= exit;
    }

    /// <summary>
    /// For a ground position: pushes a circle of the given radius out in XZ so it no longer overlaps the
    /// footprint. <c>false</c> when it did not overlap at all.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the rule for a point that has not acted: it carries no information about which way it
    /// <i>wants</i> to go, so the nearest edge is the only honest answer. A point with a previous
    /// value should use <see cref="ResolveCircleFrom"/>, which does better.
    /// </para>
    /// </remarks>
    public bool ResolveCircle(float x, float z, float radius, out float outX, out float outZ)
    {
        return Resolve(0f, 0f, false, x, z, radius, out outX, out outZ);
    }

    /// <summary>
    /// As <see cref="ResolveCircle"/>, but with the position the circle came <i>from</i>, and biased
    /// toward that side.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Nearest-edge alone cannot tell which way a point entered a volume. Here a cylinder pushes the
    /// circle back out toward its origin whenever the origin lay outside it, and a point embedded in a box
    /// or prism leaves through the face its origin lay beyond, falling back to the nearest edge otherwise.
    /// </para>
    /// </remarks>
    public bool ResolveCircleFrom(float fromX, float fromZ, float x, float z, float radius, out float outX, out float outZ)
    {
        return Resolve(fromX, fromZ, true, x, z, radius, out outX, out outZ);
    }

    private bool Resolve(float fromX, float fromZ, bool hasOrigin, float x, float z, float radius, out float outX, out float outZ)
    {
        outX = x;
        outZ = z;
        if (Shape == VolumeShape.River)
        {
            // Rivers never push anything out.
            return false;
        }

        float dx = x - Center.X;
        float dz = z - Center.Z;
        float fromDx = fromX - Center.X;
        float fromDz = fromZ - Center.Z;
        if (Shape == VolumeShape.Cylinder)
        {
            float contact = HalfX + radius;
            float distanceSquared = dx * dx + dz * dz;
            // Contact distance is the cylinder radius plus the circle radius. At or beyond it, the
            // shapes only touch or are apart.
            if (distanceSquared >= contact * contact)
            {
                return false;
            }

            // Only an origin outside the cylinder is used. Then the circle is pushed out along the
            // line from the center toward where it came from, not toward where it ended up.
            if (hasOrigin && fromDx * fromDx + fromDz * fromDz > HalfX * HalfX)
            {
                dx = fromDx;
                dz = fromDz;
                distanceSquared = dx * dx + dz * dz;
            }

            if (distanceSquared > 0f)
            {
                float distance = MathF.Sqrt(distanceSquared);
                outX = Center.X + dx / distance * contact;
                outZ = Center.Z + dz / distance * contact;
            }
            else
            {
                // When the circle is exactly at the center there is no direction to push along, so
                // +X is used.
                outX = Center.X + contact;
                outZ = Center.Z;
            }

            return true;
        }

        if (Shape == VolumeShape.Prism)
        {
            return ResolveAgainstFootprint(fromDx, fromDz, hasOrigin, dx, dz, radius, out outX, out outZ);
        }

        ToLocal(dx, dz, out float lx, out float lz);
        // Clamping to the box gives the nearest point of the box. It is the point itself when the
        // point lies inside.
        float cx = lx < -HalfX ? -HalfX : lx > HalfX ? HalfX : lx;
        float cz = lz < -HalfZ ? -HalfZ : lz > HalfZ ? HalfZ : lz;
        float ux = lx - cx;
        float uz = lz - cz;
        // Zero means the circle's center lies inside or on the box.
        float distance2 = ux * ux + uz * uz;
        if (distance2 >= radius * radius)
        {
            return false;
        }

        float rx;
        float rz;
        if (distance2 > 0f)
        {
            // The nearest point on the box is the nearest point on the wall: push out along that line.
            float distance = MathF.Sqrt(distance2);
            rx = cx + ux / distance * radius;
            rz = cz + uz / distance * radius;
        }
        else
        {
            // Embedded: leave through the face the origin lay beyond, or else through the nearest face.
            ToLocal(fromDx, fromDz, out float flx, out float flz);
            if (!hasOrigin || !TryEscapeToward(flx, flz, lx, lz, radius, out rx, out rz))
            {
                float marginX = HalfX - MathF.Abs(lx);
                float marginZ = HalfZ - MathF.Abs(lz);
                // The circle leaves through the face with the least margin. A tie goes to an X
                // face.
                if (marginX <= marginZ)
                {
                    rx = (lx >= 0f ? HalfX : -HalfX) + (lx >= 0f ? radius : -radius);
                    rz = lz;
                }
                else
                {
                    rx = lx;
                    rz = (lz >= 0f ? HalfZ : -HalfZ) + (lz >= 0f ? radius : -radius);
                }
            }
        }

        // The result is rotated back out of the local frame, and then Center is added again.
        ToWorld(rx, rz, out float wx, out float wz);
        outX = Center.X + wx;
        outZ = Center.Z + wz;
        return true;
    }

    /// <summary>
    /// Pushes an embedded point out through a face its origin lies beyond, the nearer one when there are
    /// two, or returns <c>false</c> when the origin lies beyond no face and the caller needs the
    /// nearest-edge fallback.
    /// </summary>
    private bool TryEscapeToward(float flx, float flz, float lx, float lz, float radius, out float localX, out float localZ)
    {
        localX = lx;
        localZ = lz;
        // An origin beyond a face gives the distance from the point to that face. An axis whose
        // origin is within the box on that side gets infinity, so it is never chosen.
        float exitX = flx > HalfX ? HalfX - lx : flx < -HalfX ? lx + HalfX : float.PositiveInfinity;
        float exitZ = flz > HalfZ ? HalfZ - lz : flz < -HalfZ ? lz + HalfZ : float.PositiveInfinity;
        if (float.IsPositiveInfinity(exitX) && float.IsPositiveInfinity(exitZ))
        {
            return false;
        }

        // When the origin lies beyond both an X face and a Z face, the face nearer the point wins,
        // and a tie goes to X.
        if (exitX <= exitZ)
        {
            localX = flx > HalfX ? HalfX + radius : -HalfX - radius;
            localZ = lz;
        }
        else
        {
            localX = lx;
            localZ = flz > HalfZ ? HalfZ + radius : -HalfZ - radius;
        }

        return true;
    }

    private float SignedArea(int edge, float px, float pz)
    {
        Vector2 a = Footprint![edge];
        Vector2 b = Footprint[edge + 1 == Footprint.Length ? 0 : edge + 1];
        // Two-dimensional cross product of the edge with the vector to the point. It is positive
        // left of the edge, which is inside for counter-clockwise winding.
        return (b.X - a.X) * (pz - a.Y) - (b.Y - a.Y) * (px - a.X);
    }

    /// <summary>
    /// Pushes a circle out of a convex prism. The geometric answer is the nearest point on the nearest
    /// edge; the travel is recorded because, for a point already inside, the nearest edge its origin lay
    /// outside of tells which way the player was coming from.
    /// </summary>
    private bool ResolveAgainstFootprint(float fpx, float fpz, bool hasOrigin, float px, float pz, float radius, out float outX, out float outZ)
    {
        outX = Center.X + px;
        outZ = Center.Z + pz;
        int vertices = Footprint!.Length;
        bool inside = true;
        float bestDistance = float.PositiveInfinity;
        float hitX = 0f;
        float hitZ = 0f;
        int hitEdge = 0;
        float escapingDistance = float.PositiveInfinity;
        float escapingX = 0f;
        float escapingZ = 0f;
        int escapingEdge = -1;
        for (int i = 0; i < vertices; i++)
        {
            Vector2 a = Footprint[i];
            Vector2 b = Footprint[i + 1 == vertices ? 0 : i + 1];
            float edgeX = b.X - a.X;
            float edgeZ = b.Y - a.Y;
            // The same edge-side test as SignedArea: a negative value on any edge puts the point
            // outside.
            if (edgeX * (pz - a.Y) - edgeZ * (px - a.X) < 0f)
            {
                inside = false;
            }

            // The point is projected onto the edge and clamped, so a hit can land on a vertex.
            float t = ((px - a.X) * edgeX + (pz - a.Y) * edgeZ) / (edgeX * edgeX + edgeZ * edgeZ);
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            float hx = a.X + edgeX * t;
            float hz = a.Y + edgeZ * t;
            float distanceX = px - hx;
            float distanceZ = pz - hz;
            float distance = distanceX * distanceX + distanceZ * distanceZ;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                hitX = hx;
                hitZ = hz;
                hitEdge = i;
            }

            // The nearest edge among those the origin lies outside of: the circle came in through one of them.
            if (hasOrigin && distance < escapingDistance && edgeX * (fpz - a.Y) - edgeZ * (fpx - a.X) < 0f)
            {
                escapingDistance = distance;
                escapingX = hx;
                escapingZ = hz;
                escapingEdge = i;
            }
        }

        // An escape edge replaces the nearest edge only for points inside. Points outside always
        // use the nearest point.
        if (inside && escapingEdge >= 0)
        {
            // Embedded: the direction of travel is the better decider than distance alone, so leave
            // through the edge the origin lay beyond.
            hitX = escapingX;
            hitZ = escapingZ;
            hitEdge = escapingEdge;
        }

        if (!inside)
        {
            // Outside and at least one radius away: there is no overlap.
            if (bestDistance >= radius * radius)
            {
                return false;
            }

            // Outside but overlapping: the circle is pushed straight away from its nearest point
            // on the footprint.
            if (bestDistance > 0f)
            {
                float distance = MathF.Sqrt(bestDistance);
                outX = Center.X + hitX + (px - hitX) / distance * radius;
                outZ = Center.Z + hitZ + (pz - hitZ) / distance * radius;
                return true;
            }
        }

        // Points inside, and points lying exactly on an edge, are pushed one radius beyond the
        // chosen edge along its outward normal.
        Vector2 edgeA = Footprint[hitEdge];
        Vector2 edgeB = Footprint[hitEdge + 1 == vertices ? 0 : hitEdge + 1];
        float edgeLength = edgeB.X - edgeA.X;
        float ex = edgeB.Y - edgeA.Y;
        float length = MathF.Sqrt(edgeLength * edgeLength + ex * ex);
        // (ex, -edgeLength) is the outward normal (edgeZ, -edgeX) for a counter-clockwise
        // footprint, divided by its length to make it unit length.
        outX = Center.X + hitX + ex / length * radius;
        outZ = Center.Z + hitZ - edgeLength / length * radius;
        return true;
    }

    /// <summary>
    /// Rotates a displacement from <see cref="Center"/> into the volume's local frame by
    /// <see cref="YawRadians"/>.
    /// </summary>
    internal void ToLocal(float dx, float dz, out float lx, out float lz)
    {
        float sin = MathF.Sin(YawRadians);
        float cos = MathF.Cos(YawRadians);
        // A rotation by YawRadians. ToWorld applies the opposite rotation, so the two undo each
        // other.
        lx = dx * cos - dz * sin;
        lz = dx * sin + dz * cos;
    }

    private void ToWorld(float lx, float lz, out float dx, out float dz)
    {
        float sin = MathF.Sin(YawRadians);
        float cos = MathF.Cos(YawRadians);
        dx = lx * cos + lz * sin;
        dz = -lx * sin + lz * cos;
    }
}
