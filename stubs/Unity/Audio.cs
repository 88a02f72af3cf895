// Stand-in for the Unity engine (audio): clips hold their samples, sources keep their settings
// and "play" for the clip's length in game time; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, Streaming = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                _data = new float[Math.Max(0, lengthSamples * channels)],
            };
        }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int at = offsetSamples * channels;
            Array.Copy(data, 0, _data, at, Math.Max(0, Math.Min(data.Length, _data.Length - at)));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int at = offsetSamples * channels;
            Array.Copy(_data, at, data, 0, Math.Max(0, Math.Min(data.Length, _data.Length - at)));
            return true;
        }
    }

    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartup;
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;
        private float _startAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;

        /// <summary>Playback position: seconds of game time since Play, from the time set.</summary>
        public float time
        {
            get => _playing ? Time.time - _startedAt : _startAt;
            set
            {
                _startAt = value;
                _startedAt = Time.time - value;
            }
        }

        /// <summary>From Play until Stop, or until a non-looping clip's length has passed.</summary>
        public bool isPlaying => _playing && !(clip is null) && (loop || Time.time - _startedAt < clip.length);

        public void Play() { _playing = true; _startedAt = Time.time - _startAt; _startAt = 0f; }
        /// <summary>
        /// The time argument is ignored and playback starts at once, unlike Unity, which starts the
        /// clip when the audio clock reaches that time.
        /// </summary>
        public void PlayScheduled(double time) { Play(); }
        public void Stop() { _playing = false; }
        /// <summary>
        /// Does nothing and leaves isPlaying false, unlike Unity, which plays the clip once on this
        /// source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
