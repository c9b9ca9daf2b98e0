/*
 * Decodes an MP3 byte stream into float PCM on the decoder thread. It first parses tags from a
 * snapshot of the earliest bytes written to the DecoderStream and publishes artist, album, title
 * and the first picture through UpdateTag. It then sizes the output buffer from the stream's
 * sample rate and channels on the first run and loops reading interleaved samples into it, pausing
 * while the buffer is nearly full, until Stop is called or a read yields nothing.
 */
using UnityEngine;
using System;
using System.IO;
using AudioStreamSupport;
using TagLib.Mpeg;
using System.Linq;
using NLayer;
using TagLib;

namespace AudioStreamIce
{
    public class DecoderMP3 : DecoderBase
    {
        public DecoderMP3(DecoderStream inStream, LogLevel logLevel) : base(inStream, logLevel)
        { }

        protected override void DecodeLoop_T()
        {
            using (MpegFile mpegFile = new MpegFile(compressedStream))
            {
                Log.LOG(LogLevel.INFO, logLevel, "DecoderMP3", "STREAM INIT");

                #region Pre-init TAGS parse
                /*
                * If we can't process the TAG,
                * it usually gets re-acquired from the next frame
                * without dismal repercussions anyway
                */
                var _stream_bytes = compressedStream.Mp3TagsBuffer();
                if (_stream_bytes != null)
                {
                    AudioFile tlm = null;
                    TagLib.File tlf = null;
                    // A tag parse failure is only logged as a warning and leaves tlf null, so
                    // decoding goes on without tags.
                    try
                    {
                        tlm = new AudioFile(new TagsStream("constructor-in-memory-stream", _stream_bytes), ReadStyle.Average);
                        tlf = TagLib.File.Create(
                            new TagsStream("in-memory-stream", _stream_bytes),
                            "audio/mpeg",
                            ReadStyle.Average);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarningFormat("MP3 Tags: {0}{1}", e.Message, e.InnerException != null ? " - " + e.InnerException.Message : null);
                    }

                    if (tlf != null)
                    {
                        string key = "ARTIST";
                        // the performer, else the album artist
                        if (tlf.Tag.Performers.Length > 0 && !string.IsNullOrWhiteSpace(tlf.Tag.Performers[0]))
                        {
                            UpdateTag(key, tlf.Tag.Performers[0]);
                        }
                        else if (tlf.Tag.AlbumArtists.Length > 0 && !string.IsNullOrWhiteSpace(tlf.Tag.AlbumArtists[0]))
                        {
                            UpdateTag(key, tlf.Tag.AlbumArtists[0]);
                        }

                        key = "ALBUM";
                        if (!string.IsNullOrWhiteSpace(tlf.Tag.Album))
                        {
                            UpdateTag(key, tlf.Tag.Album);
                        }


                        key = "TITLE";
                        if (!string.IsNullOrWhiteSpace(tlf.Tag.Title))
                        {
                            UpdateTag(key, tlf.Tag.Title);
                        }

                        // cover
                        if (tlf.Tag.Pictures.Length > 0 && tlf.Tag.Pictures[0].Data != null)
                        {
                            // The key carries the picture type as a number, so a front cover, type
                            // 3, becomes APIC_3, and the value is a copy of the image bytes.
                            key = "APIC_" + (byte)tlf.Tag.Pictures[0].Type;
                            UpdateTag(key, tlf.Tag.Pictures[0].Data.ToArray());
                        }
                    }
                }
                #endregion

                // NLayer then decodes both channels, so ReadSamples returns samples interleaved
                // across every channel.
                mpegFile.StereoMode = StereoMode.Both;

                // Only the first run creates the buffer; each sample is stored as a 4-byte float,
                // and the buffer holds 15 seconds and drops what does not fit.
                if (outputPCM == null)
                {
                    Log.LOG(LogLevel.INFO, logLevel, "DecoderMP3", "Stream samplerate: {0}, channels: {1}", mpegFile.SampleRate, mpegFile.Channels);
                    this.samplerate = mpegFile.SampleRate;
                    this.bytes_per_sample = 4;
                    this.channels = mpegFile.Channels;
                    outputPCM = new PCMBuffer(samplerate, bytes_per_sample * 8, channels, 15);
                    outputPCM.DiscardOnBufferOverflow = true;
                }

                // Sized to the sample rate in floats: at 44100 Hz stereo one read returns at most
                // 44100 interleaved samples, half a second of audio.
                float[] floatBuff = new float[samplerate];
                int offset = 0;
                while (decodingRunning)
                {
                    #region Buffer Monitoring
                    // IsBufferNearlyFull is true when less than a tenth of BufferBytes is free;
                    // for a 15 second buffer BufferFullTimeoutMs is 15 / 3 * 1000 = 5000 ms,
                    // during which sleeping stays true.
                    if (sleeping = IsBufferNearlyFull)
                    {
                        Log.LOG(LogLevel.DEBUG, logLevel, "DecoderMP3", "Buffer getting full, taking a break for {0} ms", BufferFullTimeoutMs);
                        System.Threading.Thread.Sleep(BufferFullTimeoutMs);
                    }
                    sleeping = false;
                    #endregion

                    int samplesRead = mpegFile.ReadSamples(floatBuff, offset, floatBuff.Length);
                    if (samplesRead == 0)
                    {
                        break;
                    }
                    // The samples are copied into an exactly sized array because AddSamples queues
                    // the whole array it receives.
                    float[] _output = new float[samplesRead];
                    System.Array.Copy(floatBuff, _output, samplesRead);
                    outputPCM.AddSamples(_output);

                    // Initialized after 65535 * 4 = 262140 samples, about 2.97 seconds of 44100 Hz
                    // stereo.
                    if (outputPCM.AddedSamples >= ushort.MaxValue * 4)
                        decoderInitialized = true;
                }

                Log.LOG(LogLevel.INFO, logLevel, "DecoderMP3", "MP3 frame: {0}, Running: {1}, samples: {2}", offset, decodingRunning, outputPCM.AddedSamples);
                // Reaching here while still running means the stream ran out; with fewer than
                // 262140 samples that is reported as an unrecognised format through OnError,
                // whereas a Stop ends quietly.
                if (decodingRunning && outputPCM.AddedSamples < ushort.MaxValue * 4)
                    throw new Exception("Unrecognised format");

            }
        }

        /// <summary>
        /// TagLib Stream in memory tags parsing
        /// </summary>
        private class TagsStream : TagLib.File.IFileAbstraction
        {
            private readonly MemoryStream memoryStream;
            public string Name { get; }
            public System.IO.Stream ReadStream => memoryStream;
            public System.IO.Stream WriteStream => throw new NotImplementedException();

            public void CloseStream(System.IO.Stream stream) { }

            public TagsStream(string name, byte[] rawBytes)
            {
                Name = name;
                this.memoryStream = new MemoryStream(rawBytes);
            }
        }
    }
}
