// Stands in for the Unity engine's web requests, handed on to HttpClient in the background.
// When the environment variable STANDIN_WEB_SERVER holds a base such as http://127.0.0.1:8080,
// every request goes there with its path and query kept. Only the members that src/ calls.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class AsyncOperation { public bool isDone => done; internal volatile bool done; }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        public virtual string text => null;
        internal virtual Stream Open() { return Stream.Null; }
        internal virtual void Aborted() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream data = new MemoryStream();
        public override string text => Encoding.UTF8.GetString(data.ToArray());
        internal override Stream Open() { return data; }
    }

    /// <summary>Writes the body to a file; removeFileOnAbort deletes it when the request is aborted.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public bool removeFileOnAbort;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() { return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None); }
        internal override void Aborted() { if (removeFileOnAbort && File.Exists(path)) File.Delete(path); }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly CancellationTokenSource abort = new CancellationTokenSource();
        long received;
        volatile Result state;
        public string url;
        /// <summary>Seconds for the whole request; 0 waits without a limit.</summary>
        public int timeout;
        /// <summary>0 follows no redirect, so a redirect ends the request as a ProtocolError.</summary>
        public int redirectLimit = 32;
        public DownloadHandler downloadHandler;
        public Result result => state;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerBuffer() }; }

        /// <summary>
        /// The stub does not check whether the request was already sent, so a second call starts a
        /// second download, unlike Unity, which throws InvalidOperationException when
        /// SendWebRequest is called again on the same request.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () => { try { state = await Send(); } catch (Exception) { state = Result.ConnectionError; if (abort.IsCancellationRequested) downloadHandler.Aborted(); } finally { operation.done = true; } });
            return operation;
        }

        async Task<Result> Send()
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(abort.Token);
            if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            using var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
            if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
            using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            string server = Environment.GetEnvironmentVariable("STANDIN_WEB_SERVER");
            string address = string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
            using HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            using (Stream body = await response.Content.ReadAsStreamAsync(limit.Token))
            using (Stream target = downloadHandler.Open())
            {
                var buffer = new byte[81920]; int read;
                while ((read = await body.ReadAsync(buffer, limit.Token)) > 0) { await target.WriteAsync(buffer.AsMemory(0, read), limit.Token); Interlocked.Add(ref received, read); }
            }
            return response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
        }

        public void Abort() { abort.Cancel(); }
        /// <summary>
        /// Dispose here only cancels the transfer and leaves the download handler as it is, whereas
        /// Unity also disposes the download handler by default when the request is disposed.
        /// </summary>
        public void Dispose() { Abort(); }
    }
}
