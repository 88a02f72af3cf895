/*
 * Tracks whether each listed world server replies to a connectionless query and how quickly. Poll
 * is called repeatedly on the caller's thread: it settles queued answers against pending queries
 * by token, drops queries older than the timeout, then sends at most one new query, choosing
 * worlds in rotation. Answers arrive on the network receive thread and are only enqueued there, so
 * the dictionaries are used solely from Poll and ReadingFor. ReadingFor turns a world's stored
 * times into Waiting, Answered or Silent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using GameCore;
using LiteNetLib;

namespace GameClient
{
    /// <summary>
    /// Interroga i mondi mentre il login li mostra. Ogni <see cref="IntervalSeconds"/>
    /// manda a un mondo una domanda senza connessione e segnala se risponde, con quale
    /// ritardo, o se tace. Le domande partono distanziate di almeno <see cref="SendSpacingSeconds"/>,
    /// un mondo alla volta.
    /// </summary>
    public sealed class WorldProbe : IDisposable
    {
        public const double IntervalSeconds = 30.0;
        public const double RequestTimeoutSeconds = 6.0;
        /// <summary>
        /// An answer stays valid for three query intervals, so a world that answered once turns
        /// Silent only after about three unanswered rounds.
        /// </summary>
        public const double ReadingLifetimeSeconds = 90.0;
        public const double SendSpacingSeconds = 0.1;

        private readonly NetManager _manager;
        /// <summary>
        /// Holds the result of Start; when false, Poll sends nothing and ReadingFor reports Silent
        /// for every world.
        /// </summary>
        private readonly bool _running;
        private readonly Func<long> _timestamp;
        private readonly long _frequency;
        private readonly Action<byte[], IPEndPoint> _send;

        private long _lastSentAt;
        private bool _hasSent;
        private int _nextTarget;

        public WorldProbe()
        {
            _timestamp = Stopwatch.GetTimestamp;
            _frequency = Stopwatch.Frequency;
            var listener = new EventBasedNetListener();
            listener.NetworkReceiveUnconnectedEvent += OnUnconnected;
            _manager = new NetManager(listener);
            _manager.UnconnectedMessagesEnabled = true;
            // With unsynced events LiteNetLib raises OnUnconnected on its own receive thread,
            // because this class never calls PollEvents; that is why answers go through a
            // concurrent queue.
            _manager.UnsyncedEvents = true;
            _running = _manager.Start();

            _send = delegate(byte[] query, IPEndPoint endPoint)
            {
                _manager.SendUnconnectedMessage(query, 0, query.Length, endPoint);
            };
        }

        /// <summary>
        /// Clock, frequency and sender are supplied from outside; _manager stays null, which
        /// Dispose tolerates, and answers can only enter through ReceiveAnswer.
        /// </summary>
        internal WorldProbe(Func<long> timestamp, long frequency, Action<byte[], IPEndPoint> send, bool running = true)
        {
            _timestamp = timestamp;
            _frequency = frequency;
            _send = send;
            _running = running;
        }

        public readonly struct Reading
        {
            public readonly ReadingState State;
            /// <summary>
            /// Solo per <see cref="Answered"/>: millisecondi fra la domanda e la risposta.
            /// </summary>
            public readonly int RoundTripMs;

            public Reading(ReadingState state, int roundTripMs)
            {
                State = state;
                RoundTripMs = roundTripMs;
            }
        }

        public enum ReadingState
        {
            Waiting,
            Answered,
            Silent
        }

        private readonly struct Answer
        {
            public readonly uint Token;
            public readonly long ReceivedAt;

            public Answer(uint token, long receivedAt)
            {
                Token = token;
                ReceivedAt = receivedAt;
            }
        }

        /// <summary>
        /// Per-world state, all times in raw ticks of _timestamp; HasAsked also marks worlds whose
        /// address could not be parsed.
        /// </summary>
        private sealed class Target
        {
            public IPEndPoint EndPoint;
            public long FirstAskedAt;
            public long LastAskedAt;
            public long LastAnsweredAt;
            public int RoundTripMs;
            public bool HasAsked;
            public bool EverAnswered;
        }

        private readonly struct Pending
        {
            public readonly Target Target;
            public readonly long SentAt;

            public Pending(Target target, long sentAt)
            {
                Target = target;
                SentAt = sentAt;
            }
        }

        // Le risposte arrivano dalla receive loop; qui solo accodate, il match avviene in Poll.
        private readonly ConcurrentQueue<Answer> _answers = new ConcurrentQueue<Answer>();
        /// <summary>
        /// Worlds are keyed by address text and port, with a null address mapped to the empty
        /// string, so the same world found again reuses its state.
        /// </summary>
        private readonly Dictionary<(string Address, int Port), Target> _targets
            = new Dictionary<(string, int), Target>();
        // Chiave il token della domanda, non l'indirizzo: una risposta salda solo la domanda
        // che l'ha provocata.
        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();
        private readonly List<uint> _expired = new List<uint>();
        /// <summary>
        /// One buffer reused for every query; it is sent right after being written, before Poll can
        /// overwrite it.
        /// </summary>
        private readonly byte[] _query = new byte[32];
        private uint _nextToken = 1u;

        public void Poll(IReadOnlyList<WorldInfo> worlds, bool allowRequests = true)
        {
            long now = _timestamp();
            // Una risposta salda soltanto la domanda di cui porta il token.
            while (_answers.TryDequeue(out Answer answer))
            {
                if (!_pending.TryGetValue(answer.Token, out Pending pending)) continue;
                _pending.Remove(answer.Token);
                // An answer can still find its pending entry after the timeout if no Poll expired
                // it in between, for example one arriving 7 s after sending; such late answers are
                // discarded.
                if (Seconds(answer.ReceivedAt - pending.SentAt) > RequestTimeoutSeconds) continue;
                Target target = pending.Target;
                // With frequency 10,000,000 and a gap of 1,234,567 ticks this gives 0.1234567 s,
                // rounded to 123 ms.
                target.RoundTripMs = (int)Math.Round(Seconds(answer.ReceivedAt - pending.SentAt) * 1000.0);
                target.LastAnsweredAt = answer.ReceivedAt;
                target.EverAnswered = true;
            }
            // Runs after the drain so answers already queued get matched before their queries are
            // dropped.
            ForgetUnanswered(now);

            if (!_running || !allowRequests || worlds == null || worlds.Count == 0) return;
            // Spacing is global across all worlds; the very first query is not held back because
            // _hasSent is still false.
            if (_hasSent && Seconds(now - _lastSentAt) < SendSpacingSeconds) return;

            // Un solo mondo per chiamata, a rotazione: niente ondata di domande tutte insieme.
            for (int offset = 0; offset < worlds.Count; offset++)
            {
                // Starts from where the last send stopped: with 3 worlds and _nextTarget 2, index
                // 2 is tried first, then 0, then 1.
                int index = (_nextTarget + offset) % worlds.Count;
                Target target = TargetFor(worlds[index]);
                if (target == null || target.EndPoint == null) continue;
                // Worlds without an endpoint, or asked less than 30 s ago, are skipped, so a call
                // may send nothing at all.
                if (target.HasAsked && Seconds(now - target.LastAskedAt) < IntervalSeconds) continue;
                uint token = _nextToken++;
                WorldQuery.WriteQuery(_query, token);
                // The send time is read fresh rather than reusing now, so the round trip excludes
                // the work done earlier in this call.
                long sentAt = _timestamp();
                _pending[token] = new Pending(target, sentAt);
                target.LastAskedAt = sentAt;
                if (!target.HasAsked)
                {
                    target.HasAsked = true;
                    target.FirstAskedAt = sentAt;
                }
                _lastSentAt = sentAt;
                _hasSent = true;
                // The rotation resumes after the world just asked, not after the skipped ones.
                _nextTarget = (index + 1) % worlds.Count;
                _send(_query, target.EndPoint);
                return;
            }
        }

        public Reading ReadingFor(in WorldInfo world)
        {
            if (!_running) return new Reading(ReadingState.Silent, 0);
            // A world that Poll has not yet reached, or has no state for, is Waiting.
            if (!_targets.TryGetValue(KeyOf(world), out Target target) || !target.HasAsked)
                return new Reading(ReadingState.Waiting, 0);
            long now = _timestamp();
            // After answering, a world keeps its last round trip even while later queries go
            // unanswered, until 90 s pass since the last answer.
            if (target.EverAnswered && Seconds(now - target.LastAnsweredAt) <= ReadingLifetimeSeconds)
                return new Reading(ReadingState.Answered, target.RoundTripMs);
            // A world never answered stays Waiting for 6 s after its first query, then Silent.
            if (!target.EverAnswered && Seconds(now - target.FirstAskedAt) <= RequestTimeoutSeconds)
                return new Reading(ReadingState.Waiting, 0);
            return new Reading(ReadingState.Silent, 0);
        }

        public void Dispose()
        {
            _manager?.Stop();
        }

        private Target TargetFor(in WorldInfo world)
        {
            (string, int) key = KeyOf(world);
            if (_targets.TryGetValue(key, out Target target)) return target;
            target = new Target();
            // An invalid port or unparsable address leaves EndPoint null; marking it asked now
            // makes ReadingFor show Waiting for 6 s and then Silent, while Poll skips it forever.
            if (world.Port > 0 && world.Port <= 65535
                && IPAddress.TryParse(world.Address ?? string.Empty, out IPAddress ip))
            {
                target.EndPoint = new IPEndPoint(ip, world.Port);
            }
            else
            {
                target.HasAsked = true;
                target.FirstAskedAt = _timestamp();
            }
            _targets[key] = target;
            return target;
        }

        private void ForgetUnanswered(long now)
        {
            // Expired tokens are gathered first and removed after the enumeration, so the
            // dictionary is not changed while being enumerated.
            _expired.Clear();
            foreach (KeyValuePair<uint, Pending> item in _pending)
                if (Seconds(now - item.Value.SentAt) > RequestTimeoutSeconds) _expired.Add(item.Key);
            foreach (uint token in _expired) _pending.Remove(token);
        }

        private void OnUnconnected(IPEndPoint endPoint, NetPacketReader reader,
            UnconnectedMessageType messageType)
        {
            try
            {
                // Only basic unconnected messages are read; the reader is recycled in every case,
                // even if parsing throws.
                if (messageType == UnconnectedMessageType.BasicMessage)
                    ReceiveAnswer(reader.RawData, reader.Position, reader.AvailableBytes);
            }
            finally
            {
                reader.Recycle();
            }
        }

        internal void ReceiveAnswer(byte[] data, int offset, int length)
        {
            long now = _timestamp();
            // The arrival time is taken here on the receive thread, so delay in calling Poll does
            // not inflate the round trip.
            if (WorldQuery.TryReadAnswer(data, offset, length, out uint token, out _))
                _answers.Enqueue(new Answer(token, now));
        }

        private static (string, int) KeyOf(in WorldInfo world) => (world.Address ?? string.Empty, world.Port);
        /// <summary>
        /// Converts a tick difference to seconds using the frequency given at construction.
        /// </summary>
        private double Seconds(long ticks) => ticks / (double)_frequency;
    }
}
