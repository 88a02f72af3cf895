using UnityEngine;
using GameCore;

namespace GameClient {
    // The sounds cast-and-reel fishing makes, driven by the local fisher's
    // session and the fish on their line.

    [DisallowMultipleComponent]
    public sealed class FishingAudio : MonoBehaviour {
        const string ReelPath = "Sounds/Fishing/Reeling";
        const string WindPath = "Sounds/Fishing/Moving Line Closer - 1";
        const float DragClickSeconds = 0.024f;
        const float WindClickSeconds = 0.14f;
        const string SplashPath = "Sounds/Fishing/Splash";
        const string WindowPath = "Sounds/Fishing/ThrowWindow";
        public const float SplashDelaySeconds = 0.7f; // the lure's flight

        const float PitchJitter = 0.06f;
        const float ReelVolume = 0.35f;

        // Drag pays line out as the fish moves away, wind takes it in as the
        // fish comes closer - so a direction reads from how close the clicks beat.
        const float DragClicksPerMetre = 18f;
        const float DragMaxClicksPerSecond = 70f;
        const float WindClicksPerMetre = 12f;
        const float WindMaxClicksPerSecond = 7f;

        // Lower is the low rattle; higher is the fast clatter.
        const float DragPitch = 1.2f;
        const float DragPitchFast = 1.4f;
        const float WindPitch = 1f;
        const float WindPitchFast = 1.1f;
        const float WindGain = 0.6f;

        // The line speed is the fish's distance from the body, so it goes a
        // little unsteady. Under this the reel counts as still and makes no sound.
        const float StillLineSpeed = 0.08f;
        const float LineSpeedSeconds = 0.12f; // over which its distance turns into a speed

        // Capped at both ends so a dropped pose sample cannot read as a sprint
        // or a wind at once.
        const float MaxLineSpeed = 8f;

        SimRunner _runner;
        AudioSource _oneShots;
        AudioSource _cast;
        ReelClicks _drag;
        ReelClicks _wind;
        GameObject _sources;

        FishingPhase _announced;
        /// <summary>
        /// A negative value means no splash is pending. Any value of zero or more is the Time.time
        /// at which the delayed splash plays.
        /// </summary>
        float _splashAt = -1f;
        AudioClip _splash;
        AudioClip _window;

        bool _wasNibbling;
        /// <summary>
        /// Zero stands for no seed heard. Update stores the seed here so that each new bite is
        /// played only once.
        /// </summary>
        uint _heardSeed;

        void Awake() {
            _runner = GetComponent<SimRunner>();
            _sources = new GameObject("FishingAudio");
            _sources.transform.SetParent(transform, false);
            _oneShots = GameAudio.NewSource(_sources, AudioChannel.Effects, 1f);
            _cast = GameAudio.NewSource(_sources, AudioChannel.Effects, 1f);
            foreach (var source in new[] { _oneShots, _cast })
                source.spatialBlend = 0f;

            _drag = new ReelClicks(_sources, Load(ReelPath), ReelVolume, DragClickSeconds, DragMaxClicksPerSecond);
            _wind = new ReelClicks(_sources, Load(WindPath), ReelVolume, WindClickSeconds, WindMaxClicksPerSecond);
            _cast.clip = Load(FishingPhases.SoundPath(FishingPhase.Bite));
            _splash = Load(SplashPath);
            _window = Load(WindowPath);
        }

        static AudioClip Load(string path) {
            var clip = Resources.Load<AudioClip>(path);
            if (clip == null)
                Debug.LogWarning("FishingAudio: no clip at Resources/" + path + ", so that sound is off.");
            return clip;
        }

        void OnDestroy() {
            _drag?.Dispose();
            _wind?.Dispose();
            if (_sources != null)
                Destroy(_sources);
        }

