using System.Collections.Generic;
using System.IO;
using System.Threading;
using AudioStreamSupport;

namespace AudioStreamIce
{
    /// <summary>
    /// DecoderStream
    /// </summary>
    public class DecoderStream : Stream
    {
        /// <summary>
        /// Reading Position
        /// </summary>
        private int readPosition;
        /// <summary>
        /// Cut of previously read bytes
        /// </summary>
        private int removed;
        /// <summary>
        /// offset at next track
        /// </summary>
        private long nvorbisOffset = 0;

        /// <summary>
        /// Synchronized access data buffer
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();
        /// <summary>
        /// Buffer containing first part of the file, to parse MP3 tags
        /// </summary>
        private readonly List<byte> _mp3TagsBuffer = new List<byte>();
        /// <summary>
        /// Cut-off buffer size - not much is needed here
        /// </summary>
        private readonly int _mp3TagsBuffer_Size = 2000000;
        /// <summary>
        /// Cut-off previously read paret of the buffer
        /// </summary>
        private readonly int _buffer_Cutoff = 4000000;

        /// <summary>
        /// Position restarts at zero from here. The offset is absolute (read plus removed bytes),
        /// so later trimming does not move it.
        /// </summary>
        public void VorbisNewTrack()
        {
            // snip off the page offset, 
            nvorbisOffset = readPosition + removed;
        }

        /// <summary>
        /// Rewinds to the start of the retained buffer, not of the stream; bytes already trimmed
        /// are gone.
        /// </summary>
        public void ResetPosition()
        {
            readPosition = 0;
        }

        public DecoderStream(LogLevel _logLevel)
        {
            logLevel = _logLevel;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // create array of desired size
            byte[] data = new byte[count];

            // copy to the new array
            System.Array.Copy(buffer, offset, data, 0, count);

            // Count is checked outside the lock, so one write can overshoot the cap by up to its
            // own length.
            if (_mp3TagsBuffer.Count < _mp3TagsBuffer_Size)
            {
                lock (_mp3TagsBuffer)
                {
                    _mp3TagsBuffer.AddRange(data);
                }
            }

            lock (_buffer)
            {
                // add new data
                _buffer.AddRange(data);

                // cut off previous read part of the buffer in the middle to keep it when switching (isong-endsong)
                if (_buffer.Count > _buffer_Cutoff)
                {
                    int _offset = readPosition;
                    _buffer.RemoveRange(0, _offset);
                    // Position stays the same because removed grows by the same amount.
                    readPosition -= _offset;
                    removed += _offset;
                }
            }
        }

        /// <summary>
        /// Timeout for zero reads
        /// </summary>
        protected long ZeroReadTimeoutInMs = 15000;
        /// <summary>
        /// Stopwatches to stop reading
        /// </summary>
        private System.Diagnostics.Stopwatch watch = null;

        /// <summary>
        /// Last read buffer length
        /// </summary>
        private int lastReadBufferLength = 0;
        /// <summary>
        /// Last read offset
        /// </summary>
        private int lastReadOffset = 0;
        /// <summary>
        /// Last read count
        /// </summary>
        private int lastReadCount = 0;
        /// <summary>
        /// Consecutive zero reads cunter
        /// </summary>
        private int sameReadsCount = 0;

        /// <summary>
        /// Module loglevel
        /// </summary>
        private LogLevel logLevel;


        /// <summary>
        /// Called on the decoder thread while Write runs on the download side. Blocks until enough
        /// data exists, the download completes, or ZeroReadTimeoutInMs passes, then may return
        /// fewer bytes, even 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // count memorizing logic
            if (count < 1)
                return 0;

            // Counts identical consecutive requests. After more than 1000 of them that bring no
            // data, Read returns 0 so a decoder retrying the same read can end.
            if (lastReadBufferLength == buffer.Length && lastReadOffset == offset && lastReadCount == count)
                sameReadsCount++;
            else
            {
                lastReadBufferLength = buffer.Length;
                lastReadOffset = offset;
                lastReadCount = count;
                sameReadsCount = 0;
            }

