/*
 * Plays looping ambient sound whose mix follows where the local player's body stands. On Awake it
 * loads one bed clip from Resources and gives it, and each distinct clip of the scene's
 * AmbientZone components, its own looping non-spatial AudioSource, keyed by clip. Each Update
 * resets every target, raises each clip's target to the strongest weight of any zone claiming it
 * at the listener, and lets the bed fill what the zones leave unheard. Volumes then ease toward
 * their targets at a fixed rate, and a source starts when it becomes audible and stops at silence.
 */
using GameCore;
using UnityEngine;

namespace GameClient
{
    [DisallowMultipleComponent]
    public sealed class AmbientAudio : MonoBehaviour
    {
        private const string BedPath = "Sounds/Ambient/Ambiance_Wind_Calm_Loop_Stereo";

        /// <summary>
        /// Bed level with no zone heard; it scales by one minus the strongest zone weight, so at
        /// weight 0.6 the bed targets 0.35 × 0.4 = 0.14.
        /// </summary>
        private const float BedVolume = 0.35f;

        /// <summary>
        /// Volume change per second, so a layer rising from 0 to 1 takes about 1 / 0.65 ≈ 1.5
        /// seconds.
        /// </summary>
        private const float FadeRate = 0.65f;

        private SimRunner _runner;
        /// <summary>
        /// Parent of every layer's AudioSource, made in Awake and destroyed in OnDestroy.
        /// </summary>
        private GameObject _sources;
        private AmbientZone[] _zones = new AmbientZone[0];
        /// <summary>
        /// One layer per distinct clip; Update ignores any zone clip that has no entry here.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AudioClip, Layer> _layers =
            new System.Collections.Generic.Dictionary<AudioClip, Layer>();
        private AudioClip _bed;

        private void Awake()
        {
            // May be null, and then Update leaves every target at zero, so everything fades out.
            _runner = GetComponent<SimRunner>();
            _sources = new GameObject("AmbientAudio");
            _sources.transform.SetParent(transform, false);

            // Zones are gathered once here, so a zone created after Awake gets no layers and is
            // never weighed.
            _zones = FindObjectsByType<AmbientZone>();
            _bed = Resources.Load<AudioClip>(BedPath);
            if (_bed == null)
            {
                Debug.LogWarning("AmbientAudio: no clip at Resources/" + BedPath
                    + ", so open country is silent.");
            }
            else
            {
                AddLayer(_bed);
            }

            for (int i = 0; i < _zones.Length; i++)
            {
                System.Collections.Generic.IReadOnlyList<AudioClip> clips = _zones[i].Clips;
                for (int c = 0; c < clips.Count; c++)
                {
                    if (clips[c] != null) { AddLayer(clips[c]); }
                }
            }
            if (_zones.Length == 0)
            {
                Debug.Log("AmbientAudio: no AmbientZone in the scene, so only the bed will "
                    + "play. Add one with Component ▸ Prividor ▸ Ambient Zone.");
            }
        }
        private void AddLayer(AudioClip clip)
        {
            // A clip listed by several zones, or by a zone and the bed, keeps one source, so their
            // claims merge through Max in Update.
            if (_layers.ContainsKey(clip)) { return; }
            // Created at volume 0; Update raises the level and starts playback.
            AudioSource source = GameAudio.NewSource(_sources, AudioChannel.Ambient, 0f);
            source.clip = clip;
            source.loop = true;
            // Ambience is a bed, not a source: the same level everywhere it is
            // heard, and the region's weight is what carries the difference.
            source.spatialBlend = 0f;
            _layers[clip] = new Layer { Source = source };
        }
        private void OnDestroy()
        {
            if (_sources != null) { Destroy(_sources); }
        }
        // Target collects the loudest claim on each clip this frame; every
        // clip then eases toward it, so one standing where two regions overlap
        // hears their sum rather than a fight between them.
        private void Update()
        {
            // Each frame starts from zero, so a layer that no zone claims this frame fades out.
            foreach (Layer layer in _layers.Values) { layer.Target = 0f; }

            Transform ear = _runner != null ? _runner.LocalBody : null;
            if (ear != null)
            {
                Vector3 at = ear.position;
                float heard = 0f;
                for (int i = 0; i < _zones.Length; i++)
                {
                    AmbientZone zone = _zones[i];
                    if (zone == null) { continue; }
                    float weight = zone.WeightAt(at);
                    if (weight <= 0f) { continue; }

                    // The strongest zone at the listener, which is what the bed yields to.
                    heard = Mathf.Max(heard, weight);
                    System.Collections.Generic.IReadOnlyList<AudioClip> clips = zone.Clips;
                    for (int c = 0; c < clips.Count; c++)
                    {
                        if (clips[c] == null || !_layers.TryGetValue(clips[c], out Layer layer)) { continue; }
                        layer.Target = Mathf.Max(layer.Target, weight);
                    }
                }

                if (_bed != null && _layers.TryGetValue(_bed, out Layer bed))
                {
                    // With heard at 1 the bed's own claim is 0; Max keeps a larger claim if a zone
                    // also lists the bed clip.
                    bed.Target = Mathf.Max(bed.Target, BedVolume * (1f - heard));
                }
            }

            // Scaled by frame time, so at 60 frames per second each step is about 0.0108.
            float step = FadeRate * Time.deltaTime;
            foreach (Layer layer in _layers.Values)
            {
                layer.Volume = Mathf.MoveTowards(layer.Volume, layer.Target, step);
                GameAudio.SetVolume(layer.Source, layer.Volume);

                if (layer.Volume > 0f && !layer.Source.isPlaying)
                {
                    AudioClip clip = layer.Source.clip;
                    // Starting at a random point, kept 0.1 seconds short of the end, varies where
                    // a layer begins; clips 0.1 seconds or shorter start at 0.
                    layer.Source.time = clip != null && clip.length > 0.1f
                        ? Random.Range(0f, clip.length - 0.1f) : 0f;
                    layer.Source.Play();
                }
                else if (layer.Volume <= 0f && layer.Source.isPlaying)
                {
                    layer.Source.Stop();
                }
            }
        }
        /// <summary>
        /// Per-clip mix state: Volume is the eased level applied to Source, Target the level it
        /// heads for this frame.
        /// </summary>
        private sealed class Layer
        {
            public AudioSource Source;
            public float Volume;
            public float Target;
        }
    }
}
