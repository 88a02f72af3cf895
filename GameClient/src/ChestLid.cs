using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Puts a camp chest's model into the pose its simulation state says it is in.
    ///
    /// The model may own four animator states — "Spawn", "Closed", "Open" (the opening
    /// itself) and "Opened" — and this script chooses between them from whether the
    /// chest is open. It is attached to the body at run time rather than declared in
    /// the def.
    /// </summary>
    public sealed class ChestLid : MonoBehaviour
    {
        public const string SpawnState = "Spawn";
        public const string ClosedState = "Closed";
        public const string OpenState = "Open";
        public const string OpenedState = "Opened";

        /// <summary>The opening sound, loaded from Resources and played without
        /// positioning.</summary>
        private const string OpenSoundResource = "Sounds/Misc/chest_open";

        /// <summary>
        /// States are hashed once here so that Play and HasState don't hash strings on every call.
        /// </summary>
        private static readonly int SpawnHash = Animator.StringToHash(SpawnState);
        private static readonly int ClosedHash = Animator.StringToHash(ClosedState);
        private static readonly int OpenHash = Animator.StringToHash(OpenState);
        private static readonly int OpenedHash = Animator.StringToHash(OpenedState);

        /// <summary>Loaded once, shared by every chest.</summary>
        private static AudioClip s_openClip;
        private static bool s_openClipLoaded;

        private Animator _animator;
        private AudioSource _source;
        private bool _bound;
        private bool _shown;
        private bool _open;

        /// <summary>
        /// The lid on a body, putting one on if there is not one there yet.
        /// </summary>
        public static ChestLid Attach(GameObject body)
        {
            if (body == null)
            {
                return null;
            }

            ChestLid lid = body.GetComponent<ChestLid>();
            return lid != null ? lid : body.AddComponent<ChestLid>();
        }

        /// <summary>
        /// Shows the chest's latest state.
        ///
        /// The first call only sets the pose, opened or spawned, without playing the
        /// opening or its sound. After that an unchanged state does nothing, opening
        /// plays the opening with its sound, and closing puts the closed pose down.
        /// Nothing happens while the object is inactive.
        /// </summary>
        public void Show(bool open)
        {
            // An unchanged state is ignored only after the first Show; before that, every call
            // goes through.
            if (_shown && open == _open)
            {
                return;
            }

            // Animator.Play has no effect on an inactive object. This returns before marking the
            // state as shown, so the first Show runs again once the object is active.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            bool first = !_shown;
            _shown = true;
            _open = open;

            if (first)
            {
                // A chest that is already open shows Opened with no animation. A closed chest
                // plays Spawn, falling back to Closed for models without a Spawn state.
                Pose(open ? OpenedHash : SpawnHash, open ? OpenedHash : ClosedHash);
                return;
            }

            if (open)
            {
                Pose(OpenHash, OpenedHash);
                PlayOpenSound();
            }
            else
            {
                Pose(ClosedHash, ClosedHash);
            }
        }

        /// <summary>
        /// Loses what has been shown, so the next call to <see cref="Show"/> is a first
        /// one again.
        /// </summary>
        public void Forget()
        {
            _shown = false;
            _open = false;
        }

        private void Pose(int state, int fallback)
        {
            // The animator lookup runs once, including inactive children; a null result is cached
            // too, so a model whose animator arrives later is never found.
            if (!_bound)
            {
                _animator = GetComponentInChildren<Animator>(true);
                _bound = true;
            }

            if (_animator == null || _animator.runtimeAnimatorController == null || !_animator.gameObject.activeInHierarchy)
            {
                // No animator with a controller, or one that is inactive.
                return;
            }

            // Zero is used as "no state". A model with neither the requested state nor the
            // fallback is left as it is.
            int target = _animator.HasState(0, state) ? state : (_animator.HasState(0, fallback) ? fallback : 0);
            if (target == 0)
            {
                return;
            }

            _animator.Play(target, 0, 0f);

            // Applied now rather than at the next animator pass.
            _animator.Update(0f);
        }

        /// <summary>
        /// Plays the chest's opening sound on a source of its own, loading the clip the
        /// first time; a missing clip logs a warning once.
        /// </summary>
        private void PlayOpenSound()
        {
            if (!s_openClipLoaded)
            {
                s_openClip = Resources.Load<AudioClip>(OpenSoundResource);
                // The load is marked as done even when it fails, so a missing clip is looked for
                // and reported only once per run.
                s_openClipLoaded = true;
                if (s_openClip == null)
                {
                    Debug.LogWarning("ChestLid: no clip at Resources/" + OpenSoundResource + ", so a chest opens silently.");
                }
            }

            if (s_openClip == null)
            {
                return;
            }

            if (_source == null)
            {
                _source = GameAudio.NewSource(gameObject, AudioChannel.Effects, 1.0f);
                // The sound is fully 2D, so it plays at the same volume regardless of distance
                // from the listener.
                _source.spatialBlend = 0f;
            }

            // One-shot, so a sound already playing is not cut off.
            _source.PlayOneShot(s_openClip);
        }
    }
}
