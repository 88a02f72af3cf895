using GameCore;
using UnityEngine;

namespace GameClient {
    // Attached to a body, this draws that body's fishing line from the rod
    // tip: charge, cast, bobber, bite, fight and landing, by phase. Each phase
    // is timed from the moment this client saw it begin.

    [DisallowMultipleComponent]
    public sealed class FishingLine : MonoBehaviour {
        // The cast always reads as a throw: the lure goes at least this far
        // along the rod, and no further than the most line a caster wants on
        // the water at once.
        const float MinCastDistance = 2f;
        const float MaxCastDistance = 16f;
        const float CastStep = 0.5f;
        // How far beneath the feet the water surface is still looked for, and
        // the step down to it.
        const float ProbeDepth = 4f;
        const float ProbeStep = 0.5f;
        const float SlackDrop = 0.5f; // a held lure hangs, it does not fly
        const float ThrowArc = 1.6f;  // how high the lure pops mid-flight
        const float ReelSeconds = 0.45f;
        const float Sag = 0.35f;      // the line hangs in a curve, not a straight wire
        const float BobHeight = 0.05f;
        const float BobSpeed = 2.4f;
        const float NibbleDip = 0.09f; // a nibble draws the bobber down
        const float UnderDepth = 0.28f; // how far under the surface a bite pulls the bobber
        const float UnderShake = 0.05f; // and how far it shakes either way
        const float SurfaceLift = 0.06f;
        const float FishDepth = 0.05f;
        const float LineWidth = 0.022f;
        const float TautWidth = 0.02f; // on top of that, at full pull
        const int Points = 14;

        static readonly Color LineColour = new(0.06f, 0.07f, 0.09f, 0.95f); // fishing line, dark
        static readonly Color TautColour = new(1f, 0.82f, 0.25f, 1f);       // taut: it runs gold

        LineRenderer _line;
        Material _material;
        /// <summary>
        /// One buffer is reused every frame. Draw fills all Points entries before handing them
        /// over.
        /// </summary>
        readonly Vector3[] _points = new Vector3[Points];

        BodyPieces _wardrobe; // beside this component, which only exists on reels

        FishingPhase _phase;
        float _enteredPhaseAt;

        Vector3 _bobber;
        bool _hasBobber;

        FishSample _fish;
        bool _hasFish;
        bool _hasSample;

        CollisionWorld _collision;
        bool _twitching;

        int _characterId;
        FishingPoseLog _poses;

        // Wardrobe attaches the line to a body it has built; phases are folded
        // in afterwards, once the client knows how to react to them.
        public static FishingLine Attach(GameObject body) {
            if (body == null)
                return null;
            var line = body.GetComponent<FishingLine>();
            if (line == null)
                line = body.AddComponent<FishingLine>();
            return line;
        }

        public void Fish(FishingPhase phase, CollisionWorld collision) {
            _collision = collision;
            // The collision world is refreshed on every call, even when the phase is unchanged,
            // because the breach pose and the bobber search read it.
            if (phase == _phase)
                return;
            var before = _phase;
            _phase = phase;
            // All phase timing (the throw arc and the reel-in) counts from here. A repeated report
            // of the same phase does not restart it.
            _enteredPhaseAt = Time.time;
            // Idle and Charging drop any bobber and fish, so a stale spot from the last cast is
            // never drawn.
            if (phase == FishingPhase.None || phase == FishingPhase.Ready) {
                _hasBobber = false;
                _hasFish = false;
                return;
            }
            // The bobber is found when a charged cast goes out, and kept
            // through the phases that follow.
            if (!_hasBobber || (phase == FishingPhase.Bite && before == FishingPhase.Ready))
                _hasBobber = TryFindBobber(collision, out _bobber);
        }

        // The pose and the fish the rendering pass has settled on; twitching
        // is true while a nibble is drawing the line. Only a fish in the
        // water is drawn on the line.
        public void Follow(int characterId, FishingPoseLog poses, FishLog fish, double renderTick, bool twitching) {
            _characterId = characterId;
            _poses = poses;
            _twitching = twitching;
            // _hasSample keeps any fish the log holds, for the breach pose. _hasFish is only a
            // fish still in the water, for the fight.
            _hasSample = fish != null && fish.TryGet(characterId, renderTick, out _fish);
            _hasFish = _hasSample && FishLog.InWater(_fish.Mode);
        }

        // The yaw, around the vertical axis, that points the body the way the
        // line runs - at the fish while fighting, otherwise at the bobber.
        // Distance does not matter, the body only turns, it does not travel.
        public bool TryGetCatchYaw(out float yawRadians) {
            yawRadians = 0f;
            if (!FishingRules.FacesTheCatch(_phase))
                return false;

            Vector3 target;
            if (_phase == FishingPhase.Pull && _hasFish)
                target = new Vector3(_fish.X, 0f, _fish.Z);
            else if (_hasBobber)
                target = _bobber;
            else
                return false;

            var bearing = target - transform.position;
            bearing.y = 0f;
            // A target almost straight above or below the body gives no direction, so the yaw is
            // refused rather than snapping to zero.
            if (bearing.sqrMagnitude < 1e-4f)
                return false;

            // Yaw is measured from +Z toward +X. For example, a bearing of (1, 0, 1) gives π/4.
            yawRadians = Mathf.Atan2(bearing.x, bearing.z);
            return true;
        }

