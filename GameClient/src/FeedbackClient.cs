/*
 * Posts a feedback title and description as JSON to the account server, sending the given token as
 * a Bearer header, with the request run in a coroutine. Submit moves State to Busy, and the
 * coroutine ends in Succeeded or Failed, leaving a message in Error for display. Callers poll
 * State and Error, and both Submit and Clear do nothing while a request is in flight.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace GameClient
{
    /// <summary>
    /// Sends a signed-in account's feedback to the account server's
    /// <c>POST /api/feedback</c> endpoint.
    /// </summary>
    public sealed class FeedbackClient : MonoBehaviour
    {
        private const int TimeoutSeconds = 15;

        public enum Status
        {
            Idle,
            Busy,
            Succeeded,
            Failed,
        }

        /// <summary>
        /// Starts at Idle and is Busy only between Submit and the end of its coroutine.
        /// </summary>
        public Status State { get; private set; }

        public string Error { get; private set; } = string.Empty;

        public void Submit(string baseUrl, string ticket, string title, string description)
        {
            if (State == Status.Busy)
            {
                return;
            }

            State = Status.Busy;
            Error = string.Empty;
            // Trimming trailing slashes keeps a base address that ends in "/" from producing a
            // doubled slash before the path.
            StartCoroutine(SubmitRoutine(
                string.Concat(baseUrl.TrimEnd('/'), "/api/feedback"),
                ticket,
                JsonUtility.ToJson(new FeedbackRequest { title = title, description = description })));
        }

        public void Clear()
        {
            if (State == Status.Busy)
            {
                return;
            }

            State = Status.Idle;
            Error = string.Empty;
        }

        private IEnumerator SubmitRoutine(string url, string ticket, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);

            using UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);

            // The using declaration disposes the request when the coroutine finishes, including on
            // each yield break.
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = TimeoutSeconds;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + ticket);

            yield return request.SendWebRequest();

            // Transport and data-processing failures get a fixed message; HTTP error statuses fall
            // through to the status check below.
            if (request.result == UnityWebRequest.Result.ConnectionError ||
                request.result == UnityWebRequest.Result.DataProcessingError)
            {
                Fail("Could not reach the account server. Is it running?");
                yield break;
            }

            // Only 200 counts as success; any other code, including other 2xx codes, is reported
            // as a failure.
            if (request.responseCode != 200)
            {
                Fail(ReadError(request.downloadHandler.text, request.responseCode));
                yield break;
            }

            Error = string.Empty;
            State = Status.Succeeded;
        }

        private void Fail(string message)
        {
            Error = message;
            State = Status.Failed;
        }

        /// <summary>
        /// Uses the server's "error" field when the body is JSON with a non-empty one; otherwise
        /// the message names the status code, e.g. "HTTP 401".
        /// </summary>
        private static string ReadError(string body, long statusCode)
        {
            try
            {
                ErrorResponse? parsed = JsonUtility.FromJson<ErrorResponse>(body);

                if (parsed != null && !string.IsNullOrEmpty(parsed.error))
                {
                    return parsed.error;
                }
            }
            catch (Exception)
            {
                // Not JSON at all; fall through to the status code.
            }

            return $"The account server refused the feedback (HTTP {statusCode}).";
        }

        /// <summary>
        /// Field names are lowercase because JsonUtility writes public fields under their own
        /// names, and these become the JSON keys.
        /// </summary>
        [Serializable]
        private class FeedbackRequest
        {
            public string? title;
            public string? description;
        }

        [Serializable]
        private class ErrorResponse
        {
            public string? error;
        }
    }
}
