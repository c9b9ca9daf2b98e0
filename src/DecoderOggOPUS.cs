/*
 * Decodes an Ogg Opus byte stream into float PCM on the decoder thread with the Concentus decoder,
 * fixed at 48000 Hz stereo. Each Ogg packet is decoded to 16-bit samples, scaled to floats and
 * queued, and the stream's comment tags are published through UpdateTag after every packet.
 */
using UnityEngine;
using System.Threading;
using AudioStreamSupport;

namespace AudioStreamIce
{
    public class DecoderOggOPUS : DecoderBase
    {
        public DecoderOggOPUS(DecoderStream inStream, LogLevel logLevel) : base(inStream, logLevel)
        { }

        protected override void DecodeLoop_T()
        {
            Concentus.Structs.OpusDecoder decoder = new Concentus.Structs.OpusDecoder(48000, 2);

            // Each sample counts as 2 bytes, matching the 16-bit shorts the decoder returns, so
            // the 15 second buffer is 48000 * 2 * 2 * 15 = 2,880,000 bytes.
            this.samplerate = decoder.SampleRate; this.bytes_per_sample = 2; this.channels = decoder.NumChannels;

            this.outputPCM = new PCMBuffer(samplerate, bytes_per_sample * 8, channels, 15);
            this.outputPCM.DiscardOnBufferOverflow = true;

            Concentus.Oggfile.OpusOggReadStream ogg_read_stream = new Concentus.Oggfile.OpusOggReadStream(decoder, compressedStream);
            // An error while the reader opens the stream is thrown at once and reaches OnError.
            if (!string.IsNullOrWhiteSpace(ogg_read_stream.LastError)) throw new System.Exception(ogg_read_stream.LastError);

            Log.LOG(LogLevel.DEBUG, logLevel, "DecoderOPUS", "STREAM INIT");

            while (ogg_read_stream.HasNextPacket && decodingRunning)
            {
                #region Buffer Monitoring
                if (sleeping = IsBufferNearlyFull)
                {
                    Log.LOG(LogLevel.DEBUG, logLevel, "DecoderOPUS", "Buffer getting full, taking a break for {0}", BufferFullTimeoutMs);
                    System.Threading.Thread.Sleep(BufferFullTimeoutMs);
                }
                sleeping = false;
                #endregion

                // decode next ogg packet
                short[] packet = ogg_read_stream.DecodeNextPacket();

                // stop on a decoding error
                if (!string.IsNullOrWhiteSpace(ogg_read_stream.LastError))
                {
                    break;
                }

                // check if there is still a packet available
                if (packet != null)
                {
                    float[] floatBuff = new float[packet.Length];
                    for (int i = 0; i < packet.Length; i++)
                        floatBuff[i] = packet[i] / 32767.0f;

                    outputPCM.AddSamples(floatBuff);

                    // 4096 interleaved samples are 2048 stereo frames, about 43 ms at 48000 Hz.
                    if (outputPCM.AddedSamples >= 4096)
                        decoderInitialized = true;
                }
                else
                {
                    break;
                }

                // fetch Tags
                if (ogg_read_stream.Tags != null)
                {

                    if (!string.IsNullOrWhiteSpace(ogg_read_stream.Tags.Comment))
                        UpdateTag("COMMENT", ogg_read_stream.Tags.Comment);

                    // Tags are applied again after every packet, and each non-blank value marks
                    // the tags changed, so the Tags property keeps returning fresh copies.
                    foreach (var key in ogg_read_stream.Tags.Fields)
                        UpdateTag(key.Key, key.Value);
                }
            }

            Log.LOG(LogLevel.INFO, logLevel, "DecoderOPUS", "OPUS next packet: {0}, Running: {1}, samples: {2}", ogg_read_stream.HasNextPacket, decodingRunning, outputPCM.AddedSamples);

            string lastError = ogg_read_stream.LastError;
            ogg_read_stream = null;
            // A reader error ends in an exception, as does running out with fewer than 4096
            // samples; a Stop with no error ends quietly.
            if (!string.IsNullOrWhiteSpace(lastError)) throw new System.Exception(lastError);
            if (decodingRunning && outputPCM.AddedSamples < 4096)
                throw new System.Exception("Unrecognised format");

        }
    }
}
