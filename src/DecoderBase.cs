/*
 * Provides the shared frame for a decoder that reads compressed bytes from a DecoderStream on its
 * own thread and pushes float samples into a PCMBuffer. Start_MT launches the thread and runs the
 * subclass's DecodeLoop_T, which is expected to keep going while decodingRunning is true; Stop
 * clears that flag. Tags written on the decoder thread through UpdateTag are handed to other
 * threads through the Tags property under a lock. OnError fires when the loop throws and
 * OnFinished when it returns normally, both on the decoder thread.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;
using AudioStreamSupport;

namespace AudioStreamIce
{
    public abstract class DecoderBase
    {
        /// <summary>
        /// incoming data stream
        /// </summary>
        protected DecoderStream compressedStream;

        /// <summary>
        /// Output PCM audio buffer
        /// </summary>
        public PCMBuffer outputPCM { get; protected set; }

        protected LogLevel logLevel;

        public event EventHandler<DecoderErrorEventArgs> OnError;

        protected virtual void Error(string error_message)
        {
            if (OnError != null) OnError(this, new DecoderErrorEventArgs(error_message));
        }


        public event EventHandler OnStarted;

        protected virtual void Started()
        {
            if (OnStarted != null) OnStarted(this, null);
        }

        public event EventHandler OnFinished;

        protected virtual void Finished()
        {
            if (OnFinished != null) OnFinished(this, null);
        }

        public class DecoderErrorEventArgs : EventArgs
        {
            public DecoderErrorEventArgs(string message)
            { this.message = message; }

            public string message { get; }
        }

        /// <summary>
        /// Returns a copy only when a tag was set since the last read and clears the flag,
        /// otherwise null, so a poller sees each change once and can keep the copy without holding
        /// the lock.
        /// </summary>
        public Dictionary<string, object> Tags
        {
            get
            {
                lock (tags)
                {
                    if (tagsChanged)
                    {
                        tagsChanged = false;
                        return new Dictionary<string, object>(this.tags);
                    }
                    else
                        return null;
                }
            }
        }
        protected readonly Dictionary<string, object> tags = new Dictionary<string, object>();
        protected bool tagsChanged;

        /// <summary>
        /// Drops blank names and values whose text is blank, so a null or empty tag never replaces
        /// a set one; any other value overwrites and marks the tags changed even when it equals the
        /// stored one.
        /// </summary>
        protected void UpdateTag(string tagName, object tagValue)
        {
            lock (tags)
            {
                // better just avoid updating tag with empty names or values
                if (string.IsNullOrWhiteSpace(tagName) || (tagValue == null || string.IsNullOrWhiteSpace(tagValue.ToString())))
                    return;

                tags[tagName] = tagValue;
                tagsChanged = true;
            }
        }

        /// <summary>
        /// samplerate, bytes_per_sample and channels stay 0 until a subclass sets them in its
        /// decode loop.
        /// </summary>
        public int samplerate { get; protected set; }

        public byte bytes_per_sample { get; protected set; }

        public int channels { get; protected set; }

        public bool decoderInitialized { get; protected set; }

        public bool sleeping = false;

        protected bool decodingRunning;

        /// <param name="inStream"></param>
        public DecoderBase(DecoderStream inStream, LogLevel _logLevel)
        {

            compressedStream = inStream;
            logLevel = _logLevel;
            outputPCM = null;
            decoderInitialized = false;
            samplerate = channels = 0;
            bytes_per_sample = 0;
        }

        public void Start_MT()
        {
            // set before the thread starts, so a Stop() that comes first is kept
            decodingRunning = true;
            // Any exception from the loop, such as a subclass's unrecognised format, becomes one
            // OnError message with type, message, inner message and stack trace, and OnFinished is
            // then not raised.
            ThreadStart threadStart = delegate ()
            {
                try
                {
                    DecodeLoop_T();
                }
                catch (Exception e)
                {
                    string error_message = string.Format("{0}: {1}\r\n[{2}]\r\n{3}", e.GetType(), e.Message,
                        e.InnerException != null ? e.InnerException.Message : string.Empty,
                        e.StackTrace);

                    Error(error_message);
                    return;
                }
                Finished();
            };

            new Thread(threadStart).Start();
        }

        protected abstract void DecodeLoop_T();

        /// <summary>
        /// Timeout preserving min. 10 % buffer size and some headroom while buffering (33 % of the buffer length durtaion)
        /// </summary>
        protected int BufferFullTimeoutMs { get { return outputPCM.BufferDuration.Seconds / 3 * 1000; } }

        /// <summary>
        /// Estimated when the buffer is about to fill - considering average (MP3, YEAH) frame lenght
        /// </summary>
        protected bool IsBufferNearlyFull { get { return outputPCM != null && outputPCM.BufferBytes - outputPCM.BufferedBytes < outputPCM.BufferBytes / 10; } }

        public void Stop()
        {
            decodingRunning = false;
        }
    }
}
