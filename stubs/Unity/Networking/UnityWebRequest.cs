// Stand-in for the Unity engine: UnityWebRequest over HttpClient. SendWebRequest starts the
// request in the background; the returned operation is done when the answer (or the failure)
// is in, and a coroutine yielding on it resumes on a later frame.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        private static readonly HttpClient s_client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly string _url;
        private readonly string _method;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        /// Seconds; 0 waits for ever.
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => _headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// Each call starts another send of the same request, so a second call sends it again;
        /// Unity refuses to send a request a second time.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            _ = Task.Run(async () =>
            {
                try
                {
                    await SendAsync();
                }
                finally
                {
                    operation.SetDone();
                }
            });
            return operation;
        }

        private async Task SendAsync()
        {
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(_method), _url);
                string contentType = null;
                foreach (KeyValuePair<string, string> header in _headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = header.Value;
                    else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    if (!string.IsNullOrEmpty(contentType)) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                }
                using HttpResponseMessage response = await s_client.SendAsync(message, cancel.Token);
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                responseCode = (long)response.StatusCode;
                downloadHandler?.SetData(body);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception e) when (e is OperationCanceledException || e is HttpRequestException
                                      || e is UriFormatException || e is InvalidOperationException || e is FormatException)
            {
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Does nothing here, so a request still in flight carries on; Unity's Dispose frees the
        /// request's resources and, by default, its handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class DownloadHandler
    {
        private byte[] _data;

        public string text => _data == null ? string.Empty : Encoding.UTF8.GetString(_data);

        internal void SetData(byte[] data) { _data = data; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        internal byte[] data { get; private protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
