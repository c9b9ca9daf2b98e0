using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using AudioStreamSupport;

namespace AudioStreamIce
{
    /// <summary>
    /// Accepts a server certificate only when its chain builds to a trusted root; revocation is not checked
    /// </summary>
    internal class NoCheckPolicyCertificateHandler : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateData))
            using (var chain = new System.Security.Cryptography.X509Certificates.X509Chain())
            {
                chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                return chain.Build(certificate);
            }
        }
    }

    /// <summary>
    /// Splits an Icecast byte stream into audio, which goes to decoderStream, and inline metadata
    /// blocks, which become tags. With icy_metaint below 1 every byte is audio.
    /// </summary>
    public class ByteStreamDownloadHandler : DownloadHandlerScript
    {
        private LogLevel logLevel;

        /// <summary>
        /// The total downloaded audio size in B
        /// </summary>
        public int downloadedAudio { get; protected set; }

        /// <summary>
        /// The total downloaded metadata size in B
        /// </summary>
        public int downloadedMetadata { get; protected set; }

        /// <summary>
        /// True after the download has finished (all downloaded should be available
        /// )
        /// </summary>
        public bool downloadComplete = false;

        public readonly DecoderStream decoderStream = null;

        /// <summary>
        /// Icecast - bytes left before the next metadata block
        /// </summary>
        private int audiodata_remainingBytes = 0;
        /// <summary>
        /// Icecast - bytes left before the metadata block is complete (duh)
        /// </summary>
        private int icy_metadata_remainingBytes = 0;
        /// <summary>
        /// Icecast - content of the metadata block
        /// </summary>
        private string icy_metadata = string.Empty;
        /// <summary>
        /// Icecast - bytes of the metadata block, decoded once it is complete, as a character can span two chunks
        /// </summary>
        private readonly List<byte> icy_metadata_bytes = new List<byte>();

        /// <summary>
        /// Callback for tag updates
        /// </summary>
        /// <param name="tagName">tag name</param>
        /// <param name="tagValue">tag value to update</param>
        public delegate void UpdateTagMethod(string tagName, object tagValue);
        /// <summary>
        /// Callback used to update load up textures from respective urls
        /// </summary>
        /// <param name="textureURL">URL of texture to be laodad</param>
        public delegate void UpdateTextureMethod(string textureURL);
        protected UpdateTagMethod UpdateTag;
        protected UpdateTextureMethod UpdateTexture;

        /// <summary>
        /// The states cycle AUDIO, METADATA_LENGTH, METADATA and back to AUDIO. Each chunk can stop
        /// and resume in any of them.
        /// </summary>
        private enum ICY_STATE
        {
            AUDIO, METADATA_LENGTH, METADATA
        }

        /// <summary>
        /// stream tag metaint parameter, -1 when not present
        /// </summary>
        private readonly int icy_metaint;
        /// <summary>
        /// Internal state - anything but AUDIO is irrelevant normally
        /// </summary>
        private ICY_STATE icy_state = ICY_STATE.AUDIO;

        /// <summary>
        /// Unity download byte stream handler
        /// </summary>
        /// <param name="downloadHandlerBuffer">Unity download buffer</param>
        /// <param name="_decoderStream">Decoder stream for decoders, to be written to after demuxing audio and metadata</param>
        /// <param name="_icy_metaint">HTTP metaint frame length for metadata delivery</param>
        /// <param name="updateTagMethod">Callback method for metadata</param>
        /// <param name="updateTextureMethod">Callback method for texture with streaming logo presented</param>
        /// <param name="_loglevel">Module loglevel</param>
        public ByteStreamDownloadHandler(
            byte[] downloadHandlerBuffer,
            DecoderStream _decoderStream,
            int _icy_metaint,
            UpdateTagMethod updateTagMethod,
            UpdateTextureMethod updateTextureMethod,
            LogLevel _loglevel
            )
        : base(downloadHandlerBuffer)
        {
            decoderStream = _decoderStream;
            icy_metaint = _icy_metaint;
            UpdateTag = updateTagMethod;
            UpdateTexture = updateTextureMethod;
            logLevel = _loglevel;
            downloadedAudio = downloadedMetadata = 0;
            downloadComplete = false;
            // The first metadata block follows icy_metaint audio bytes. Without metaint this is 0
            // or less, and ReceiveData resets it for each chunk.
            audiodata_remainingBytes = icy_metaint;
        }

        /// <summary>
        /// Overriden CB from the parent class for downloading handling of the stream
        /// </summary>
        /// <param name="data">object, source of all data from the handler</param>
        /// <param name="dataLength">downloaded data length</param>
        /// <returns>whther we went through OK</returns>
        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            // Returning false makes Unity abort the download, so an empty callback is treated as
            // the end of the stream.
            if (data == null || data.Length < 1 || dataLength < 1)
            {
                Log.LOG(LogLevel.WARNING, logLevel, "DownloadHandler", "ReceiveData no data {0},{1} {2}", data, data == null ? -1 : data.Length, dataLength);
                downloadComplete = true;
                return false;
            }

            // Only the first dataLength bytes are valid. The rest of data is leftover content of
            // the preallocated buffer.
            byte[] _data = new byte[dataLength];
            System.Array.Copy(data, 0, _data, 0, dataLength);
            // convert to a data stream and make it managable?
            List<byte> bytes = new List<byte>(_data);

            // Without metaint the whole chunk is audio. The budget is refilled with the chunk size
            // whenever it runs out, and the state never leaves AUDIO.
            if (icy_metaint < 1 && audiodata_remainingBytes < 1)
                audiodata_remainingBytes = bytes.Count;

            // infinitely loop, until all bytes are processed
            while (bytes.Count > 0)
            {
                // process normally when not interrupted by metadata
                switch (icy_state)
                {
                    // atempting to process _data
                    case ICY_STATE.AUDIO:
                        // For example, metaint 16000, 4000 bytes still due and a 10000-byte chunk:
                        // 4000 bytes go to the decoder, and the next byte is the metadata length.
                        int count = Mathf.Min(audiodata_remainingBytes, bytes.Count);

                        // copy audio data
                        var _audio = bytes.Take(count);
                        decoderStream.Write(_audio.ToArray(), 0, _audio.Count());

                        // clean up what we anted
                        bytes.RemoveRange(0, count);
                        audiodata_remainingBytes -= count;
                        downloadedAudio += count;

                        if (audiodata_remainingBytes < 1)
                        {
                            // Metadata framing exists only with a positive metaint.
                            if (icy_metaint > 0)
                                icy_state = ICY_STATE.METADATA_LENGTH;
                        }
                        break;

                    // The single length byte counts 16-byte units, so a block is 0 to 4080 bytes
                    // (255 * 16). Zero means no metadata in this interval.
                    case ICY_STATE.METADATA_LENGTH:
                        // process metadata: fetch metadata frame length
                        icy_metadata_remainingBytes = bytes[0] * 16;
                        // clean it up
                        bytes.RemoveAt(0);
                        if (icy_metadata_remainingBytes < 1)
                        {

                            audiodata_remainingBytes = icy_metaint;
                            icy_state = ICY_STATE.AUDIO;
                            // purposefully letting it skip to the end of the loop body so that we trigger a new round anyway at the next check
                        }
                        else
                        {
                            Log.LOG(LogLevel.INFO, logLevel, "DownloadHandler", "Icy-metadata length: {0} b", icy_metadata_remainingBytes);
                            icy_state = ICY_STATE.METADATA;
                        }
                        break;

                    case ICY_STATE.METADATA:

                        // A block can span several chunks. The remaining count and the collected
                        // bytes carry over to the next ReceiveData.
                        count = Mathf.Min(icy_metadata_remainingBytes, bytes.Count);

                        // fetch metadata
                        var _metadata = bytes.Take(count);
                        byte[] metabyte = _metadata.ToArray();
                        // clean it up
                        bytes.RemoveRange(0, count);
                        icy_metadata_bytes.AddRange(metabyte);

                        // process metadata
                        icy_metadata_remainingBytes -= count;
                        downloadedMetadata += count;
                        if (icy_metadata_remainingBytes < 1)
                        {
                            string _ansiOut = "";
                            Encoding guessedEncoding = icy_metadata_bytes.ToArray().GuessEncoding(ref _ansiOut);
                            Log.LOG(LogLevel.INFO, logLevel, "DownloadHandler", "Guessed encoding: {0}, result: {1}", guessedEncoding, _ansiOut);
                            icy_metadata += _ansiOut;

                            Log.LOG(LogLevel.INFO, logLevel, "DownloadHandler", "Icy-metadata: {0}", icy_metadata);

                            // parse icy tags into key-val pairs
                            string[] rows = icy_metadata.Split(';');
                            if (rows.Length > 0)
                            {
                                // Splitting only at the first '=' lets values contain '='.
                                foreach (var split in rows.Select(s => s.Split(new char[] { '=' }, 2)))
                                {
                                    if (split.Length == 2)
                                    {
                                        string key = split[0].ToLowerInvariant().Trim(new char[] { '"', '\'', ' ' });
                                        string val = split[1].Trim(new char[] { '"', '\'', ' ' });
                                        // A pair is skipped only when both key and value are
                                        // blank.
                                        if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(val))
                                            continue;

                                        // title (or streamtitle)
                                        if (key.Contains("title"))
                                            UpdateTag.Invoke("TITLE", val);
                                        else if (key == "streamurl")
                                            if (val.ToLowerInvariant().StartsWith("http:"))
                                                UpdateTexture.Invoke(val);
                                            else
                                                UpdateTag.Invoke("STREAMURL", val);
                                    }

                                }
                            }
                            // prepare for another round
                            icy_metadata = string.Empty;
                            icy_metadata_bytes.Clear();
                            // Starts the next audio interval of exactly icy_metaint bytes.
                            audiodata_remainingBytes = icy_metaint;
                            icy_state = ICY_STATE.AUDIO;
                        }
                        break;
                }
            }
            // Returning true keeps the download running.
            return true;
        }


        /// <summary>
        /// Overriden CB to signal, and process download at the end
        /// </summary>
        protected override void CompleteContent()
        {
            Log.LOG(LogLevel.DEBUG, logLevel, "DownloadHandler", "CompleteContent downloadComplete");
            // DecoderStream.Read stops waiting for more data once this is set.
            downloadComplete = true;
        }

        /// <summary>
        /// Detect stream length maybe?
        /// </summary>
        /// <param name="_contentLength">Content length?</param>
        protected override void ReceiveContentLengthHeader(ulong _contentLength)
        {
            Log.LOG(LogLevel.DEBUG, logLevel, "DownloadHandler", "Received Content length: {0}", _contentLength);
        }
    }
}
