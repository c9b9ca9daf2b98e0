/*
 * Serves fixed HTTP/1.0 responses from a loopback TcpListener, handling each connection on its own
 * task. A request is read byte by byte up to the blank line, stored in requests so tests can check
 * the headers sent, and routed by the path in its request line. The stream route inserts Metadata
 * blocks into the MP3 fixture after every metaint bytes. The blocks alternate between a title with
 * a logo URL and a bare StreamUrl, so clients see both tag changes and cover fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AudioStreamIce.Tests
{
    /// <summary>
    /// A small ICY server on 127.0.0.1 for the tests: /stream serves the MP3 fixture with metadata
    /// blocks every metaint bytes, /redirect redirects to it, /list.pls lists it, /logo.png is the cover, anything else is 404.
    /// </summary>
    sealed class IcyServer : IDisposable
    {
        public const int metaint = 8192;
        /// <summary>
        /// Port 0 lets the operating system choose a free port, and Url reads back the one it
        /// picked.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> requests = new List<string>();
        public string Url(string path) => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";

        public IcyServer()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Serving is not awaited, so a long stream does not hold up accepting the next
                    // connection, such as the logo fetch.
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var net = client.GetStream())
            {
                var request = new StringBuilder();
                while (!request.ToString().EndsWith("\r\n\r\n"))
                    request.Append((char)net.ReadByte());
                // Serve tasks run concurrently, so the shared list is locked.
                lock (requests) requests.Add(request.ToString());
                // The path is the second space-separated token of the request line, e.g. /stream
                // from "GET /stream ...".
                string path = request.ToString().Split(' ')[1];
                try
                {
                    if (path == "/stream")
                    {
                        Write(net, "HTTP/1.0 200 OK\r\nContent-Type: audio/mpeg\r\nServer: TestIcy\r\nicy-name: Test Radio\r\nicy-br: 64\r\n" +
                            "icy-genre: Tones\r\nicy-url: http://radio.test\r\nicy-description: Sine waves\r\n" +
                            $"ice-audio-info: ice-samplerate=44100;ice-channels=2\r\nicy-metaint: {metaint}\r\n\r\n");
                        var audio = File.ReadAllBytes(Harness.Data("tone.mp3"));
                        // A metadata block follows every chunk, including the last partial one.
                        // Even-numbered blocks carry the title 'Tone N' and the logo URL, and odd
                        // ones carry only StreamUrl.
                        for (int i = 0, block = 0; i < audio.Length; i += metaint, block++)
                        {
                            net.Write(audio, i, Math.Min(metaint, audio.Length - i));
                            net.Write(Metadata(block % 2 == 0 ? "StreamTitle='Tone " + block + "';StreamUrl='" + Url("/logo.png") + "';" : "StreamUrl='radio.test/now';"));
                        }
                    }
                    else if (path == "/redirect")
                        Write(net, "HTTP/1.0 302 Found\r\nLocation: /stream\r\n\r\n");
                    else if (path == "/list.pls")
                        Write(net, $"HTTP/1.0 200 OK\r\nContent-Type: audio/x-scpls\r\n\r\n[playlist]\n      \nFile1={Url("/stream")}\nFile2=http://127.0.0.1/other\n");
                    else if (path == "/logo.png")
                    {
                        var png = File.ReadAllBytes(Harness.Data("cover.png"));
                        Write(net, $"HTTP/1.0 200 OK\r\nContent-Type: image/png\r\nContent-Length: {png.Length}\r\n\r\n");
                        net.Write(png);
                    }
                    else
                        Write(net, "HTTP/1.0 404 Not Found\r\nContent-Length: 0\r\n\r\n");
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        static void Write(Stream net, string text) => net.Write(Encoding.ASCII.GetBytes(text));

        /// <summary>An ICY metadata block: its length in 16-byte units, then the Latin-1 text, zero-padded.</summary>
        public static byte[] Metadata(string text)
        {
            var bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(text);
            // Rounds up to whole 16-byte units. For example, 27 bytes of text give 2 units: 1
            // length byte, 27 text bytes and 5 zeros. Empty text gives the single byte 0. The
            // length must fit in one byte, so text is limited to 255 units (4080 bytes).
            int blocks = (bytes.Length + 15) / 16;
            return new[] { (byte)blocks }.Concat(bytes).Concat(new byte[blocks * 16 - bytes.Length]).ToArray();
        }

        public void Dispose() => listener.Stop();
    }
}
