/*
 * Runs the stream player against a local IcyServer through Harness and checks how it ends. The
 * checks cover the server headers it stores, the in-stream title, URL and picture tags, how long
 * it plays, and the headers of its audio request. Further cases check redirects and errors: a path
 * that returns 404, and a port where nothing listens.
 */
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

namespace AudioStreamIce.Tests
{
    public class StreamTests
    {
        [Fact]
        public void IcyStreamPlaysWithServerInfoAndMetadata()
        {
            using var server = new IcyServer();
            using var h = new Harness(server.Url("/stream"), ice => ice.SetCustomRequestHeader("X-Test", "yes"));
            // RunToStop reports how playback stopped; it must be AUDIO_COMPLETE here, not ERROR.
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            Assert.Equal("Test Radio", h.ice.serverInfo["Info"]);
            Assert.Equal("64 kbps", h.ice.serverInfo["Bitrate"]);
            Assert.Equal("Tones", h.ice.serverInfo["Genre"]);
            Assert.Equal("2", h.ice.serverInfo["ice-channels"]);
            Assert.Equal("TestIcy", h.ice.serverInfo["Server"]);
            Assert.Equal("8192", h.ice.serverDebugInfo["icy-metaint"]);
            Assert.StartsWith("Tone ", (string)h.tags["TITLE"]);
            Assert.Equal("radio.test/now", h.tags["STREAMURL"]);
            Assert.Equal(8, ((Texture2D)h.tags["APIC_3"]).width);
            Assert.Equal("Test Radio", Platform.PlayName);
            Assert.InRange(h.AudibleSeconds(), 3.2, 3.9);
            // FindLast picks the latest request for the stream path, which the player used for
            // audio.
            var audioRequest = server.requests.FindLast(r => r.StartsWith("GET /stream"));
            Assert.Contains("X-Test: yes", audioRequest);
            Assert.Contains("Icy-MetaData: 1", audioRequest);
        }

        [Fact]
        public void RedirectPlaysFromTheFinalLocation()
        {
            using var server = new IcyServer();
            using var h = new Harness(server.Url("/redirect"));
            Assert.True(h.Run(() => h.events.Contains("started")));
            // url_final holds the address reached after following the redirect.
            Assert.Equal(server.Url("/stream"), h.ice.url_final);
        }

        [Fact]
        public void ConnectionErrorsEndInOnError()
        {
            using var server = new IcyServer();
            using (var h = new Harness(server.Url("/missing")))
            {
                Assert.Equal("stopped ERROR", h.RunToStop());
                Assert.Contains("404", h.error);
            }

            // Binding to port 0 gets a free port, and stopping at once leaves nothing listening,
            // so connecting there should fail with a network error.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (var h = new Harness($"http://127.0.0.1:{port}/stream"))
            {
                Assert.Equal("stopped ERROR", h.RunToStop());
                Assert.StartsWith("Network error", h.error);
            }
        }
    }
}
