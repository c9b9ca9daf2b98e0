/*
 * Decodes an Ogg Vorbis stream with NVorbis into a PCM buffer and republishes artist, album, title
 * and an embedded picture each time a new track begins. DecodeLoop_T opens a new VorbisReader on
 * the shared compressedStream for every pass, reads tags, sets the format fields, then pushes
 * float samples into outputPCM until the track ends or decoding stops. It then calls
 * VorbisNewTrack before the next pass. IsPictureBlockComplete checks the picture block's length
 * fields against its size first, so the parser's GetRange reads stay inside the array.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AudioStreamSupport;
using NVorbis;
using TagLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AudioStreamIce
{
	public class DecoderVorbis : DecoderBase
	{
		public DecoderVorbis(DecoderStream inStream, LogLevel logLevel) : base(inStream, logLevel)
		{
		}

		/// <summary>
		/// Each pass of the outer loop opens a new reader on the same stream, so every track change
		/// gets fresh tags and format.
		/// </summary>
		protected override void DecodeLoop_T()
		{
			bool isAtEndOfStream = false;
			while (decodingRunning)
			{
				try
				{
					using VorbisReader vorbisReader = new VorbisReader(compressedStream, true);
					// Each pass resets the flag, so a stale end-of-stream value from the last
					// track cannot excuse an error raised by this reader.
					Log.LOG(LogLevel.DEBUG, logLevel, "DecoderOPUS", "STREAM INIT");
					isAtEndOfStream = false;

					string tagID = "ARTIST";
					string tag = vorbisReader.Tags.GetTagSingle(tagID);
					if (string.IsNullOrWhiteSpace(tag) == false) UpdateTag(tagID, tag);
					tagID = "ALBUM";
					tag = vorbisReader.Tags.GetTagSingle(tagID);
					if (string.IsNullOrWhiteSpace(tag) == false) UpdateTag(tagID, tag);
					tagID = "TITLE";
					tag = vorbisReader.Tags.GetTagSingle(tagID);
					if (string.IsNullOrWhiteSpace(tag) == false) UpdateTag(tagID, tag);
					tagID = "METADATA_BLOCK_PICTURE";
					var pictures = vorbisReader.Tags.GetTagMulti(tagID);
					// NVorbis drops the trailing base64 padding, which is put back before decoding.
					var pictureBlock = pictures.Count > 0 ? Convert.FromBase64String(pictures[0].PadRight((pictures[0].Length + 3) / 4 * 4, '=')) : null;
					if (pictureBlock != null && IsPictureBlockComplete(pictureBlock))
					{
						// Every numeric field in the picture block is a 4-byte big-endian integer,
						// so on little-endian hosts each one is reversed before BitConverter reads
						// it.
						int i = 0;
						var fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var pictureType = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var mimeLen = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, (int)mimeLen).ToArray(); //mime
						var mime = Encoding.ASCII.GetString(fieldBytes);
						i += (int)mimeLen;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var descLen = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, (int)descLen).ToArray(); //description
						var desc = Encoding.ASCII.GetString(fieldBytes);
						i += (int)descLen;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var width = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var height = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var colorDepth = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var colors = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, 4).ToArray();
						if (BitConverter.IsLittleEndian) Array.Reverse(fieldBytes);
						var dataLen = BitConverter.ToUInt32(fieldBytes, 0);
						i += 4;
						fieldBytes = pictureBlock.ToList().GetRange(i, (int)dataLen).ToArray(); //data
						var data = fieldBytes;

						// Picture type 3, for example, gives the tag "APIC_3", and only the image
						// bytes are passed on.
						tagID = "APIC_" + (byte)pictureType;
						UpdateTag(tagID, data);
					}


					samplerate = vorbisReader.SampleRate;
					// Samples are stored as 16-bit values, which is why the buffer below is
					// created with bytes_per_sample*8 bits.
					bytes_per_sample = 2;
					channels = vorbisReader.Channels;
					// The buffer is kept across tracks, so a track change keeps the audio not yet played.
					if (outputPCM == null)
					{
						outputPCM = new PCMBuffer(samplerate,bytes_per_sample*8,channels,15);
						outputPCM.DiscardOnBufferOverflow = true;
					}

					vorbisReader.ClipSamples = false;
					// The buffer holds a fifth of a second: 2 channels at 44100 Hz gives 2*44100/5
					// = 17640 floats.
					float[] floatBuffer = new float[channels * samplerate / 5];
					int samplesReadCount;
					while ((samplesReadCount = vorbisReader.ReadSamples(floatBuffer, 0, floatBuffer.Length)) > 0 && decodingRunning)
					{
						// The assignment both records and tests the nearly-full state; after one
						// sleep the samples are still added.
						if (sleeping = IsBufferNearlyFull)
						{
							Log.LOG(LogLevel.DEBUG, logLevel, "DecoderOPUS",
							        $"Buffer getting full, taking a break for {BufferFullTimeoutMs}");
							System.Threading.Thread.Sleep(BufferFullTimeoutMs);
						}

						sleeping = false;

						outputPCM.AddSamples(floatBuffer.Take(samplesReadCount).ToArray());
						// The decoder counts as initialized once 4096 samples have been buffered.
						if (outputPCM.AddedSamples >= 4096) decoderInitialized = true;
					}

					isAtEndOfStream = vorbisReader.IsEndOfStream;
					Log.LOG(LogLevel.INFO, logLevel, "DecoderOPUS",
					        $"NVorbis End Of Stream: {isAtEndOfStream}, Running: {decodingRunning}, samples: {outputPCM.AddedSamples}");
					// The stream is told to start a new track before the loop opens the next
					// reader on it.
					compressedStream.VorbisNewTrack();
				}
				catch (ArgumentException e)
				{
					// An ArgumentException after end of stream, once enough audio is buffered,
					// starts a new pass with a new reader; any other case is thrown on.
					if (isAtEndOfStream && outputPCM.AddedSamples >= 4096) continue;
					throw e;
				}
			}
		}

		/// <summary>
		/// Walks the eight 4-byte fields, also skipping the bytes after the three length fields,
		/// and returns false as soon as any read would pass the block's end.
		/// </summary>
		private static bool IsPictureBlockComplete(byte[] block)
		{
			// picture type, then mime length, description length, width, height, depth, colors, data length
			long i = 0;
			for (int field = 0; field < 8; field++)
			{
				if (i + 4 > block.Length) return false;
				uint value = (uint)(block[i] << 24 | block[i + 1] << 16 | block[i + 2] << 8 | block[i + 3]);
				i += 4;
				if (field == 1 || field == 2 || field == 7)
				{
					// i is a long, so adding a large uint length cannot wrap around and pass the
					// check.
					if (i + value > block.Length) return false;
					i += value;
				}
			}
			return true;
		}
	}
}
