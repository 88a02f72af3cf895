using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The game's sound, behind volume dials: a master and one per channel.
    ///
    /// <para>Two jobs only. <c>Route</c> makes a game-made source honour the dial on it, so every designer knob — a
    /// spatial blend, a rolloff, a per-event volume — survives a change of level untouched. And <c>NewSource</c> builds
    /// a source that does not play on awake and routes it, so a cue's voice is the same whatever wrote it.</para>
    ///
    /// <para>Levels persist per machine, in PlayerPrefs.</para>
    /// </summary>
    public static class GameAudio
    {
        /// <summary>
        /// One row a dial: <c>Key</c> is the PlayerPrefs key it stores under — a per-machine accessibility setting, so
        /// PlayerPrefs rather than an account record — <c>Name</c> and <c>Blurb</c> are what the Settings panel draws
        /// beside it, and <c>Trim</c> scales the channel again at the end: the music already sits under the effects,
        /// and the channel's dial sits on top of that.
        /// </summary>
        private sealed class Bus
        {
            /// <summary>
            /// PlayerPrefs key; changing it leaves the stored dial behind and the channel reads as
            /// full again.
            /// </summary>
            public string Key;
            public string Name;
            public string Blurb;
            public float Trim;
            /// <summary>
            /// Overwritten from PlayerPrefs by Load before any public read, so this 1 only stands
            /// until first use.
            /// </summary>
            public float Dial = 1f;
        }

        /// <summary>A source <c>Route</c> has been shown, the channel it plays on and the level it was designed at.</summary>
        private sealed class Routed
        {
            public AudioSource Source;
            public AudioChannel Channel;
            /// <summary>
            /// The level the source plays at with every dial at 1; its volume is always this times
            /// LevelFor of its channel.
            /// </summary>
            public float Design;
        }

        private const string MasterKey = "glimgoria.audio.master";

        // One row per member of AudioChannel, in its order — so the Settings panel's rows, the dials, and the channels
        // a cue plays on cannot drift apart. Load logs an error when Length differs from All.Length, and BusFor
        // answers null for a channel past the end rather than reading past the array.
        private static readonly Bus[] Buses =
        {
            new Bus { Key = "glimgoria.audio.effects", Name = "Effects", Trim = 1f,
                      Blurb = "Swings, splashes, level-ups: anything over in a moment." },
            new Bus { Key = "glimgoria.audio.ambient", Name = "Ambience", Trim = 0.7f,
                      Blurb = "The bed under everything: wind, water, birds." },
            // The song rides under everything, and on top of that, Trim. The dial reaches all the way down, because a
            // song somebody listens to for an hour will be the reason somebody turns the game off.
            new Bus { Key = "glimgoria.audio.music", Name = "Music", Trim = 0.8f,
                      Blurb = "Full is the mix as designed; the score already sits under the effects." },
        };

        /// <summary>Every channel, in its own order, for the Settings panel to draw one row each.</summary>
        public static readonly AudioChannel[] All =
            (AudioChannel[])Enum.GetValues(typeof(AudioChannel));

        // The sources Route has been shown, and what each is being played AS. The dial is re-read from here rather
        // than captured at build — which is what lets a change in Settings reach a cue already in the middle of a
        // clip. A source that comes back Unity-null is one that was destroyed, checked for before it is used.
        private static readonly List<Routed> Registered = new List<Routed>();

        private static float _master = 1f;
        /// <summary>
        /// Set once by the first Load and never cleared, so PlayerPrefs is read once per run.
        /// </summary>
        private static bool _loaded;

        /// <summary>The master dial, 0..1, read from PlayerPrefs on first use.</summary>
        public static float Master
        {
            get
            {
                Load();

                return _master;
            }
            // Set calls Load itself, so a write before any read still loads the other dials first
            // and does not overwrite them with defaults.
            set => Set(ref _master, value, MasterKey);
        }

        /// <summary>Why a dial is at the level it is, named for what it drives — for a row's tooltip.</summary>
        public static string Describe(AudioChannel channel)
            => BusFor(channel)?.Blurb ?? string.Empty;

        /// <summary>What a channel is called, for a row's label.</summary>
        public static string DisplayName(AudioChannel channel)
            => BusFor(channel)?.Name ?? channel.ToString();

        /// <summary>One channel's dial, 0..1, for the Settings panel to read without applying anything.</summary>
        public static float LevelOf(AudioChannel channel)
        {
            Load();

            return BusFor(channel)?.Dial ?? 1f;
        }

        /// <summary>Moves and stores one channel's dial.</summary>
        public static void SetLevel(AudioChannel channel, float value)
        {
            Load();

            // A channel with no row is ignored rather than stored under a missing key.
            if (BusFor(channel) is { } bus) Set(ref bus.Dial, value, bus.Key);
        }

        /// <summary>
        /// The level a cue on this channel plays at: the channel's own dial over the master, with the table's trim on the
        /// channel. Every dial is read through <see cref="Curve"/>.
        /// </summary>
        public static float LevelFor(AudioChannel channel)
        {
            Load();

            // Master 0.5 and Music dial 1 give 0.25 × 1 × 0.8 = 0.2; a channel without a row gets
            // the master alone, with no trim.
            return BusFor(channel) is { } bus
                ? Curve(_master) * Curve(bus.Dial) * bus.Trim
                : Curve(_master);
        }

        /// <summary>
        /// Back to everything at full, and re-applied to everything still sounding.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Goes through the Master setter, so it is stored and applied like any other change.
            Master = 1f;

            // Each dial is stored and applied separately; Set skips a dial already at 1, so an
            // unchanged row writes nothing.
            for (var i = 0; i < Buses.Length; i++) Set(ref Buses[i].Dial, 1f, Buses[i].Key);
        }

        /// <summary>
        /// A source added to <paramref name="host"/> that does not play on awake, routed through the dials as
        /// <paramref name="channel"/>.
        /// </summary>
        public static AudioSource NewSource(GameObject host, AudioChannel channel, float design = 1f)
        {
            var source = host.AddComponent<AudioSource>();
            // Cleared before Route so the new source cannot sound at full volume before its level
            // is applied.
            source.playOnAwake = false;

            return Route(source, channel, design);
        }

        /// <summary>
        /// Makes <paramref name="source"/> honour the dials on its channel, taking <paramref name="design"/> — the
        /// level at which the clip was designed to sit — as what it plays at when every dial is at 1. Re-routing a
        /// source that is already routed changes its design level rather than registering it twice.
        /// </summary>
        public static AudioSource Route(AudioSource source, AudioChannel channel, float design = 1f)
        {
            if (source == null) return null;

            // One voice per source, so one record per source — a second Route on the same source changes the level
            // rather than registering the source twice and applying two levels.
            if (Find(source) is not { } routed)
            {
                routed = new Routed { Source = source };
                Registered.Add(routed);
            }

            routed.Channel = channel;
            routed.Design = design;
            // Applied at once, so a source routed mid-clip drops to its channel's level on this
            // frame.
            source.volume = design * LevelFor(channel);

            return source;
        }

        /// <summary>
        /// Gives a routed source a new design level and re-applies its channel's dials; a source that was never routed
        /// is set to the design level as it is.
        /// </summary>
        public static void SetVolume(AudioSource source, float design)
        {
            if (source == null) return;

            if (Find(source) is not { } routed)
            {
                // An unrouted source takes the design level with no dials applied.
                source.volume = design;

                return;
            }

            routed.Design = design;
            // The design level is stored, not the result, so a later dial change re-derives this
            // source's volume from it.
            source.volume = design * LevelFor(routed.Channel);
        }

        /// <summary>
        /// Moves every source still sounding to its channel's current level, and drops sources that have gone away.
        /// </summary>
        private static void Apply()
        {
            // Walked backwards so RemoveAt does not skip the entry that slides into the removed
            // slot.
            for (var index = Registered.Count - 1; index >= 0; index--)
            {
                Routed routed = Registered[index];

                // Unity's overloaded null check is true for a destroyed source, which is what lets
                // dead entries be dropped here.
                if (routed.Source == null)
                {
                    Registered.RemoveAt(index);

                    continue;
                }

                routed.Source.volume = routed.Design * LevelFor(routed.Channel);
            }
        }

        private static Bus BusFor(AudioChannel channel)
        {
            int index = (int)channel;

            // AudioChannel values are used as array indexes, so the enum must stay in Buses' order
            // and start at 0.
            return index < 0 || index >= Buses.Length ? null : Buses[index];
        }

        private static Routed Find(AudioSource source)
        {
            for (var index = 0; index < Registered.Count; index++)
            {
                // Compared by reference, so a destroyed source still matches the record it was
                // registered under.
                if (ReferenceEquals(Registered[index].Source, source)) return Registered[index];
            }

            return null;
        }

        private static void Set(ref float field, float value, string key)
        {
            Load();

            // Clamped before comparing, so an out-of-range value that clamps to the current level
            // writes and applies nothing.
            value = Mathf.Clamp01(value);

            // An unchanged value skips both the PlayerPrefs write and the walk over every
            // registered source.
            if (Mathf.Approximately(field, value)) return;

            field = value;

            // Stored as it is read, so a dial re-shown by a second rebuild says what the first one read.
            PlayerPrefs.SetFloat(key, value);
            Apply();
        }

        private static void Load()
        {
            if (_loaded) return;
            // Set before reading so the Set calls made through the setters cannot re-enter the
            // load.
            _loaded = true;

            // Stored values are clamped again on read, so an edited prefs file cannot push a dial
            // out of 0..1.
            _master = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterKey, 1f));

            for (var index = 0; index < Buses.Length; index++)
            {
                Buses[index].Dial = Mathf.Clamp01(PlayerPrefs.GetFloat(Buses[index].Key, 1f));
            }

            if (Buses.Length != All.Length)
            {
                Debug.LogError($"{nameof(GameAudio)}: {All.Length} members of {nameof(AudioChannel)} against " +
                               $"{Buses.Length} rows in {nameof(Buses)}. Every channel needs a row — a key, a " +
                               "name and a trim — or it has no dial and no designed level.");
            }
        }

        // Squared, so near zero the audible change is slower than the mouse — a linear ramp puts most of its travel in
        // the loudest half of its range.
        private static float Curve(float t)
        {
            // Half on the dial gives 0.25 in level; 0.1 gives 0.01.
            t = Mathf.Clamp01(t);

            return t * t;
        }
    }
}
