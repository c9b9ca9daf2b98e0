/*
 * Feeds hand-built byte streams through a ByteStreamDownloadHandler subclass and checks what
 * reaches the DecoderStream and what is reported as tags and texture URLs. With a metaint, the ICY
 * metadata blocks that follow every metaint audio bytes must be removed from the audio and parsed.
 * Without one, every byte is audio.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AudioStreamSupport;
using Xunit;

namespace AudioStreamIce.Tests
{
    public class IcyDemuxTests
    {
        class Handler : ByteStreamDownloadHandler
        {
            public readonly Dictionary<string, object> tags = new Dictionary<string, object>();
            public readonly List<string> textures = new List<string>();

            public Handler(DecoderStream stream, int metaint) : base(new byte[16384], stream, metaint, null, null, LogLevel.Error)
            {
                // Tag and texture callbacks are routed into collections so the tests can inspect
                // them after feeding.
                UpdateTag = (k, v) => tags[k] = v;
                UpdateTexture = textures.Add;
            }

            // fed in chunks, the way downloads arrive
            public void Feed(byte[] data, int chunk)
            {
                // The last chunk may be shorter than chunk, and each part is passed with its own
                // length.
                for (int i = 0; i < data.Length; i += chunk)
                {
                    var part = data.Skip(i).Take(chunk).ToArray();
                    ReceiveData(part, part.Length);
                }
            }
        }

        [Fact]
        public void MetadataIsTakenOutOfTheAudio()
        {
            var audio = Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
            // Layout with metaint 16: audio 0–15, a title block, audio 16–31, an empty block (a
            // single zero length byte), audio 32–47, then a block with an http StreamUrl.
            var stream = new byte[0]
                .Concat(audio.Take(16)).Concat(IcyServer.Metadata("StreamTitle='Café Blue';StreamUrl='station.example';"))
                .Concat(audio.Skip(16).Take(16)).Concat(new byte[] { 0 })
                .Concat(audio.Skip(32)).Concat(IcyServer.Metadata("StreamUrl='http://127.0.0.1/logo.png';"))
                .ToArray();
            var decoderStream = new DecoderStream(LogLevel.Error);
            var handler = new Handler(decoderStream, 16);

            // Chunks of 7 bytes split length bytes and metadata text across calls. For example,
            // the first length byte is at offset 16, inside the chunk covering 14–20.
            handler.Feed(stream, 7);

            Assert.Equal(audio, decoderStream.Mp3TagsBuffer());
            Assert.Equal("Café Blue", handler.tags["TITLE"]);
            // The http StreamUrl goes to the texture list and does not replace the STREAMURL tag
            // from the first block.
            Assert.Equal("station.example", handler.tags["STREAMURL"]);
            Assert.Equal(new[] { "http://127.0.0.1/logo.png" }, handler.textures);
        }

        [Fact]
        public void WithoutMetaintAllBytesAreAudio()
        {
            var audio = Encoding.ASCII.GetBytes("StreamTitle='no';" + new string('x', 2000));
            var decoderStream = new DecoderStream(LogLevel.Error);
            // A metaint of -1 turns demuxing off, so the StreamTitle text stays in the audio.
            var handler = new Handler(decoderStream, -1);

            handler.Feed(audio, 30);

            Assert.Equal(audio, decoderStream.Mp3TagsBuffer());
            Assert.Empty(handler.tags);
            // byte by byte reads are all the same read, and each brings its byte
            Assert.Equal(audio, audio.Select(_ => (byte)decoderStream.ReadByte()));
        }
    }
}
