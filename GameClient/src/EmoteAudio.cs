using System;
using System.Collections.Generic;
using UnityEngine;
using GameCore;

namespace GameClient
{
    /// <summary>
    /// The sounds an emote makes: a take picked at random, a pitch drawn fresh each
    /// time, and a volume set by how far the body that emoted is from this client's
    /// own body. Which emote was made comes from the emote log; this only plays it.
    ///
    /// One record per character: a sound plays when the count of that character's
    /// emotes changes, so the same event seen again in a later snapshot stays silent.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class EmoteAudio : MonoBehaviour
    {
        // The pitch varies by up to this much either way.
        private const float PitchJitter = 0.04f;

        // Sounds quieter than this are not played at all.
        private const float AudibleFloor = 0.01f;

        private readonly Dictionary<int, int> _played = new Dictionary<int, int>();
        private SimRunner _runner;
        private AudioSource _source;
        private WorldClient _playedFor;
        /// <summary>
        /// Static, so loaded takes are shared by every instance and outlive this component.
        /// </summary>
        private static readonly Dictionary<EmoteId, AudioClip[]> Takes =
            new Dictionary<EmoteId, AudioClip[]>();

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _source = GameAudio.NewSource(gameObject, AudioChannel.Effects, 1f);
            _source.playOnAwake = false;
            // Fully 2D: distance is applied through the volume alone, so Unity's own 3D
            // attenuation is kept out.
            _source.spatialBlend = 0f;
        }

        private void Update()
        {
            if (_runner == null || _source == null)
            {
                return;
            }

            var client = _runner.ActiveClient;
            // Compared by identity, so a new client object always clears the ledger.
            if (!ReferenceEquals(client, _playedFor))
            {
                // Another client means another world, so its ledger starts over.
                _playedFor = client;
                _played.Clear();
            }
            if (client == null)
            {
                return;
            }

            var emotes = _runner.Emotes;
            var ids = emotes.Characters;
            for (int i = 0; i < ids.Count; i++)
            {
                int characterId = ids[i];
                if (!emotes.TryGet(characterId, out var entry))
                {
                    continue;
                }
                // A character with no record reads as 0, so one first seen at count 0 stays
                // silent, while one first seen with a higher count plays once.
                _played.TryGetValue(characterId, out var playedCount);
                if (playedCount == entry.Count)
                {
                    continue;
                }

                // The count is recorded before playing, so a missing clip or an inaudible volume
                // does not retry every frame.
                _played[characterId] = entry.Count;
                // A changed count is a new emote, a repeat of the same one included.
                Play(Pick(entry.Emote), VolumeOfCharacter(client, characterId));
            }
        }

        /// <summary>
        /// How loud a character's emote is here: the sound fades with the distance of
        /// the body that emoted, and this client's own emotes stay at full volume.
        /// </summary>
        private float VolumeOfCharacter(WorldClient client, int characterId)
        {
            if (characterId == client.CharacterId)
            {
                return 1f;
            }

            if (!client.TryGetRemoteRenderState(characterId, out var position, out _))
            {
                // No known position: play at full volume.
                return 1f;
            }
            return CombatAudio.VolumeAt(_runner.LocalBody, position.ToUnity());
        }

        /// <summary>
        /// One take, chosen uniformly (<c>Range</c> on an integer range excludes its
        /// maximum, which is what keeps this off the <c>Length</c> index).
        /// </summary>
        private static AudioClip Pick(EmoteId emote)
        {
            if (!Takes.TryGetValue(emote, out var takes))
            {
                string path = Emotes.SoundPath(emote);
                takes = Resources.LoadAll<AudioClip>(path) ?? Array.Empty<AudioClip>();
                // An empty result is cached too, so the folder is loaded and the warning logged
                // once per emote.
                Takes[emote] = takes;
                if (takes.Length == 0)
                {
                    Debug.LogWarning(
                        $"No sound for the {emote} emote: put one or more .wav files under "
                        + $"Resources/{path}/ and it will play where the body stands.");
                }
            }
            return takes.Length > 0 ? takes[UnityEngine.Random.Range(0, takes.Length)] : null;
        }

        private void Play(AudioClip clip, float volume)
        {
            // A null clip means the emote has no takes.
            if (clip == null || volume < AudibleFloor)
            {
                return;
            }

            // Float Range includes both ends, so the pitch lies within 0.96 to 1.04.
            _source.pitch = 1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter);
            _source.PlayOneShot(clip, volume);
        }
    }
}
