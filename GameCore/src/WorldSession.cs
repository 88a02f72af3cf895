using System;

namespace GameCore
{
    /// <summary>
    /// A client's connection to one world: connecting (retrying transient
    /// refusals), playing, or failed. Switching worlds tears the old
    /// connection down first.
    /// </summary>
    public sealed class WorldSession
    {
        readonly Func<WorldInfo, AccountSession, IClientTransport> _transportFactory;
        readonly WorldContent _content;
        readonly ContentDefs _defs;
        readonly double _retryDelaySeconds;
        readonly double _giveUpSeconds;

        IClientTransport _transport;
        WorldClient _client;
        WorldInfo _world;
        AccountSession _account;
        bool _wantConnection;
        double _sinceAttempt;
        double _sinceFirstAttempt;

        /// <summary>
        /// The connection's state as the caller sees it.
        /// </summary>
        public enum Status : byte
        {
            Offline,    // not wanted: nothing is connecting or reconnecting
            Connecting, // dialling (new attempt or retrying a transient refusal)
            Playing,    // the current attempt was accepted and the client is ready
            Failed,     // a non-transient refusal or giving up; nothing further is dialled (Switch/Logout to retry)
        }

        public WorldSession(
            Func<WorldInfo, AccountSession, IClientTransport> transportFactory,
            WorldContent content,
            ContentDefs defs = null,
            double retryDelaySeconds = 0.4d,
            double giveUpSeconds = 15d)
        {
            _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _defs = defs ?? ContentDefs.Empty;
            _retryDelaySeconds = retryDelaySeconds;
            _giveUpSeconds = giveUpSeconds;
        }

        public Status State { get; private set; }
        public WorldClient Client => _client;
        public WorldInfo CurrentWorld => _world;
        public AccountSession Account => _account;
        /// <summary>
        /// _account is default before login and after Logout, so a null name reads as empty.
        /// </summary>
        public string PlayerName => _account.Username ?? string.Empty;
        public RefusalReason LastRefusal { get; private set; }
        public int AttemptCount { get; private set; }

        /// <summary>
        /// Playing can be reported only while the client exists and is ready.
        /// </summary>
        public bool IsPlaying => State == Status.Playing && _client != null && _client.IsReady;

        public void Login(in AccountSession account, in WorldInfo world)
        {
            _account = account;
            BeginTarget(in world);
        }

        /// <summary>
        /// Convenience for Free Test: builds an ANONYMOUS <see cref="AccountSession"/>
        /// from the typed name. These names are not account proof.
        /// </summary>
        public void Login(string playerName, in WorldInfo world)
        {
            var account = new AccountSession(playerName);
            Login(in account, in world);
        }

        public void SwitchTo(in WorldInfo world)
        {
            BeginTarget(in world);
        }

        public void Logout()
        {
            Teardown();
            _wantConnection = false;
            State = Status.Offline;
            _account = default;
        }

        public void Update(double elapsedSeconds)
        {
            if (!_wantConnection)
                return;
            // The transport is polled before the connected check so a state change this frame is
            // seen.
            _transport?.Poll();
            _sinceAttempt += elapsedSeconds;
            _sinceFirstAttempt += elapsedSeconds;
            if (_transport != null && _transport.State == ClientConnectionState.Connected)
            {
                _client.Update(elapsedSeconds);
                // A mismatch found by the client is final: the session stops dialling at once.
                if (_client.Mismatch != RefusalReason.None)
                {
                    LastRefusal = _client.Mismatch;
                    State = Status.Failed;
                    Teardown();
                    _wantConnection = false;
                    return;
                }
                _client.PollSnapshots();
                if (_client.IsReady)
                {
                    State = Status.Playing;
                    LastRefusal = RefusalReason.None;
                }
                return;
            }
            // A retry with no new refusal keeps the last known reason.
            if (_transport != null && _transport.LastRefusal != RefusalReason.None)
                LastRefusal = _transport.LastRefusal;
            // Retry only transient refusals, and only until giveUpSeconds has passed since the
            // first attempt; with the defaults that is retries every 0.4 s for up to 15 s.
            State = Refusals.IsWorthRetrying(LastRefusal) && _sinceFirstAttempt < _giveUpSeconds
                ? Status.Connecting
                : Status.Failed;
            if (State == Status.Failed)
            {
                Teardown();
                _wantConnection = false;
                return;
            }
            // Waits retryDelaySeconds between dials so a refusing server is not hammered every
            // frame, and leaves an attempt that is still shaking hands to finish.
            if (_sinceAttempt >= _retryDelaySeconds
                && (_transport == null || _transport.State != ClientConnectionState.Connecting))
                BeginAttempt();
        }

        /// <summary>
        /// Resets the attempt count and the give-up clock, so switching worlds gets a full new
        /// retry window.
        /// </summary>
        void BeginTarget(in WorldInfo world)
        {
            Teardown();
            _world = world;
            _wantConnection = true;
            _sinceFirstAttempt = 0d;
            AttemptCount = 0;
            LastRefusal = RefusalReason.None;
            State = Status.Connecting;
            BeginAttempt();
        }

        /// <summary>
        /// Each attempt uses a fresh transport and client; the old transport is disconnected first.
        /// </summary>
        void BeginAttempt()
        {
            DisposeTransport();
            _sinceAttempt = 0d;
            AttemptCount += 1;
            _transport = _transportFactory(_world, _account);
            _client = new WorldClient(_transport, _content, _defs);
            _client.Connect();
        }

        void Teardown()
        {
            DisposeTransport();
            _client = null;
        }

        void DisposeTransport()
        {
            if (_transport == null)
                return;
            _transport.Disconnect();
            _transport = null;
        }
    }
}