        public bool TryGetBobber(out Vector3 bobber) {
            bobber = _bobber;
            return _hasBobber;
        }

        // The transform the rod tip is, as this body's wardrobe holds it.
        public bool TryGetTip(out Transform tip) => TryResolveTip(out tip);

        void Awake() {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.startWidth = LineWidth;
            _line.endWidth = LineWidth;
            _line.numCapVertices = 0;
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.receiveShadows = false;
            _line.alignment = LineAlignment.View; // a flat ribbon facing the camera, not a grey tube
            // The transparent sprite shader takes its colour from the vertex colours, so the
            // material stays white and the tint is set per frame.
            _material = new Material(Shader.Find("Sprites/Default")) { color = Color.white, renderQueue = 3070 };
            _line.material = _material;
            _line.startColor = LineColour;
            _line.endColor = LineColour;
            _line.enabled = false;
        }

        void OnDestroy() {
            if (_material != null)
                Destroy(_material);
        }

        void LateUpdate() {
            if (_line == null)
                return;
            // Idle draws no line, and a body without a rod hand - an animal
            // rig - finds no tip.
            Transform tip;
            // _phase is checked first, so an idle body never looks up its wardrobe.
            if (_phase == FishingPhase.None || !TryResolveTip(out tip)) {
                _line.enabled = false;
                return;
            }

            var start = tip.position;

            // Nothing to draw to in this phase: no line.
            if (!TryLineEnd(start, out var end, out var sag, out var taut)) {
                _line.enabled = false;
                return;
            }

            // Slack is dark, taut runs gold, and a hooked fish's pull
            // thickens the line.
            var tint = Color.Lerp(LineColour, TautColour, taut);
            // With a fish in the water, width follows its tension. Otherwise it follows the same
            // tautness as the tint.
            var bend = _hasFish && FishLog.InWater(_fish.Mode) ? Mathf.Clamp01(_fish.Tension) : taut;
            _line.startColor = tint;
            _line.endColor = tint;
            var width = LineWidth + TautWidth * bend;
            _line.startWidth = width;
            _line.endWidth = width;

            Draw(start, end, sag);
            _line.enabled = true;
        }

        // Where the line runs to and how much it hangs, by phase. The bobber
        // sits on the water, so it is drawn a little above its own position.
        // taut is 0-1: how hard the line runs.
        bool TryLineEnd(Vector3 from, out Vector3 to, out float sag, out float taut) {
            to = default;
            sag = Sag;
            taut = 0f;

            var elapsed = Time.time - _enteredPhaseAt;

            switch (_phase) {
                // While the cast is charged the lure hangs just under the tip.
                case FishingPhase.Ready:
                    to = from + Vector3.down * SlackDrop;
                    return true;

                // The throw is an arc, not a straight run of line.
                case FishingPhase.Bite:
                    if (!_hasBobber)
                        return false;
                    // The throw lasts exactly as long as the audio's splash delay, so the lure
                    // lands on the splash.
                    var throwLength = FishingAudio.SplashDelaySeconds;
                    var throwT = throwLength > 0f ? Mathf.Clamp01(elapsed / throwLength) : 1f;
                    if (throwT >= 1f) {
                        // After the throw the bobber idles. A nibble lowers it by 0.09 on top of
                        // the bob.
                        to = Bobbing(_twitching ? NibbleDip : 0f);
                        return true;
                    }
                    to = Vector3.Lerp(from, _bobber, throwT);
                    // The lure flies along a sine hump that peaks 1.6 above the straight path at
                    // mid-throw. The line has no sag while it is in flight.
                    to.y += Mathf.Sin(throwT * Mathf.PI) * ThrowArc;
                    sag = 0f;
                    return true;

                // A bite pulls the bobber under, where it shakes on a taut line.
                case FishingPhase.Take:
                    if (!_hasBobber)
                        return false;
                    to = _bobber;
                    // The bobber shakes at 40 radians a second, from 0.23 to 0.33 below the
                    // landing spot.
                    to.y -= UnderDepth + Mathf.Sin(Time.time * 40f) * UnderShake;
                    sag = 0f;
                    return true;

                case FishingPhase.Pull:
                    if (_hasFish) {
                        // Without a bobber, the water is taken to lie 1.5 below the rod tip.
                        var waterY = _hasBobber ? _bobber.y - SurfaceLift : from.y - 1.5f;
                        to = new Vector3(_fish.X, waterY - FishDepth, _fish.Z);
                        // A fish that is pulling draws the line tight.
                        sag = Sag * (1f - Mathf.Clamp01(_fish.Tension / 0.3f));
                        taut = Tautness();
                        return true;
                    }
                    if (!_hasBobber)
                        return false;
                    to = _bobber;
                    to.y -= UnderDepth;
                    sag = 0f;
                    return true;

                case FishingPhase.Circle:
                    if (_hasSample) {
                        var surface = _hasBobber ? _bobber.y - SurfaceLift : from.y - 1.5f;
                        // A fish out of the water hangs from the line; one that
                        // has come ashore pulls it straight.
                        if (FishView.TryGetOutOfTheWater(in _fish, surface, _collision, out to)) {
                            // A fish hanging clear of the water pulls the line straight. Any other
                            // mode draws it with the usual sag.
                            sag = _fish.Mode == FishMode.Air ? 0f : Sag;
                            return true;
                        }
                        to = new Vector3(_fish.X, surface - FishDepth, _fish.Z);
                        sag = 0f;
                        return true; // the running end of the line
                    }
                    if (!_hasBobber)
                        return false;
                    var t = Mathf.Clamp01(elapsed / ReelSeconds);
                    to = Vector3.Lerp(_bobber, from, t);
                    sag = 0f;
                    // Once the reel-in finishes, false is returned and the line is hidden, even
                    // though the phase is still Breach.
                    return t < 1f;
            }

            return false;
        }

