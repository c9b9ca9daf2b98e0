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
            Assert.Equal("started", h.events[0]);
            Assert.Equal(Ice.AUDIO_FORMAT.MPEG, h.ice.resolved_audioFormat);
            Assert.Equal("Tone Band", h.tags["ARTIST"]);
            Assert.Equal("Tone Album", h.tags["ALBUM"]);
            Assert.Equal("Tone Title", h.tags["TITLE"]);
            Assert.Equal(8, ((Texture2D)h.tags["APIC_0"]).width);
            Assert.InRange(h.AudibleSeconds(), 3.2, 3.9);
            Assert.Equal("Tone Title", Platform.TrackTitle);
            Assert.Equal("Tone Band", Platform.TrackArtist);
            Assert.StartsWith(Application.persistentDataPath, Platform.TrackImage);
            Assert.True(new Texture2D(2, 2).LoadImage(File.ReadAllBytes(Platform.TrackImage)));
        }
    }
}
