using System;
using System.Collections.Generic;
using GameCore;
using TMPro;
using UnityEngine;

namespace GameClient {
    // Each time the fishing session records a find, its name rises over the
    // water where it came up, with a splash, a ripple and a sound.
    //
    // The session counts the finds, so this only does its work when the
    // count changes.
    //
    // The string is set once and then only its alpha is touched; the label's
    // underlay shadow sets it apart from what is behind it.
    [DisallowMultipleComponent]
    public sealed class FishingFindView : MonoBehaviour {
        const float LabelSeconds = 2.2f;
        const float LabelFadeFrom = 0.6f;
        const float LabelRise = 0.9f;
        const float LabelLift = 0.7f;  // how far above the hook it starts
        const float LabelHeight = 0.3f; // the underlay shadow's offset

        const string LabelFont = "Fonts/friz-quadrata-regular SDF";
        static readonly Color LabelColour = new(0.93f, 0.88f, 0.70f);

        const string SoundFolder = "Sounds/Fishing/Find";
        const string SplashFallback = "Sounds/Fishing/Splash";

        SimRunner _runner;
        FishView _water;
        Transform _root;
        AudioSource _audio;
        AudioClip[] _clips;
        AudioClip _splash;
        Material _labelMaterial;

        /// <summary>
        /// -1 means no count has been taken yet. The first ready frame adopts the current count
        /// without announcing it, so finds made earlier are not replayed.
        /// </summary>
        int _shown = -1; // the highest find already spoken for
        readonly List<Shown> _labels = new();

        void Awake() {
            _runner = GetComponent<SimRunner>();
            _root = new GameObject("FishingFinds").transform;
            _root.SetParent(null, false); // the labels turn to the camera themselves

            // Its own source, so a find's sound does not cut off the other
            // fishing sounds.
            var source = new GameObject("FindAudio");
            source.transform.SetParent(_root, false);
            _audio = GameAudio.NewSource(source, AudioChannel.Effects, 0.8f);
            _audio.spatialBlend = 0f;

            _clips = Resources.LoadAll<AudioClip>(SoundFolder);
            _splash = Resources.Load<AudioClip>(SplashFallback);
        }

        void OnDestroy() {
            // The root is parentless, so the body's own destruction will not
            // reach it.
            for (var i = 0; i < _labels.Count; i++)
                if (_labels[i].Label != null)
                    Destroy(_labels[i].Label.gameObject);
            _labels.Clear();
            if (_labelMaterial != null)
                Destroy(_labelMaterial);
            if (_root != null)
                Destroy(_root.gameObject);
        }

        void LateUpdate() {
            var session = _runner != null ? _runner.Fishing : null;
            var client = _runner != null ? _runner.ActiveClient : null;
            if (session != null && client != null && client.IsReady) {
                // The view waits until the client is ready. Until then it only ages labels that
                // are already showing.
                if (_shown < 0) {
                    _shown = session.Finds;
                } else if (session.Finds != _shown) {
                    _shown = session.Finds;
                    Begin(session.LastFind, client);
                }
            }
            Step();
        }

        void Begin(FishingFind find, WorldClient client) {
            var body = _runner.LocalBody;
            // A find with ItemId 0, or with no body to place it by, is dropped silently. The count
            // has still been advanced.
            if (body == null || find.ItemId == 0)
                return;

            // The definition may be missing. The name then falls back to a generic word instead of
            // failing.
            client.Items.TryGet(find.ItemId, out var def);

            // The find comes up at the bobber; without one, a little ahead
            // of the body.
            var origin = body.position + body.forward * 3f;
            if (_runner.TryGetLine(client.CharacterId, out var line)
                && line.TryGetBobber(out var hook))
                origin = hook;

            if (_water == null)
                _water = GetComponent<FishView>();
            if (_water != null) {
                // The splash and ripple reuse the label's lift and rise heights as their sizes.
                _water.Splash(origin, 8, LabelLift);
                _water.Ripple(origin, 1f, LabelRise);
            }
            PlaySound();

            var name = def != null && !string.IsNullOrEmpty(def.DisplayName) ? def.DisplayName : "Something";
            // A quantity of 1 or less shows the bare name. For example, 3 of an item reads "Name
            // x3".
            var text = find.Quantity > 1 ? $"{name} x{find.Quantity}" : name;
            if (find.OnGround)
                text += "\nBag full - it is at your feet";

            _labels.Add(new Shown {
                Started = Time.time,
                Label = NewLabel(text),
                At = origin + Vector3.up * LabelLift,
            });
        }

