/*
 * Drives the component end to end through the Harness: playlists over HTTP and from disk, error
 * paths and their logging, pause, unpause and stop from both the component API and the Platform
 * entry points, and the buffered-time properties. PLS playback uses IcyServer so its requests can
 * be inspected, while the other tests use local files. Most checks wait on recorded event strings
 * through Run, while Stop is checked immediately after the call.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;
using Ice = AudioStreamIce.AudioStreamIce;

namespace AudioStreamIce.Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void PlsOverHttpPlaysItsFirstItem()
        {
            using var server = new IcyServer();
            // The custom header must be sent on the playlist request itself, not only on the
            // stream that follows.
            using var h = new Harness(server.Url("/list.pls"), ice => ice.SetCustomRequestHeader("X-Test", "pls"));
            Assert.True(h.Run(() => h.events.Contains("started")));
            // url_final holds the File1 entry the PLS resolved to, not the playlist URL.
            Assert.Equal(server.Url("/stream"), h.ice.url_final);
            Assert.Contains("X-Test: pls", server.requests.FindLast(r => r.StartsWith("GET /list.pls")));
        }

        [Fact]
        public void M3uItemsAreAllRetrievedWithFolderLines()
        {
            string m3u = Path.Combine(Path.GetTempPath(), "items.m3u");
            // The lines are a header, a URL, a folder path, a plain file name and a commented-out
            // entry. The folder line is what brings in fixture files such as chained.ogg.
            File.WriteAllLines(m3u, new[] { "#EXTM3U", "http://127.0.0.1/a", Path.GetDirectoryName(Harness.Data("tone.mp3")), "notes.txt", "#x.mp3" });
            // With retrieveAllPlaylistItems set, the component reports the items and stops with
            // AUDIO_COMPLETE without starting playback.
            using var h = new Harness(m3u, ice => ice.retrieveAllPlaylistItems = true);
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            Assert.DoesNotContain("started", h.events);
            Assert.Equal(5, h.playlist.Length);
            Assert.Equal("http://127.0.0.1/a", h.playlist[0]);
            // Item 1 is tone.mp3 as a full path from the folder, right after the URL.
            Assert.Equal(Harness.Data("tone.mp3"), h.playlist[1]);
            Assert.Contains(Harness.Data("chained.ogg"), h.playlist);
        }

        [Fact]
        public void BadPlaylistsEndInErrorAndLogLevelFilters()
        {
            var console = Console.Out;
            var log = new StringWriter();
            // Console output is captured to check which messages the log level lets through, and
            // the finally block restores it even when an assertion fails.
            Console.SetOut(log);
            try
            {
                using (var h = new Harness("missing.pls"))
                {
                    Assert.Equal("stopped ERROR", h.RunToStop());
                    Assert.StartsWith("Can't read playlist", h.error);
                }
                Assert.Contains("Can't read playlist", log.ToString());
                // At the default level the error message is logged but the verbose EnterPlay trace
                // is not.
                Assert.DoesNotContain("EnterPlay", log.ToString());

                string empty = Path.Combine(Path.GetTempPath(), "empty.m3u");
                // A header-only M3U reads fine but has no items, which gives a parse error rather
                // than a read error.
                File.WriteAllText(empty, "#EXTM3U\n");
                using (var h = new Harness(empty, ice => ice.logLevel = AudioStreamSupport.LogLevel.Verbose))
                {
                    Assert.Equal("stopped ERROR", h.RunToStop());
                    Assert.StartsWith("Can't parse playlist", h.error);
                }
                Assert.Contains("EnterPlay", log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void PauseUnpauseAndStop()
        {
            using var h = new Harness(Harness.Data("tone.mp3"));
            var source = h.go.GetComponent<AudioSource>();
            Assert.True(h.Run(() => h.events.Contains("started")));
            Assert.True(h.ice.IsPlayingOrPaused);

            h.ice.PauseUnpause(true);
            Assert.True(h.Run(() => h.events.Contains("paused True")));
            // Pausing mutes the AudioSource through its volume, and unpausing sets it back to 1.
            Assert.Equal(0f, source.volume);
            Assert.True(h.ice.IsPaused);

            h.ice.PauseUnpause(false);
            Assert.True(h.Run(() => h.events.Contains("paused False")));
            Assert.Equal(1f, source.volume);
            Assert.False(h.ice.IsPaused);

            h.ice.Stop();
            // Stop reports its event synchronously, so the last event is checked without running
            // frames.
            Assert.Equal("stopped USER", h.events[^1]);
            Assert.False(h.ice.IsRunning);
            Assert.False(Platform.IsPlaying);
        }

        [Fact]
        public void PlayFromUrlWhenNotPlayingOnStart()
        {
            using var h = new Harness("nothing-here.mp3", ice => ice.playOnStart = false);
            // With playOnStart off the bad URL is never opened, so nothing is running and no start
            // appears within 0.3 s.
            h.Run(() => false, 0.3);
            Assert.False(h.ice.IsRunning);
            Assert.DoesNotContain("started", h.events);

            h.ice.Play(Harness.Data("first.ogg"));
            Assert.True(h.Run(() => h.events.Contains("started")));
            Assert.Equal("file://" + Harness.Data("first.ogg"), h.ice.url_final);
        }

        [Fact]
        public void PlatformEntriesDrivePlayback()
        {
            using var h = new Harness(Harness.Data("tone.mp3"), ice => ice.playOnStart = false);
            h.Run(() => false, 0.1);
            h.ice.Platform_Played();
            Assert.True(h.Run(() => h.events.Contains("started")));
            Assert.True(Platform.IsPlaying);
            // PlayName carries the URL the component was set up with.
            Assert.Equal(Harness.Data("tone.mp3"), Platform.PlayName);

            h.ice.Platform_Paused();
            Assert.True(h.Run(() => h.events.Contains("paused True")));
            h.ice.Platform_Played();
            Assert.True(h.Run(() => h.events.Contains("paused False")));

            h.ice.Platform_Stopped();
            Assert.Equal("stopped USER", h.events[^1]);
            Assert.False(Platform.IsPlaying);
        }

        [Fact]
        public void BufferedTimeIsTheDecodersBufferedDuration()
        {
            using var h = new Harness(Harness.Data("tone.mp3"));
            Assert.True(h.Run(() => h.events.Contains("started")));
            // decoder is a private field, read by reflection so the public properties can be
            // compared with its PCM buffer.
            var decoder = (DecoderBase)typeof(Ice).GetField("decoder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.ice);
            double before = decoder.outputPCM.BufferedDuration.TotalSeconds;
            // Playback keeps filling and draining the buffer, so BufferedTime is read between two
            // direct readings, and the check allows 0.03 s outside either one.
            float buffered = h.ice.BufferedTime;
            double after = decoder.outputPCM.BufferedDuration.TotalSeconds;
            Assert.True(before > 0.1);
            Assert.InRange(buffered, Math.Min(before, after) - 0.03, Math.Max(before, after) + 0.03);
            // BufferedTimeCap must match the buffer's BufferDuration to three decimals.
            Assert.Equal(decoder.outputPCM.BufferDuration.TotalSeconds, h.ice.BufferedTimeCap, 3);

            // a second of 16-bit stereo samples is a second buffered
            var pcm = new PCMBuffer(1000, 16, 2, 15);
            // 2000 interleaved values over 2 channels are 1000 frames, which the assertion expects
            // to read as one second.
            pcm.AddSamples(new float[2000]);
            Assert.Equal(1, pcm.BufferedDuration.TotalSeconds, 3);
        }
    }
}