            // wait for enough data to fill the buffer
            int counter = 0;
            while (
                this.readPosition + count > _buffer.Count && // not enough remaining count
                !downloadHandler.downloadComplete   // and the download has not completed yet
                )
            {
                if (counter++ == 0)
                {
                    if (watch == null)
                        watch = System.Diagnostics.Stopwatch.StartNew();
                    else
                        watch.Restart();
                }


                // With 1 ms sleeps, 15000 ms is a few thousand attempts, depending on timer
                // resolution.
                if (watch.ElapsedMilliseconds >= ZeroReadTimeoutInMs)
                {
                    Log.LOG(LogLevel.DEBUG, logLevel, "DecoderStream", "R will give up after {0} ms and {1} attempts", watch.ElapsedMilliseconds, counter);
                    break;
                }

                // wait a bit
                Thread.Sleep(1);
            }
            if (watch != null && watch.IsRunning)
            {
                watch.Stop();
            }

            if (sameReadsCount > 1000)
                return 0;

            int remainingByteCount = count;
            // Write trims the buffer and moves readPosition under this lock
            lock (_buffer)
            {
                // check if the expected remaining bytes check out
                if (this.readPosition + count - _buffer.Count > 0)
                {
                    remainingByteCount = System.Math.Max(_buffer.Count - this.readPosition, 0);
                    Log.LOG(LogLevel.DEBUG, logLevel, "DecoderStream", "R @ {0} from {1}|{2}, count {3}|{4} (download complete {5})",
                        Position, this.readPosition + count, _buffer.Count, count, remainingByteCount, downloadHandler.downloadComplete);
                }

                byte[] buff = _buffer.ToArray();

                // copy the buffer
                System.Array.Copy(buff, readPosition, buffer, offset, remainingByteCount);

                readPosition += remainingByteCount;
            }

            // only reads that bring nothing count as zero reads
            if (remainingByteCount > 0)
                sameReadsCount = 0;

            // return number of bytes read
            return remainingByteCount;
        }

        /// <summary>
        /// BufferdLength
        /// </summary>
        public int decoderStreamBufferedLength { get { return _buffer.Count; } }

        /// <summary>
        /// Buffer Cutoff Length
        /// </summary>
        public int decoderStreamBufferCutoff { get { return _buffer_Cutoff; } }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <exception cref="System.NotImplementedException"></exception>
        public override void Flush()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <exception cref="System.NotSupportedException"></exception>
        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <exception cref="System.NotImplementedException"></exception>
        public override void SetLength(long value)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Gets or sets a value indicating whether Can Read this object.
        /// </summary>
        public override bool CanRead => true;

        /// <summary>
        /// Gets or sets a value indicating whether Can Seek this object.
        /// </summary>
        public override bool CanSeek => false;

        /// <summary>
        /// Gets or sets a value indicating whether Can Write this object.
        /// </summary>
        public override bool CanWrite => false;

        /// <summary>
        /// Gets or sets the Length.
        /// </summary>
        public override long Length => long.MaxValue;

        /// <summary>
        /// Gets or sets the Position.
        /// </summary>
        public override long Position
        {
            // For example, readPosition 100, removed 3,900,000 and nvorbisOffset 3,000,000 give
            // Position 900,100.
            get => readPosition + removed - nvorbisOffset;
            set => throw new System.NotImplementedException();
        }

        public byte[] Mp3TagsBuffer()
        {
            lock (_mp3TagsBuffer)
            {
                return _mp3TagsBuffer.ToArray();
            }
        }

        public override int ReadByte()
        {
            byte[] bytes = new byte[1];
            // -1 follows the Stream end-of-data contract. A read that times out with no data also
            // yields -1.
            return Read(bytes, 0, 1) == 0 ? -1 : bytes[0];
        }

        /// <summary>
        /// Must be set before the first Read, which dereferences it.
        /// </summary>
        public ByteStreamDownloadHandler downloadHandler = null;
    }
}
