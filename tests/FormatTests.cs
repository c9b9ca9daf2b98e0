/*
 * Plays fixture files end to end through the Harness and checks which decoder the component
 * settles on. It also checks the tags it reports, the now-playing values it hands to Platform, and
 * how much audible sound reaches the WAV output. Each test runs frames until OnPlaybackStopped and
 * compares the reason text, so a stall shows up as a null reason rather than a hang. Audible time
 * is checked as a range because AudibleSeconds counts only whole 1024-frame blocks above a peak
 * threshold, so quiet edges and a trailing partial block drop out.
 */
using System.IO;
using UnityEngine;
using Xunit;
using Ice = AudioStreamIce.AudioStreamIce;

namespace AudioStreamIce.Tests
{
    public class FormatTests
    {
        [Fact]
        public void Mp3FilePlaysToItsEndWithTags()
        {
            using var h = new Harness(Harness.Data("tone.mp3"));
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            // Playback must report its start before anything else lands in the event list.
            Assert.Equal("started", h.events[0]);
            Assert.Equal(Ice.AUDIO_FORMAT.MPEG, h.ice.resolved_audioFormat);
            Assert.Equal("Tone Band", h.tags["ARTIST"]);
            Assert.Equal("Tone Album", h.tags["ALBUM"]);
            Assert.Equal("Tone Title", h.tags["TITLE"]);
            // The cover arrives as a Texture2D under a picture key rather than as raw bytes, and
            // the test expects it to be 8 pixels wide.
            Assert.Equal(8, ((Texture2D)h.tags["APIC_0"]).width);
            // The expected length is a range: with the 1000 peak threshold, quiet blocks at the
            // edges of the tone are not counted.
            Assert.InRange(h.AudibleSeconds(), 3.2, 3.9);
            Assert.Equal("Tone Title", Platform.TrackTitle);
            Assert.Equal("Tone Band", Platform.TrackArtist);
            // The cover handed to Platform is a file path under persistentDataPath, which Harness
            // points at a temp folder, and the file must hold bytes that LoadImage accepts.
            Assert.StartsWith(Application.persistentDataPath, Platform.TrackImage);
            Assert.True(new Texture2D(2, 2).LoadImage(File.ReadAllBytes(Platform.TrackImage)));
        }
    

        [Fact]
        public void VorbisFilePlaysWithCommentsAndCover()
        {
            using var h = new Harness(Harness.Data("first.ogg"));
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            Assert.Equal(Ice.AUDIO_FORMAT.OGGVORBIS, h.ice.resolved_audioFormat);
            Assert.Equal("Vorbis Band", h.tags["ARTIST"]);
            Assert.Equal("Vorbis Album", h.tags["ALBUM"]);
            Assert.Equal("First", h.tags["TITLE"]);
            Assert.Equal(8, ((Texture2D)h.tags["APIC_3"]).height);
            Assert.InRange(h.AudibleSeconds(), 1.3, 1.8);
        }

        [Fact]
        public void ChainedVorbisPlaysEveryTrack()
        {
            using var h = new Harness(Harness.Data("chained.ogg"));
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            // Tags are stored by key in the Harness dictionary, so the second track's title
            // replaces the first, and the audible range spans both tracks together.
            Assert.Equal("Second", h.tags["TITLE"]);
            Assert.InRange(h.AudibleSeconds(), 2.8, 3.3);

            // a track's position holds when the read part of the buffer is cut off
            var stream = new DecoderStream(AudioStreamSupport.LogLevel.Error);
            stream.Write(new byte[100], 0, 100);
            Assert.Equal(50, stream.Read(new byte[50], 0, 50));
            // Trace: 50 of 100 bytes are read and then a new track starts. Reading 10 more bytes
            // gives Position 10, counted from the track start rather than 60.
            stream.VorbisNewTrack();
            Assert.Equal(10, stream.Read(new byte[10], 0, 10));
            stream.Write(new byte[stream.decoderStreamBufferCutoff], 0, stream.decoderStreamBufferCutoff);
            // Position must still be 10 after the large write, not shifted by the bytes that were
            // cut.
            Assert.Equal(10, stream.Position);
        }

        [Fact]
        public void PictureBlockCutShortGivesNoCover()
        {
            using var h = new Harness(Harness.Data("short-picture.ogg"));
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            Assert.Equal("Short Picture", h.tags["TITLE"]);
            // A truncated picture block must be skipped without losing the title or the audio
            // around it.
            Assert.DoesNotContain("APIC_3", h.tags.Keys);
            Assert.InRange(h.AudibleSeconds(), 1.3, 1.8);
        }

        [Fact]
        public void OpusFilePlaysWithTagsAndVendor()
        {
            using var h = new Harness(Harness.Data("tone.opus"));
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            Assert.Equal(Ice.AUDIO_FORMAT.OGGOPUS, h.ice.resolved_audioFormat);
            // The Opus vendor text is reported under COMMENT, so only its prefix is checked.
            Assert.StartsWith("libopus", (string)h.tags["COMMENT"]);
            Assert.Equal("Opus Band", h.tags["ARTIST"]);
            Assert.Equal("Opus Title", h.tags["TITLE"]);
            Assert.Equal("Opus Title", Platform.TrackTitle);
            Assert.InRange(h.AudibleSeconds(), 1.3, 1.8);
        }

        [Fact]
        public void AutodetectFallsBackToTheNextDecoder()
        {
            string ogg = Path.Combine(Path.GetTempPath(), "mp3-named.ogg");
            // The copy keeps MP3 bytes under an .ogg name, and overwrite is on so repeated runs
            // reuse the same temp file.
            File.Copy(Harness.Data("tone.mp3"), ogg, true);
            using var h = new Harness(ogg);
            Assert.Equal("stopped AUDIO_COMPLETE", h.RunToStop());
            // Autodetection must not go by the extension: the decoder picked for .ogg fails on
            // these bytes and MPEG is the one that resolves.
            Assert.Equal(Ice.AUDIO_FORMAT.MPEG, h.ice.resolved_audioFormat);
        }

        [Fact]
        public void FixedFormatTriesOnlyItsDecoder()
        {
            using var h = new Harness(Harness.Data("tone.mp3"), ice => ice.audioFormat = Ice.AUDIO_FORMAT.OGGVORBIS);
            Assert.Equal("stopped ERROR", h.RunToStop());
            Assert.Contains("Vorbis", h.error);
            // With a fixed format nothing resolves, so resolved_audioFormat stays null instead of
            // falling back to MPEG.
            Assert.Null(h.ice.resolved_audioFormat);
        }

        [Fact]
        public void FileThatIsNoAudioEndsInError()
        {
            string text = Path.Combine(Path.GetTempPath(), "no-audio.mp3");
            // 50000 'x' characters under an .mp3 name give the decoders plenty of non-audio bytes
            // to reject.
            File.WriteAllText(text, new string('x', 50000));
            using var h = new Harness(text);
            Assert.Equal("stopped ERROR", h.RunToStop());
            // Failure must come before any start event, and OnError must carry a message.
            Assert.DoesNotContain("started", h.events);
            Assert.False(string.IsNullOrEmpty(h.error));
        }
    }
}
