// Stand-in for the Unity engine's UnityWebRequest (UnityEngine.Networking), over HttpClient; file:// addresses read the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : YieldInstruction { }

    /// <summary>
    /// Not disposable here, unlike Unity's UnityWebRequest, which keeps native memory until Dispose
    /// is called.
    /// </summary>
    public class UnityWebRequest
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }

        volatile bool done;
        long received, expected = -1;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task sending;
        Dictionary<string, string> headers;

        public bool isDone => done;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public float downloadProgress
        {
            get
            {
                if (done) return 1;
                long total = Interlocked.Read(ref expected);
                return total > 0 ? (float)Interlocked.Read(ref received) / total : 0;
            }
        }

        public UnityWebRequest(string url) { this.url = url; }

        /// <summary>
        /// Sending again starts a second transfer here, where Unity throws. The operation returned
        /// holds no request, progress or completed event, unlike Unity's, so callers can only poll
        /// isDone.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            sending = Task.Run(Send);
            return new UnityWebRequestAsyncOperation();
        }

        public void Abort()
        {
            if (done) return;
            cancel.Cancel();
            // The transfer has stopped and its file is closed once Abort returns
            sending?.Wait(TimeSpan.FromSeconds(5));
        }

        public string GetResponseHeader(string name) => headers != null && headers.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => headers;

        async Task Send()
        {
            try
            {
                if (string.IsNullOrEmpty(url)) throw new HttpRequestException("Cannot connect to destination host");
                Uri uri = new Uri(url);
                if (uri.IsFile) SendFile(uri.LocalPath);
                else
                {
                    using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), uri);
                    using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    responseCode = (long)response.StatusCode;
                    headers = response.Headers.Concat(response.Content.Headers)
                        .ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                    Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
                    if (method != kHttpVerbHEAD)
                        using (Stream body = await response.Content.ReadAsStreamAsync(cancel.Token))
                        using (cancel.Token.Register(body.Dispose))
                            Receive(body);
                    Finish(responseCode >= 400 ? Result.ProtocolError : Result.Success, responseCode >= 400 ? "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase : null);
                }
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, cancel.IsCancellationRequested ? "Request aborted" : e is HttpRequestException || e is UriFormatException ? "Cannot connect to destination host" : e.Message);
            }
        }

        void SendFile(string path)
        {
            if (!File.Exists(path) || !CanRead(path))
            {
                responseCode = 404;
                Finish(Result.ProtocolError, "HTTP/1.1 404 Not Found");
                return;
            }
            responseCode = 200;
            using (FileStream fs = File.OpenRead(path))
            {
                Interlocked.Exchange(ref expected, fs.Length);
                Receive(fs);
            }
            Finish(Result.Success, null);
        }

        static bool CanRead(string path)
        {
            try { File.OpenRead(path).Dispose(); return true; }
            catch (Exception) { return false; }
        }

        void Receive(Stream body)
        {
            downloadHandler?.Begin();
            try
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    downloadHandler?.Write(buffer, n);
                    Interlocked.Add(ref received, n);
                }
            }
            finally
            {
                downloadHandler?.End();
            }
        }

        void Finish(Result r, string err)
        {
            result = r;
            error = err;
            if (r == Result.ConnectionError) responseCode = 0;
            done = true;
        }
    }

    public abstract class DownloadHandler
    {
        public virtual byte[] data => null;
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
        internal virtual void Begin() { }
        internal abstract void Write(byte[] buffer, int count);
        internal virtual void End() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        public override byte[] data => buffer.ToArray();
        internal override void Write(byte[] bytes, int count) => buffer.Write(bytes, 0, count);
    }

    // Streams to the file, creating its folder
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public DownloadHandlerFile(string path) { this.path = path; }

        internal override void Begin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            file = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        internal override void Write(byte[] bytes, int count) => file.Write(bytes, 0, count);
        internal override void End() => file?.Dispose();
    }

    /// <summary>
    /// Derives from the buffer handler here, unlike Unity's. Each read of texture decodes a new
    /// Texture2D from the bytes, instead of giving back the one texture that was decoded.
    /// </summary>
    public class DownloadHandlerTexture : DownloadHandlerBuffer
    {
        public Texture2D texture
        {
            get
            {
                Texture2D t = new Texture2D(0, 0);
                return t.LoadImage(data) ? t : null;
            }
        }
    }
}
