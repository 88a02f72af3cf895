using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GameCore;
using UnityEngine;
using UnityEngine.Networking;

namespace GameClient
{
    /// <summary>
    /// Talks to the account service and holds the result: one request at a
    /// time, run as a UnityWebRequest coroutine, with its progress reported
    /// through <see cref="State"/>.
    /// </summary>
    public sealed class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Idle on start and after Clear; Busy blocks new requests until Succeeded or Failed.
        /// </summary>
        public enum Status
        {
            Idle,
            Busy,
            Succeeded,
            Failed
        }

        // How long to wait before giving up, so an unreachable account service
        // surfaces as an error rather than a permanent hang.
        private const int TimeoutSeconds = 15;

        public Status State { get; private set; }

        public AccountSession Account { get; private set; }

        /// <summary>
        /// The server's expiry for the ticket, in UTC unix seconds, as sent in
        /// the reply that issued it. 0 when nothing is held.
        /// </summary>
        public long ExpiresAtUnixSeconds { get; private set; }

        public string Error { get; private set; } = string.Empty;

        // Logs in. POSTs the credentials; the ticket and the reported username
        // from the reply are left on this component for whoever started it.
        public void Login(string baseUrl, string usernameOrEmail, string password)
        {
            // A second call while one is in flight is dropped silently, not queued; the caller
            // sees only that State stays Busy.
            if (State == Status.Busy)
            {
                return;
            }

            State = Status.Busy;
            Error = string.Empty;

            string json = JsonUtility.ToJson(new LoginRequest
            {
                usernameOrEmail = usernameOrEmail,
                password = password
            });

            StartCoroutine(SubmitRoutine(baseUrl.TrimEnd('/') + "/api/auth/login", json));
        }

        public void Register(string baseUrl, string username, string email, string password)
        {
            if (State == Status.Busy)
            {
                return;
            }

            State = Status.Busy;
            Error = string.Empty;

            string json = JsonUtility.ToJson(new RegisterRequest
            {
                username = username,
                email = email,
                password = password
            });

            StartCoroutine(SubmitRoutine(baseUrl.TrimEnd('/') + "/api/auth/register", json));
        }

        // Reinstate an account read back from SavedLogin. No request leaves the
        // machine: the ticket and its expiry are taken as they were saved.
        public void Restore(in AccountSession account, long expiresAtUnixSeconds)
        {
            // An unauthenticated account is ignored rather than reported, so the previous state is
            // kept.
            if (State == Status.Busy
                || !account.IsAuthenticated)
            {
                return;
            }

            Account = account;
            ExpiresAtUnixSeconds = expiresAtUnixSeconds;
            Error = string.Empty;

            // Reported exactly as a fresh login would be.
            State = Status.Succeeded;
        }

        public void Clear()
        {
            State = Status.Idle;
            Account = default;
            ExpiresAtUnixSeconds = 0;
            Error = string.Empty;
        }

        public void SignOut()
        {
            // Clear also resets a Busy state, but a running request can still finish afterwards
            // and overwrite these fields.
            Clear();

            // Forget the saved ticket too, so the next launch does not sign
            // back in with it.
            SavedLogin.ClearTicket();
        }

        private IEnumerator SubmitRoutine(string url, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);

            using (var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(body);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = TimeoutSeconds;

                // Runs until the request finishes or TimeoutSeconds passes; the fields below stay
                // untouched and State stays Busy until then.
                yield return request.SendWebRequest();

                // Wipe the request bytes, which carry the password.
                Array.Clear(body, 0, body.Length);

                if (request.result == UnityWebRequest.Result.ConnectionError
                    || request.result == UnityWebRequest.Result.DataProcessingError)
                {
                    Fail("Could not reach the account server. Is it running?");
                    yield break;
                }

                // Anything other than 200 is treated as a refusal, including other 2xx codes.
                if (request.responseCode != 200)
                {
                    Fail(ReadError(request.downloadHandler.text, request.responseCode));
                    yield break;
                }

                LoginResponse response;
                try
                {
                    response = JsonUtility.FromJson<LoginResponse>(request.downloadHandler.text);
                }
                catch (Exception)
                {
                    response = null;
                }

                // A reply missing the ticket or username is rejected whole, so Succeeded always
                // comes with an authenticated Account.
                if (response == null
                    || string.IsNullOrEmpty(response.ticket)
                    || string.IsNullOrEmpty(response.username))
                {
                    Fail("The account server sent a reply this client did not understand.");
                    yield break;
                }

                Account = new AccountSession(response.username, response.ticket);
                ExpiresAtUnixSeconds = response.expiresAtUnixSeconds;
                Error = string.Empty;
                State = Status.Succeeded;
            }
        }

        /// <summary>
        /// Drops any previously held ticket, so a failed attempt never leaves an older sign-in in
        /// place.
        /// </summary>
        private void Fail(string message)
        {
            Account = default;
            ExpiresAtUnixSeconds = 0;
            Error = message;
            State = Status.Failed;
        }

        private static string ReadError(string body, long statusCode)
        {
            try
            {
                var details = JsonUtility.FromJson<ErrorResponse>(body);
                if (details != null && !string.IsNullOrEmpty(details.error))
                {
                    return details.error;
                }
            }
            catch (Exception)
            {
                // Not JSON — fall through to the status-code message.
            }

            // Used for any non-200 reply without a usable error field, including replies to
            // Register.
            return $"The account server refused the login (HTTP {statusCode}).";
        }

        [Serializable]
        private class LoginRequest
        {
            public string usernameOrEmail;
            public string password;
        }

        [Serializable]
        private class RegisterRequest
        {
            public string username;
            public string email;
            public string password;
        }

        [Serializable]
        private class LoginResponse
        {
            public string username;
            public string ticket;
            public long expiresAtUnixSeconds;
        }

        [Serializable]
        private class ErrorResponse
        {
            public string error;
        }
    }
}
