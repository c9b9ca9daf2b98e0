// Stand-in for the AudioStreamSupport support library, which no registry serves: a small working
// replacement holding only the members that the component calls (logging, the PCM queue, the
// component's UnityEvent types, file-name hashing, encoding guessing and redirect resolution).
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using UnityEngine.Events;

namespace AudioStreamSupport
{
    /// <summary>
    /// Log levels from the least detail (Error) to the most (Verbose).
    /// </summary>
    public enum LogLevel
    {
        Error = 0,
        Warning = 1,
        WARNING = Warning,
        INFO = 2,
        Debug = 3,
        DEBUG = Debug,
        Verbose = 4
    }

    public static class Log
    {
        /// <summary>
        /// Writes the formatted line through UnityEngine.Debug when the requested level is at or below the current one; errors always pass.
        /// </summary>
        public static void LOG(LogLevel requestedLogLevel, LogLevel currentLogLevel, string gameObjectName, string format, params object[] args)
        {
            if (requestedLogLevel > currentLogLevel)
                return;

            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            if (!string.IsNullOrEmpty(gameObjectName))
                text = string.Format("[{0}] {1}", gameObjectName, text);

            if (requestedLogLevel == LogLevel.Error)
                UnityEngine.Debug.LogError(text);
            else if (requestedLogLevel == LogLevel.Warning)
                UnityEngine.Debug.LogWarning(text);
            else
                UnityEngine.Debug.Log(text);
        }
    }

    /// <summary>
    /// Growing ring buffer of floats shared between the decoder thread and the audio thread.
    /// </summary>
    public class ThreadSafeQueueFloat
    {
        private float[] ring = new float[4096];
        private int head, count;
        private readonly object sync = new object();

        public int Count { get { lock (sync) return count; } }

        public int Write(float[] data)
        {
            lock (sync)
            {
                if (count + data.Length > ring.Length)
                {
                    var bigger = new float[Math.Max(ring.Length * 2, count + data.Length)];
                    Copy(bigger, count);
                    ring = bigger;
                    head = 0;
                }
                int tail = (head + count) % ring.Length;
                int first = Math.Min(data.Length, ring.Length - tail);
                Array.Copy(data, 0, ring, tail, first);
                Array.Copy(data, first, ring, 0, data.Length - first);
                count += data.Length;
                return data.Length;
            }
        }

        public int Read(float[] data)
        {
            lock (sync)
            {
                int n = Math.Min(data.Length, count);
                Copy(data, n);
                head = (head + n) % ring.Length;
                count -= n;
                return n;
            }
        }

        public void Reset()
        {
            lock (sync)
                head = count = 0;
        }

        // copies the n oldest samples to the start of target
        private void Copy(float[] target, int n)
        {
            int first = Math.Min(n, ring.Length - head);
            Array.Copy(ring, head, target, 0, first);
            Array.Copy(ring, 0, target, first, n - first);
        }
    }

    [Serializable] public class EventWithStringParameter : UnityEvent<string> { }
    [Serializable] public class EventWithStringBoolParameter : UnityEvent<string, bool> { }
    [Serializable] public class EventWithStringStringParameter : UnityEvent<string, string> { }
    [Serializable] public class EventWithStringStringObjectParameter : UnityEvent<string, string, object> { }
    [Serializable] public class EventWithStringStringArrayParameter : UnityEvent<string, string[]> { }

    public static class StringHelper
    {
        /// <summary>
        /// MD5 of the text in base64, with the characters that a file name can't hold replaced.
        /// </summary>
        public static string EscapedBase64Hash(string text)
        {
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)))
                    .TrimEnd('=').Replace('/', '_').Replace('+', '-');
        }
    }

    public static class EncodingExtensions
    {
        /// <summary>
        /// UTF-8 when the bytes are valid UTF-8, else Latin-1; text is set to the bytes decoded with it.
        /// </summary>
        public static Encoding GuessEncoding(this byte[] bytes, ref string text)
        {
            Encoding encoding = new UTF8Encoding(false, true);
            try
            {
                text = encoding.GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                encoding = Encoding.GetEncoding("iso-8859-1");
                text = encoding.GetString(bytes);
            }
            return encoding;
        }
    }

    public static class UWR
    {
        const int maxRedirects = 10;

        /// <summary>
        /// Follows HTTP(S) redirects and returns the final url; on a failed request the url reached so far with the error.
        /// </summary>
        public static (string, string) TryToResolveUrl(string url)
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return (url, null);

            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) })
            {
                for (int hop = 0; hop < maxRedirects; hop++)
                {
                    try
                    {
                        using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                        {
                            int code = (int)response.StatusCode;
                            if (code < 300 || code >= 400 || response.Headers.Location == null)
                                return (url, null);
                            url = new Uri(new Uri(url), response.Headers.Location).AbsoluteUri;
                        }
                    }
                    catch (Exception e)
                    {
                        return (url, e.GetBaseException().Message);
                    }
                }
            }
            return (url, "Too many redirects");
        }
    }
}
