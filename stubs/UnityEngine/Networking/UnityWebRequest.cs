// Stand-in for Unity's UnityWebRequest: a real transfer of file:// and http(s) URLs on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public const string kHttpVerbGET = "GET";

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method = kHttpVerbGET;
        public DownloadHandler downloadHandler;
        /// <summary>Seconds before the request gives up; 0 waits forever.</summary>
        public int timeout;
        public bool disposeDownloadHandlerOnDispose = true;

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile Result state = Result.InProgress;
        volatile bool done, aborted;
        volatile string errorText;
        long code, received, length = -1;

        public UnityWebRequest() { }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public Result result => state;
        public bool isDone => done;
        public bool isNetworkError => state == Result.ConnectionError || state == Result.DataProcessingError;
        public bool isHttpError => state == Result.ProtocolError;
        public string error => errorText;
        public long responseCode => Interlocked.Read(ref code);
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        /// <summary>0..1 of the announced length; 1 once done; -1 without a download handler.</summary>
        public float downloadProgress
        {
            get
            {
                if (downloadHandler == null) return -1f;
                if (done) return 1f;
                long len = Interlocked.Read(ref length);
                return len > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref received) / len) : 0f;
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            return headers.TryGetValue(name, out var v) ? v : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(() => Transfer(cancel.Token));
            return operation;
        }

        public void Abort()
        {
            if (done || operation == null) return;
            aborted = true;
            cancel.Cancel();
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose && downloadHandler != null) downloadHandler.Dispose();
        }

        // ---- transfer (background thread) -----------------------------------------------------

        sealed class HandlerFailure : Exception
        {
            public HandlerFailure(Exception inner) : base(inner.Message, inner) { }
        }

        void Transfer(CancellationToken token)
        {
            var r = Result.Success;
            string err = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile) ReadFile(uri.LocalPath, token);
                else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    string status = Http(uri, token);
                    if (responseCode >= 400)
                    {
                        r = Result.ProtocolError;
                        err = status;
                    }
                }
                else
                {
                    r = Result.ConnectionError;
                    err = "Unsupported Protocol";
                }
            }
            catch (OperationCanceledException)
            {
                r = Result.ConnectionError;
                err = aborted ? "Request aborted" : "Request timeout";
            }
            catch (HandlerFailure e)
            {
                r = Result.DataProcessingError;
                err = "Data Processing Error: " + e.Message;
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                r = Result.ConnectionError;
                err = "Cannot connect to destination host (" + e.Message + ")";
            }
            catch (Exception e)
            {
                r = Result.ConnectionError;
                err = e.InnerException != null && !e.Message.Contains(e.InnerException.Message) ? e.Message + " (" + e.InnerException.Message + ")" : e.Message;
            }
            if (downloadHandler != null)
            {
                try
                {
                    downloadHandler.Finish(r == Result.Success);
                }
                catch (Exception e)
                {
                    if (r == Result.Success)
                    {
                        r = Result.DataProcessingError;
                        err = "Data Processing Error: " + e.Message;
                    }
                }
            }
            errorText = err;
            state = r;
            done = true;
            operation.Complete();
        }

        void ReadFile(string path, CancellationToken token)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Interlocked.Exchange(ref code, 200);
                Pump(fs, fs.Length, token);
            }
        }

        string Http(Uri uri, CancellationToken token)
        {
            using (var req = new HttpRequestMessage(new HttpMethod(method), uri))
            {
                foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using (var resp = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
                {
                    Interlocked.Exchange(ref code, (long)resp.StatusCode);
                    using (var body = resp.Content.ReadAsStream(token))
                        Pump(body, resp.Content.Headers.ContentLength ?? -1, token);
                    return "HTTP/" + resp.Version.ToString(2) + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
            }
        }

        void Pump(Stream source, long contentLength, CancellationToken token)
        {
            Interlocked.Exchange(ref length, contentLength);
            if (downloadHandler != null) Handle(() => downloadHandler.Begin(contentLength));
            var buffer = new byte[64 * 1024];
            int n;
            while ((n = source.ReadAsync(buffer, 0, buffer.Length, token).GetAwaiter().GetResult()) > 0)
            {
                token.ThrowIfCancellationRequested();
                if (downloadHandler != null) Handle(() => downloadHandler.Receive(buffer, n));
                Interlocked.Add(ref received, n);
                if (contentLength > 0) operation.SetProgress(Mathf.Clamp01((float)Interlocked.Read(ref received) / contentLength));
            }
        }

        static void Handle(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                throw new HandlerFailure(e);
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        internal void Complete()
        {
            MarkDone();
        }
    }
}
