using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// <summary>The clicks of the reel, heard going round.</summary>
    /// <remarks>
    /// A net fixed to take a stone is stopped by TICKS: one due every few
    /// degrees, each struck as it comes up. So its gain and slowing are paid out
    /// a tooth at a time, not felt all at once — the recording opens with the gain
    /// slide running past zero, and that slide is where the speed is lost. Cut a
    /// click at a time and they come as they are, ringing out after every one; a
    /// single set turns coiling out, where the teeth were heard as a ratchet
    /// (reported 2026-07-29).
    ///
    /// Each click sits after a wall that hides it — the wall arriving at the same
    /// moment is what the client hears of the tooth reaching the ratchet face, and
    /// a tooth of force is what opened that wall. Silence since the previous
    /// reading makes its edge audible, so a step further away than 360/step_deg
    /// would sound like more than one click.
    /// </remarks>
    public sealed class ReelClicks
    {
        /// <summary>Lowest pitch. Recorded where the line had only just gone on —
        /// near free-spinning. Below this a near-field click certainly lost something
        /// above 12 kHz, which no pitch can speak.</summary>
        private const float LowestPitch = 0.75f;

        private const int VoicePriority = 192;

        /// <summary>Scheduling window, in seconds: longer than the longest late frame
        /// and the slowest read, shorter than the echoes' tail.</summary>
        private const double MinLookahead = 0.05;

        /// <summary>Past this the gap before a click is taken as silence between
        /// teeth and the edge sounds like part of the click.</summary>
        private const double MaxLookahead = 0.2;

        /// <summary>The wall opened just ahead of the click it hides, so the wall and
        /// the tooth read together. Not a timing the server knows or needs to.</summary>
        private const float LeadSeconds = 0.001f;

        /// <summary>Window over which level is worked out.</summary>
        private const float EnvelopeSeconds = 0.002f;

        /// <summary>Share of the peak level at which a click is taken to begin.</summary>
        private const float OnsetShare = 0.18f;

        /// <summary>Share of the peak taken as silence rather than as a click.</summary>
        private const float QuietShare = 0.05f;

        /// <summary>Per-click spread, as the recording is read back at different speeds.
        /// Visible as the thorn in a comb tooth — the same struck click reflecting from
        /// several teeth arrives at slightly different moments and reads above and below
        /// itself, and the read jumps with the height of the hill on its new side. A
        /// single read cannot reproduce slower or faster, only the one speed recording.</summary>
        private const float PitchJitter = 0.05f;

        private const float GainJitter = 0.25f;

        /// <summary>Frequency above which the room's share is turned down and what it says
        /// is carried by the click itself.</summary>
        private const float ShelfHz = 2_500f;

        /// <summary>Share of what comes in over the shelf that is kept.</summary>
        private const float HighKept = 0.3f;

        /// <summary>Frequency above which a hard surface returns its own hit less. This one
        /// has no independent measurement — it is what makes a late return read as an
        /// object rather than as noise, not a duplicate.</summary>
        private const float EchoHz = 1_500f;

        /// <summary>(delay, level, ear) of each late return.</summary>
        private static readonly (float Delay, float Level, int Ear)[] Echoes =
        {
            (0.011f, 0.32f, 0), (0.015f, 0.30f, 1), (0.026f, 0.20f, 1),
            (0.031f, 0.19f, 0), (0.045f, 0.11f, 0), (0.052f, 0.10f, 1),
        };

        private readonly AudioClip _recording;
        private readonly float _design;
        private readonly float _longestClick;
        private readonly float _maxClicksPerSecond;
        private readonly AudioSource[] _voices;

        private AudioClip[] _clicks;
        private int _next;
        private double _scheduledTo;
        private double _tooth;
        private bool _dealt;

        public ReelClicks(
            GameObject host,
            AudioClip recording,
            float design,
            float longestClick,
            float maxClicksPerSecond)
        {
            _recording = recording;
            _design = design;
            _longestClick = longestClick;
            _maxClicksPerSecond = maxClicksPerSecond;

            float longestPath = 0f;
            // Only the delay matters here, because the furthest echo is what lengthens a voice's
            // busy time.
            foreach (var (delay, _, _) in Echoes) longestPath = Mathf.Max(longestPath, delay);
            var window = MaxLookahead + (longestClick + longestPath) / LowestPitch;
            // There is one voice for every click that can still be sounding: lookahead, plus the
            // click, plus its longest echo, stretched by the lowest pitch. There are 2 spare. At
            // 20 a second, a 0.08 second click and the 0.052 echo give 0.2 + 0.132 / 0.75 = 0.376,
            // then ceil(7.52) + 2 = 10 voices.
            _voices = new AudioSource[(int)Math.Ceiling(maxClicksPerSecond * window) + 2];
            for (var i = 0; i < _voices.Length; i++)
            {
                var voice = GameAudio.NewSource(host, AudioChannel.Effects, design);
                voice.spatialBlend = 0f;
                voice.priority = VoicePriority;
                _voices[i] = voice;
            }
        }

        /// <summary>
        /// Clicks whatever falls in the next scheduling window. Held on the audio
        /// clock so a frame's length does not spend the click.
        /// </summary>
        public void Turn(float clicksPerSecond, float pitch, float gain)
        {
            // The audio clock, not frame time, so a long or late frame does not shift when a click
            // lands.
            var now = AudioSettings.dspTime;
            // Twice the last frame's length, kept between 0.05 and 0.2 seconds, so clicks are
            // already queued if the next frame comes late.
            var window = Math.Min(
                MaxLookahead,
                Math.Max(MinLookahead, Time.unscaledDeltaTime * 2d));
            var to = now + window;
            // After a Stop or a stall, scheduling restarts at now, so no click is queued in the
            // past.
            if (_scheduledTo < now) _scheduledTo = now;
            // This window was already filled by an earlier call; going on would queue its clicks
            // twice.
            if (to <= _scheduledTo) return;

            // With no speed or nothing to play, time still advances, so clicks do not pile up for
            // when the reel turns again. The part-tooth in _tooth is kept.
            if (clicksPerSecond <= 0f || !TryCut()) { _scheduledTo = to; return; }

            // Capped at the rate the voice pool was sized for in the constructor.
            var rate = Mathf.Min(clicksPerSecond, _maxClicksPerSecond);
            var from = _scheduledTo;
            while (true)
            {
                // _tooth is the share of a tooth already turned, from 0 up to 1. At 10 clicks a
                // second with 0.4 turned, the next click falls 0.06 seconds on.
                var at = from + (1d - _tooth) / rate;
                // The part-tooth left at the window's end carries into the next call, so the
                // spacing holds across windows.
                if (at > to) { _tooth += (to - from) * rate; break; }
                from = at;
                _tooth = 0d;
                Click(at, pitch, gain);
            }
            _scheduledTo = to;
        }

        /// <summary>The click falls silent with the reel, which is the end of the
        /// cycle's warning.</summary>
        public void Stop()
        {
            // Nothing has been queued since the last Stop.
            if (!_dealt) return;
            foreach (var voice in _voices)
                if (voice != null) voice.Stop();
            _dealt = false;
            // Zeroed so the next Turn starts again from now.
            _scheduledTo = 0d;
        }

        /// <summary>Destroys whatever was cut out. The recording itself is the
        /// caller's, and is destroyed with everything else at scene unload.</summary>
        public void Dispose()
        {
            if (_clicks == null) return;
            foreach (var clip in _clicks)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            _clicks = null;
        }

        private void Click(double at, float pitch, float gain)
        {
            var voice = _voices[_next];
            // Voices are used in turn, like a ring buffer.
            _next = (_next + 1) % _voices.Length;
            // If the next voice is still sounding, this click is dropped rather than cutting the
            // earlier one short.
            if (voice == null || voice.isPlaying) return;

            voice.clip = _clicks[UnityEngine.Random.Range(0, _clicks.Length)];
            // Above 1.0 too — the same struck click reflecting from several teeth
            // presents a spacing and so a pitch the stone does not have.
            voice.pitch = pitch * (1f + UnityEngine.Random.Range(-PitchJitter, PitchJitter));
            // Volume is the design level times gain clamped to 0..1, lowered by up to a quarter at
            // random.
            GameAudio.SetVolume(
                voice,
                _design * Mathf.Clamp01(gain) * (1f - UnityEngine.Random.Range(0f, GainJitter)));
            voice.PlayScheduled(at);
            // Marks that something was queued, so Stop has voices to silence.
            _dealt = true;
        }

        /// <summary>Cuts the recording the first time something needs it, rather than at
        /// construction: nothing measures the recording before the first click, and a
        /// line spooling in is not worth the time.</summary>
        private bool TryCut()
        {
            // The result is cached. An empty array means cutting gave up, and it is not tried
            // again.
            if (_clicks != null) return _clicks.Length != 0;
            if (_recording == null) { _clicks = Array.Empty<AudioClip>(); return false; }

            if (_recording.loadState != AudioDataLoadState.Loaded)
            {
                // A clip that was never asked for does nothing when it is asked for —
                // it stays Unloaded forever, and the reel would be silent with nothing
                // said. Ask.
                if (_recording.loadState == AudioDataLoadState.Unloaded) _recording.LoadAudioData();
                if (_recording.loadState == AudioDataLoadState.Failed)
                {
                    Debug.LogWarning(
                        $"ReelClicks: '{_recording.name}' would not load, so the reel is silent.");
                    // A failed load is cached as empty, so the warning is logged once and loading
                    // is not retried.
                    _clicks = Array.Empty<AudioClip>();
                }
                // Still loading: nothing is cached, so a later Turn tries again.
                if (_recording.loadState != AudioDataLoadState.Loaded) return false;
            }

            // This happens at most once, because _clicks is non-null from here on.
            _clicks = Cut(_recording, _longestClick);
            if (_clicks.Length == 0)
                Debug.LogWarning(
                    $"ReelClicks: found no clicks to cut out of '{_recording.name}', so the " +
                    "reel is silent. It is read as a ratchet — separate clicks with quiet " +
                    "between them — and its Load Type must be Decompress On Load.");
            return _clicks.Length != 0;
        }

        /// <summary>Cuts one click per struck tooth out of a recording of a ratchet.</summary>
        /// <remarks>
        /// Finds the attacks rather than taking the clicks where they were assumed to
        /// fall — they ran earlier from each transient by 1.2 ms to 2.13 ms, and from
        /// another cut the same day clicks began where the previous ones were going,
        /// 19 ms late (recorded 2026-07-26). From each onset it keeps
        /// up to the next one, minus the lead. The decay is not wanted from it: the
        /// reel is heard as its own sound, carrying part of the cast again after every
        /// tooth is what turns the warning into a coiling, and the carry runs under
        /// later clicks in a loop only, not in each.
        /// </remarks>
        private static AudioClip[] Cut(AudioClip recording, float longestClick)
        {
            var channels = Math.Max(1, recording.channels);
            var total = recording.samples;
            var rate = recording.frequency;
            var data = new float[total * channels];

            // GetData reads samples only from a clip held decompressed. Any other load type gives
            // no clicks.
            if (total <= 0
                || recording.loadType != AudioClipLoadType.DecompressOnLoad
                || !recording.GetData(data, 0))
                return Array.Empty<AudioClip>();

            var mono = new float[total];
            for (var i = 0; i < total; i++)
            {
                var sum = 0f;
                for (var ch = 0; ch < channels; ch++) sum += data[i * channels + ch];
                // Channels are averaged to one, so a click is found the same way in mono and in
                // stereo.
                mono[i] = sum / channels;
            }

            // RMS window in samples. At 48 kHz that is 96 samples, or 2 ms.
            var window = Math.Max(1, Mathf.RoundToInt(rate * EnvelopeSeconds));
            // Trailing samples short of a full window are left out of the envelope.
            var envelope = new float[total / window];
            var peak = 0f;
            for (var w = 0; w < envelope.Length; w++)
            {
                var sum = 0f;
                for (var i = w * window; i < (w + 1) * window; i++) sum += mono[i] * mono[i];
                envelope[w] = Mathf.Sqrt(sum / window);
                peak = Mathf.Max(peak, envelope[w]);
            }
            // A silent recording has no level to take shares of.
            if (peak <= 0f) return Array.Empty<AudioClip>();

            var onsets = new List<int>();
            var quiet = true;
            for (var w = 0; w < envelope.Length; w++)
            {
                // Onset at 18% of the peak. A new one is allowed only after the level drops below
                // 5%, so one click's ringing never gives a second onset.
                if (quiet && envelope[w] > peak * OnsetShare)
                {
                    onsets.Add(w * window);
                    quiet = false;
                }
                else if (!quiet && envelope[w] < peak * QuietShare)
                {
                    quiet = true;
                }
            }

            var lead = Math.Max(1, Mathf.RoundToInt(rate * LeadSeconds));
            var longest = Mathf.RoundToInt(rate * longestClick);
            var clips = new List<AudioClip>(onsets.Count);
            for (var n = 0; n < onsets.Count; n++)
            {
                // The cut starts one lead ahead of the onset, so the attack itself is kept.
                var start = Math.Max(0, onsets[n] - lead);
                var end = Math.Min(total, start + longest);
                // The cut ends one lead before the next onset, so no clip carries the start of the
                // following click.
                if (n + 1 < onsets.Count) end = Math.Min(end, onsets[n + 1] - lead);

                var length = end - start;
                // Slices shorter than four leads are dropped. At 48 kHz the lead is 48 samples, so
                // the minimum is 192.
                if (length < lead * 4) continue;

                var dry = new float[length];
                var gain = 0f;
                for (var i = 0; i < length; i++)
                {
                    dry[i] = mono[start + i];
                    gain = Mathf.Max(gain, Mathf.Abs(dry[i]));
                }
                // An all-zero slice is skipped, so the normalising division below never divides by
                // zero.
                if (gain <= 0f) continue;

                // Worked into the clip rather than at each Play, so every click in
                // it comes from first. The RISE is kept as recorded: its fan of
                // reflections is what places the struck tooth, and the click is this
                // clip's and no other's — a reel usually starts with nothing beside it.
                float rise = Math.Max(1, lead / 2);
                var fall = Math.Max(1f, length * 0.4f);
                for (var i = 0; i < length; i++)
                {
                    // A linear ramp up over half a lead, and a linear ramp down over the last 40%
                    // of the slice, so the clip starts and ends at zero with no pop.
                    var window2 = Mathf.Min(1f, i / rise) * Mathf.Min(1f, (length - i) / fall);
                    // Normalised to a peak of 1 before the window, so every click leaves at the
                    // same level and gain is decided only at play.
                    dry[i] = dry[i] / gain * window2;
                }

                // The tank and the room, made in however many ways it is speakers, and
                // put on the clip whole.
                var interleaved = PutOutside(dry, rate);

                var clip = AudioClip.Create(
                    $"{recording.name}_Click{clips.Count}", interleaved.Length / 2, 2, rate, false);
                clip.SetData(interleaved, 0);
                clips.Add(clip);
            }
            return clips.ToArray();
        }

        /// <summary>The click, softened and echoed — into however many speakers there are.</summary>
        /// <remarks>
        /// Softened and echoed because the recording is made the way it was heard, not the way it
        /// sounds in the open on a machined wheel, and from one pair of hydrophones it cannot be
        /// both. What it had was a level that climbed to 18 kHz, so the surface hit that
        /// would have been made is put back inside the wall (recorded 2026-07-30).
        /// </remarks>
        private static float[] PutOutside(float[] dry, int rate)
        {
            var sounding = Soften(dry, rate, ShelfHz, HighKept);
            // Kept at 0, so the echoes are a plain low-pass of the already softened click.
            var echo = Soften(sounding, rate, EchoHz, 0f);

            var longestOffset = 0;
            foreach (var (delay, _, _) in Echoes)
                longestOffset = Math.Max(longestOffset, Mathf.RoundToInt(rate * delay));

            // Lengthened by the furthest echo offset, so the last echo's tail fits. The buffer is
            // interleaved left and right.
            var interleaved = new float[(dry.Length + longestOffset) * 2];
            for (var i = 0; i < sounding.Length; i++)
            {
                interleaved[i * 2] += sounding[i];
                interleaved[i * 2 + 1] += sounding[i];
            }
            foreach (var (delay, level, ear) in Echoes)
            {
                var offset = Mathf.RoundToInt(rate * delay);
                for (var i = 0; i < echo.Length; i++)
                    interleaved[(i + offset) * 2 + ear] += echo[i] * level;
            }
            return interleaved;
        }

        /// <summary>Splits it at <paramref name="hz"/>: the part below passes whole, the part above
        /// is kept to <paramref name="kept"/> of itself.</summary>
        private static float[] Soften(float[] samples, int rate, float hz, float kept)
        {
            // A single real pole rather than a filter the runtime does not have.
            var a = 1f - Mathf.Exp(-2f * Mathf.PI * hz / rate);
            // One-pole coefficient. At 2.5 kHz and 48 kHz, a = 1 - e^-0.327 ≈ 0.279.
            var filtered = new float[samples.Length];
            var lowPass = 0f;
            for (var i = 0; i < samples.Length; i++)
            {
                lowPass += a * (samples[i] - lowPass);
                // With kept 0 this is a plain low-pass. With kept 1 the input passes unchanged.
                filtered[i] = lowPass + kept * (samples[i] - lowPass);
            }
            return filtered;
        }
    }
}
