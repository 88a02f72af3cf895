using UnityEngine;

namespace GameClient
{

    /// <summary>
    /// Puts a waterfall's foam, spray and mist on their emitter shape, and draws its footprint.
    ///
    /// Two kinds of fall:
    /// <list type="bullet">
    /// <item><b>Arc.</b> A fall along a curve centred on this object. The particles come from a
    /// circle of the given radius, over the given arc, in a band about as wide as the sheet.</item>
    /// <item><b>Mesh.</b> A fall with a mesh of its own. The particles leave the mesh surface
    /// along its normals, a little way off it.</item>
    /// </list>
    ///
    /// Runs in edit mode, so the shape is set and the footprint drawn without entering Play Mode.
    /// </summary>
    [AddComponentMenu("Glimgoria/Waterfall Emitter")]
    [ExecuteAlways]
    public class WaterfallEmitter : MonoBehaviour
    {
        public enum Kind
        {
            Arc  = 0,
            Mesh = 1,
        }

        [SerializeField] private Kind kind;

        [Header("Arc")]

        [Tooltip("Radius of the curve the waterfall follows, in metres. The arc is centred on this object.")]
        [Min(0.1f)]
        [SerializeField] private float radius = 3f;

        [Tooltip("How much of the circle the waterfall covers, in degrees. 360 is a fall all the way round; a nearly "
               + "straight fall is a large radius and a small arc.")]
        [Range(1f, 360f)]
        [SerializeField] private float arc = 180f;

        [Tooltip("How wide the band of emission is across the arc, in metres — roughly the thickness of the sheet "
               + "where it lands, or of the lip.")]
        [Min(0.05f)]
        [SerializeField] private float band = 0.6f;

        [Header("Mesh")]

        [Tooltip("The waterfall's own Mesh Renderer. Particles spawn on its surface and leave along its normals.")]
        [SerializeField] private MeshRenderer surface;

        [Tooltip("How far off the surface particles are born, in metres, so they do not start inside the sheet.")]
        [SerializeField] private float surfaceOffset = 0.15f;

        private void OnValidate()
        {
            // Runs on every inspector edit, so children's shapes follow the fields without
            // entering Play Mode.
            Apply();
        }

        private void Awake()
        {
            Apply();
        }

        public void Apply()
        {
            // The shape is the whole job; the spray, mist and wisps each carry their own size,
            // speed and direction.
            var systems = GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem.ShapeModule shape = systems[i].shape;
                shape.enabled = true;

                if (kind == Kind.Mesh)
                {
                    if (surface == null)
                    {
                        // With no surface set, a child's shape is left as it was rather than
                        // pointed at nothing; enabled has already been set true above.
                        continue;
                    }

                    shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                    shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                    shape.meshRenderer = surface;
                    // Offset is along the surface normals; a negative value would start particles
                    // behind the sheet.
                    shape.normalOffset = surfaceOffset;
                    shape.alignToDirection = false;
                }
                else
                {
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = radius;
                    shape.arc = arc;
                    // Random spreads spawns over the whole arc instead of sweeping along it.
                    shape.arcMode = ParticleSystemShapeMultiModeValue.Random;

                    // Thickness is the share of the radius, measured in from the edge, that emits:
                    // the band over the radius. 1 would fill the whole disc.
                    shape.radiusThickness = Mathf.Clamp01(band / Mathf.Max(radius, 0.01f));
                    shape.alignToDirection = false;
                }
            }
        }

        private void OnDrawGizmos()
        {
            if (kind == Kind.Mesh)
            {
                if (surface != null)
                {
                    Gizmos.color = new Color(0.25f, 0.6f, 1f, 0.6f);
                    Gizmos.DrawWireCube(surface.bounds.center, surface.bounds.size);
                }
                return;
            }

            // The plane the waterfall lies in: the first child, or this object if there is none.
            // Its X axis is the one along which the arc is measured.
            Transform plane = transform.childCount > 0 ? transform.GetChild(0) : transform;
            Vector3 origin = plane.position;
            Vector3 along = plane.right;
            Vector3 up = plane.up;

            // The inner ring stops at the centre when the band is wider than twice the radius.
            float inner = Mathf.Max(0f, radius - band * 0.5f);
            float outer = radius + band * 0.5f;

            Gizmos.color = new Color(0.25f, 0.6f, 1f, 0.9f);
            DrawArc(origin, along, up, radius);

            Gizmos.color = new Color(0.25f, 0.6f, 1f, 0.4f);
            DrawArc(origin, along, up, inner);
            DrawArc(origin, along, up, outer);

            // The ends, so the arc can be told from the full circle at a glance.
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            Vector3 start = along;
            Vector3 end = along * Mathf.Cos(arc * Mathf.Deg2Rad) + up * Mathf.Sin(arc * Mathf.Deg2Rad);
            // The start edge sticks out half a metre beyond the outer ring so the arc's direction
            // can be read: it runs from this line.
            Gizmos.DrawLine(origin + start * inner, origin + start * (outer + 0.5f));
            Gizmos.DrawLine(origin + end   * inner, origin + end   * outer);
        }

        private void DrawArc(Vector3 centre, Vector3 x, Vector3 y, float r)
        {
            if (r <= 0f)
            {
                return;
            }

            // About one segment per 6 degrees, never under 8: 180 degrees gives 30, 360 gives 60.
            int segments = Mathf.Max(8, Mathf.CeilToInt(arc / 6f));
            Vector3 previous = centre + x * r;
            for (int i = 1; i <= segments; i++)
            {
                float a = arc * Mathf.Deg2Rad * i / segments;
                Vector3 point = centre + (x * Mathf.Cos(a) + y * Mathf.Sin(a)) * r;
                Gizmos.DrawLine(previous, point);
                previous = point;
            }
        }
    }
}
