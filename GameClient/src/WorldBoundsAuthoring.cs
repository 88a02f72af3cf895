/*
 * Turns this object's transform and authored fields into a GameCore CollisionVolume, either a
 * yaw-rotated box or an unrotated cylinder. It also draws that volume as a scene-view wireframe.
 * OnDrawGizmos builds its lines from ToVolume, so the gizmo shows the converted, scaled result
 * rather than the raw fields.
 */
using GameCore;
using UnityEngine;

namespace GameClient;

[DisallowMultipleComponent]
[AddComponentMenu("Glimgoria/World Bounds")]
public class WorldBoundsAuthoring : MonoBehaviour
{
    public enum Shape
    {
        Box,
        Cylinder,
    }

    [SerializeField] private Shape shape;
    [Tooltip("Footprint, before this transform's scale. Box only.")]
    [SerializeField] private Vector2 size = new(1000f, 1000f);
    [Tooltip("Radius, before scale. Cylinder only.")]
    [SerializeField] private float radius = 500f;
    [Tooltip("Wireframe colour in the scene view. No effect on the simulation.")]
    [SerializeField] private Color gizmoColor = new(1f, 0.55f, 0.2f, 0.9f);

    // Height of the gizmo's wall; the volume itself is always one unit tall.
    private const float FenceHeight = 40f;

    public Shape VolumeShapeKind => shape;

    public UnityEngine.Vector3 EulerAngles => transform.eulerAngles;

    public CollisionVolume ToVolume()
    {
        Vector3 scale = transform.lossyScale;
        Vector3 c = transform.position;

        if (shape == Shape.Cylinder)
        {
            // A Y-rotated cylinder is still a cylinder; only its scale is awkward
            // (the axes stop being one uniform radius).
            float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Unequal scale resolves to the larger horizontal factor, by magnitude. Radius 500 at
            // scale (2, 1, -0.5) gives r = 1000. Yaw is zeroed and HalfY stays 1 whatever scale.y
            // is.
            return new CollisionVolume
            {
                Shape = VolumeShape.Cylinder,
                Center = c.ToNumerics(),
                HalfX = r,
                HalfZ = r,
                HalfY = 1f,
                YawRadians = 0f,
            };
        }

        // The size field is a full footprint, so it is halved. Its y component feeds the Z axis.
        // The default 1000 by 1000 at unit scale gives HalfX = HalfZ = 500, and the yaw comes from
        // the transform in radians.
        return new CollisionVolume
        {
            Shape = VolumeShape.Box,
            Center = c.ToNumerics(),
            HalfX = size.x * Mathf.Abs(scale.x) * 0.5f,
            HalfY = 1f,
            HalfZ = size.y * Mathf.Abs(scale.z) * 0.5f,
            YawRadians = transform.eulerAngles.y * Mathf.Deg2Rad,
        };
    }

    private void OnDrawGizmos()
    {
        var v = ToVolume();
        var center = new Vector3(v.Center.X, v.Center.Y, v.Center.Z);
        Gizmos.color = gizmoColor;

        if (shape == Shape.Cylinder)
        {
            DrawCircle(center, v.HalfX);
            DrawCircle(center + Vector3.up * FenceHeight, v.HalfX);
            // Eight posts at 45-degree steps join the two circles.
            for (int line = 0; line < 8; line++)
            {
                float angle = line * Mathf.PI * 0.25f;
                var edge = new Vector3(Mathf.Cos(angle) * v.HalfX, 0f, Mathf.Sin(angle) * v.HalfX);
                Gizmos.DrawLine(center + edge, center + edge + Vector3.up * FenceHeight);
            }
            return;
        }

        // Turns the stored radians back into degrees, because Quaternion.Euler takes degrees.
        var rotation = Quaternion.Euler(0f, v.YawRadians * Mathf.Rad2Deg, 0f);
        var footprint = new Vector3(v.HalfX * 2f, 0f, v.HalfZ * 2f);

        // Bottom and top, one matrix shift apart.
        Gizmos.matrix = Matrix4x4.TRS(center, rotation, Vector3.one);
        // The matrix carries the centre and yaw, so shapes are drawn around the local origin. A
        // zero-height wire cube is a flat rectangle.
        Gizmos.DrawWireCube(Vector3.zero, footprint);
        Gizmos.DrawWireCube(Vector3.up * FenceHeight, footprint);
        // x and z each take -1 and +1, giving the four corner posts.
        for (int x = -1; x <= 1; x += 2)
        for (int z = -1; z <= 1; z += 2)
        {
            var corner = new Vector3(x * v.HalfX, 0f, z * v.HalfZ);
            Gizmos.DrawLine(corner, corner + Vector3.up * FenceHeight);
        }
        // Restores the matrix so later gizmos are not drawn in this box's frame.
        Gizmos.matrix = Matrix4x4.identity;
    }

    /// <summary>
    /// Chains chords in the XZ plane. The final step lands at 2π on the start point, closing the
    /// loop.
    /// </summary>
    private static void DrawCircle(Vector3 center, float radius, int segments = 48)
    {
        var previous = center + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            float angle = i / (float)segments * Mathf.PI * 2f;
            var next = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            Gizmos.DrawLine(previous, next);
            previous = next;
        }
    }
}
