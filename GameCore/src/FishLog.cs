using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The last few fish states heard about, per character, for playing them back a little behind the
    /// present. Pure C#, no Godot.
    ///
    /// A sample is STATE: where the fish is, which way it points, how far through the run it is and what
    /// the line reads as.
    /// </summary>
    public sealed class FishLog
    {
        private const int Depth = 8;
        /// <summary>
        /// A heading unit of 2π / 65536, so a 16-bit heading covers the full turn.
        /// </summary>
        private const float HeadingScale = 9.58738e-05f;

        private sealed class Track
        {
            public int Count;
            public readonly FishMessage[] Samples = new FishMessage[Depth];
        }

        private readonly Dictionary<int, Track> _tracks = new Dictionary<int, Track>();

        // Samples from one client mean nothing to another, so switching clients starts the log afresh.
        private WorldClient _drainedFor;

        /// <summary>
        /// Drain a client's fish backlog straight into the log. Call once per frame per client.
        /// Every queued state becomes its own sample.
        /// </summary>
        public void Poll(WorldClient client)
        {
            // A different client, null included, clears every track before anything is read.
            if (!ReferenceEquals(client, _drainedFor))
            {
                _drainedFor = client;
                _tracks.Clear();
            }
            if (client == null) return;

            while (client.TryDequeueFish(out FishMessage message))
            {
                Apply(in message);
            }
        }

        /// <summary>Store one state, which is also what the tests feed.</summary>
        public void Apply(in FishMessage message)
        {
            // Mode None means the fight is over, and the fisher's track is dropped.
            if (message.Mode == FishMode.None)
            {
                _tracks.Remove(message.CharacterId);
                return;
            }

            if (!_tracks.TryGetValue(message.CharacterId, out Track track))
            {
                track = new Track();
                _tracks.Add(message.CharacterId, track);
            }

            // A second sample for the same tick replaces the first.
            if (track.Count > 0 && message.Tick <= track.Samples[track.Count - 1].Tick)
            {
                if (message.Tick < track.Samples[track.Count - 1].Tick)
                {
                    // Time went backwards: whatever was stored belongs to an earlier fight.
                    track.Count = 0;
                }
                else
                {
                    track.Samples[track.Count - 1] = message;
                    return;
                }
            }

            // When full the oldest sample is shifted out, keeping the newest eight.
            if (track.Count == Depth)
            {
                Array.Copy(track.Samples, 1, track.Samples, 0, Depth - 1);
                track.Count--;
            }
            track.Samples[track.Count++] = message;
        }

        public bool Has(int characterId)
        {
            return _tracks.TryGetValue(characterId, out Track track) && track.Count > 0;
        }

        /// <summary>Everyone the log holds.</summary>
        public void CollectFishers(List<int> into)
        {
            into.Clear();
            foreach (var pair in _tracks)
            {
                into.Add(pair.Key);
            }
        }

        /// <summary>
        /// Where this fisher's fish was at a given render tick, blended between the samples around it.
        /// </summary>
        public bool TryGet(int characterId, double renderTick, out FishSample sample)
        {
            sample = default;
            if (!_tracks.TryGetValue(characterId, out Track track) || track.Count == 0) return false;
            FishMessage[] buffer = track.Samples;
            int last = track.Count - 1;

            // A NaN render tick, or one at or past the newest sample, shows the newest; mode time
            // keeps counting past it.
            if (double.IsNaN(renderTick) || renderTick >= buffer[last].Tick)
            {
                sample = ToSample(in buffer[last], renderTick);
                return true;
            }
            // Before the oldest sample it shows the oldest as it was, without mode time running
            // backwards.
            if (renderTick <= buffer[0].Tick)
            {
                sample = ToSample(in buffer[0], buffer[0].Tick);
                return true;
            }

            int index = 0;
            while (index + 1 < track.Count && buffer[index + 1].Tick <= renderTick) index++;
            ref FishMessage older = ref buffer[index];
            ref FishMessage newer = ref buffer[index + 1];

            sample = ToSample(in older, renderTick);
            // Into or out of the water, or in the air, the earlier state is shown as it is, not blended.
            if (InWater(older.Mode) != InWater(newer.Mode) || older.Mode == FishMode.Air || newer.Mode == FishMode.Air)
            {
                return true;
            }

            // Ticks differ here, because equal ticks are never stored twice, so the divisor is
            // never zero.
            float t = (float)((renderTick - older.Tick) / (newer.Tick - older.Tick));
            sample.X = older.X + (newer.X - older.X) * t;
            sample.Z = older.Z + (newer.Z - older.Z) * t;
            sample.Heading = LerpAngle(older.Heading * HeadingScale, newer.Heading * HeadingScale, t);
            // Progress only blends within one mode, since it restarts between modes.
            if (older.Mode == newer.Mode)
            {
                sample.Progress = (older.Progress + (newer.Progress - older.Progress) * t) / 255f;
            }
            sample.Tension = (older.Tension + (newer.Tension - older.Tension) * t) / 255f;
            sample.Turning = (older.Turning + (newer.Turning - older.Turning) * t) / 255f;
            return true;
        }

        /// <summary>Forget one fish, for when it is known to be wrong rather than merely old.</summary>
        public void Forget(int characterId)
        {
            _tracks.Remove(characterId);
        }

        private static FishSample ToSample(in FishMessage message, double renderTick)
        {
            double ahead = double.IsNaN(renderTick) ? 0 : renderTick - message.Tick;
            return new FishSample
            {
                Mode = message.Mode,
                ModeTicks = (float)(message.ModeTicks + (ahead > 0 ? ahead : 0)),
                X = message.X,
                Z = message.Z,
                Heading = message.Heading * HeadingScale,
                TargetX = message.TargetX,
                TargetZ = message.TargetZ,
                Progress = message.Progress / 255f,
                RunsLeft = message.RunsLeft,
                RunsTotal = message.RunsTotal,
                ItemId = message.ItemId,
                Tension = message.Tension / 255f,
                Turning = message.Turning / 255f,
                Grams = message.Grams,
            };
        }

        public static bool InWater(FishMode mode)
        {
            return mode != FishMode.None && mode != FishMode.Air && mode != FishMode.Flop;
        }

        private static float LerpAngle(float from, float to, float t)
        {
            // Blends by the short way round, so 350° to 10° goes through zero.
            return from + FishFight.AngleBetween(to, from) * t;
        }
    }
}