        void Update() {
            var session = _runner != null ? _runner.Fishing : null;
            if (session == null)
                return;

            var bite = session.Phase == FishingPhase.Pull;
            // Transitions are compared on the drawn phase, not the raw one. The Hooked check above
            // is taken from the raw phase for that reason.
            var phase = FishingPhases.Drawn(session.Phase);

            if (phase != _announced) {
                var before = _announced;
                _announced = phase;
                // Only this transition stops the cast sound without replaying it. Any other
                // arrival in Casting would throw and splash again.
                if (phase == FishingPhase.Bite && before == FishingPhase.Take) {
                    // Back from a bite to the waiting cast: no throw and no
                    // splash to play again.
                    _cast.Stop();
                    _splashAt = -1f;
                } else if (phase == FishingPhase.Take) {
                    // The lure is pulled under: the bite's own clip, or the
                    // throw window when none is recorded, and the splash.
                    var breaching = Resources.Load<AudioClip>(FishingPhases.SoundPath(phase));
                    // The breach clip is loaded by path each time a bite begins. When nothing is
                    // found there, the throw-window clip stands in.
                    PlayClip(breaching != null ? breaching : _window);
                    PlayClip(_splash);
                    _cast.Stop();
                    _splashAt = -1f;
                } else if (phase == FishingPhase.Bite) {
                    if (_cast.clip != null) {
                        _cast.pitch = Jitter();
                        _cast.Play();
                    }
                    // The splash is timed to land with the lure. FishingLine reads
                    // SplashDelaySeconds to draw the throw over the same 0.7 s.
                    _splashAt = Time.time + SplashDelaySeconds;
                }
                else {
                    Play(FishingPhases.SoundPath(phase));
                    _cast.Stop();
                    _splashAt = -1f;
                }
            }

            // This fires once per cast. Resetting to -1 stops it repeating, and every other phase
            // change clears it first.
            if (_splashAt >= 0f && Time.time >= _splashAt) {
                _cast.Stop();
                PlayClip(_splash);
                _splashAt = -1f;
            }

            // A nibble only counts while no bite is on.
            var nibbling = session.Nibbling && !bite;
            // This plays only on the rising edge, so a nibble held over several frames is heard
            // once.
            if (nibbling && !_wasNibbling && _splash != null) {
                // A nibble is only a dip, so it sounds lighter than a catch.
                _oneShots.pitch = 1.6f + Random.Range(-PitchJitter, PitchJitter);
                _oneShots.PlayOneShot(_splash, 0.3f);
            }
            _wasNibbling = nibbling;

            if (bite) {
                // A zero seed is ignored, and a seed already heard is not played again. One bite
                // therefore sounds once, however many frames it stays hooked.
                if (session.Seed != 0u && session.Seed != _heardSeed) {
                    // A bite gets its own clip when one has been recorded;
                    // otherwise the splash, at a higher pitch so the two still
                    // sound different.
                    var biting = Resources.Load<AudioClip>(FishingPhases.SoundPath(FishingPhase.Pull));
                    if (biting != null)
                        PlayClip(biting);
                    else if (_splash != null) {
                        _oneShots.pitch = 1.25f + Random.Range(-PitchJitter, PitchJitter);
                        _oneShots.PlayOneShot(_splash, WindGain);
                    }
                }
                _heardSeed = session.Seed;
                return; // while hooked, nothing below applies
            }

            // A new seed while the lure waits, once it has landed, means the
            // fish was spooked off.
            if (phase == FishingPhase.Bite && session.Seed != _heardSeed && _heardSeed != 0 && _splashAt < 0f)
                Play("Sounds/Fishing/Spook");
            // Outside Casting the seed is forgotten. A fresh cast then starts from zero and cannot
            // trip the spook check on its first seed.
            _heardSeed = phase == FishingPhase.Bite ? session.Seed : 0;
        }

        void LateUpdate() => ReelTheLine();

        // The reel is for playing a fish, where line speed is the whole game.

        float _apart;
        bool _measured;
        float _lineSpeed;
        bool _wasTaut;
        float _slackFor;

