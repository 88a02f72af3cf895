using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>A drain or a beam is a line from caster to target, and the caster holding it sees a channelling bar over their head.</summary>
    /// <remarks>
    /// A channel stops living in a slot at the corner, it ends somewhere, so it is drawn where it ends.
    /// The seconds left come from <see cref="ChannelTable.Entry.RemainingShare"/> alone, this file never reads the clock for them.
    /// </remarks>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SimRunner))]
    public sealed class ChannelBeams : MonoBehaviour
    {
        /// <summary>Tagged onto the layer it builds under the shell, so nothing else has to be asked for.</summary>
        private const string LayerClass = "channel-layer";

        /// <summary>
        /// Points along the beam.
        /// <para>
        /// **20 of them, one `LineRenderer` a caster.** There are never more than a handful on screen, and a beam is a narrow thing crossing the arena.
        /// </para>
        /// </summary>
        private const int BeamPoints = 20;

        /// <summary>
        /// Metres across, at its middle.
        /// <para>
        /// 8cm is a rope, not a wall of light.
        /// </para>
        /// </summary>
        private const float BeamWidth = 0.08f;

        /// <summary>
        /// Metres it swings by, at the very middle: strongest midway between the two people, none at either.
        /// <para>
        /// 7cm is a rope being held firmly, no slack in it. 
        /// Bigger reads as a flag!
        /// </para>
        /// </summary>
        private const float RippleMetres = 0.07f;

        /// <summary>
        /// Full waves along the whole rope.
        /// <para>
        /// Two crossings of the middle reads as something held between two hands, one wave looks like a hinge.
        /// </para>
        /// </summary>
        private const float RippleWaves = 2.5f;

        /// <summary>
        /// Radians the wave moves along per second, so the rope never holds one shape.
        /// </summary>
        private const float RippleSpeed = 9f;

        /// <summary>
        /// How far up the body the beam starts, as a fraction of their height, when no held item gives a tip.
        /// <para>
        /// Chest is where a rope of force visibly meets a person, eyes are too high for something going into the torso!
        /// </para>
        /// </summary>
        private const float ChestShare = 0.55f;

        private SimRunner _runner;
        private Projectiles _aim;
        private Material _material;

        private VisualElement _layer;
        private VisualElement _bar;
        private VisualElement _fill;
        private Label _name;
        private Label _seconds;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDestroy()
        {
            ReleaseAll();
            // The shared material is made with new Material, so it has to be destroyed by hand or
            // it stays in memory after this component is gone.
            if (_material != null) Destroy(_material);
        }

        private void LateUpdate()
        {
            var client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady ||
                (TransitionCurtain.Instance != null && TransitionCurtain.Instance.IsUp))
            {
                // Nothing drawn survives the hop to the next instance: a new session reuses these ids.
                ReleaseAll();
                ShowBar(false);
                return;
            }

            if (_aim == null) _aim = GetComponent<Projectiles>();

            uint tick = client.LatestServerTick;
            client.Channels.CopyActive(_active, tick);

            // Absent from the table is absent from the scene, which is how the victim stops seeing the beam.
            _drawn.Clear();
            foreach (var entry in _active)
            {
                if (TryEnds(entry, out Vector3 from, out Vector3 to))
                {
                    Draw(entry.CharacterId, from, to);
                    _drawn.Add(entry.CharacterId);
                }
            }

            // Keys are gathered first and released afterwards, because removing from _beams while
            // enumerating it would throw.
            _stale.Clear();
            foreach (var pair in _beams)
                if (!_drawn.Contains(pair.Key)) _stale.Add(pair.Key);
            for (int i = 0; i < _stale.Count; i++) Release(_stale[i]);

            // Beams are still drawn when world text is off; only the bar depends on this setting.
            if (!UiTier.WorldText())
            {
                ShowBar(false);
                return;
            }

            // `Latest` is not zero when the caster is not doing it, gap included: that has to say nothing, not "0s".
            if (client.Channels.TryGet(client.CharacterId, tick, out ChannelTable.Entry mine))
                UpdateBar(mine, tick);
            else
                ShowBar(false);
        }

        /// <summary>The two ends of a cast, or neither, when there is nothing to point at.</summary>
        /// <remarks>
        /// Run after SimRunner has written the bodies, so the line is where they are now rather than last tick.
        /// </remarks>
        private bool TryEnds(in ChannelTable.Entry entry, out Vector3 from, out Vector3 to)
        {
            from = default;
            to = default;
            // A zero TargetId means nothing to point at; the beam then counts as not drawn this
            // frame and is released below.
            if (entry.TargetId == 0 || _aim == null || !_aim.TryAim(entry.TargetId, out from))
                return false;
            if (!_runner.TryGetWardrobe(entry.CharacterId, out BodyPieces body) || body == null)
                return false;
            // The held item's tip wins over the chest height, so a caster holding something shoots
            // from that rather than from the torso.
            to = body.TryGetHeldTip(out Transform tip)
                ? tip.position
                : body.transform.position + Vector3.up * (BodySize.Player.Height * ChestShare);
            return true;
        }

        private void Draw(int characterId, Vector3 from, Vector3 to)
        {
            // A null entry can remain after Unity has destroyed the object outside this class, so
            // it is rebuilt rather than reused.
            if (!_beams.TryGetValue(characterId, out var line) || line == null)
            {
                line = Build(characterId);
                _beams[characterId] = line;
            }

            Vector3 axis = to - from;
            float length = axis.magnitude;

            // Perpendicular to the beam, in the plane of the camera, so the ripple leans toward the viewer and is
            // readable instead of folding edge-on..(side camera!)
            Camera cam = Camera.main;
            Vector3 toward = cam != null ? cam.transform.forward : Vector3.forward;
            // For a beam shorter than a millimetre the axis cannot be normalised, so up is used in
            // place of the cross product.
            Vector3 lift = length > 0.001f ? Vector3.Cross(axis / length, toward) : Vector3.up;
            // A beam pointing straight along the camera gives a near-zero cross product, and
            // normalising that would make the ripple direction meaningless.
            if (lift.sqrMagnitude < 0.0001f) lift = Vector3.up;
            lift.Normalize();

            // Endpoints exact, the ripple swelled to nothing there. So it is held down at both hands and only the middle
            // moves, and that is the whole difference between a rope being held and a banner hanging off one end.
            float phase = Time.time * RippleSpeed;
            for (int i = 0; i < BeamPoints; i++)
            {
                // t runs 0 to 1 inclusive across the 20 points, so point 0 sits exactly on one end
                // and point 19 exactly on the other.
                float t = i / (float)(BeamPoints - 1);
                // sin(t·π) is 0 at both ends and 1 at t = 0.5, which pins the ends and gives the
                // full RippleMetres only at the middle.
                float settle = Mathf.Sin(t * Mathf.PI);
                float wave = Mathf.Sin(t * RippleWaves * 2f * Mathf.PI - phase);
                // With 2.5 waves the wave argument runs from 0 to 5π; at t = 0.5 with phase 0 it
                // is sin(2.5π) = 1, so the midpoint is lifted the full 7cm.
                _points[i] = from + axis * t + lift * (wave * settle * RippleMetres);
            }

            line.positionCount = BeamPoints;
            line.SetPositions(_points);
            ((Renderer)line).enabled = true;
        }

        private LineRenderer Build(int characterId)
        {
            // One material for every beam, because each is a new object and 8 materials for 8 is waste with no reason in it
            if (_material == null)
            {
                _material = new Material(Shader.Find("Sprites/Default")) { name = "ChannelBeam" };
            }

            var holder = new GameObject($"ChannelBeam {characterId}");
            holder.transform.SetParent(transform, false);

            var line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = _material;
            line.numCapVertices = 2;

            // A light has nothing that blocks it, and nothing to shadow later.
            ((Renderer)line).shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ((Renderer)line).receiveShadows = false;
            line.alignment = LineAlignment.View;

            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.35f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, 0.5f));
            line.widthMultiplier = BeamWidth;

            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Taken, 0f), new GradientColorKey(Given, 1f) },
                new[] { new GradientAlphaKey(Taken.a, 0f), new GradientAlphaKey(Given.a, 1f) });
            line.colorGradient = gradient;
            return line;
        }

        private void Release(int characterId)
        {
            if (_beams.TryGetValue(characterId, out var line) && line != null)
                Destroy(line.gameObject);
            _beams.Remove(characterId);
        }

        private void ReleaseAll()
        {
            foreach (var pair in _beams)
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            _beams.Clear();
        }

        private static readonly Color Taken = new Color(0.62f, 0.05f, 0.1f, 0.95f);
        private static readonly Color Given = new Color(0.35f, 0.85f, 0.3f, 0.95f);

        /// <summary>One formatting path, ChannelTable.Entry.RemainingShare being the thing that reads the clock for it.</summary>
        private void UpdateBar(in ChannelTable.Entry mine, uint now)
        {
            if (!EnsureLayer())
            {
                return;
            }

            float share = mine.RemainingShare(now);
            // DurationTicks times 0.05 treats a tick as 50ms; a 60-tick channel with share 0.25
            // shows "3.0".
            float seconds = share * mine.DurationTicks * SimConstants.TickDelta;

            _name.text = Abilities.DisplayName(mine.Ability);
            _seconds.text = seconds.ToString("0.0");
            // The fill width follows the same share as the seconds, so the bar and the number stay
            // in agreement.
            _fill.style.width = Length.Percent(share * 100f);

            ShowBar(true);
        }

        private void ShowBar(bool shown)
        {
            if (_bar != null) _bar.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private bool EnsureLayer()
        {
            // A layer that has been detached from its panel is rebuilt, since anything added to it
            // would not show.
            if (_layer != null && _layer.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            _layer = shell.AttachLayer(LayerClass);
            if (_layer == null)
            {
                return false;
            }

            _bar = new VisualElement { pickingMode = PickingMode.Ignore };
            _bar.AddToClassList("channel-bar");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("channel-bar__head");
            _name = UiShell.NewLabel("channel-bar__name");
            _seconds = UiShell.NewLabel("channel-bar__seconds");
            head.Add(_name);
            head.Add(_seconds);

            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("frame__bar");
            track.AddToClassList("channel-bar__track");
            _fill = new VisualElement { pickingMode = PickingMode.Ignore };
            _fill.AddToClassList("frame__fill");
            _fill.AddToClassList("channel-bar__fill");
            track.Add(_fill);

            _bar.Add(head);
            _bar.Add(track);
            _layer.Add(_bar);
            // The bar begins hidden, and only UpdateBar shows it once it has a valid entry.
            _bar.style.display = DisplayStyle.None;
            return true;
        }

        // Reused, and never a property another system can write into between two reads.
        private readonly Dictionary<int, LineRenderer> _beams = new Dictionary<int, LineRenderer>();
        private readonly Vector3[] _points = new Vector3[BeamPoints];
        private readonly List<ChannelTable.Entry> _active = new List<ChannelTable.Entry>();
        private readonly HashSet<int> _drawn = new HashSet<int>();
        private readonly List<int> _stale = new List<int>();
    }
}
