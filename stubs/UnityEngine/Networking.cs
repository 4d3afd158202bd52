// Stand-in for the Unity engine's UnityWebRequest: not Unity, but real HTTP with HttpClient in the background.
// When the environment variable UNITY_WEB_HOST is set (e.g. http://127.0.0.1:8765), every request goes to
// that scheme, host and port, keeping its own path and query.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public const string kHttpVerbHEAD = "HEAD";
        private static HttpClient client = new HttpClient();
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private HttpResponseMessage response;
        private long length;

        public string url;
        public string method = "GET";
        public DownloadHandler downloadHandler;
        public bool isDone { get; private set; }
        /// <summary>
        /// 0 when no answer came.
        /// </summary>
        public long responseCode { get; private set; }
        /// <summary>
        /// Left null on an HTTP error status, unlike Unity, which sets error then too. Here only a
        /// failed or aborted send sets it.
        /// </summary>
        public string error { get; private set; }
        public ulong downloadedBytes { get; private set; }
        public bool isHttpError { get { return responseCode >= 400; } }
        public bool isNetworkError { get { return error != null; } }
        public float downloadProgress { get { return isDone ? 1f : length > 0 ? (float)downloadedBytes / length : 0f; } }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Returns nothing, unlike Unity, which returns an operation to yield on. Callers here poll
        /// isDone.
        /// </summary>
        public void SendWebRequest()
        {
            Task.Run(Send);
        }
        private async Task Send()
        {
            try
            {
                Uri uri = new Uri(url);
                string host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
                if (!string.IsNullOrEmpty(host)) uri = new Uri(new Uri(host), uri.PathAndQuery);
                response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), uri), HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                responseCode = (long)response.StatusCode;
                length = response.Content.Headers.ContentLength ?? 0;
                if (downloadHandler != null)
                {
                    Stream body = await response.Content.ReadAsStreamAsync(cancel.Token);
                    byte[] buffer = new byte[8192];
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        downloadHandler.stream.Write(buffer, 0, read);
                        downloadedBytes += (ulong)read;
                    }
                }
            }
            catch (Exception e)
            {
                error = cancel.IsCancellationRequested ? "Request aborted" : e.Message;
            }
            if (downloadHandler != null) downloadHandler.stream.Dispose();
            isDone = true;
        }

        /// <summary>
        /// A response or content header; null before the headers came.
        /// </summary>
        public string GetResponseHeader(string name)
        {
            if (response != null && (response.Headers.TryGetValues(name, out var values) || response.Content.Headers.TryGetValues(name, out values)))
                return string.Join(", ", values);
            return null;
        }
        public void Abort()
        {
            cancel.Cancel();
        }
    }

    public class DownloadHandler
    {
        internal Stream stream;
        public string text { get { return stream is MemoryStream memory ? Encoding.UTF8.GetString(memory.ToArray()) : null; } }
    }
    public class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { stream = new MemoryStream(); }
    }
    /// <summary>
    /// Writes the body to the file as it comes, creating its folder.
    /// </summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        public DownloadHandlerFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            stream = File.Create(path);
        }
    }
}
