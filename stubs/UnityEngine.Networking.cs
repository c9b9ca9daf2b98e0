// Stand-in for UnityEngine.Networking, part of the Unity engine, which is not here: web requests
// over HttpClient (http, https) and from disk (file://), the body handed to the download handler
// as it arrives, on a thread of the request's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class CertificateHandler : IDisposable
    {
        /// <summary>
        /// This is never called here. Unity asks it when it is set as a request's
        /// certificateHandler, but this class has no such property, so a subclass's answer has no
        /// effect.
        /// </summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) { return false; }
        public void Dispose() { }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] preallocatedBuffer;
        private readonly MemoryStream kept;

        protected DownloadHandler(bool keepData = false)
        {
            kept = keepData ? new MemoryStream() : null;
        }

        public byte[] data => kept?.ToArray();
        public string text => kept == null ? null : Encoding.UTF8.GetString(kept.ToArray());

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            kept?.Write(data, 0, dataLength);
            return true;
        }

        protected virtual void CompleteContent() { }

        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }

        internal bool Receive(byte[] buffer, int length) { return ReceiveData(buffer, length); }
        internal void Complete() { CompleteContent(); }
        internal void ContentLength(ulong length) { ReceiveContentLengthHeader(length); }

        public virtual void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() : base(true) { }
    }

    public class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer) { this.preallocatedBuffer = preallocatedBuffer; }
    }

    public class DownloadHandlerTexture : DownloadHandlerBuffer
    {
        public Texture2D texture
        {
            get
            {
                var t = new Texture2D(2, 2);
                return t.LoadImage(data) ? t : null;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            return (www.downloadHandler as DownloadHandlerTexture)?.texture;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        private static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private readonly CancellationTokenSource abort = new CancellationTokenSource();
        private volatile Dictionary<string, string> responseHeaders;
        private volatile bool done;

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone => done;

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        /// <summary>
        /// Null until the response headers have arrived.
        /// </summary>
        public Dictionary<string, string> GetResponseHeaders()
        {
            return responseHeaders;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Each call starts a new run on a thread-pool thread, so the handler's ReceiveData,
            // CompleteContent and content-length callbacks run off the main thread, where Unity
            // calls them on the main thread. A second call sends again, where Unity throws.
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        public void Abort()
        {
            abort.Cancel();
        }

        public void Dispose()
        {
            Abort();
            if (disposeDownloadHandlerOnDispose)
                downloadHandler?.Dispose();
        }

        private async Task Run()
        {
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    using (var file = File.OpenRead(Uri.UnescapeDataString(url.Substring("file://".Length))))
                    {
                        responseCode = 200;
                        await Body(file, file.Length);
                    }
                    return;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var header in requestHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, abort.Token))
                {
                    responseCode = (int)response.StatusCode;
                    if (responseCode >= 400)
                    {
                        error = string.Format("HTTP/1.1 {0} {1}", responseCode, response.ReasonPhrase);
                        isHttpError = true;
                    }
                    // the headers' text form keeps each value as sent ("Server: Icecast 2.4.4")
                    responseHeaders = (response.Headers.ToString() + response.Content.Headers)
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split(new[] { ": " }, 2, StringSplitOptions.None))
                        .ToDictionary(h => h[0], h => h.Length > 1 ? h[1] : string.Empty, StringComparer.OrdinalIgnoreCase);
                    using (var body = await response.Content.ReadAsStreamAsync())
                        await Body(body, response.Content.Headers.ContentLength);
                }
            }
            catch (Exception e)
            {
                if (abort.IsCancellationRequested)
                    error = "Request aborted";
                else
                {
                    error = e.GetBaseException().Message;
                    isNetworkError = true;
                }
            }
            finally
            {
                done = true;
            }
        }

        // hands the body to the download handler chunk by chunk as it arrives
        private async Task Body(Stream body, long? contentLength)
        {
            var handler = downloadHandler;
            if (handler == null) return;
            if (contentLength.HasValue)
                handler.ContentLength((ulong)contentLength.Value);
            var buffer = handler.preallocatedBuffer ?? new byte[64 * 1024];
            int n;
            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, abort.Token)) > 0)
            {
                // Unity treats false from ReceiveData as an abort of the request. Here reading
                // simply stops, CompleteContent is not called and error stays null.
                if (abort.IsCancellationRequested || !handler.Receive(buffer, n))
                    return;
            }
            handler.Complete();
        }
    }
}
