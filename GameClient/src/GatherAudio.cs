using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The sound of gathering characters' swings striking.
    ///
    /// It watches every player's gather pose in the runner's log and each one's
    /// gather cycle on its avatar. Where in the attack a swing STRIKES is the
    /// clip's own "Strike" event, so the sound plays where the animation strikes.
    ///
    /// A single swing renders for many frames; each sighting is matched against
    /// the last cycle seen for that character so one swing is one hit. The
    /// listener owns its own AudioSource on the SimRunner object.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class GatherAudio : MonoBehaviour
    {
        /// <summary>
        /// Per-hit pitch variance, either side of normal pitch.
        /// </summary>
        const float PitchJitter = 0.06f;

        /// <summary>Below this a hit is silent, so a volume slider at zero is not a short loop of clicks.</summary>
        const float AudibleFloor = 0.01f;

        SimRunner _runner;

        /// <summary>
        /// The cue's own one-shot voice. It is a 2D source: how loud a hit is by
        /// distance comes from VolumeOfCharacter.
        /// </summary>
        AudioSource _source;

        /// <summary>The client whose cycles are remembered in _lastCycles.</summary>
        WorldClient _heardFor;

        // Per-character last cycle progress, so a pose that is rendered for many
        // frames plays only once per hit. Keyed by character id. Reset when the
        // rendered client changes, since cycles from two servers are unrelated.
        readonly Dictionary<int, float> _lastCycles = new Dictionary<int, float>();

        // Reused across frames: entries for characters no longer in the log.
        readonly List<int> _stale = new List<int>();

        /// <summary>
        /// Extracted strike frames per clip. Walking a clip's events allocates a
        /// list, and the answer never changes, so each clip is walked once for the
        /// life of the game rather than once per hit.
        /// </summary>
        static readonly Dictionary<AnimationClip, float[]> Strikes = new Dictionary<AnimationClip, float[]>();

        /// <summary>Loaded takes per skill. Empty arrays cache the miss, so an untaken skill is asked Resources once per game and warned about then, not every hit.</summary>
        static readonly Dictionary<SkillId, AudioClip[]> Takes = new Dictionary<SkillId, AudioClip[]>();

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _source = GameAudio.NewSource(gameObject, AudioChannel.Effects, 1f);
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;
        }

        void Update()
        {
            // Either can be missing if Awake did not get them; then the component stays silent.
            if (_runner == null || _source == null) return;

            var client = _runner.ActiveClient;
            // Compared by reference, so a new client object counts as a change even when it
            // connects to the same server.
            if (!ReferenceEquals(client, _heardFor))
            {
                // A different client is rendered now, or none: the cycles it
                // remembers ran on another clock, so forget them.
                _heardFor = client;
                _lastCycles.Clear();
            }

            // The cache is cleared before this return, so a return to rendering later starts every
            // character afresh.
            if (client == null) return;

            var poses = _runner.GatherPoses;

            _stale.Clear();
            // Every remembered id starts as stale and is struck off when seen below, which leaves
            // only characters no longer gathering.
            foreach (var id in _lastCycles.Keys) _stale.Add(id);

            foreach (var characterId in poses.Characters)
            {
                AvatarAnimator animator;
                float cycle;
                AnimationClip clip;
                // A character with no avatar or no gather cycle this frame is not struck off, so
                // its entry is dropped at the end of the frame.
                if (!_runner.TryGetAvatar(characterId, out animator)
                    || !animator.TryGetGatherCycle(out cycle, out clip))
                    continue;

                _stale.Remove(characterId);

                float last;
                // A cycle lower than the last one counts as a wrap or restart. It re-bases without
                // playing, so a strike near the wrap can go unheard for that swing.
                if (!_lastCycles.TryGetValue(characterId, out last) || cycle < last)
                {
                    // First sighting, or the cycle went backwards: restart the
                    // measurement rather than hearing a wild interval.
                    _lastCycles[characterId] = cycle;
                    continue;
                }

                // Stored before the strikes are tested so the next frame measures from here,
                // whether or not this frame played.
                _lastCycles[characterId] = cycle;

                // One sound per frame at most, however many strikes were passed.
                var frames = StrikesOf(clip);
                for (var i = 0; i < frames.Length; i++)
                {
                    // Tests whether the strike point lies between the last and current cycle;
                    // break keeps a long frame that crosses two strikes to one sound.
                    if (!GatherStrike.Passed(last, cycle, frames[i])) continue;
                    Play(Pick(poses.SkillOf(characterId)), VolumeOfCharacter(client, characterId));
                    break;
                }
            }

            // A character that is no longer gathering: forget it, so if it returns
            // later the first sighting re-bases instead of comparing against a
            // stale value.
            for (var i = 0; i < _stale.Count; i++)
                _lastCycles.Remove(_stale[i]);
        }

        /// <summary>
        /// The cycle fractions at which this clip strikes, from its own
        /// "Strike" events, falling back to halfway if there are none (with one
        /// logged per clip, not per hit).
        /// </summary>
        static float[] StrikesOf(AnimationClip clip)
        {
            if (Strikes.TryGetValue(clip, out var frames))
                return frames;

            var listed = new List<float>();
            // A clip of zero length divides by 1, so event times go through as they are and are
            // then clamped to 0..1.
            var length = clip.length > 0f ? clip.length : 1f;
            foreach (var e in clip.events)
                if (string.Equals(e.functionName, "Strike", System.StringComparison.OrdinalIgnoreCase))
                    listed.Add(Mathf.Clamp01(e.time / length));

            if (listed.Count == 0)
            {
                // Halfway is cached like real strikes, so the log fires once per clip for the
                // whole game.
                listed.Add(0.5f);
                Debug.Log($"'{clip.name}' has no 'Strike' event, so its " +
                          "strike sound plays halfway through each swing. Put it where the tool " +
                          "meets the rock: select the model, Animation tab, this clip, Events — " +
                          "add one at that frame and name its Function 'Strike'.");
            }

            frames = listed.ToArray();
            // Keyed by clip across every instance and never cleared, so it grows with the set of
            // distinct clips seen.
            Strikes[clip] = frames;
            return frames;
        }

        /// <summary>
        /// How loud a hit by this character is: full for the local player and for
        /// anyone whose body cannot be found, otherwise by distance from the local
        /// body through CombatAudio.VolumeAt.
        /// </summary>
        float VolumeOfCharacter(WorldClient client, int characterId)
        {
            // The local player is always full volume and never goes through distance falloff.
            if (characterId == client.CharacterId) return 1f;
            else
            {
                // Without a remote render state there is no position to measure, so it plays at
                // full volume instead of silent.
                if (!client.TryGetRemoteRenderState(characterId, out var remote, out var attitude)) return 1f;
                else return CombatAudio.VolumeAt(_runner.LocalBody, remote.ToUnity());
            }
        }

        static AudioClip Pick(SkillId skill)
        {
            if (!Takes.TryGetValue(skill, out var clips))
            {
                var path = GatherStrike.SoundPath(skill);
                // An empty result is cached like a hit, so a skill with no clips warns once and is
                // never loaded again.
                clips = Resources.LoadAll<AudioClip>(path) ?? System.Array.Empty<AudioClip>();
                Takes[skill] = clips;

                if (clips.Length == 0)
                    Debug.LogWarning($"No sound for a {skill} swing: put one or more clips under " +
                                     $"Resources/{path}/ and each strike plays one where the body stands.");
            }

            // Null means no clip, and Play treats that as silence.
            return clips.Length != 0 ? clips[Random.Range(0, clips.Length)] : null;
        }

        void Play(AudioClip clip, float volume)
        {
            // Volumes under the floor are dropped, so a far hit or a slider at zero makes no sound
            // at all.
            if (clip == null || volume < AudibleFloor) return;

            // The pitch is set on the shared source, so a new hit also shifts any one-shot still
            // playing from it.
            _source.pitch = 1f + Random.Range(-PitchJitter, PitchJitter);
            _source.PlayOneShot(clip, volume);
        }
    }
}
