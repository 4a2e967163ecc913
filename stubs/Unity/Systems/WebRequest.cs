// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest over HttpClient, finishing on the engine's main thread, written from src's calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        // One client for all requests; redirects are followed by hand so redirectLimit holds per request.
        private static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private UnityWebRequestAsyncOperation m_Operation;
        private CancellationTokenSource m_Cancel;
        private bool m_Disposed;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        // Seconds; 0 waits as long as it takes.
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with an empty name");
            m_RequestHeaders[name] = value;
        }

        // Starts the exchange on a worker; the outcome is applied and the operation completed on the thread that runs the frames.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field values cannot be altered");
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            m_Operation = new UnityWebRequestAsyncOperation();
            SynchronizationContext main = SynchronizationContext.Current;
            if (main == null)
            {
                HostLoop.EnsureContext();
                main = SynchronizationContext.Current;
            }
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            string u = url, m = string.IsNullOrEmpty(method) ? "GET" : method;
            byte[] body = uploadHandler != null ? uploadHandler.data : null;
            string contentType = uploadHandler != null ? uploadHandler.contentType : null;
            var headers = new Dictionary<string, string>(m_RequestHeaders, StringComparer.OrdinalIgnoreCase);
            int redirects = redirectLimit;
            CancellationToken token = m_Cancel.Token;
            Task.Run(async () =>
            {
                Outcome o = await Exchange(u, m, body, contentType, headers, redirects, token);
                main.Post(_ => Finish(o), null);
            });
            return m_Operation;
        }

        private sealed class Outcome
        {
            public long Code;
            public byte[] Data;
            public Result Result;
            public string Error;
        }

        private static async Task<Outcome> Exchange(string url, string method, byte[] body, string contentType, Dictionary<string, string> headers, int redirects, CancellationToken token)
        {
            var o = new Outcome();
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                {
                    o.Result = Result.ConnectionError;
                    o.Error = "Cannot connect to destination host";
                    return o;
                }
                for (int hop = 0; ; hop++)
                {
                    using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
                    {
                        if (body != null)
                        {
                            req.Content = new ByteArrayContent(body);
                            // A body whose type was not set in a header goes as Unity's default.
                            string type = headers.TryGetValue("Content-Type", out string h) ? h : contentType ?? "application/octet-stream";
                            req.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                        }
                        foreach (KeyValuePair<string, string> kv in headers)
                        {
                            if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && req.Content != null) req.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                        }
                        using (HttpResponseMessage res = await s_Client.SendAsync(req, token).ConfigureAwait(false))
                        {
                            int code = (int)res.StatusCode;
                            if (code >= 300 && code < 400 && res.Headers.Location != null && hop < redirects)
                            {
                                uri = new Uri(uri, res.Headers.Location);
                                if (code == 303) { method = "GET"; body = null; }
                                continue;
                            }
                            o.Code = code;
                            o.Data = await res.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                            // Unity's result: statuses of 400 and up are protocol errors, with the body still delivered.
                            if (code >= 400)
                            {
                                o.Result = Result.ProtocolError;
                                o.Error = "HTTP/1.1 " + code + " " + res.ReasonPhrase;
                            }
                            else o.Result = Result.Success;
                            return o;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                o.Result = Result.ConnectionError;
                o.Error = "Request timeout";
            }
            catch (HttpRequestException e)
            {
                o.Result = Result.ConnectionError;
                o.Error = e.InnerException != null ? "Cannot connect to destination host" : e.Message;
            }
            return o;
        }

        private void Finish(Outcome o)
        {
            responseCode = o.Code;
            result = o.Result;
            error = o.Error;
            if (o.Data != null && downloadHandler != null) downloadHandler.Receive(o.Data);
            m_Operation.Complete();
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            // A request still running is cancelled; its handlers are let go as Unity disposes them.
            if (m_Operation != null && !m_Operation.isDone) m_Cancel?.Cancel();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public partial class DownloadHandler : IDisposable
    {
        private byte[] m_Data;

        /// <summary>
        /// Bytes are always decoded as UTF-8 here, whereas Unity's DownloadHandler takes the
        /// encoding from the response's Content-Type charset when one is given.
        /// </summary>
        public string text { get { return m_Data == null ? "" : Encoding.UTF8.GetString(m_Data); } }
        internal void Receive(byte[] bytes) { m_Data = bytes; }

        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public partial class UploadHandler : IDisposable
    {
        protected byte[] m_Payload;

        public byte[] data { get { return m_Payload; } }
        public string contentType { get; set; }

        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            m_Payload = data;
        }
    }
}