        void Step() {
            var cam = Camera.main;
            // The loop walks backwards so that RemoveAt does not skip the next label. A label
            // destroyed from elsewhere is dropped here too.
            for (var i = _labels.Count - 1; i >= 0; i--) {
                var shown = _labels[i];
                var t = Mathf.Clamp01((Time.time - shown.Started) / LabelSeconds);
                if (t >= 1f || shown.Label == null) {
                    if (shown.Label != null)
                        Destroy(shown.Label.gameObject);
                    _labels.RemoveAt(i);
                    continue;
                }
                // This is an ease-out rise. At t = 0.5 the label has climbed 75% of 0.9, about
                // 0.68, and it slows to a stop at t = 1.
                shown.Label.transform.position = shown.At + Vector3.up * (LabelRise * (1f - (1f - t) * (1f - t)));
                if (cam != null) {
                    // The label's axes are matched to the camera's, not aimed at its position, so
                    // text never reads mirrored.
                    shown.Label.transform.rotation =
                        Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
                }
                // The label holds full opacity until 60% of its life, then fades linearly. For
                // example, t = 0.8 gives alpha 0.5.
                var alpha = t < LabelFadeFrom ? 1f : 1f - (t - LabelFadeFrom) / (1f - LabelFadeFrom);
                var colour = LabelColour;
                colour.a = Mathf.Clamp01(alpha);
                shown.Label.color = colour;
            }
        }

        void PlaySound() {
            var clip = _clips != null && _clips.Length > 0
                ? _clips[UnityEngine.Random.Range(0, _clips.Length)]
                : _splash;
            if (clip != null && _audio != null)
                _audio.PlayOneShot(clip);
        }

        TextMeshPro NewLabel(string text) {
            var obj = new GameObject("FishingFind", typeof(TextMeshPro));
            obj.transform.SetParent(_root, false);

            var label = obj.GetComponent<TextMeshPro>();
            var font = Resources.Load<TMP_FontAsset>(LabelFont);
            if (font == null)
                font = TMP_Settings.defaultFontAsset;
            label.font = font;
            // The label's own material: its underlay drops a dark shadow, so
            // a bright background cannot eat the text.
            if (_labelMaterial == null && font != null) {
                _labelMaterial = new Material(font.material) { name = "FishingFind" };
                // A font whose shader has no underlay still gets its own material, just without
                // the shadow.
                if (_labelMaterial.HasProperty(ShaderUtilities.ID_UnderlaySoftness)) {
                    _labelMaterial.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                    _labelMaterial.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.85f));
                    _labelMaterial.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, LabelHeight);
                    _labelMaterial.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.5f);
                    _labelMaterial.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.8f);
                    _labelMaterial.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.8f);
                    ShaderUtilities.UpdateShaderRatios(_labelMaterial);
                }
                // This queue is drawn after the line's 3070, so a label sits over the fishing
                // line.
                _labelMaterial.renderQueue = 3080;
            }
            if (_labelMaterial != null)
                label.fontSharedMaterial = _labelMaterial;
            label.fontSize = 3f;
            label.color = LabelColour;
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            // Rich text is off so that an item name containing angle brackets is shown as typed,
            // not parsed as tags.
            label.richText = false;
            label.raycastTarget = false;
            label.text = text;

            var renderer = obj.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return label;
        }

        sealed class Shown {
            public float Started;
            public TextMeshPro Label;
            public Vector3 At;
        }
    }
}
