using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameClient
{
    /// <summary>
    /// The look the world has at one moment: sun, ambient, fog and sky, with a
    /// blend that mixes a zone's look into it by weight and an apply that writes
    /// it into the scene's {@link RenderSettings}.
    /// </summary>
    [Serializable]
    public sealed class EnvironmentState
    {
        /// <summary>
        /// Defaults stand in only where Capture finds no sun or the scene leaves a value unread.
        /// </summary>
        public Color sunColor = Color.white;
        public float sunIntensity = 1f;
        public float shadowStrength = 1f;
        public float sunPitch = 45f;
        /// <summary>The sun's compass heading. Degrees, and always normalised.</summary>
        public float sunYaw;
        public Color ambientSky = Color.gray;
        public Color ambientEquator = Color.gray;
        public Color ambientGround = Color.gray;
        public Color fogColor = Color.gray;
        public float fogStart;
        public float fogEnd = 300f;
        public float fogDensity = 0.01f;

        /// <summary>Whether there is a sky to blend at all. False for a procedural skybox or a solid colour, which have nothing for a picture to be put in.</summary>
        public bool hasSky;
        /// <summary>
        /// The two pictures being blended between. They are tracked individually
        /// because the sky shader can draw at most two at once.
        /// </summary>
        public Texture skyA;
        /// <summary>
        /// When nothing is blending, A and B hold the same picture.
        /// </summary>
        public Texture skyB;
        public float skyRotationA;
        public float skyRotationB;
        /// <summary>Weight of B over A: 0 is all A, 1 is all B.</summary>
        public float skyBlend;
        public Color skyTint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public float skyExposure = 1f;

        /// <summary>
        /// The sky shader that blends two pictures, either of which may be a
        /// cubemap or a panorama.
        /// </summary>
        public const string SkyShaderName = "Glimgoria/Skybox/Blend";

        /// <summary>
        /// Reads the current scene into a state, so a zone with no opinion about a
        /// value leaves the scene's own value showing rather than going black.
        /// </summary>
        public static EnvironmentState Capture(Light sun)
        {
            EnvironmentState state = new EnvironmentState();

            if (sun != null)
            {
                state.sunColor = sun.color;
                state.sunIntensity = sun.intensity;
                state.shadowStrength = sun.shadowStrength;

                Vector3 euler = sun.transform.rotation.eulerAngles;
                // DeltaAngle maps Unity's 0–360 euler x into -180..180, so a sun tilted 10° below
                // level reads -10 rather than 350.
                state.sunPitch = Mathf.DeltaAngle(0f, euler.x);
                // Repeat keeps the yaw in 0..360, matching the rule on sunYaw.
                state.sunYaw = Mathf.Repeat(euler.y, 360f);
            }

            CaptureAmbient(state);

            state.fogColor = RenderSettings.fogColor;
            state.fogStart = RenderSettings.fogStartDistance;
            state.fogEnd = RenderSettings.fogEndDistance;
            state.fogDensity = RenderSettings.fogDensity;

            // Only a readable Cubemap or Panoramic sky turns on hasSky; any other sky leaves it
            // false and its picture unused.
            if (TryReadSkybox(RenderSettings.skybox, out Texture tex, out Color tint, out float exposure, out float rotation))
            {
                state.hasSky = true;
                // Both sides start on the scene picture with blend 0, so an unchanged sky shows
                // exactly the scene's.
                state.skyA = state.skyB = tex;
                state.skyRotationA = state.skyRotationB = rotation;
                state.skyTint = tint;
                state.skyExposure = exposure;
                state.skyBlend = 0f;
            }

            return state;
        }

        /// <summary>True when the skybox is a Skybox/Cubemap or Skybox/Panoramic material.</summary>
        public static bool IsSkybox(Material sky)
        {
            return TryReadSkybox(sky, out Texture _, out Color _, out float _, out float _);
        }

        /// <summary>
        /// Reads the picture, tint, exposure and rotation off a Skybox/Cubemap or
        /// Skybox/Panoramic material, whichever one it uses. Returns false for anything
        /// else, including a <em>null</em> material or one with no picture set.
        /// </summary>
        public static bool TryReadSkybox(Material sky, out Texture texture,
                                         out Color tint, out float exposure, out float rotation)
        {
            // Outputs are set before any return, so a false result still hands back usable
            // defaults.
            texture = null;
            tint = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            exposure = 1f;
            rotation = 0f;

            if (sky == null) return false;

            // A cubemap takes precedence over a flat panorama.
            if (sky.HasProperty(CubeTex))
            {
                Texture cube = sky.GetTexture(CubeTex);
                // A cubemap property holding a non-cube texture is not trusted and falls through
                // to the flat check.
                if (cube != null && cube.dimension == TextureDimension.Cube)
                {
                    texture = cube;
                }
            }
            if (texture == null && sky.HasProperty(MainTex))
            {
                Texture flat = sky.GetTexture(MainTex);
                if (flat != null && flat.dimension == TextureDimension.Tex2D) texture = flat;
            }

            // A material with neither picture set counts as not a skybox.
            if (texture == null) return false;

            // Each property is read only if present; a missing one keeps its default tint,
            // exposure 1 or rotation 0.
            if (sky.HasProperty(Tint)) tint = sky.GetColor(Tint);
            if (sky.HasProperty(Exposure)) exposure = sky.GetFloat(Exposure);
            if (sky.HasProperty(Rotation)) rotation = sky.GetFloat(Rotation);
            return true;
        }

        /// <summary>
        /// Which texture property this skybox's shader samples, or <see langword="null"/>
        /// when it is not a Skybox/Cubemap or Skybox/Panoramic material.
        /// </summary>
        public static string SkyTextureProperty(Material sky)
        {
            if (sky == null) return null;
            // Checks presence only, not whether a picture is set, unlike TryReadSkybox.
            if (sky.HasProperty(CubeTex)) return "_Tex";
            if (sky.HasProperty(MainTex)) return "_MainTex";
            return null;
        }

        /// <summary>
        /// Reads the scene's ambient light as three colours whatever mode it is in:
        /// a gradient as it is, a flat colour three times, and anything else off the
        /// ambient probe.
        /// </summary>
        public static void CaptureAmbient(EnvironmentState into)
        {
            switch (RenderSettings.ambientMode)
            {
                case AmbientMode.Trilight:
                    into.ambientSky = RenderSettings.ambientSkyColor;
                    into.ambientEquator = RenderSettings.ambientEquatorColor;
                    into.ambientGround = RenderSettings.ambientGroundColor;
                    break;
                case AmbientMode.Flat:
                    into.ambientSky = into.ambientEquator = into.ambientGround = RenderSettings.ambientLight;
                    break;
                default:
                    // Skybox-lit and other modes have no stored colours to read, so the probe is
                    // sampled in three directions.
                    EvaluateProbe(out into.ambientSky, out into.ambientEquator, out into.ambientGround);
                    break;
            }
        }

        private static readonly Vector3[] ProbeDirections =
        {
            Vector3.up, Vector3.forward, Vector3.down,
        };

        /// <summary>
        /// Shared buffer reused on every call, so this is not safe to call from two threads at
        /// once.
        /// </summary>
        private static readonly Color[] ProbeColours = new Color[3];

        /// <summary>
        /// The light arriving from above, from the horizon and from below, read off
        /// the ambient probe.
        /// </summary>
        public static void EvaluateProbe(out Color sky, out Color equator, out Color ground)
        {
            // Read the probe once into a local copy and evaluate that.
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            // Index 0 is up, 1 is the horizon, 2 is down, matching ProbeDirections.
            probe.Evaluate(ProbeDirections, ProbeColours);

            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            sky = Authored(ProbeColours[0], linear);
            equator = Authored(ProbeColours[1], linear);
            ground = Authored(ProbeColours[2], linear);

            // A probe evaluating fully black is an unbaked one, not a night sky, so
            // fall back to the stored gradient colours.
            if (sky.maxColorComponent <= 0f && equator.maxColorComponent <= 0f && ground.maxColorComponent <= 0f)
            {
                sky = RenderSettings.ambientSkyColor;
                equator = RenderSettings.ambientEquatorColor;
                ground = RenderSettings.ambientGroundColor;
            }
        }

        /// <summary>
        /// Clamps negative channels to zero and makes the colour opaque; in a linear
        /// project the value is converted to gamma space.
        /// </summary>
        private static Color Authored(Color radiance, bool linear)
        {
            // Probe evaluation can ring below zero, which as a colour would darken anything it
            // blends with.
            radiance.r = Mathf.Max(0f, radiance.r);
            radiance.g = Mathf.Max(0f, radiance.g);
            radiance.b = Mathf.Max(0f, radiance.b);
            radiance.a = 1f;
            if (!linear) return radiance;
            // Authored colours are gamma, so a linear project's probe value is converted to match
            // what a zone holds.
            return radiance.gamma;
        }

        /// <summary>
        /// Every field is copied, including hasSky, so the working state fully resets to the
        /// baseline each frame.
        /// </summary>
        public void CopyFrom(EnvironmentState other)
        {
            sunColor = other.sunColor;
            sunIntensity = other.sunIntensity;
            shadowStrength = other.shadowStrength;
            sunPitch = other.sunPitch;
            sunYaw = other.sunYaw;
            ambientSky = other.ambientSky;
            ambientEquator = other.ambientEquator;
            ambientGround = other.ambientGround;
            fogColor = other.fogColor;
            fogStart = other.fogStart;
            fogEnd = other.fogEnd;
            fogDensity = other.fogDensity;
            hasSky = other.hasSky;
            skyA = other.skyA;
            skyB = other.skyB;
            skyRotationA = other.skyRotationA;
            skyRotationB = other.skyRotationB;
            skyBlend = other.skyBlend;
            skyTint = other.skyTint;
            skyExposure = other.skyExposure;
        }

        /// <summary>
        /// Blends one zone's look into this state, by how present it is right now.
        /// </summary>
        /// <param name="zone">the zone; null or a zero weight leaves everything alone</param>
        /// <param name="weight">0 is this state, 1 is the zone's</param>
        public void Blend(EnvironmentSettings zone, float weight)
        {
            // Zero and negative weights do nothing, and a null zone is skipped rather than
            // failing.
            if (zone == null || weight <= 0f) return;

            // Past 1 the zone has fully arrived.
            float w = Mathf.Min(weight, 1f);

            if (zone.sun)
            {
                sunColor = Color.Lerp(sunColor, zone.sunColor, w);
                sunIntensity = Mathf.Lerp(sunIntensity, zone.sunIntensity, w);
                shadowStrength = Mathf.Lerp(shadowStrength, zone.shadowStrength, w);
            }
            if (zone.sunDirection)
            {
                sunPitch = Mathf.LerpAngle(sunPitch, zone.sunPitch, w);
                // LerpAngle takes the short way round: from 350° toward 10° at half weight gives
                // 0°, not 180°.
                sunYaw = Mathf.Repeat(Mathf.LerpAngle(sunYaw, zone.sunYaw, w), 360f);
            }
            if (zone.ambient)
            {
                ambientSky = Color.Lerp(ambientSky, zone.ambientSky, w);
                ambientEquator = Color.Lerp(ambientEquator, zone.ambientEquator, w);
                ambientGround = Color.Lerp(ambientGround, zone.ambientGround, w);
            }
            if (zone.fog)
            {
                fogColor = Color.Lerp(fogColor, zone.fogColor, w);
                fogStart = Mathf.Lerp(fogStart, zone.fogStart, w);
                fogEnd = Mathf.Lerp(fogEnd, zone.fogEnd, w);
                fogDensity = Mathf.Lerp(fogDensity, zone.fogDensity, w);
            }
            // A zone sky does nothing when the scene sky could not be made blendable.
            if (zone.sky && hasSky)
            {
                Texture tex = zone.skyTexture;
                Color tint = zone.skyTint;
                float exposure = zone.skyExposure;
                float rotation = zone.skyRotation;

                // A skybox material supplies the picture, tint, exposure and rotation
                // all together, overriding the separate fields.
                if (zone.skyMaterial != null && TryReadSkybox(zone.skyMaterial, out Texture fromMat,
                        out Color matTint, out float matExposure, out float matRotation))
                {
                    tex = fromMat;
                    tint = matTint;
                    exposure = matExposure;
                    rotation = matRotation;
                }

                skyTint = Color.Lerp(skyTint, tint, w);
                skyExposure = Mathf.Lerp(skyExposure, exposure, w);
                // With no picture of its own the zone retints the current A side, keeping the
                // scene's picture.
                BlendSky(tex != null ? tex : skyA, rotation, w);
            }
        }

        /// <summary>
        /// Steps the sky toward a texture while keeping at most two pictures in the
        /// shader at any time, which is all it can draw.
        /// </summary>
        private void BlendSky(Texture tex, float rotation, float w)
        {
            // Already on a side: move the blend toward it, keeping both pictures.
            if (tex == skyB)
            {
                skyBlend = Mathf.Lerp(skyBlend, 1f, w);
                skyRotationB = Mathf.LerpAngle(skyRotationB, rotation, w);
                return;
            }
            if (tex == skyA)
            {
                skyBlend = Mathf.Lerp(skyBlend, 0f, w);
                skyRotationA = Mathf.LerpAngle(skyRotationA, rotation, w);
                return;
            }
            // A third picture arrives: keep whichever side is mostly visible as A, then put the
            // new picture in B.
            if (skyBlend >= 0.5f)
            {
                // Mostly showing B already: B becomes the side being blended from.
                skyA = skyB;
                skyRotationA = skyRotationB;
            }
            skyB = tex;
            skyRotationB = rotation;
            // The new picture starts at the zone's weight; at w 0.3 it shows 30% over A.
            skyBlend = w;
        }

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int CubeTex = Shader.PropertyToID("_Tex");
        private static readonly int CubeA = Shader.PropertyToID("_CubeA");
        private static readonly int CubeB = Shader.PropertyToID("_CubeB");
        private static readonly int ModeA = Shader.PropertyToID("_ModeA");
        private static readonly int ModeB = Shader.PropertyToID("_ModeB");
        private static readonly int Rotation = Shader.PropertyToID("_Rotation");
        private static readonly int Tint = Shader.PropertyToID("_Tint");
        private static readonly int Exposure = Shader.PropertyToID("_Exposure");
        private static readonly int TexA = Shader.PropertyToID("_TexA");
        private static readonly int TexB = Shader.PropertyToID("_TexB");
        private static readonly int RotationA = Shader.PropertyToID("_RotationA");
        private static readonly int RotationB = Shader.PropertyToID("_RotationB");
        private static readonly int BlendId = Shader.PropertyToID("_Blend");

        /// <summary>
        /// Writes the state into the sun, the lighting settings and the sky material.
        /// Ambient is always written as a three-colour gradient.
        /// </summary>
        public void Apply(Light sun, Material skyMaterial)
        {
            if (sun != null)
            {
                sun.color = sunColor;
                sun.intensity = sunIntensity;
                sun.shadowStrength = shadowStrength;
                sun.transform.rotation = Quaternion.Euler(sunPitch, sunYaw, 0f);
            }

            // Trilight is forced because the blended values are three colours; the scene's mode is
            // restored in OnDestroy.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = ambientSky;
            RenderSettings.ambientEquatorColor = ambientEquator;
            RenderSettings.ambientGroundColor = ambientGround;

            RenderSettings.fogColor = fogColor;
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;
            RenderSettings.fogDensity = fogDensity;

            // A null material skips the sky while sun, ambient and fog are still written.
            if (hasSky && skyMaterial != null)
            {
                SetSide(skyMaterial, skyA, TexA, CubeA, ModeA);
                SetSide(skyMaterial, skyB, TexB, CubeB, ModeB);
                skyMaterial.SetFloat(RotationA, skyRotationA);
                skyMaterial.SetFloat(RotationB, skyRotationB);
                skyMaterial.SetFloat(BlendId, skyBlend);
                skyMaterial.SetColor(Tint, skyTint);
                skyMaterial.SetFloat(Exposure, skyExposure);
            }
        }

        /// <summary>
        /// A panoramic is a flat texture rather than a cubemap, so it cannot be
        /// handed to a samplerCUBE — the side is switched on by a flag instead, set
        /// every frame so that taking a zone's panorama away reverts it.
        /// </summary>
        private static void SetSide(Material material, Texture tex, int flatId, int cubeId, int modeId)
        {
            bool cube = tex != null && tex.dimension == TextureDimension.Cube;
            // Only one slot per side is written each frame; the flag below decides which one the
            // shader reads.
            material.SetTexture(cube ? cubeId : flatId, tex);
            material.SetFloat(modeId, cube ? 1f : 0f);
        }
    }
}
