using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Plays the song of the place the character is in: two seconds after somebody walks into a place, a song from it,
    /// at full and then falling off toward its edge; leave, and the song is gone; somebody who STAYS there hears another
    /// once it ends and a rest ahead of it has passed. Self-mounted on the SimRunner's GameObject — the same shape as
    /// <c>AmbientAudio</c> and every other client behaviour.
    ///
    /// <para>Why the rest and the two seconds, because they decide how it FEELS:</para>
    ///
    /// <list type="bullet">
    /// <item><description>A game with music that never stops stops being played within the hour. A rest between songs
    /// is what every good one does — and it costs almost nothing to make.</description></item>
    /// <item><description>Entering starts the song after two seconds rather than at the entry frame. Walking THROUGH
    /// the outer edge of a place is not arriving at it, and a hard start counts every footpath crosser into somewhere a
    /// song begins.</description></item>
    /// <item><description>Leaving stops it quickly, but not on the frame: walking out and immediately back would
    /// otherwise restart the song every time.</description></item>
    /// <item><description>The fade IN is slow and the fade OUT is faster. Music fades WITH the place, so nobody walks
    /// out of town to a silence: crossing the outer edge is a fade, and the hard drop at the exit is invisible behind
    /// it — the way visual fog hides the clip plane instead of exposing it.</description></item>
    /// </list>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MusicAudio : MonoBehaviour
    {
        /// <summary>
        /// Also the wait after leaving, after finding nothing to pick, and whenever no place is
        /// present.
        /// </summary>
        private const float ArrivalDelaySeconds = 2.0f;
        /// <summary>
        /// The rest after a song that ends on its own is drawn between these two, e.g. a value
        /// between 60 and 150 seconds.
        /// </summary>
        private const float RestMinSeconds = 60f;
        private const float RestMaxSeconds = 150f;
        private const float FadeInSeconds = 3.0f;
        private const float FadeOutSeconds = 2.5f;
        /// <summary>
        /// isPlaying may still read false just after Play, so the end check waits this long to
        /// avoid treating a fresh start as finished.
        /// </summary>
        private const float SettleSeconds = 0.5f;

        private SimRunner _runner;
        private MusicZone[] _zones = System.Array.Empty<MusicZone>();
        private bool[] _present = System.Array.Empty<bool>();
        private int[] _arrivedFrame = System.Array.Empty<int>();

        private GameObject _sources;
        private AudioSource _source;
        private MusicZone _playing;
        private bool _stopping;
        /// <summary>
        /// The source's design level is envelope × place weight, so either falling to 0 silences
        /// it.
        /// </summary>
        private float _envelope;          // 0..1, the fade's level — multiplied by the weight at the character
        private float _placeWeight;       // the playing place's weight at the character
        private float _wait;              // seconds to the next song, counting down
        private float _playedFor;          // seconds the current song has been playing, so a stop right after the start is not read as its end

        private readonly System.Collections.Generic.Dictionary<MusicZone, AudioClip> _lastPlayed =
            new System.Collections.Generic.Dictionary<MusicZone, AudioClip>();
        private readonly System.Collections.Generic.List<AudioClip> _choices =
            new System.Collections.Generic.List<AudioClip>();

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();

            _sources = new GameObject(nameof(MusicAudio));
            _sources.transform.SetParent(transform, false);
            // Routed at design 0, so the source is silent until a song starts and the fade raises
            // it.
            _source = GameAudio.NewSource(_sources, AudioChannel.Music, 0f);
            _source.loop = false;
            // Fully 2D, so the song's level comes only from the zone weight and the dials, not
            // from where this object sits.
            _source.spatialBlend = 0f;

            _zones = FindObjectsByType<MusicZone>();
            _present = new bool[_zones.Length];
            _arrivedFrame = new int[_zones.Length];
            // The first song can come no sooner than the arrival delay after wake.
            _wait = ArrivalDelaySeconds;

            // One log, AT WAKE, because the two ways this goes quietly wrong are both invisible in play: no zone in the
            // scene at all, or a zone with nothing on it. Naming the zone rather than "a zone" means the setup fix
            // cannot miss which one is meant.
            if (_zones.Length == 0)
            {
                Debug.Log($"{nameof(MusicAudio)}: no {nameof(MusicZone)} in the scene, so there is no music. Add one " +
                          "with Component ▸ Glimgoria ▸ Music Zone and drag a song onto it.");
            }

            for (var index = 0; index < _zones.Length; index++)
            {
                // A destroyed zone is skipped here and treated as absent in UpdateVisits.
                if (_zones[index] != null && !_zones[index].HasMusic)
                {
                    Debug.Log($"{nameof(MusicAudio)}: '{_zones[index].name}' has no clips on it, so nobody is ever in " +
                              "it. Drag a song onto the zone.");
                }
            }
        }

        private void OnDestroy()
        {
            // The source object is a child of this one, so it is destroyed explicitly along with
            // this component.
            if (_sources != null) Destroy(_sources);
        }

        private void Update()
        {
            var body = _runner != null ? _runner.LocalBody : null;
            var hasBody = body != null;
            var at = hasBody ? body.position : Vector3.zero;

            var arrivedNow = UpdateVisits(hasBody, at);
            var nearest = PlaceAt(at);
            var deltaTime = Time.deltaTime;

            // PLAYING — including the frames it is fading OUT. A song whose place is no longer the chosen one fades out
            // before the next place's song can start.
            if (_playing != null)
            {
                // Once set, the fade-out continues even if this place becomes the chosen one again
                // before the envelope reaches 0.
                if (_playing != nearest) _stopping = true;

                if (_stopping)
                {
                    // From full, the fade reaches 0 in 2.5 seconds; from a partial fade-in it
                    // reaches 0 sooner.
                    _envelope = Mathf.MoveTowards(_envelope, 0f, deltaTime / FadeOutSeconds);

                    if (_envelope <= 0f)
                    {
                        _source.Stop();
                        _playing = null;
                        _stopping = false;

                        // Leaving is not a reason for the NEXT song to come quickly — but neither is it a reason to wait
                        // out the whole rest, or leaving a place and coming straight back would wait a minute over
                        // nothing. The arrival delay is the same beat leaving already pays.
                        _wait = ArrivalDelaySeconds;
                    }
                }
                else
                {
                    _envelope = Mathf.MoveTowards(_envelope, 1f, deltaTime / FadeInSeconds);
                    _playedFor += deltaTime;

                    // Falls off with distance while it plays — this is what makes a music zone's volume curve real.
                    _placeWeight = _playing.WeightAt(at);

                    // A song that ENDED is not waiting to be stopped: it already is one.
                    if (_playedFor >= SettleSeconds && !_source.isPlaying)
                    {
                        // Cleared so the silent branch below runs this same frame and starts
                        // counting down the rest.
                        _playing = null;
                        _envelope = 0f;
                        _wait = Random.Range(RestMinSeconds, RestMaxSeconds);
                    }
                }

                if (_playing != null)
                {
                    GameAudio.SetVolume(_source, _envelope * _placeWeight);

                    return;
                }
            }

            // SILENT
            if (nearest == null)
            {
                // Reset every frame with no place, so entering later always waits the full arrival
                // delay.
                _wait = ArrivalDelaySeconds;

                return;
            }

            // Somebody who just walked in hears their place's song two seconds later, not on the frame the threshold
            // was crossed. Somebody who simply STAYED there waits out what remains of the rest.
            if (arrivedNow) _wait = Mathf.Min(_wait, ArrivalDelaySeconds);

            _wait -= deltaTime;

            if (_wait <= 0f) Play(nearest, at);
        }

        // ----- arrivals

        /// <summary>
        /// Enter at <c>Inner</c>, leave at <c>Outer</c>. Returns whether any place was entered this frame.
        /// </summary>
        private bool UpdateVisits(bool hasBody, Vector3 at)
        {
            // Every arrival this frame, not just the one that counts: "has the rest passed" must measure from crossing
            // the border, not from noticing it.
            var arrivedAnywhere = false;

            for (var index = 0; index < _zones.Length; index++)
            {
                var zone = _zones[index];

                // With no body, every visit ends, so the music fades out while the body is
                // missing.
                if (zone == null || !hasBody || !zone.HasMusic)
                {
                    _present[index] = false;

                    continue;
                }

                if (!_present[index])
                {
                    // Entry needs Inner while exit needs Outer; between them the state holds, so
                    // pacing near one edge cannot toggle the visit.
                    if (zone.IsInside(at))
                    {
                        _present[index] = true;
                        // Remembered so PlaceAt can prefer the most recent arrival.
                        _arrivedFrame[index] = Time.frameCount;
                        arrivedAnywhere = true;
                    }
                }
                else if (zone.IsOutside(at))
                {
                    _present[index] = false;
                }
            }

            return arrivedAnywhere;
        }

        /// <summary>
        /// The place whose song plays: the latest arrival first, and when two zones were both entered on the same
        /// frame — two overlapping zones are a designed case — the one the character is deepest inside. Returns null
        /// when nobody is in any place.
        /// </summary>
        private MusicZone PlaceAt(Vector3 at)
        {
            MusicZone chosen = null;
            var chosenFrame = -1;
            var chosenWeight = -1f;

            for (var index = 0; index < _zones.Length; index++)
            {
                if (!_present[index]) continue;

                var zone = _zones[index];
                var frame = _arrivedFrame[index];
                var weight = zone.WeightAt(at);

                // Later frame always wins; only on a tie does weight decide, and the first zone
                // found keeps a tie on weight too.
                if (frame > chosenFrame || (frame == chosenFrame && weight > chosenWeight))
                {
                    chosen = zone;
                    chosenFrame = frame;
                    chosenWeight = weight;
                }
            }

            return chosen;
        }

        // ----- the songs

        private void Play(MusicZone zone, Vector3 at)
        {
            var clip = Pick(zone);

            // Reached only when the zone has no non-null clip and none was played before, so it
            // waits the arrival delay and tries again.
            if (clip == null)
            {
                // Nothing playable here: check back after the arrival delay.
                _wait = ArrivalDelaySeconds;

                return;
            }

            _source.clip = clip;
            // Rewound because the source is reused for every song and may hold the previous clip's
            // position.
            _source.time = 0f;
            _playing = zone;
            _stopping = false;
            _envelope = 0f;
            _playedFor = 0f;
            _placeWeight = zone.WeightAt(at);
            // Recorded per zone, so the repeat rule holds separately in each place.
            _lastPlayed[zone] = clip;

            // Silenced before Play so the first frame does not sound at the previous level; the
            // envelope raises it over 3 seconds.
            GameAudio.SetVolume(_source, 0f);
            _source.Play();
        }

        /// <summary>
        /// Any song but the one that just played, or that one again when it is the only song. Re-playing it is two
        /// songs in a row, which is exactly what a random pick keeps doing on its own.
        /// </summary>
        private AudioClip Pick(MusicZone zone)
        {
            _lastPlayed.TryGetValue(zone, out var last);

            _choices.Clear();
            var songs = zone.Clips;

            for (var index = 0; index < songs.Count; index++)
            {
                // Null slots are skipped, and the last song is left out so two in a row happen
                // only when it is the sole choice.
                if (songs[index] != null && songs[index] != last) _choices.Add(songs[index]);
            }

            // When the last song is the only clip, it is returned again; with no clips and no
            // history this is null.
            return _choices.Count == 0 ? last : _choices[Random.Range(0, _choices.Count)];
        }
    }
}
