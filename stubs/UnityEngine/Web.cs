// Part of the stand-in for the Unity engine: UnityWebRequest handing on to HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation
    {
        internal volatile bool done;
        public bool isDone => done;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // Самоподписанный сертификат стенда принимается только на своей машине.
        static readonly HttpClient http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (req, cert, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None || req.RequestUri.IsLoopback,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        // У стенда нет своей памяти запроса: клиент общий, ответ закрыт в SendWebRequest.
        public void Dispose() { }

        /// <summary>
        /// Unlike Unity, which advances the request inside the engine, this stub sends it on a
        /// thread-pool task and returns at once. The result, error and downloadHandler.text are
        /// written before the volatile done flag, so they are settled once isDone is true.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                try
                {
                    var msg = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                    }
                    foreach (var h in headers)
                    {
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && msg.Content != null)
                            msg.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(h.Value);
                        else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using var resp = await http.SendAsync(msg, cts.Token);
                    string body = await resp.Content.ReadAsStringAsync(cts.Token);
                    // The status code goes only into the error text: this stub has no responseCode
                    // property, which Unity's class has.
                    long responseCode = (long)resp.StatusCode;
                    if (downloadHandler != null) downloadHandler.text = body;
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                    }
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host (" + (e.InnerException ?? e).Message + ")";
                }
                op.done = true;
            });
            return op;
        }
    }
}
