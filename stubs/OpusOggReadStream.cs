// Stand-in for Concentus.Oggfile's OpusOggReadStream, which Concentus 2.2.3 no longer holds and no
// registry serves: a small Ogg page reader that hands the Opus packets to the Concentus decoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Concentus.Structs;

namespace Concentus.Oggfile
{
    public class OpusTags
    {
        /// <summary>Vendor string</summary>
        public string Comment { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// It reads forward only. Unlike the Concentus class, it offers no seeking and no time or page
    /// position.
    /// </summary>
    public class OpusOggReadStream
    {
        private const int maxFrameSize = 5760;  // 120 ms at 48 kHz
        private readonly OpusDecoder decoder;
        private readonly Stream stream;
        private readonly Queue<byte[]> packets = new Queue<byte[]>();
        private readonly List<byte> partial = new List<byte>();
        private byte[] nextPacket;
        private bool endOfStream;

        public OpusTags Tags { get; private set; }
        public string LastError { get; private set; }
        public bool HasNextPacket => nextPacket != null;

        public OpusOggReadStream(OpusDecoder decoder, Stream stream)
        {
            this.decoder = decoder;
            this.stream = stream;
            byte[] head = NextPacket();
            if (!StartsWith(head, "OpusHead"))
            {
                LastError = "Stream is not Ogg Opus";
                return;
            }
            Prefetch();
        }

        /// <summary>
        /// Decodes the next packet to interleaved 16-bit samples; null at the end or on an error (LastError).
        /// </summary>
        public short[] DecodeNextPacket()
        {
            if (nextPacket == null)
                return null;
            var pcm = new short[maxFrameSize * decoder.NumChannels];
            try
            {
                int samples = decoder.Decode(nextPacket, 0, nextPacket.Length, pcm, 0, maxFrameSize, false);
                Array.Resize(ref pcm, samples * decoder.NumChannels);
            }
            catch (Exception e)
            {
                LastError = "Opus packet: " + e.Message;
                pcm = null;
            }
            Prefetch();
            return pcm;
        }

        // next audio packet; header packets of a chained stream are skipped, their tags kept
        private void Prefetch()
        {
            while ((nextPacket = NextPacket()) != null)
            {
                if (StartsWith(nextPacket, "OpusTags"))
                    Tags = ParseTags(nextPacket);
                else if (!StartsWith(nextPacket, "OpusHead"))
                    return;
            }
        }

        private static OpusTags ParseTags(byte[] packet)
        {
            var tags = new OpusTags();
            int i = 8;
            int vendorLength = BitConverter.ToInt32(packet, i);
            tags.Comment = Encoding.UTF8.GetString(packet, i + 4, vendorLength);
            i += 4 + vendorLength;
            int fields = BitConverter.ToInt32(packet, i);
            i += 4;
            for (int n = 0; n < fields && i + 4 <= packet.Length; n++)
            {
                int length = BitConverter.ToInt32(packet, i);
                string field = Encoding.UTF8.GetString(packet, i + 4, length);
                i += 4 + length;
                int eq = field.IndexOf('=');
                if (eq > 0)
                    tags.Fields[field.Substring(0, eq).ToUpperInvariant()] = field.Substring(eq + 1);
            }
            return tags;
        }

        private byte[] NextPacket()
        {
            while (packets.Count == 0 && !endOfStream)
                ReadPage();
            return packets.Count > 0 ? packets.Dequeue() : null;
        }

        private void ReadPage()
        {
            byte[] header = ReadBytes(27);
            if (header == null || !StartsWith(header, "OggS"))
            {
                endOfStream = true;
                return;
            }
            byte[] segments = ReadBytes(header[26]);
            if (segments == null)
            {
                endOfStream = true;
                return;
            }
            int bodyLength = 0;
            foreach (var s in segments)
                bodyLength += s;
            byte[] body = ReadBytes(bodyLength);
            if (body == null)
            {
                endOfStream = true;
                return;
            }
            int offset = 0;
            foreach (var s in segments)
            {
                partial.AddRange(new ArraySegment<byte>(body, offset, s));
                offset += s;
                if (s < 255)
                {
                    packets.Enqueue(partial.ToArray());
                    partial.Clear();
                }
            }
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, read, count - read)) > 0)
                read += n;
            return read == count ? buffer : null;
        }

        private static bool StartsWith(byte[] data, string magic)
        {
            return data != null && data.Length >= magic.Length && Encoding.ASCII.GetString(data, 0, magic.Length) == magic;
        }
    }
}
