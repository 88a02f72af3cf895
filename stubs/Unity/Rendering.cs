// Stand-in for the Unity engine (rendering): shaders, materials, textures, meshes, renderers,
// lights and render settings keep the values the client reads back and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ColorSpace { Gamma = 0, Linear = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LineAlignment { View = 0 }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>Every shader name is found (there is no shader to miss).</summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        /// <summary>
        /// The shader argument is dropped, so a new material has no properties until they are set;
        /// in Unity the material uses the shader, and HasProperty reports the shader's properties.
        /// </summary>
        public Material(Shader shader) { }

        public Material(Material source)
        {
            if (source is null) return;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
        }

        public int renderQueue { get; set; } = -1;

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        /// <summary>True for a property set on this material (or the one it was copied from).</summary>
        public bool HasProperty(int nameID) { return _values.ContainsKey(nameID); }

        public void SetColor(int nameID, Color value) { _values[nameID] = value; }
        public Color GetColor(int nameID) { return _values.TryGetValue(nameID, out var v) && v is Color c ? c : default; }
        public void SetFloat(int nameID, float value) { _values[nameID] = value; }
        public float GetFloat(int nameID) { return _values.TryGetValue(nameID, out var v) && v is float f ? f : 0f; }
        public void SetTexture(int nameID, Texture value) { _values[nameID] = value; }
        public Texture GetTexture(int nameID) { return _values.TryGetValue(nameID, out var v) ? v as Texture : null; }

        /// <summary>
        /// Keywords are not recorded here; Unity turns the keyword on for the material.
        /// </summary>
        public void EnableKeyword(string keyword) { }
    }

    /// <summary>Per-renderer overrides only feed drawing, so nothing is kept.</summary>
    public sealed class MaterialPropertyBlock
    {
        public void SetColor(int nameID, Color value) { }
    }

    // ---------------------------------------------------------------- textures

    /// <summary>Keeps its size; pixels only feed drawing and are not kept. Every texture here is 2D.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureDimension dimension => TextureDimension.Tex2D;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Always reports success; Unity returns false when the texture can't be created.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        /// <summary>
        /// Only the texture is kept; the rect, pivot and pixels per unit are dropped here, while
        /// Unity keeps them on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Font : Object { }

    // ---------------------------------------------------------------- meshes

    public struct BoneWeight
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
    }

    /// <summary>Returns what was set on it; bounds are computed from the vertices.</summary>
    public class Mesh : Object
    {
        private readonly List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }

        /// <summary>Normals, bind poses and bone weights are never set by the client: always empty.</summary>
        public Vector3[] normals => Array.Empty<Vector3>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Matrix4x4[] bindposes => Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights => Array.Empty<BoneWeight>();
        /// <summary>
        /// Changes only in RecalculateBounds here; Unity also recomputes the bounds when triangles
        /// are assigned.
        /// </summary>
        public Bounds bounds { get; private set; }
        public bool isReadable => true;
        public int subMeshCount => _submeshes.Count;

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _submeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _submeshes.Clear();
                _submeshes.Add(value == null ? Array.Empty<int>() : (int[])value.Clone());
            }
        }

        public void SetVertices(Vector3[] inVertices) { vertices = inVertices; }
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices?.ToArray(); }
        public void SetColors(Color[] inColors) { colors = inColors == null ? Array.Empty<Color>() : (Color[])inColors.Clone(); }
        public void SetColors(List<Color> inColors) { colors = inColors?.ToArray() ?? Array.Empty<Color>(); }
        /// <summary>
        /// UVs are dropped by both overloads; Unity stores them in the given channel.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { }
        public void SetUVs(int channel, List<Vector2> uvs) { }

        /// <summary>
        /// An index past the end adds empty submeshes up to it: submesh 2 on a one-submesh mesh
        /// makes three. Unity logs an error for an index at or above subMeshCount and refuses it.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            while (_submeshes.Count <= submesh) _submeshes.Add(Array.Empty<int>());
            _submeshes[submesh] = triangles == null ? Array.Empty<int>() : (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles?.ToArray(), submesh); }
        public int[] GetTriangles(int submesh) { return (int[])_submeshes[submesh].Clone(); }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            colors = Array.Empty<Color>();
            triangles = Array.Empty<int>();
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // ---------------------------------------------------------------- renderers

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>Only set by the client (Unity's getter would hand out a per-renderer copy).</summary>
        public Material material
        {
            set => sharedMaterial = value;
        }

        /// <summary>World bounds of the mesh on this object's MeshFilter (position and scale only).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh is null) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                // Rotation is ignored, so a turned object keeps its unrotated box; Unity's
                // renderer bounds enclose the rotated mesh.
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center),
                    new Vector3(Math.Abs(b.size.x * s.x), Math.Abs(b.size.y * s.y), Math.Abs(b.size.z * s.z)));
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }

        /// <summary>
        /// Positions are dropped here; Unity stores them and draws the line through them.
        /// </summary>
        public void SetPositions(Vector3[] positions) { }

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public bool emitting { get; set; } = true;
    }

    public class Canvas : Behaviour { }

    public class Collider : Component
    {
    }

    // ---------------------------------------------------------------- lights and settings

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight => ambientSkyColor;
        public static SphericalHarmonicsL2 ambientProbe { get; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        /// <summary>
        /// Always null and read-only here; in Unity the sun can be assigned.
        /// </summary>
        public static Light sun { get; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// Fixed at Linear here; Unity reports the project's colour space setting.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public class Terrain : Behaviour
    {
        public bool drawInstanced { get; set; }
        public static Terrain[] activeTerrains => FindObjectsByType<Terrain>();
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum TextureDimension { None = 0, Tex2D = 2, Cube = 4 }

    /// <summary>No lighting is baked: every direction evaluates to black.</summary>
    public struct SphericalHarmonicsL2
    {
        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < results.Length; i++) results[i] = new Color(0f, 0f, 0f, 1f);
        }
    }

    public class VolumeProfile : ScriptableObject { }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off = 0, UsePipelineSettings = 2 }
    public enum CameraRenderType { Base = 0 }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added to its object on first use.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
