using System;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>Plays a greeting clip when a conversation opens with an NPC.</summary>
    /// <remarks>
    /// The panel's session is read fresh each frame, so this watches the on-screen speaker and
    /// reacts only when it changes — that way every line of the conversation does not
    /// re-trigger the clip.
    ///
    /// <para>Clips come from <c>Resources/Sounds/Greetings/&lt;Body&gt;</c>, one folder per body
    /// type. A body with no folder, or an empty one, logs a warning once and then simply says
    /// nothing.</para>
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class DialogueAudio : MonoBehaviour
    {
        private const string GreetingsFolder = "Sounds/Greetings";

        /// <summary>How far above and below 1.0 a clip's pitch may wander on each play.</summary>
        private const float PitchJitter = 0.04f;

        private DialoguePanel _panel;
        private EntityRenderer _entities;
        private AudioSource _source;
        private GameObject _sources;
        private AudioClip[][] _greetings = System.Array.Empty<AudioClip[]>();

        /// <summary>The last clip played, so two in a row can be asked to differ.</summary>
        private AudioClip _lastPlayed;

        /// <summary>
        /// Entity id of the speaker last greeted; 0 means nobody, so the next entity speaker always
        /// triggers a greeting.
        /// </summary>
        private int _greeted;

        /// <summary>
        /// The folder name is the enum's name, so renaming a BodyType member also means renaming
        /// its folder under Resources/Sounds/Greetings.
        /// </summary>
        private static string FolderFor(BodyType body) => GreetingsFolder + "/" + body;

        private void Awake()
        {
            _panel = GetComponent<DialoguePanel>();
            _entities = GetComponent<EntityRenderer>();

            // Its own object, parented here so it is gone with the panel, and so Pause — which
            // silences the Effects channel — has something on it to find.
            _sources = new GameObject("DialogueAudio");
            // Passing false keeps the child at the parent's origin rather than preserving a world
            // position it never had.
            _sources.transform.SetParent(transform, false);
            _source = GameAudio.NewSource(_sources, AudioChannel.Effects, 1f);

            // A greeting is a voice, not something positioned in the world the player is
            // standing at, so it does not pan with where the NPC happens to be.
            _source.spatialBlend = 0f;

            // Slots are indexed by the body's byte value, so BodyTypes.Count must cover every
            // value BodyTypes.All yields.
            _greetings = new AudioClip[BodyTypes.Count][];
            foreach (BodyType body in BodyTypes.All)
            {
                string folder = FolderFor(body);
                AudioClip[] clips = Resources.LoadAll<AudioClip>(folder);

                if (clips == null || clips.Length == 0)
                {
                    Debug.LogWarning($"DialogueAudio: no clips under Resources/{folder}, so an NPC with " +
                                     $"the {BodyTypes.Label(body)} body says nothing when you talk to them.");
                    // An empty array, not null, so Play can treat missing and empty folders alike
                    // and return quietly.
                    clips = Array.Empty<AudioClip>();
                }

                _greetings[(byte)body] = clips;
            }
        }

        private void OnDestroy()
        {
            if (_sources != null) Destroy(_sources);
        }

        private void Update()
        {
            DialogueSession session = _panel != null ? _panel.Session : null;
            if (session == null) { _greeted = 0; return; }

            // A non-entity speaker reads as 0, resetting _greeted so talking to the same NPC again
            // greets again.
            int speaker = session.Speaker.Kind == TargetKind.Entity ? session.Speaker.Id : 0;
            if (speaker == _greeted) return;

            _greeted = speaker;
            if (speaker != 0) Play(BodyOf(speaker));
        }

        /// <summary>The body type a speaking entity is drawn with, defaulting to the base one.</summary>
        private BodyType BodyOf(int speaker)
        {
            if (_entities != null
                && _entities.Table.TryGet(speaker, out EntityTable.Known known)
                && known.Def != null
                && BodyTypes.TryFromPrefabPath(known.Def.PrefabKey, out BodyType body))
                return body;

            // An unknown entity or an unrecognised prefab path falls back to the base body rather
            // than staying silent.
            return default;
        }

        private void Play(BodyType body)
        {
            int index = (byte)body;
            AudioClip[] clips = index < _greetings.Length ? _greetings[index] : null;
            if (clips == null || clips.Length == 0) return;

            int pick = UnityEngine.Random.Range(0, clips.Length);

            // Never the same clip twice in a row, so a repeated greeting still rings true.
            if (clips[pick] == _lastPlayed && clips.Length > 1)
                pick = (pick + 1 + UnityEngine.Random.Range(0, clips.Length - 1)) % clips.Length;

            AudioClip clip = clips[pick];
            // Recorded before the null check, so a null slot still counts as the last pick.
            _lastPlayed = clip;
            if (clip == null) return;

            // Pitch lands between 0.96 and 1.04; it is set on the source, so it lasts until the
            // next greeting.
            _source.pitch = 1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter);
            _source.PlayOneShot(clip);
        }
    }
}
