using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// Carries the chosen account into the world scene, and the world's answer back.
    public static partial class LoginHandoff
    {
        private static bool _hasEntry;
        private static AccountSession _entryAccount;
        private static long _entryExpiresAt;
        private static WorldInfo _entryWorld;

        public static void Enter(in AccountSession account, long expiresAtUnixSeconds, in WorldInfo world)
        {
            _entryAccount = account;
            _entryExpiresAt = expiresAtUnixSeconds;
            _entryWorld = world;
            // Set last, after the account, expiry and world are stored; a new call overwrites any
            // entry that was never taken.
            _hasEntry = true;
        }

        public static bool TryTakeEntry(out AccountSession account, out long expiresAtUnixSeconds, out WorldInfo world)
        {
            account = _entryAccount;
            expiresAtUnixSeconds = _entryExpiresAt;
            world = _entryWorld;
            // Read the flag before clearing it: the out values are filled even when nothing was
            // stored, so callers must trust only the returned bool, and a second call returns
            // false.
            bool taken = _hasEntry;
            _hasEntry = false;
            // Resetting the stored account and world after taking them makes the hand-off
            // one-shot.
            _entryAccount = default;
            _entryExpiresAt = 0;
            _entryWorld = default;
            return taken;
        }

        private static bool _hasReturn;
        private static AccountSession _returnAccount;
        private static long _returnExpiresAt;
        private static bool _returnFailed;
        private static RefusalReason _returnRefusal;

        /// <summary>
        /// Sends an account back to the login screen with the world's answer.
        /// </summary>
        public static void Return(in AccountSession account, long expiresAtUnixSeconds, bool failed, RefusalReason refusal)
        {
            _returnAccount = account;
            _returnExpiresAt = expiresAtUnixSeconds;
            _returnFailed = failed;
            _returnRefusal = refusal;
            // Only one answer is held at a time; a second Return before the login screen takes it
            // replaces the first.
            _hasReturn = true;
        }

        /// <summary>The reading side of <see cref="Return"/>: one-shot, like <see cref="TryTakeEntry"/>.</summary>
        public static bool TryTakeReturn(out AccountSession account, out long expiresAtUnixSeconds, out bool failed, out RefusalReason refusal)
        {
            account = _returnAccount;
            expiresAtUnixSeconds = _returnExpiresAt;
            failed = _returnFailed;
            refusal = _returnRefusal;
            bool taken = _hasReturn;
            _hasReturn = false;
            _returnAccount = default;
            _returnExpiresAt = 0;
            _returnFailed = false;
            _returnRefusal = RefusalReason.None;
            return taken;
        }
    }

    /// <summary>Where the player has to be before the world scene does anything.</summary>
    public sealed class LoginScreen : MonoBehaviour
    {
        /// <summary>
        /// The account service to ask, so the build reaches the deployment it was
        /// built against without compiling in an address.
        /// </summary>
        [Tooltip("Web app that checks passwords and issues login tickets. Must be the same deployment the world servers share their secret with, and the same value SimRunner carries in the world scene. Leave empty to log in by bare name, which only works against a server started without a secret.")]
        [SerializeField] private string accountServiceUrl = "http://localhost:8080";

        /// <summary>
        /// The configured account service address, trimmed; empty when none is set.
        /// </summary>
        public string AccountServiceUrl => accountServiceUrl?.Trim() is { Length: > 0 } url ? url : string.Empty;

        public AccountClient Accounts { get; private set; }
        public bool UsesAccounts => AccountServiceUrl.Length > 0;
        private WorldDirectory _directory;

        public IReadOnlyList<WorldInfo> Worlds => _directory.Worlds;
        public WorldDirectory.Status DiscoveryState => _directory.State;
        public string DiscoveryError => _directory.Error;
        /// <summary>The world's last answer to an attempt to enter, so the screen can explain a password that was rejected.</summary>
        public bool LastAttemptFailed { get; private set; }
        public RefusalReason LastRefusal { get; private set; }
        /// <summary>
        /// Why this screen could not hand over to the world, which would otherwise
        /// leave it looking as if it had simply done nothing.
        /// </summary>
        public string EnterError { get; private set; } = string.Empty;
        private UnityEngine.AsyncOperation _entering;
        /// <summary>
        /// False before any attempt and once loading completes.
        /// </summary>
        public bool IsEntering => _entering != null && !_entering.isDone;

        private void Awake()
        {
            Accounts = gameObject.AddComponent<AccountClient>();
            _directory = gameObject.AddComponent<WorldDirectory>();

            // The world's answer to the last attempt comes back through here, so a
            // rejected password is explained on this screen instead of vanishing.
            if (LoginHandoff.TryTakeReturn(out var returnedAccount, out long returnedExpiresAt, out bool failed, out var refusal))
            {
                // Only an authenticated account is restored, so a bare-name login coming back does
                // not set up a session in the account client.
                if (returnedAccount.IsAuthenticated)
                {
                    Accounts.Restore(returnedAccount, returnedExpiresAt);
                }

                LastAttemptFailed = failed;
                LastRefusal = refusal;
            }

            // Adds the limiter and panel only when the scene does not already carry them, so they
            // are never doubled.
            if (GetComponent<FpsLimiter>() == null) gameObject.AddComponent<FpsLimiter>();
            if (GetComponent<LoginPanel>() == null) gameObject.AddComponent<LoginPanel>();
            RefreshWorlds();
        }

        public void RefreshWorlds()
        {
            _directory.Refresh(AccountServiceUrl);
        }

        public void Enter(in AccountSession account, in WorldInfo world)
        {
            // Ignores a second request while the scene is still loading, which would otherwise
            // overwrite the hand-off mid-load.
            if (IsEntering) return;

            // Clears the previous world answer and error so the screen shows only the outcome of
            // this attempt.
            LastAttemptFailed = false;
            LastRefusal = default;
            EnterError = string.Empty;

            // The entry must be stored before the load starts, since the world scene reads it once
            // it has loaded.
            LoginHandoff.Enter(account, Accounts.ExpiresAtUnixSeconds, world);
            _entering = GameScenes.TryLoad("SampleScene");

            // If the world scene cannot be loaded, take the entry back and say why.
            if (_entering == null)
            {
                // Clears the entry stored just above, so the world scene loaded later by some
                // other route never finds an account this screen already gave up on.
                LoginHandoff.TryTakeEntry(out _, out _, out _);
                EnterError = "The world scene is not in the build settings. Run Glimgoria > Build Login Scene.";
            }
        }
    }
}
