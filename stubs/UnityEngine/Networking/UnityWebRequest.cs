// Stand-in for Unity's UnityWebRequest: a real GET of file:// and http(s) URLs on a background thread.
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
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public DownloadHandler downloadHandler;
        /// <summary>Seconds before the request gives up; 0 waits forever.</summary>
        public int timeout;

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile bool httpError;
        volatile string errorText;
        long received, length = -1;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerBuffer() };

        public bool isNetworkError => errorText != null && !httpError;
        public bool isHttpError => httpError;
        public string error => errorText;

        /// <summary>0..1 of the announced length; 1 once done; -1 without a download handler.</summary>
        public float downloadProgress
        {
            get
            {
                if (downloadHandler == null) return -1f;
                if (operation != null && operation.isDone) return 1f;
                long len = Interlocked.Read(ref length);
                return len > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref received) / len) : 0f;
            }
        }

        /// <summary>
        /// Headers are stored here without any check, and one the request refuses later, such as a
        /// content header, is dropped silently. Unity checks the name and value in SetRequestHeader
        /// and throws on an invalid one.
        /// </summary>
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Transfer);
            return operation;
        }

        /// <summary>Aborts a transfer still running and disposes the download handler.</summary>
        public void Dispose()
        {
            if (operation != null && !operation.isDone) cancel.Cancel();
            downloadHandler?.Dispose();
        }

        // Runs on a background thread.
        void Transfer()
        {
            string err = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                    using (var fs = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        Pump(fs, fs.Length);
                else if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    err = Http(uri);
                else
                    err = "Unsupported Protocol";
            }
            catch (OperationCanceledException)
            {
                err = "Request timeout";
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                err = "Cannot connect to destination host (" + e.Message + ")";
            }
            catch (Exception e)
            {
                err = e.InnerException != null && !e.Message.Contains(e.InnerException.Message) ? e.Message + " (" + e.InnerException.Message + ")" : e.Message;
            }
            try
            {
                downloadHandler?.Finish(err == null);
            }
            catch (Exception e)
            {
                err = err ?? "Data Processing Error: " + e.Message;
            }
            errorText = err;
            // The operation is marked done here on the background thread as soon as the transfer
            // ends. Unity updates a request's operation on the main thread.
            operation.MarkDone();
        }

        /// <summary>The GET; returns the status line for an HTTP error status, else null.</summary>
        string Http(Uri uri)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using (var resp = client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel.Token).GetAwaiter().GetResult())
                {
                    using (var body = resp.Content.ReadAsStream(cancel.Token))
                        Pump(body, resp.Content.Headers.ContentLength ?? -1);
                    if ((int)resp.StatusCode < 400) return null;
                    httpError = true;
                    return "HTTP/" + resp.Version.ToString(2) + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
            }
        }

        void Pump(Stream source, long contentLength)
        {
            Interlocked.Exchange(ref length, contentLength);
            downloadHandler?.Begin();
            var buffer = new byte[64 * 1024];
            int n;
            while ((n = source.ReadAsync(buffer, 0, buffer.Length, cancel.Token).GetAwaiter().GetResult()) > 0)
            {
                cancel.Token.ThrowIfCancellationRequested();
                downloadHandler?.Receive(buffer, n);
                Interlocked.Add(ref received, n);
            }
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }
}