        // How taut the line is going, 0-1: only a running fish pulls it taut,
        // by how hard it is turning.
        float Tautness() {
            if (_fish.Mode != FishMode.Run) {
                return 0f;
            }

            return Mathf.Clamp01(_fish.Turning);
        }

        Vector3 Bobbing(float dip) {
            var at = _bobber;
            at.y += Mathf.Sin(Time.time * BobSpeed) * BobHeight - dip;
            return at;
        }

        // Where the lure lands for this cast: the hook logged for this
        // character when there is one, otherwise the same hook search along
        // the body's facing.
        bool TryFindBobber(CollisionWorld collision, out Vector3 bobber) {
            var origin = transform.position;

            // A logged hook takes priority, so every client draws the lure where the shared pose
            // put it, not where this body happens to face.
            if (_poses != null && _poses.TryGetHook(_characterId, out var hookX, out var hookZ)) {
                bobber = SurfaceAt(collision, hookX, hookZ, origin.y);
                return true;
            }

            var forward = transform.forward;
            forward.y = 0f;
            // A body facing straight up or down has no heading. No bobber is found then.
            if (forward.sqrMagnitude < 1e-4f) {
                bobber = default;
                return false;
            }
            forward.Normalize();

            var heading = Mathf.Atan2(forward.x, forward.z);
            FishingRules.TryFindHook(collision, -1, origin.ToNumerics(), heading, out var x, out var z);
            bobber = SurfaceAt(collision, x, z, origin.y);
            return true;
        }

        // The line's end at a spot: on the water surface when there is water,
        // otherwise on the ground beneath it.
        static Vector3 SurfaceAt(CollisionWorld collision, float x, float z, float feetY) {
            if (collision != null && TryWaterSurface(collision, x, z, feetY, out var surfaceY)) {
                // Water and ground both add SurfaceLift. The fight and breach code subtract it
                // again to get back to the surface.
                return new Vector3(x, surfaceY + SurfaceLift, z);
            }

            var ground = collision != null ? collision.SupportHeightAt(x, z, feetY) : feetY;
            return new Vector3(x, ground + SurfaceLift, z);
        }

        // The water surface beneath a spot, if there is one, looked for from
        // the feet down to ProbeDepth, every ProbeStep.
        public static bool TryWaterSurface(CollisionWorld collision, float x, float z, float feetY, out float surfaceY) {
            // This probes nine heights, from the feet down to 4 below in steps of 0.5. Water
            // deeper than that is treated as absent.
            for (var depth = 0f; depth <= ProbeDepth; depth += ProbeStep) {
                if (collision.TryGetWaterSurface(x, feetY - depth, z, out surfaceY))
                    return true;
            }
            surfaceY = 0f;
            return false;
        }

        // Which rod hand this body's line comes off. Only reels have one, and
        // an animal rig is not expected to hold a rod at all.
        bool TryResolveTip(out Transform tip) {
            if (_wardrobe == null)
                _wardrobe = GetComponent<BodyPieces>();
            // A body with no wardrobe has no tip, so the line is hidden.
            if (_wardrobe == null) {
                tip = null;
                return false;
            }
            return _wardrobe.TryGetHeldTip(out tip);
        }

        // The line from the tip to its end, hanging in a parabola that is
        // deepest mid-span.
        void Draw(Vector3 from, Vector3 to, float sag) {
            for (var i = 0; i < Points; i++) {
                // The divisor is Points - 1, so the first point sits exactly on the tip and the
                // last exactly on the end.
                var t = i / (float)(Points - 1);
                var at = Vector3.Lerp(from, to, t);
                // The curve 4t(1-t) is 0 at both ends and 1 at mid-span, so the middle of the line
                // hangs the full sag below the chord.
                at.y -= sag * (4f * t * (1f - t));
                _points[i] = at;
            }
            _line.positionCount = Points;
            _line.SetPositions(_points);
        }
    }
}
