using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameClient
{
    /// <summary>
    /// Where the world's look comes from while somebody is playing in it: the one
    /// thing that decides the sun, the sky, the ambient and the fog.
    ///
    /// Every frame the scene's own look is taken as the baseline and each zone is
    /// blended over it in priority order, by how much it pulls on the local player
    /// ({@link EnvironmentZone.WeightAt}). A zone's post-processing profile is faded
    /// in with the same weight through its own global Volume.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EnvironmentBlender : MonoBehaviour
    {
        /// <summary>
        /// Where local zone posts start, so a zone's Volume sits above a scene-wide
        /// Global Volume rather than racing it for the same number.
        /// </summary>
        private const float PostPriorityBase = 100f;

        /// <summary>
        /// The scene's look as it was on the first Update, reused each frame as the starting point.
        /// </summary>
        private readonly EnvironmentState _baseline = new EnvironmentState();
        /// <summary>
        /// The working state rebuilt from the baseline every frame, so weights never accumulate
        /// between frames.
        /// </summary>
        private readonly EnvironmentState _state = new EnvironmentState();

        /// <summary>
        /// Empty rather than null, so Update and OnDestroy can loop before Awake has found
        /// anything.
        /// </summary>
        private EnvironmentZone[] _zones = new EnvironmentZone[0];
        /// <summary>
        /// Parallel to _zones by index; an entry stays null for a zone with no post profile.
        /// </summary>
        private Volume[] _volumes = new Volume[0];
        private SimRunner _runner;
        private Light _sun;
        private GameObject _volumeRoot;

        /// <summary>
        /// Capture waits until the first Update, not Awake, so the scene's lighting is read after
        /// everything else has set it up.
        /// </summary>
        private bool _captured;
        private Material _sky;
        private Material _sceneSky;
        private AmbientMode _sceneAmbientMode;

        /// <summary>
        /// Zones are found and sorted once here; a zone added to the scene later is not blended.
        /// </summary>
        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _zones = FindObjectsByType<EnvironmentZone>();
            // Sorting before BuildVolumes keeps _volumes[i] lined up with _zones[i].
            Array.Sort(_zones, ByPriorityThenName);

            if (_zones.Length == 0)
            {
                Debug.Log("EnvironmentBlender: no EnvironmentZone in the scene, so the whole world looks as the " +
                    "Lighting window says. Add one with Component ▸ Glimgoria ▸ Environment Zone, or from " +
                    "Glimgoria ▸ Environment.");
            }

            _sun = FindSun();
            if (_sun == null)
                Debug.LogWarning("EnvironmentBlender: no directional light in the scene, so zones cannot " +
                    "change the sun. Set one as the Sun in the Lighting window.");

            BuildVolumes();
        }

        private void OnDestroy()
        {
            // Restores only what Capture recorded; without a capture there is nothing to put back.
            if (_captured)
            {
                // Put the scene's own skybox back, and the ambient mode it had.
                if (_sceneSky != null || RenderSettings.skybox == _sky) RenderSettings.skybox = _sceneSky;
                // Apply forces Trilight every frame, so the scene's own mode has to be put back by
                // hand.
                RenderSettings.ambientMode = _sceneAmbientMode;
            }

            // The sky material and volume root were made at runtime and would outlive this
            // component otherwise.
            if (_sky != null) Destroy(_sky);
            if (_volumeRoot != null) Destroy(_volumeRoot);
        }

        private void Update()
        {
            // Runs once; _captured is set first inside Capture so an early return there still
            // counts.
            if (!_captured) Capture();

            // Zones are weighed at the local player's body, not the camera.
            Transform body = _runner != null ? _runner.LocalBody : null;
            bool hasBody = body != null;
            // With no body every zone weighs 0, so the baseline shows unchanged and the position
            // is never used.
            Vector3 listener = hasBody ? body.position : Vector3.zero;

            // Zones blend in sorted order, each over the result of those before, so the highest
            // priority is applied last and wins.
            _state.CopyFrom(_baseline);
            for (int i = 0; i < _zones.Length; i++)
            {
                EnvironmentZone zone = _zones[i];
                // A destroyed zone still takes part with zero weight, keeping its index paired
                // with its volume.
                float weight = zone != null && hasBody ? zone.WeightAt(listener) : 0f;
                _state.Blend(zone != null ? zone.Settings : null, weight);

                Volume volume = _volumes[i];
                // A zone with post switched off keeps its Volume at 0 even while it is fully
                // entered.
                if (volume != null) volume.weight = zone != null && zone.Settings.post ? weight : 0f;
            }

            // _sky may be null when the scene sky is not blendable; Apply then leaves the skybox
            // alone.
            _state.Apply(_sun, _sky);
        }

        private void Capture()
        {
            _captured = true;
            // The sun must be found before this runs, since Awake always precedes the first
            // Update.
            _baseline.CopyFrom(EnvironmentState.Capture(_sun));
            _sceneAmbientMode = RenderSettings.ambientMode;
            _sceneSky = RenderSettings.skybox;

            // Only a Skybox/Cubemap or Skybox/Panoramic scene sky is replaced by a
            // blendable material; it starts from the scene's picture, so a zone with
            // no sky of its own leaves the scene's as it is.
            if (!_baseline.hasSky)
            {
                // Warns only when some zone actually asks for a sky, so scenes not using sky
                // blending stay quiet.
                if (AnyZoneWantsASky())
                    Debug.LogWarning("EnvironmentBlender: the scene's skybox is not a Skybox/Cubemap or "
                        + "Skybox/Panoramic material, so zones cannot change the sky. Everything else on "
                        + "them still blends.");
                return;
            }

            Shader shader = Shader.Find(EnvironmentState.SkyShaderName);
            if (shader == null)
            {
                // Clears hasSky so Blend and Apply skip the sky rather than writing into a
                // material that was never made.
                _baseline.hasSky = false;
                Debug.LogWarning("EnvironmentBlender: shader '" + EnvironmentState.SkyShaderName
                    + "' is not in this build, so zones cannot change the sky. It lives under "
                    + "Resources/Skybox; check it imported.");
                return;
            }

            // A fresh material each session, so the scene's own skybox asset is never edited.
            _sky = new Material(shader) { name = "EnvironmentBlender sky" };
            RenderSettings.skybox = _sky;
        }

        private bool AnyZoneWantsASky()
        {
            for (int i = 0; i < _zones.Length; i++)
                if (_zones[i] != null && _zones[i].Settings.sky) return true;
            return false;
        }

        /// <summary>
        /// The scene's sun: the one {@link RenderSettings}.sun names, else the first
        /// enabled directional light.
        /// </summary>
        public static Light FindSun()
        {
            // The Lighting window's sun always wins, even when it is disabled.
            if (RenderSettings.sun != null) return RenderSettings.sun;

            // Falls back to the first enabled directional light in whatever order Unity returns
            // them.
            Light[] lights = FindObjectsByType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i].type == LightType.Directional && lights[i].enabled)
                    return lights[i];
            }
            return null;
        }

        private void BuildVolumes()
        {
            _volumes = new Volume[_zones.Length];

            for (int i = 0; i < _zones.Length; i++)
            {
                EnvironmentZone zone = _zones[i];
                // No Volume is made for a zone without a profile, leaving a null slot at its
                // index.
                if (zone == null || zone.Settings.postProfile == null) continue;

                // The root is created lazily, so a scene with no post profiles gains no extra
                // objects.
                if (_volumeRoot == null)
                {
                    _volumeRoot = new GameObject("EnvironmentVolumes");
                    _volumeRoot.transform.SetParent(transform, false);
                }

                GameObject child = new GameObject(zone.name);
                child.transform.SetParent(_volumeRoot.transform, false);
                Volume volume = child.AddComponent<Volume>();
                volume.isGlobal = true;
                // Zone priority is added on top of 100, so priority 0 becomes 100 and -5 becomes
                // 95.
                volume.priority = PostPriorityBase + zone.Priority;
                // Starts at 0 so no post effect shows before the first Update weighs the zones.
                volume.weight = 0f;
                volume.sharedProfile = zone.Settings.postProfile;
                _volumes[i] = volume;
            }
        }

        /// <summary>
        /// Ordered by priority and then by name, because priorities default to zero
        /// and the scene's own {@code FindObjectsByType} order would otherwise decide
        /// which zone blends last. Missing zones sort to the end.
        /// </summary>
        public static int ByPriorityThenName(EnvironmentZone a, EnvironmentZone b)
        {
            // Null sorts after any zone: (null, zone) gives 1 and (zone, null) gives -1, two nulls
            // give 0.
            if (a == null || b == null) return (a == null ? 1 : 0) - (b == null ? 1 : 0);
            int byPriority = a.Priority.CompareTo(b.Priority);
            // Ordinal comparison keeps the order the same on every machine and culture; equal
            // names still tie.
            return byPriority != 0 ? byPriority : string.CompareOrdinal(a.name, b.name);
        }
    }

    /// <summary>
    /// What a zone <i>is</i>, versus when it applies: one place's complete look. A
    /// part switched off is one the zone has no opinion on, and the scene's own
    /// look keeps showing through.
    /// </summary>
    [Serializable]
    public sealed class EnvironmentSettings
    {
        /// <summary>
        /// Whether this place turns the sun. Off for most zones: a sun that swings as
        /// you walk reads as the world lurching, so only a place that is really
        /// somewhere else — a cave mouth lit from below, a land where it is always
        /// dusk — should want it.
        /// </summary>
        [Tooltip("Whether this place turns the sun. Off for most zones: a sun that swings as you walk "
            + "reads as the world lurching, so only a place that is really somewhere else — a cave "
            + "mouth lit from below, a land where it is always dusk — should want it.")]
        public bool sunDirection;
        /// <summary>
        /// Used only when sunDirection is on.
        /// </summary>
        [Range(0, 360)] public float sunYaw;

        /// <summary>
        /// Absolute fog distances rather than a multiplier, because a cave's air and
        /// a town's do not start anywhere near each other.
        /// </summary>
        [Min(0)] public float fogStart;

        /// <summary>
        /// A skybox material — Skybox/Cubemap or Skybox/Panoramic — to take this
        /// zone's sky from. Its texture, tint, exposure and rotation are read off it
        /// and the four fields below are ignored. Leave empty to set those by hand.
        /// </summary>
        [Tooltip("A skybox material — Skybox/Cubemap or Skybox/Panoramic — to take this zone's sky " +
                 "from. Its texture, tint, exposure and rotation are read off it and the four " +
                 "fields below are ignored. Leave empty to set those by hand.")]
        public Material skyMaterial;

        /// <summary>
        /// A cubemap or a latitude-longitude panorama. Leave empty to keep the
        /// scene's own picture and only retint it.
        /// </summary>
        [Tooltip("A cubemap or a latitude-longitude panorama. Leave empty to keep the scene's own picture " +
                 "and only retint it.")]
        public Texture skyTexture;
        /// <summary>
        /// Used only when no skyMaterial supplies its own rotation.
        /// </summary>
        [Range(0, 360)] public float skyRotation;

        /// <summary>
        /// A URP Volume Profile faded in with the zone — colour grading, bloom,
        /// vignette. Blended by URP itself, above the scene's Global Volume.
        /// </summary>
        [Tooltip("A URP Volume Profile faded in with the zone — colour grading, bloom, vignette. Blended " +
                 "by URP itself, above the scene's Global Volume.")]
        public bool post;
        /// <summary>
        /// Faded in only when post is also on; a profile without post stays at weight 0.
        /// </summary>
        public VolumeProfile postProfile;

        /// <summary>
        /// Makes this zone's look the given state's, so the zone changes nothing
        /// until somebody walks into it.
        /// </summary>
        public void TakeValuesFrom(EnvironmentState state)
        {
            sunColor = state.sunColor;
            sunIntensity = state.sunIntensity;
            shadowStrength = state.shadowStrength;
            sunPitch = state.sunPitch;
            sunYaw = state.sunYaw;
            ambientSky = state.ambientSky;
            ambientEquator = state.ambientEquator;
            ambientGround = state.ambientGround;
            fogColor = state.fogColor;
            fogStart = state.fogStart;
            fogEnd = state.fogEnd;
            fogDensity = state.fogDensity;
            // Cleared so the separate sky fields below are the ones a zone reads.
            skyMaterial = null;
            // Takes whichever picture dominates: at a blend of 0.5 or more, B; below that, A.
            skyTexture = state.skyBlend >= 0.5f ? state.skyB : state.skyA;
            skyRotation = state.skyBlend >= 0.5f ? state.skyRotationB : state.skyRotationA;
            skyTint = state.skyTint;
            skyExposure = state.skyExposure;
        }

        /// <summary>Whether this place changes the sun's colour, strength and shadows.</summary>
        [Tooltip("Whether this place changes the sun's colour, strength and shadows.")]
        public bool sun = true;
        public Color sunColor = Color.white;
        [Min(0)] public float sunIntensity = 3f;
        [Range(0f, 1f)] public float shadowStrength = 1f;

        /// <summary>Degrees above level.</summary>
        [Range(-90, 90)] public float sunPitch = 45f;

        /// <summary>
        /// Whether this place changes the ambient light. Always a gradient of three
        /// colours — sky above, equator at the horizon, ground below — because a
        /// gradient blends and a skybox-lit ambient does not.
        /// </summary>
        [Tooltip("Whether this place changes the ambient light. Always a gradient of three colours " +
                 "— sky above, equator at the horizon, ground below — because a gradient blends and a " +
                 "skybox-lit ambient does not.")]
        public bool ambient = true;
        [ColorUsage(false, true)] public Color ambientSky = new Color(0.212f, 0.227f, 0.259f);
        [ColorUsage(false, true)] public Color ambientEquator = new Color(0.114f, 0.125f, 0.133f);
        [ColorUsage(false, true)] public Color ambientGround = new Color(0.047f, 0.043f, 0.035f);

        /// <summary>
        /// Whether this place changes the fog. The fog's MODE (linear or
        /// exponential) is the scene's and is never blended; a zone sets how far
        /// off it starts and ends, how dense it is, and what colour.
        /// </summary>
        [Tooltip("Whether this place changes the fog. The fog's MODE (linear or exponential) is the scene's " +
                 "and is never blended; a zone sets how far off it starts and ends, how dense it is, and " +
                 "what colour.")]
        public bool fog = true;
        public Color fogColor = new Color(0.52f, 0.65f, 0.76f);
        [Min(0)] public float fogEnd = 800f;
        [Min(0)] public float fogDensity = 0.01f;

        /// <summary>Whether this place has its own sky.</summary>
        [Tooltip("Whether this place has its own sky.")]
        public bool sky = true;
        public Color skyTint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        [Range(0, 8)] public float skyExposure = 1f;
    }
}
