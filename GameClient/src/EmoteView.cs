using System.Collections.Generic;
using System.Globalization;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// Floats an emote's number above the head of the character who made it, the way
    /// damage floats above a creature.
    ///
    /// Only <see cref="EmoteId.FeedbackScore"/> draws. The number stands just over the target's
    /// nameplate, fades in, drifts up and fades out, then its card is recycled.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class EmoteView : MonoBehaviour
    {
        /// <summary>
        /// Class name the layer is attached under; the shell looks the layer up by it.
        /// </summary>
        const string LayerClass = "emote-layer";

        /// <summary>
        /// Headroom is never read in this file; the head height used in Draw is the literal 2.35
        /// metres.
        /// </summary>
        const float Headroom = 0.35f;

        /// <summary>How long a number stays up, in seconds.</summary>
        public const float ScoreSeconds = 2.4f;
        /// <summary>
        /// The fade-in and fade-out together (0.95 s) fit inside ScoreSeconds (2.4 s), so a number
        /// stays fully opaque for 1.45 s in the middle.
        /// </summary>
        const float FadeInSeconds = 0.35f;
        const float FadeOutSeconds = 0.6f;

        /// <summary>How far the number drifts upward over its life, in screen points.</summary>
        const float RisePixels = 18f;

        /// <summary>
        /// The number's size against a nameplate's, in ems.
        /// </summary>
        const float EmsPerScore = 2.6f;

        /// <summary>The smallest font size a number is drawn at, in points.</summary>
        const float MinPixels = 18f;

        /// <summary>
        /// Screen points kept between the top of a nameplate and the number.
        /// </summary>
        const float NameplateClearance = 14f;

        /// <summary>
        /// A number farther from the camera than this, in metres, is not drawn.
        /// </summary>
        const float MaxDistance = 45f;

        SimRunner _runner;
        Camera _camera;
        Nameplates _plates;

        VisualElement _layer;
        /// <summary>
        /// The client the played counts belong to. Counts from one client mean nothing to another,
        /// so they are cleared when it changes.
        /// </summary>
        WorldClient _playedFor;

        /// <summary>
        /// Character id to the emote count last seen for it. A number is drawn only when the log's
        /// count differs from this one.
        /// </summary>
        readonly Dictionary<int, int> _played = new Dictionary<int, int>();

        /// <summary>
        /// At most one card per character: a second emote restarts the card already up rather than
        /// stacking a new one.
        /// </summary>
        readonly Dictionary<int, Card> _active = new Dictionary<int, Card>();
        readonly Stack<Card> _free = new Stack<Card>();
        /// <summary>
        /// Ids to retire after the loop in Draw, since _active cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly List<int> _stale = new List<int>();

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            RecycleAll();
        }

        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            Camera camera = ResolveCamera();
            UiShell shell = UiShell.Instance;

            // This runs before the readiness check, so switching to a null client still drops the
            // old counts and cards.
            if (client != _playedFor)
            {
                _playedFor = client;
                _played.Clear();
                RecycleAll();
            }

            // If any of these is missing, nothing can be placed, so every card is hidden and
            // returned to the pool until all are back.
            if (client == null || !client.IsReady || camera == null || shell == null
                || !EnsureLayer(shell))
            {
                RecycleAll();
                return;
            }

            Notice();
            Draw(client, camera, shell);
        }

        /// <summary>
        /// Draws a number for every emote the simulation has told a new one about.
        /// </summary>
        private void Notice()
        {
            EmoteLog log = _runner.Emotes;

            foreach (int characterId in log.Characters)
            {
                if (!log.TryGet(characterId, out EmoteLog.Entry entry))
                {
                    continue;
                }

                // A character seen for the first time always counts as new, even at count zero, so
                // its current emote plays once on arrival.
                if (_played.TryGetValue(characterId, out int shown) && shown == entry.Count)
                {
                    continue;
                }

                // Marked whatever the emote was, so it is only ever looked at once.
                _played[characterId] = entry.Count;

                if (entry.Emote == EmoteId.FeedbackScore)
                {
                    Begin(characterId, entry.Value);
                }
            }
        }

        /// <summary>
        /// Restarts the card already floating above a character, or lends it a card of
        /// its own.
        /// </summary>
        private void Begin(int characterId, int value)
        {
            if (!_active.TryGetValue(characterId, out Card card))
            {
                // Cards are reused from the pool before any new element is built, so the layer's
                // element count stays at the largest number ever up at once.
                card = _free.Count > 0 ? _free.Pop() : Build();
                _active.Add(characterId, card);
            }

            // Restarting the clock on a card already up replays its fade-in from zero.
            card.StartedAt = Time.time;

            // The label text is rewritten only when the value changes, which avoids formatting a
            // string and relaying out text on every restart.
            if (!card.Written || card.Value != value)
            {
                card.Value = value;
                card.Written = true;
                card.Label.text = value.ToString(CultureInfo.InvariantCulture);
            }

            card.Anchor.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Positions, fades and retires every member of the layer.
        /// </summary>
        private void Draw(WorldClient client, Camera camera, UiShell shell)
        {
            _stale.Clear();

            foreach (KeyValuePair<int, Card> pair in _active)
            {
                int characterId = pair.Key;
                Card card = pair.Value;

                // Time.time is scaled game time, so the float pauses and speeds up with
                // Time.timeScale.
                float age = Time.time - card.StartedAt;
                if (age >= ScoreSeconds)
                {
                    _stale.Add(characterId);
                    continue;
                }

                // A character that can't be located keeps its card and its clock; the card is
                // hidden this frame and still expires at ScoreSeconds.
                if (!TryGetFeet(client, characterId, out Vector3 feet))
                {
                    card.Anchor.style.display = DisplayStyle.None;
                    continue;
                }

                Vector3 head = feet + Vector3.up * 2.35f;
                // Squared distances are compared to avoid a square root; 45 m becomes 2025.
                if ((head - camera.transform.position).sqrMagnitude > MaxDistance * MaxDistance)
                {
                    card.Anchor.style.display = DisplayStyle.None;
                    continue;
                }

                Vector3 screen = camera.WorldToScreenPoint(head);
                if (screen.z <= 0f)
                {
                    // Behind the camera.
                    card.Anchor.style.display = DisplayStyle.None;
                    continue;
                }

                float clearance = NameplateClearance + Rise(age);
                // Font size fallback when no nameplate is measured: 6.923077 × 2.6 ≈ 18, which
                // equals MinPixels.
                float ppemPx = 6.923077f;

                Nameplates plates = Plates();
                if (plates != null && plates.TryMeasure(camera, head, out Nameplates.Footprint footprint))
                {
                    clearance += footprint.TopAboveAnchor;
                    ppemPx = footprint.EmPixels;
                }

                // WorldToScreenPoint has y growing upward, while the panel has y growing downward.
                // Lifting by the clearance and then flipping gives panel-style screen y: at
                // screen.y = 300 with a clearance of 20 on a 1080-tall screen, y = 760.
                Vector2 point = new Vector2(screen.x, Screen.height - (screen.y + clearance));
                if (!shell.TryGetPanelPoint(point, out Vector2 panel))
                {
                    card.Anchor.style.display = DisplayStyle.None;
                    continue;
                }

                card.Anchor.style.display = DisplayStyle.Flex;
                card.Anchor.style.translate = new Translate(panel.x, panel.y);
                card.Anchor.style.opacity = Alpha(age);
                // The number is sized at 2.6 nameplate ems, with a floor of 18 points so it stays
                // readable at a distance.
                card.Label.style.fontSize = Mathf.Max(MinPixels, ppemPx * EmsPerScore);
            }

            foreach (int characterId in _stale)
            {
                // Entries are removed here, after the enumeration of _active in the loop above has
                // finished.
                Card card = _active[characterId];
                _active.Remove(characterId);
                card.Anchor.style.display = DisplayStyle.None;
                _free.Push(card);
            }
        }

        /// <summary>
        /// How opaque a number is <paramref name="age"/> seconds in: fading in at first,
        /// clear over the last stretch.
        /// </summary>
        private static float Alpha(float age)
        {
            if (age < FadeInSeconds)
            {
                // Example: 0.175 s in gives an alpha of 0.5.
                return Mathf.Clamp01(age / FadeInSeconds);
            }

            float remaining = ScoreSeconds - age;
            // The fade-out starts at 1.8 s; at 2.1 s, 0.3 s remain, giving an alpha of 0.5.
            if (remaining < FadeOutSeconds)
            {
                return Mathf.Clamp01(remaining / FadeOutSeconds);
            }

            return 1f;
        }

        /// <summary>
        /// How far up the screen a number of this age has drifted, in points.
        /// </summary>
        private static float Rise(float age)
        {
            float t = Mathf.Clamp01(age / ScoreSeconds);
            // SmoothStep eases the rise in and out, so the drift starts and ends slowly and
            // reaches the full 18 points at ScoreSeconds.
            return RisePixels * Mathf.SmoothStep(0f, 1f, t);
        }

        /// <summary>
        /// Where a character is on the ground — the local render position for us, the
        /// remote render state for somebody else — as Unity's.
        /// </summary>
        private static bool TryGetFeet(WorldClient client, int characterId, out Vector3 feet)
        {
            // A local character whose render position is unavailable falls through to false; the
            // remote state is not tried for it.
            if (characterId == client.CharacterId)
            {
                if (client.TryGetLocalRenderPosition(out System.Numerics.Vector3 position))
                {
                    feet = position.ToUnity();
                    return true;
                }
            }
            else if (client.TryGetRemoteRenderState(characterId, out System.Numerics.Vector3 remote, out _))
            {
                feet = remote.ToUnity();
                return true;
            }

            feet = default;
            return false;
        }

        private Card Build()
        {
            // Picking is ignored on both elements so floating numbers never take clicks meant for
            // the world beneath them.
            VisualElement anchor = new VisualElement { pickingMode = PickingMode.Ignore };
            anchor.AddToClassList("emote-anchor");

            Label score = UiShell.NewLabel("emote-score");
            score.pickingMode = PickingMode.Ignore;
            anchor.Add(score);

            _layer.Add(anchor);

            return new Card { Anchor = anchor, Label = score };
        }

        private void RecycleAll()
        {
            foreach (KeyValuePair<int, Card> pair in _active)
            {
                pair.Value.Anchor.style.display = DisplayStyle.None;
                _free.Push(pair.Value);
            }

            _active.Clear();
        }

        private bool EnsureLayer(UiShell shell)
        {
            // A layer that has been detached from its panel counts as gone, and a new one is
            // attached.
            if (_layer != null && _layer.panel != null)
            {
                return true;
            }

            _layer = shell.AttachLayer(LayerClass);
            if (_layer == null)
            {
                return false;
            }

            // The old cards belonged to the detached layer, so both the active cards and the pool
            // are dropped rather than reused.
            _active.Clear();
            _free.Clear();
            return true;
        }

        private Nameplates Plates()
        {
            if (_plates == null)
            {
                _plates = GetComponent<Nameplates>();
            }

            return _plates;
        }

        private Camera ResolveCamera()
        {
            if (_camera == null)
            {
                // The lookup is cached because Camera.main searches the scene; a destroyed camera
                // compares equal to null, so it is found again.
                _camera = Camera.main;
            }

            return _camera;
        }

        private sealed class Card
        {
            public VisualElement Anchor;
            public Label Label;
            public float StartedAt;
            public int Value;
            public bool Written;
        }
    }
}
