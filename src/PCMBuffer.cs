/*
 * Holds decoded float samples in a thread-safe queue, sized in bytes from the stream format, so
 * decoders can tell how full it is and readers can pull samples out.
 */
using System;
using AudioStreamSupport;

namespace AudioStreamIce
{
    public class PCMBuffer
    {
        /// <summary>
        /// Bitrate in bytes per second
        /// </summary>
        public readonly int AverageBytesPerSecond;

        /// <summary>
        /// Bytes of one sample of one channel, as the queue holds samples
        /// </summary>
        private readonly int bytesPerSample;

        /// <summary>
        /// For 44100 Hz, 32 bits, 2 channels and 15 seconds: block align 8, 352800 bytes per
        /// second, BufferBytes 5,292,000.
        /// </summary>
        public PCMBuffer(int samplerate, int bits, int channels, int seconds)
        {
            int blockAlign = channels * (bits / 8);
            bytesPerSample = bits / 8;
            AverageBytesPerSecond = samplerate * blockAlign;
            BufferBytes = AverageBytesPerSecond * seconds;
        }

        public long AddedSamples { get; protected set; } = 0;

        /// <summary>
        /// Thread-safe queue comprised of [length, data ... ] records 
        /// </summary>
        private readonly ThreadSafeQueueFloat bufferQ = new ThreadSafeQueueFloat();

        public int BufferBytes { get; set; }

        /// <summary>
        /// Counts queued samples times the bytes of one sample, so it is comparable with
        /// BufferBytes.
        /// </summary>
        public int BufferedBytes { get { return bufferQ.Count * bytesPerSample; } }

        public TimeSpan BufferDuration { get { return TimeSpan.FromMilliseconds((double)BufferBytes / AverageBytesPerSecond * 1000.0); } }

        public TimeSpan BufferedDuration { get { return TimeSpan.FromMilliseconds((double)BufferedBytes / AverageBytesPerSecond * 1000.0); } }

        public bool DiscardOnBufferOverflow { get; set; }

        /// <exception cref="System.InvalidOperationException"></exception>
        public void AddSamples(float[] buffer)
        {
            int written_bytes = this.bufferQ.Write(buffer);
            // When the queue takes fewer samples than offered, this throws unless
            // DiscardOnBufferOverflow is set, in which case only a warning is logged.
            if (written_bytes < buffer.Length)
            {
                if (!this.DiscardOnBufferOverflow)
                    throw new System.InvalidOperationException("Buffer full");

                UnityEngine.Debug.LogWarningFormat("Discarded {0} bytes", buffer.Length - written_bytes);
            }

            // Counts every offered sample, including any the queue did not take.
            this.AddedSamples += buffer.Length;
        }

        public int ReadSamples(float[] buffer)
        {
            return bufferQ.Read(buffer);
        }

        public void ClearBuffer()
        {
            bufferQ.Reset();
        }
    }
}
