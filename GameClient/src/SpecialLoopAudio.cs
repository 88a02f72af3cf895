/*
 * Keeps one looping AudioSource for each entity that is sustaining a special whose sound resolves
 * to a clip, and resets its volume every LateUpdate from the entity's distance to the local body.
 * Each frame first marks every playing entity as stale, strikes off those still sustaining a
 * special with a clip, then stops the rest. Stopped sources go onto an idle stack for Borrow to
 * reuse rather than being destroyed. Clips are cached per special, misses included, and losing the
 * client or disabling the component stops every loop.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The loop sound of each entity's sustained special, played at a volume faded by
    /// <see cref="CombatAudio"/> for the entity's distance from the local body.
    /// </summary>
    [RequireComponent(typeof(EntityRenderer))]
    public sealed class SpecialLoopAudio : MonoBehaviour
    {
        /// <summary>
        /// Entity id to the source looping for it; an id is present only while its loop plays.
        /// </summary>
        private readonly Dictionary<int, AudioSource> _playing = new Dictionary<int, AudioSource>();
        /// <summary>
        /// Stopped sources, their clip cleared, whose holder objects stay parented under this
        /// object until Borrow hands them out again.
        /// </summary>
        private readonly Stack<AudioSource> _idle = new Stack<AudioSource>();
        /// <summary>
        /// A null clip is cached too, so a special without a sound is not searched for again.
        /// </summary>
        private readonly Dictionary<EntitySpecial, AudioClip> _clips = new Dictionary<EntitySpecial, AudioClip>();
        /// <summary>
        /// Ids to stop, copied from the keys so Stop can remove entries from _playing while this
        /// list is walked.
        /// </summary>
        private readonly List<int> _stale = new List<int>();

        private SimRunner _runner;
        private EntityRenderer _entities;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _entities = GetComponent<EntityRenderer>();
        }

        private void LateUpdate()
        {
            WorldClient client = _runner != null ? _runner.ActiveClient : null;
            if (client == null || !client.IsReady || _entities == null)
            {
                StopAll();
                return;
            }

            // Every playing id starts out stale; the loop below strikes off each that still
            // qualifies.
            _stale.Clear();
            _stale.AddRange(_playing.Keys);

            IReadOnlyList<int> ids = _entities.Table.Ids;
            for (int i = 0; i < ids.Count; i++)
            {
                int id = ids[i];
                // The body's position is needed for the volume, so an entity without a body gets
                // no loop.
                if (!_entities.TryGetSustained(id, out EntitySpecial special, out _, out _, out _) ||
                    !_entities.TryGetBody(id, out Transform body))
                {
                    continue;
                }

                AudioClip clip = ClipFor(special);
                if (clip == null)
                {
                    continue;
                }

                // Struck off only once a clip is known, so an entity whose special has no clip
                // loses any loop it had.
                _stale.Remove(id);
                float volume = CombatAudio.VolumeAt(_runner.LocalBody, body.position);
                if (!_playing.TryGetValue(id, out AudioSource voice))
                {
                    voice = Borrow();
                    voice.clip = clip;
                    voice.loop = true;
                    GameAudio.SetVolume(voice, volume);
                    voice.Play();
                    _playing[id] = voice;
                }
                else
                {
                    GameAudio.SetVolume(voice, volume);
                    // The entity moved on to a special with a different clip: swap it in and
                    // restart playback.
                    if (voice.clip != clip)
                    {
                        voice.clip = clip;
                        voice.Play();
                    }
                }
            }

            // Entities that no longer sustain a special with a sound lose their loop.
            for (int i = 0; i < _stale.Count; i++)
            {
                Stop(_stale[i]);
            }

            _stale.Clear();
        }

        private void OnDisable()
        {
            StopAll();
        }

        /// <summary>
        /// Pops an idle source when there is one; otherwise a new child holder gets a source at
        /// volume 1, which the caller overwrites through SetVolume.
        /// </summary>
        private AudioSource Borrow()
        {
            if (_idle.Count > 0)
            {
                return _idle.Pop();
            }

            GameObject holder = new GameObject("SpecialLoop");
            holder.transform.SetParent(transform, false);
            return GameAudio.NewSource(holder, AudioChannel.Effects, 1f);
        }

        private void Stop(int entityId)
        {
            if (!_playing.TryGetValue(entityId, out AudioSource voice))
            {
                return;
            }

            _playing.Remove(entityId);
            // A source whose holder was destroyed compares equal to null under Unity's equality,
            // so it is dropped instead of being pooled.
            if (voice != null)
            {
                voice.Stop();
                voice.clip = null;
                _idle.Push(voice);
            }
        }

        private void StopAll()
        {
            if (_playing.Count == 0)
            {
                return;
            }

            _stale.Clear();
            _stale.AddRange(_playing.Keys);
            for (int i = 0; i < _stale.Count; i++)
            {
                Stop(_stale[i]);
            }

            _stale.Clear();
        }

        private AudioClip ClipFor(EntitySpecial special)
        {
            if (_clips.TryGetValue(special, out AudioClip cached))
            {
                return cached;
            }

            AudioClip clip = null;
            string path = EntitySpecials.SoundPath(special);
            if (!string.IsNullOrEmpty(path))
            {
                // The path is tried as a single clip first.
                clip = Resources.Load<AudioClip>(path);

                // The path may name a folder rather than a clip; then the first clip in it is used.
                if (clip == null)
                {
                    AudioClip[] clips = Resources.LoadAll<AudioClip>(path);
                    clip = clips.Length > 0 ? clips[0] : null;
                }
            }

            _clips[special] = clip;
            return clip;
        }
    }
}