        // How low the tension has to fall before the fish counts as having
        // let go, and for how long.
        const float SlackTension = 0.12f;
        const float SlackSeconds = 0.15f;
        void ReelTheLine() {
            var session = _runner != null ? _runner.Fishing : null;
            var client = _runner != null ? _runner.ActiveClient : null;
            var body = _runner != null ? _runner.LocalBody : null;

            FishSample fish = default;
            // Every link must be present and the fish must be in the water. Otherwise the reel is
            // treated as idle and both click loops stop.
            bool fighting = session != null && session.Phase == FishingPhase.Pull
                && client != null && client.IsReady && body != null
                && _runner.HookedFish.TryGet(client.CharacterId, client.RemoteRenderTick, out fish)
                && FishLog.InWater(fish.Mode);

            if (!fighting) {
                // No fight on: the reel is quiet.
                _measured = false;
                _lineSpeed = 0f;
                _wasTaut = false;
                _slackFor = 0f;
                _drag.Stop();
                _wind.Stop();
                return;
            }

            float dx = fish.X - body.position.x, dz = fish.Z - body.position.z;
            // Height is left out, so a fish bobbing up or down does not read as line paid out or
            // taken in.
            float apart = Mathf.Sqrt(dx * dx + dz * dz); // across the water's plane

            float dt = Time.deltaTime;
            if (_measured && dt > 0f) {
                // Moving away is drag; moving closer is wind.
                float sample = Mathf.Clamp((apart - _apart) / dt, -MaxLineSpeed, MaxLineSpeed);
                // This is frame-rate independent smoothing with a 0.12 s time constant. At 60 fps
                // each frame moves about 13% of the way toward the sample.
                _lineSpeed = Mathf.Lerp(_lineSpeed, sample, 1f - Mathf.Exp(-dt / LineSpeedSeconds));
            }
            _apart = apart;
            _measured = true;

            bool playing = fish.Mode == FishMode.Coil || fish.Mode == FishMode.Run || fish.Mode == FishMode.Thrash;
            bool shaken = fish.Tension < SlackTension;
            if (playing && !shaken)
                _wasTaut = true;
            // Slack time builds only after the line has been taut in this fight, and it resets to
            // zero as soon as tension returns or play stops.
            _slackFor = playing && shaken && _wasTaut ? _slackFor + dt : 0f;

            float playSpeed = _lineSpeed;
            if (!playing) {
                // A fish that is not fighting can pay line out, but it is never heard winding in.
                playSpeed = Mathf.Max(0f, playSpeed);
            } else if (_slackFor >= SlackSeconds) {
                // The fish has let go: the line winds in.
                playSpeed = -4f;
            } else {
                // Winding is capped at 4 m/s in. This is the same speed the slack case forces, so
                // a let-go fish never winds faster than a real reel-in.
                playSpeed = Mathf.Max(playSpeed, -4f);
            }

            if (playSpeed > StillLineSpeed) {
                // Pitch reaches its top at 5 m/s. For example, 2.5 m/s gives t = 0.5 and a pitch
                // of 1.3.
                float t = Mathf.Clamp01(playSpeed / 5f);
                // The spooling pitches with how fast the line is actually going,
                // and the tension with the fish, so a hard pull sounds tauter too.
                _drag.Turn(playSpeed * DragClicksPerMetre,
                    Mathf.Lerp(DragPitch, DragPitchFast, t),
                    WindGain + 0.4f * fish.Tension);
                _wind.Turn(0f, 1f, 0f);
            } else if (playSpeed < -0.08f) {
                // For example, 0.5 m/s in gives 6 clicks a second. Anything past about 0.58 m/s is
                // held at the cap of 7, where the pitch reaches 1.1.
                float rate = Mathf.Min(-playSpeed * WindClicksPerMetre, WindMaxClicksPerSecond);
                _wind.Turn(rate, Mathf.Lerp(WindPitch, WindPitchFast, rate / WindMaxClicksPerSecond), WindGain);
                _drag.Turn(0f, 1f, 0f);
            } else {
                _drag.Turn(0f, 1f, 0f);
                _wind.Turn(0f, 1f, 0f);
            }
        }

        /// <summary>
        /// A null or empty path plays nothing. A clip missing at that path is also skipped quietly,
        /// without the warning Load gives.
        /// </summary>
        void Play(string path) {
            if (string.IsNullOrEmpty(path))
                return;
            PlayClip(Resources.Load<AudioClip>(path));
        }

        void PlayClip(AudioClip clip) {
            if (clip == null)
                return;
            _oneShots.pitch = Jitter();
            _oneShots.PlayOneShot(clip);
        }

        static float Jitter() => 1f + Random.Range(-PitchJitter, PitchJitter);
    }
}
