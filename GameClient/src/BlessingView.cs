/*
 * Shows the local player's blessing as a circle on the ground, at a position sent by the world
 * client. Each LateUpdate drains the client's blessing queue into _active, _x and _z. It then
 * either hides everything or draws a fixed halo ring, a pulsing inner heart and an emitter of
 * rising motes at that spot. The visuals sit under a root object with no parent, so they stay put
 * in world space. OnDestroy therefore has to destroy that root by hand, along with the material
 * built for the motes. Hide runs whenever the client is not ready, no blessing is active or there
 * is no local body.
 */
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The blessing the local player is working under, drawn on the ground of its circle.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BlessingView : MonoBehaviour
    {
        private static readonly Color Halo = new Color(1f, 0.93f, 0.62f, 0.20f);
        private static readonly Color Heart = new Color(1f, 0.86f, 0.45f, 0.30f);
        private static readonly Color Mote = new Color(1f, 0.96f, 0.78f, 0.85f);

        private const float Radius = 2f;
        private const float BreathDepth = 0.08f;
        private const float BreathRate = 0.4f; // cycles per second
        // The heart's radius as a fraction of the circle's.
        private const float HeartFraction = 0.72f;
        /// <summary>
        /// With MoteLifetime this gives about 26 × 1.9 = 49.4 motes alive at steady state, which is
        /// what BuildLight sizes maxParticles from.
        /// </summary>
        private const float MoteRate = 26f;
        private const float MoteLifetime = 1.9f;
        private const float MoteSize = 0.16f;
        /// <summary>
        /// A negative gravity modifier makes the motes drift upward, since they start with zero
        /// speed.
        /// </summary>
        private const float MoteLift = -0.55f;

        private SimRunner _runner = null!;
        private Transform _root = null!;
        private GroundSector _halo = null!;
        private GroundSector _heart = null!;
        private ParticleSystem _light = null!;
        private Material _lightMaterial = null!;

        /// <summary>
        /// _active, _x and _z hold the last blessing drained and persist across frames; only Drain
        /// sets them, apart from _active being cleared when the client is not ready.
        /// </summary>
        private bool _active;
        private float _x;
        private float _z;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            _root = new GameObject("BlessingView").transform;
            // Left unparented so the circle does not follow the runner's transform, which is why
            // OnDestroy must destroy it explicitly.
            _root.SetParent(null, false);

            // Two rings: the halo at the boundary, the heart inside it.
            _halo = new GroundSector("Blessing", Halo, _root, 0f, 1f);
            _heart = new GroundSector("BlessingHeart", Heart, _root, 0.02f, 1f);

            BuildLight();
            // Starts hidden so nothing is drawn before the first blessing message arrives.
            Hide();
        }

        private void OnDestroy()
        {
            if (_root != null)
            {
                Destroy(_root.gameObject);
            }

            if (_lightMaterial != null)
            {
                Destroy(_lightMaterial);
            }
        }

        private void LateUpdate()
        {
            WorldClient? client = _runner != null ? _runner.ActiveClient : null;

            if (client == null || !client.IsReady)
            {
                // Clearing _active here means nothing is drawn after the client becomes ready
                // again until a new active message arrives.
                _active = false;
                Hide();
                return;
            }

            // Drain runs before the body check so the queue keeps being emptied even while there
            // is no local body.
            Drain(client);

            Transform? localBody = _runner!.LocalBody;

            if (!_active || localBody == null)
            {
                Hide();
                return;
            }

            Draw(localBody.position, _runner.Collision);
        }

        /// <summary>
        /// Reads the latest blessing for the local player.
        /// </summary>
        private void Drain(WorldClient client)
        {
            BlessingMessage message = default;

            // Every queued message is consumed each frame, and only the last one's state remains.
            while (client.TryDequeueBlessing(out message))
            {
                // Live motes are cleared when a blessing starts or moves, so motes left at an old
                // centre in world space do not linger; a deactivating message clears nothing, and
                // Hide's stop lets them fade out.
                if (message.Active && (!_active || message.X != _x || message.Z != _z))
                {
                    _light.Clear(true);
                }

                _active = message.Active;
                _x = message.X;
                _z = message.Z;
            }
        }

        private void Draw(Vector3 feet, CollisionWorld? collision)
        {
            // The centre takes its height from the player's feet, and that height is also passed
            // to both rebuilds.
            Vector3 centre = new Vector3(_x, feet.y, _z);

            _halo.SetActive(true);
            _halo.Rebuild(centre, 0f, Radius, Mathf.PI, feet.y, collision, 0f);

            // Scales the heart between 0.92 and 1.08 with a 2.5 s period, so the heart radius of 2
            // × 0.72 = 1.44 swings from about 1.32 to 1.56.
            float beat = 1f + (BreathDepth * Mathf.Sin(Time.time * BreathRate * 2f * Mathf.PI));

            _heart.SetActive(true);
            _heart.Rebuild(centre, 0f, Radius * HeartFraction * beat, Mathf.PI, feet.y, collision, 0f);

            // Motes sit at the support height the collision world gives for the centre, or at feet
            // height when there is no collision world.
            float groundY = collision != null ? collision.SupportHeightAt(_x, _z, feet.y) : feet.y;
            _light.transform.position = new Vector3(_x, groundY, _z);

            // Checked so that Play is not restarted every frame.
            if (!_light.isEmitting)
            {
                _light.Play(true);
            }
        }

        private void Hide()
        {
            _halo.SetActive(false);
            _heart.SetActive(false);

            if (_light != null && _light.isEmitting)
            {
                // StopEmitting leaves motes that are already alive to finish their fade.
                _light.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// Motes released over the circle.
        /// </summary>
        private void BuildLight()
        {
            GameObject holder = new GameObject("BlessingLight");
            holder.transform.SetParent(_root, false);

            _light = holder.AddComponent<ParticleSystem>();
            // Stops the new system so it stays idle while its modules are set up, and only starts
            // when Draw plays it.
            _light.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _light.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startLifetime = MoteLifetime;
            main.startSpeed = 0f;
            main.startSize = MoteSize;
            main.startColor = Mote;
            main.gravityModifier = MoteLift;
            // World space keeps released motes where they were born when the emitter moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // ceil(49.4) + 16 = 66 particles, leaving headroom over the steady count.
            main.maxParticles = Mathf.CeilToInt(MoteRate * MoteLifetime) + 16;

            ParticleSystem.EmissionModule emission = _light.emission;
            emission.rateOverTime = MoteRate;

            ParticleSystem.ShapeModule shape = _light.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Radius;
            // A thickness of 1 emits across the whole disc rather than only its rim.
            shape.radiusThickness = 1f;
            // Turns the emitter's circle to lie flat on the ground.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            // Alpha rises from 0 to full at a quarter of the lifetime (about 0.48 s of 1.9 s) and
            // falls back to 0 at death; the colour keys stay white so the start colour shows
            // through.
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(0f, 1f),
                });

            ParticleSystem.ColorOverLifetimeModule color = _light.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystem.SizeOverLifetimeModule size = _light.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier eases from 1 to 0.35, so a mote shrinks from 0.16 to 0.056.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.35f));

            ParticleSystemRenderer renderer = _light.GetComponent<ParticleSystemRenderer>();
            // This component creates and owns the material, hence the Destroy in OnDestroy.
            _lightMaterial = new Material(Shader.Find("Sprites/Default"));
            renderer.sharedMaterial = _lightMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }
}
