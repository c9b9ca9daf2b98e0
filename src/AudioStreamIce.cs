/*
 * Plays an ICY (SHOUTcast/Icecast) stream, a playlist entry or a local audio file through this
 * object's AudioSource, driven by a state machine that Update advances once per frame. Play turns
 * the configured or given url into url_final, reading playlists and following redirects on the
 * way. Connect then reads the response headers of http sources, and Download0 starts the real
 * download into a DecoderStream until enough audio has arrived. HaveDecoder tries decoders in
 * order until one initializes, and Stream plays a looping streamed AudioClip whose PCM callback
 * pulls decoded samples. Work from other threads, such as decoder errors, artwork requests and end
 * of audio, goes through executionQueue so that state changes happen on the main thread. Stop
 * tears everything down and reports why.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace AudioStreamIce
{
    using AudioStreamSupport;

    /// <summary>
    /// The AudioSource is required because Awake, Pause, Stream and Stop all call
    /// GetComponent&lt;AudioSource&gt;() and use the result without a null check.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public class AudioStreamIce : MonoBehaviour
    {
        /// <summary>
        /// AUTODETECT queues all three decoders in EnterHaveDecoder. Each other value queues just
        /// its own decoder, so a wrong explicit choice leaves nothing to fall back on.
        /// </summary>
        public enum AUDIO_FORMAT { AUTODETECT, MPEG, OGGVORBIS, OGGOPUS }

        // Inspector
        [Header("[Source]")]
        [Tooltip("URL can be HTTP/S link to a SHOUTcast/ICEcast netstream or file in supported format, or accessible complete local filesystem path to a file.")]
        public string url = "http://somafm.com/spacestation.pls";
        [Tooltip("AUTODETECT will try MPEG, OGGVORBIS and OGGOPUS formats to play the content, in that order. If url ends with 'ogg' or 'opus' it will try Vorbis and OPUS first.\nSelect corresponding format if you know it in advance.")]
        public AUDIO_FORMAT audioFormat = AUDIO_FORMAT.AUTODETECT;

        [Tooltip("Will connect and stream from the url immediately after this component is instantiated/started")]
        public bool playOnStart = true;

        /// <summary>
        /// When set, the playlist coroutine fires the event and moves to Stop, so nothing is
        /// played.
        /// </summary>
        [Tooltip("If Url is a playlist and this is checked, all playlist's item are retrieved and delivered via event instead of playback (see 'OnPlaylistItemsRetrieved' event below)\r\nOtherwise the first item from playlist is retrieved and played. Default false.")]
        public bool retrieveAllPlaylistItems = false;

        [Tooltip("Turns on/off logging to the Console. Errors are always printed.")]
        public LogLevel logLevel = LogLevel.Error;

        [Header("[Source - advanced]")]
        [Tooltip("If on (default), an atempt to resolve the final Url is made before connecting to the media\r\nRecommended to leave ON unless specific services (such as Dropbox) require original (non redirected) location.")]
        public bool attemptToResolveUrlRedirection = true;

        // Web connection
        Dictionary<string, string> responseHeaders = null;
        /// <summary>
        /// -1 means the response had no icy-metaint header or its value did not parse. It is handed
        /// to the download handler in EnterDownload0.
        /// </summary>
        int icy_metaint = -1;
        UnityWebRequest webRequest = null;
        /// <summary>
        /// Bytes of audio that must arrive before a decoder is chosen, unless the download finishes
        /// first.
        /// </summary>
        readonly ulong minDownload = 16384;
        /// <summary>
        /// Used only to wait for response headers. ExitConnect disposes it, and Download0 opens a
        /// second request for the audio data.
        /// </summary>
        UnityWebRequest connectWR;
        float connTimeSeconds;
        /// <summary>
        /// Connect gives up once the seconds spent waiting for headers would pass this limit.
        /// </summary>
        const float connTimeMaxSeconds = 5.0f;

        // decoding
        protected DecoderBase decoder = null;   // last succesful decoder - all others are ignored
        /// <summary>
        /// Set by Decoder_OnError to the next candidate, or to null once tryList is used up.
        /// </summary>
        protected DecoderBase decoderIt = null; // current decoder in iteration
        DecoderStream decoderStream;
        /// <summary>
        /// Filled by EnterHaveDecoder and used up from the front by NextDecoder.
        /// </summary>
        List<DecoderBase> tryList = new List<DecoderBase>();    // list of decoders we'll try to play with based on url/audioFormat
        /// <summary>
        /// Set by Decoder_OnFinished and cleared on entering Stream from any state other than
        /// Pause. The PCM callback uses it as one of the two end-of-audio signals.
        /// </summary>
        bool decodingComplete = false;

        /// <summary>
        /// Stays null until a decoder reports it is initialized. EnterPlay clears it for each new
        /// play.
        /// </summary>
        public AUDIO_FORMAT? resolved_audioFormat { get; protected set; } = null;

        // Custom headers
        readonly Dictionary<string, string> customRequestHeaders = new Dictionary<string, string>();

        // Playlists
        enum PlaylistType { PLS, M3U, M3U8 }
        /// <summary>
        /// Taken from the url suffix in EnterPlay. While it is non-null, UpdatePlay runs Play again
        /// with the url found in the playlist.
        /// </summary>
        PlaylistType? playlistType = null;
        /// <summary>
        /// Filters both playlist entries and the files listed from a directory, compared with
        /// lowercase EndsWith.
        /// </summary>
        string[] supportedPlaylistItemsExtensions = new string[] { ".mp3", ".ogg", ".m3u", ".m3u8", ".pls" };
        protected string url_play;

        // Tags
        readonly Dictionary<string, System.Object> tags = new Dictionary<string, object>();
        /// <summary>
        /// Readable header values under fixed keys, plus the raw key=value parts of ice-audio-info.
        /// EnterPlay clears it.
        /// </summary>
        readonly public Dictionary<string, System.Object> serverInfo = new Dictionary<string, object>();
        /// <summary>
        /// Every response header, unfiltered. EnterPlay clears it.
        /// </summary>
        readonly public Dictionary<string, System.Object> serverDebugInfo = new Dictionary<string, object>();
        readonly object tagsLock = new object();
        /// <summary>
        /// Set by EnterPause and restored by ExitPause, whatever state follows.
        /// </summary>
        float volumeBeforePause;  // storage for volume prior to Pause

        // Events
        [Header("[Events]")]
        [Tooltip("When all playlist items are to be retrieved (see 'retrieveAllPlaylistItems' above) this event is called with a list of all playlist items instead of playback.")]
        public EventWithStringStringArrayParameter OnPlaylistItemsRetrieved;
        [Tooltip("Fired when audio playback starts.")]
        public EventWithStringParameter OnPlaybackStarted;
        [Tooltip("Fired on user Pause")]
        public EventWithStringBoolParameter OnPlaybackPaused;
        [Tooltip("Fired when playback is finished or on error.")]
        public EventWithStringSTOPREASONParameter OnPlaybackStopped;
        [Tooltip("Fired when new tag is encountered.")]
        public EventWithStringStringObjectParameter OnTagChanged;
        [Tooltip("Fired on unrecoverable error.")]
        public EventWithStringStringParameter OnError;

        #region Decoding
        // FSM
        StateMachine<STATE> fsm;
        /// <summary>
        /// Seconds since the last download-rate sample. Update computes dlRate again once this
        /// passes 1.
        /// </summary>
        float dlFrameTime;
        /// <summary>
        /// Captured in Start. UpdateIcyTagAPIC_OnMainThread compares it to decide whether it may
        /// start a coroutine directly.
        /// </summary>
        int mainThreadId;

        // States
        private enum STATE {
            /// <summary>
            /// Turns the url into url_final. It runs again for a playlist item, then moves to
            /// Connect for http or to Download0 for a local file.
            /// </summary>
            Play,
            /// <summary>
            /// Only for urls starting with http. It waits for headers, with a timeout.
            /// </summary>
            Connect,
            /// <summary>
            /// Downloads until minDownload bytes of audio have arrived or the download ends.
            /// </summary>
            Download0,
            /// <summary>
            /// Runs decoders from tryList until one initializes.
            /// </summary>
            HaveDecoder,
            /// <summary>
            /// Playback. The PCM callback reads audio, and Update forwards tags and statistics.
            /// </summary>
            Stream,
            /// <summary>
            /// Muted playback. The clip keeps running, so decoded audio keeps being used up.
            /// </summary>
            Pause,
            /// <summary>
            /// Ends playback and frees the request, the stream and the decoder. It is also the
            /// start state when playOnStart is off.
            /// </summary>
            Stop,
        }


        #region Connecting
        /// <summary>
        /// This request only waits for headers. Its data is not passed to the decoder, and
        /// Download0 fetches the stream again.
        /// </summary>
        void EnterConnect(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterConnect from {0}", fromState);


            // Delegate a web resource to the web connection
            responseHeaders = null;
            connectWR = new UnityWebRequest(url_final)
            {
                disposeDownloadHandlerOnDispose = true,
                downloadHandler = new DownloadHandlerScript()
            };
            // Asks an ICY server to put metadata into the stream and announce its interval in the
            // icy-metaint header.
            connectWR.SetRequestHeader("icy-metadata", "1");

            // Insert additional custom headers
            foreach (var kvp in customRequestHeaders)
                connectWR.SetRequestHeader(kvp.Key, kvp.Value);

            // Cleared before sending so each Connect gets its full five seconds.
            connTimeSeconds = 0;
            connectWR.SendWebRequest();
        }
        /// <summary>
        /// Polls each frame. GetResponseHeaders returns null until headers arrive, so errors and
        /// the timeout are only checked while waiting. At 60 fps the limit is reached after about
        /// 300 frames without headers.
        /// </summary>
        void UpdateConnect(float dT)
        {
            if (responseHeaders == null)
            {
                LOG(LogLevel.Debug, "Waiting for response headers..");
                responseHeaders = connectWR.GetResponseHeaders();

                // Check for errors in connection
                string fmsg = string.Empty;
                if ((connectWR.isNetworkError || connectWR.isHttpError) || !string.IsNullOrWhiteSpace(connectWR.error))
                    fmsg = string.Format("{0} error: {1}", connectWR.isNetworkError ? "Network" : connectWR.isHttpError ? "HTTP" : "Unknown", connectWR.error);
                // The sum is checked before dT is added. A timeout message replaces any error
                // message found on the same frame.
                if (connTimeSeconds + Time.deltaTime > connTimeMaxSeconds) fmsg = string.Format("Couldn't get response in {0} seconds", connTimeSeconds);
                connTimeSeconds += dT;
                // Any message, from an error or the timeout, ends in Stop with ERROR and that
                // text.
                if (!string.IsNullOrWhiteSpace(fmsg))
                    fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, fmsg);
            }
            else
            {
                // Onto pulling data from a url
                fsm.ChangeState(STATE.Download0);
            }
        }
        /// <summary>
        /// Runs on every exit, including to Stop after a failure. Headers are only parsed when they
        /// were received.
        /// </summary>
        void ExitConnect(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitConnect to {0}", toState);

            // Connection is supposed to be OK by now
            if (responseHeaders != null)
            {
                foreach (var rsp in responseHeaders)
                {
                    // if icy metadata interval header exists, store it
                    if (rsp.Key.ToLowerInvariant() == "icy-metaint")
                    {
                        // TryParse leaves 0 in icy_metaint on failure, so it is set back to -1,
                        // the "no metadata" value.
                        if (int.TryParse(rsp.Value, out icy_metaint))
                        {
                            LOG(LogLevel.Debug, "icy-metaint: {0}", icy_metaint);
                        }
                        else
                            icy_metaint = -1;
                    }

                    // Each header goes through both the readable filter and the raw copy.
                    UpdateServerHumanInfo(rsp);
                    UpdateServerDebugInfo(rsp);
                }
            }

            // clean and go..
            if (connectWR != null)
            {
                // Frees the header-only request. Download0 opens its own connection to url_final.
                connectWR.Dispose();
                connectWR = null;
            }
        }
        // ICEcast/SHOUTcast headers
        void UpdateServerHumanInfo(KeyValuePair<string, string> rsp)
        {
            // Keys are lowercased so that, for example, "Icy-Name" and "icy-name" are handled
            // alike.
            switch (rsp.Key.ToLowerInvariant())
            {
                case "icy-br":  // Bitrate + ogg info
                    // For example, a value of "128" is stored as "128 kbps".
                    serverInfo["Bitrate"] = string.Format("{0} kbps", rsp.Value);
                    break;
                case "icy-genre": // Genre
                    serverInfo["Genre"] = rsp.Value;
                    break;
                case "icy-url":   // Location
                    serverInfo["Location"] = rsp.Value;
                    break;
                case "icy-description":   // Description
                    serverInfo["Description"] = rsp.Value;
                    break;
                case "icy-name":    // Info
                    serverInfo["Info"] = rsp.Value;
                    break;
                case "ice-audio-info":  // Additional information such as bitrate, samplerate and channels
                    // ice-audio-info	ice-bitrate=44100;ice-channels=2;ice-samplerate=44100
                    var details = rsp.Value.Split(';');
                    for (int i = 0; i < details.Length; i++)
                    {
                        var pair = details[i].Split('=');
                        if (pair.Length == 2)
                            serverInfo[pair[0]] = pair[1];
                    }
                    break;
                case "server":    // Server
                    serverInfo["Server"] = rsp.Value;
                    break;
                default:
                    break;
            }
        }
        // All server headers
        void UpdateServerDebugInfo(KeyValuePair<string, string> rsp)
        {
            // A key seen twice keeps the later value.
            serverDebugInfo[rsp.Key] = rsp.Value;
        }
        #endregion

        #region Download0
        /// <summary>
        /// Entered from Connect for http urls or straight from Play for file urls. Each attempt
        /// gets a new DecoderStream that the download handler writes into and the decoders read
        /// from.
        /// </summary>
        void EnterDownload0(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterDownload0 from {0}", fromState);
            // A new stream per attempt, so nothing left from an earlier play reaches the new
            // decoder.
            decoderStream = new DecoderStream(logLevel);

            // web request
            string errorMSG = string.Empty;
            try
            {
                webRequest = new UnityWebRequest(url_final)
                {
                    disposeDownloadHandlerOnDispose = true,
                    downloadHandler = new ByteStreamDownloadHandler(new byte[16 * 1024],
                                                                      decoderStream,
                                                                          icy_metaint,
                                                                              UpdateIcyTag,
                                                                                  UpdateIcyTagAPIC_OnMainThread,
                                                                                      logLevel)
                };
            }
            catch (Exception e)
            {
                // The inner exception's message, when there is one, is appended straight after the
                // outer one.
                errorMSG = e.Message + (e.InnerException != null ? e.InnerException.Message : "");
            }

            // error ?
            if (!string.IsNullOrWhiteSpace(errorMSG))
            {
                fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, errorMSG);
            }
            else
            {
                if (!url_final.ToLowerInvariant().StartsWith("file"))
                {
                    webRequest.SetRequestHeader("Icy-MetaData", "1");
                    foreach (var kvp in customRequestHeaders)
                        webRequest.SetRequestHeader(kvp.Key, kvp.Value);
                }

                LOG(LogLevel.Debug, "Getting initial download data: {0}/{1}", (webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio, minDownload);
                // The stream gets the handler so it can follow the download's progress.
                decoderStream.downloadHandler = (ByteStreamDownloadHandler)webRequest.downloadHandler; // decoder monitors download progress

                // GO
                webRequest.SendWebRequest();
            }
        }
        /// <summary>
        /// Waits until downloadedAudio reaches minDownload or the handler reports completion. A 10
        /// KB local file, for example, finishes below 16384 bytes and still goes on to HaveDecoder.
        /// Request errors are only checked while waiting.
        /// </summary>
        void UpdateDownload0(float dT)
        {
            // early state diagnostics
            LOG(LogLevel.Debug, "Getting initial download data: {0}/{1}", (webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio, minDownload);
            if ((ulong)(webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio < minDownload && !((ByteStreamDownloadHandler)webRequest.downloadHandler).downloadComplete)
            {
                if ((webRequest.isNetworkError || webRequest.isHttpError) || !string.IsNullOrWhiteSpace(webRequest.error))
                {
                    string errorMsg = string.Format("{0} error: {1}", webRequest.isNetworkError ? "Network" : webRequest.isHttpError ? "HTTP" : "Unknown", webRequest.error);

                    fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, errorMsg);
                }
            }
            else
            {
                // are we done ?
                if ((webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio < 1)
                {
                    string errorMsg = "!proceeding with no downloaded data";  // should NOT get here
                    fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, errorMsg);
                } else
                    fsm.ChangeState(STATE.HaveDecoder);
            }
        }
        void ExitDownload0(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitDownload0 to {0}", toState);
        }
        #endregion // Download0

        #region HaveDecoder
        /// <summary>
        /// Builds tryList from audioFormat and the url suffix, then starts the first decoder at
        /// once.
        /// </summary>
        void EnterHaveDecoder(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterHaveDecoder from {0}", fromState);
            tryList.Clear();
            // Decide which decoder to use when playing
            if (audioFormat == AUDIO_FORMAT.AUTODETECT)
            {
                // The suffix test uses the whole url_final. For example, "stream.opus" queues
                // Vorbis, then Opus, then MP3.
                if (url_final.ToLowerInvariant().EndsWith("ogg") || url_final.ToLowerInvariant().EndsWith("opus"))
                {
                    // is OGG Vorbis ?
                    tryList.Add(new DecoderVorbis(decoderStream, logLevel));
                    // is OGG Opus ?
                    tryList.Add(new DecoderOggOPUS(decoderStream, logLevel));
                    // if not - MP3 then ?
                    tryList.Add(new DecoderMP3(decoderStream, logLevel));
                }
                else
                {
                    tryList.Add(new DecoderMP3(decoderStream, logLevel));
                    tryList.Add(new DecoderVorbis(decoderStream, logLevel));
                    tryList.Add(new DecoderOggOPUS(decoderStream, logLevel));
                }
            }
            else
            {
                switch (audioFormat)
                {
                    case AUDIO_FORMAT.MPEG:
                        tryList.Add(new DecoderMP3(decoderStream, logLevel));
                        break;
                    case AUDIO_FORMAT.OGGVORBIS:
                        tryList.Add(new DecoderVorbis(decoderStream, logLevel));
                        break;
                    case AUDIO_FORMAT.OGGOPUS:
                        tryList.Add(new DecoderOggOPUS(decoderStream, logLevel));
                        break;
                    default:
                        break;
                }
            }

            // At this point we need to have a functioning decoder - use the one we've queued first
            decoder = NextDecoder();
            decoder.OnStarted += Decoder_Started;
            decoder.OnFinished += Decoder_OnFinished;
            decoder.OnError += Decoder_OnError;
            decoderIt = decoder;
            // Rewinds so the decoder reads from the start of the buffered data.
            decoderStream.ResetPosition();
            decoder.Start_MT();
        }
        /// <summary>
        /// Decoder_OnError only picks the next candidate. The swap happens here on the main thread:
        /// handlers move to the new decoder, the stream is rewound and the decoder is started.
        /// Stream is entered once the current decoder reports it is initialized.
        /// </summary>
        void UpdateHaveDecoder(float dT)
        {
            // Check if current decoder has changed
            if (decoder != decoderIt && decoderIt != null)
            {
                if (decoder != null)
                {
                    decoder.OnStarted -= Decoder_Started;
                    decoder.OnFinished -= Decoder_OnFinished;
                    decoder.OnError -= Decoder_OnError;
                }
                decoder = decoderIt;    // this is a new decoder
                decoder.OnStarted += Decoder_Started;
                decoder.OnFinished += Decoder_OnFinished;
                decoder.OnError += Decoder_OnError;
                decoderStream.ResetPosition();
                decoder.Start_MT();
            }

            // Wait for decoder to read and decode some data to play
            if (!decoder.decoderInitialized) {
                LOG(LogLevel.Debug, "Waiting for decoder initialization..");
            } else
            {

                // Maps the decoder that won to the public format value.
                if (decoder is DecoderMP3) resolved_audioFormat = AUDIO_FORMAT.MPEG;
                if (decoder is DecoderVorbis) resolved_audioFormat = AUDIO_FORMAT.OGGVORBIS;
                if (decoder is DecoderOggOPUS) resolved_audioFormat = AUDIO_FORMAT.OGGOPUS;

                fsm.ChangeState(STATE.Stream);
            }
        }
        void ExitHaveDecoder(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitHaveDecoder to {0}", toState);
        }
        void Decoder_Started(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Each error moves to the next queued decoder. When none is left, or playback is already
        /// in Stream, Stop is queued so the state change happens in Update on the main thread
        /// rather than in the decoder's context.
        /// </summary>
        void Decoder_OnError(object sender, DecoderBase.DecoderErrorEventArgs e)
        {
            LOG(LogLevel.Error, "Decoder_OnError: {0} {1}", sender, e.message);

            decoderIt = NextDecoder();

            // Already streaming ?
            if (decoderIt == null || fsm.CurrentState.ID == STATE.Stream)
            {
                ScheduleAction(() =>
                {
                    fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, e.message);
                });
            }
        }
        void Decoder_OnFinished(object sender, EventArgs e)
        {
            LOG(LogLevel.Verbose, "Decoder_OnFinished {0}", sender);
            // Combined with pcmZeroFrames in PCMReaderCallback to detect the end of audio.
            decodingComplete = true;
        }

        /// <summary>
        /// Takes decoders first in, first out and returns null when none are left.
        /// </summary>
        DecoderBase NextDecoder()
        {
            DecoderBase item = null;
            // any more decoders in tryList ?
            if (tryList.Count > 0)
            {
                // use the next in the tryList
                item = tryList[0];
                tryList.RemoveAt(0);
                LOG(LogLevel.Debug, "LOAD {0}", item);
            }
            return item;
        }
        #endregion // HaveDecoder

        #endregion // Decoding

        #region States
        // helper vars
        private string go_name;

        #region Idle
        void EnterIdle(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterIdle from {0}", fromState);
        }
        void UpdateIdle(float dT)
        {
        }
        void ExitIdle(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitIdle to {0}", toState);
        }
        #endregion

        #region Pause
        /// <summary>
        /// Pauses by muting, not by pausing the AudioSource. Because of this, EnterStream does not
        /// build the clip again when leaving Pause.
        /// </summary>
        void EnterPause(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterPause from {0}", fromState);
            volumeBeforePause = GetComponent<AudioSource>().volume;
            GetComponent<AudioSource>().volume = 0;
            OnPlaybackPaused.Invoke(gameObject.name, true);
        }
        void UpdatePause(float dT)
        {
        }
        /// <summary>
        /// The volume is restored on any exit, including to Stop, so a stopped player is not left
        /// muted.
        /// </summary>
        void ExitPause(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitPause to {0}", toState);
            GetComponent<AudioSource>().volume = volumeBeforePause;
            OnPlaybackPaused.Invoke(gameObject.name, false);
        }
        #endregion

        #endregion

        #region Control playback

        #region Platform
        /// <summary>
        /// Toggles: resumes when playing or paused, otherwise starts a new play.
        /// </summary>
        public void Platform_Played()
        {
            if (IsPlayingOrPaused)
                PauseUnpause(false);
            else
                Play();
        }
        public void Platform_Stopped()
        {
            Stop(STOP_REASON.USER);
        }

        /// <summary>
        /// Outside Stream and Pause there is nothing to pause, so this stops instead.
        /// </summary>
        public void Platform_Paused()
        {
            if (IsPlayingOrPaused)
                PauseUnpause(true);
            else
                Stop(STOP_REASON.USER);
        }

        #endregion

        #region Custom request headers
        /// <summary>
        /// A null key is ignored. A null value is stored and later passed to SetRequestHeader. The
        /// headers are read when requests are created, so changes apply to the next Play.
        /// </summary>
        public void SetCustomRequestHeader(string key, string value)
        {
            if (key == null) return;
            if (customRequestHeaders.ContainsKey(key))
                customRequestHeaders[key] = value;
            else
                customRequestHeaders.Add(key, value);
        }
        // web inteface compatibility
        private Dictionary<string, string> CustomRequestHeaders()
        {
            return customRequestHeaders;
        }
        /// <summary>
        /// Requests already created keep the headers they were given.
        /// </summary>
        public void ClearCustomRequestHeaders()
        {
            customRequestHeaders.Clear();
        }
        #endregion

        #region Play
        /// <summary>
        /// Resets statistics, tags and the resolved format, then works out url_play. A playlist url
        /// leaves url_final null while the coroutine runs. Any other url becomes url_final
        /// directly.
        /// </summary>
        void EnterPlay(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterPlay from {0}", fromState);
            dlRate = 0; // more sensible ?
            dlPlaybackTime = 0; dlFrameTime = 0;
            tags.Clear();
            serverInfo.Clear();
            serverDebugInfo.Clear();
            resolved_audioFormat = null;

            // msgOpt carries the url from Play(string) or the playlist item that UpdatePlay passes
            // back. For example, ".pls" → coroutine sets url_final to an http item → Play is
            // entered again with it → no playlist suffix → url_final = url_play → Connect.
            if (!string.IsNullOrWhiteSpace(msgOpt))     // ASMS API: a different url
                url_play = msgOpt; 
            else                                        // Play() - use the one specified as parameter
                url_play = url;

            // UpdatePlay waits while url_final is null, which gives the playlist coroutine time to
            // finish.
            url_final = null; icy_metaint = -1;
            string finalUrl = url_play;

            // Resolving Url
            if (attemptToResolveUrlRedirection)
            {
                string error = null;
                (finalUrl, error) = UWR.TryToResolveUrl(url_play);

                if (!string.IsNullOrWhiteSpace(error))
                {
                    // error is a hard one..
                    if (string.IsNullOrWhiteSpace(finalUrl))
                    {
                        fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, error);
                        // Stop has been requested, so neither playlist detection nor url_final
                        // runs.
                        return;
                    }

                    // ..or maybe not..
                    LOG(LogLevel.Warning, "Redirected Url {0} : {1}", finalUrl,  error);
                }

                if (finalUrl != url_play)
                {
                    url_play = finalUrl;
                    LOG(LogLevel.Debug, "Using redirected Url: {0}", url_play);
                }
            }

            // nothing goes without saying
            playlistType = null;
            // A url ending in "m3u8" does not end in "m3u", so the three tests cannot both match.
            if (url_play.ToLowerInvariant().EndsWith("pls", StringComparison.OrdinalIgnoreCase)) playlistType = PlaylistType.PLS;
            else if (url_play.ToLowerInvariant().EndsWith("m3u", StringComparison.OrdinalIgnoreCase)) playlistType = PlaylistType.M3U;
            else if (url_play.ToLowerInvariant().EndsWith("m3u8", StringComparison.OrdinalIgnoreCase)) playlistType = PlaylistType.M3U8;

            // that's all folks..

            if (playlistType != null)
            {
                // The coroutine sets url_final when it is done. It changes to Stop itself on
                // failure or in retrieve-all mode.
                StartCoroutine(RetrieveURLsFromPlaylist());
            }
            else
            {
                // try everything
                url_final = url_play;
            }
        }
        void UpdatePlay(float dT)
        {
            if (!string.IsNullOrWhiteSpace(url_final))
            {
                if (playlistType != null)
                {
                    // along for the ride with all the considerations
                    // for playlist, just reloop the Playing state until we have a semi-final url
                    fsm.ChangeStateLoop(STATE.Play,-1,url_final);
                }
                else
                {
                    // The "http" prefix also covers https.
                    if (url_final.ToLowerInvariant().StartsWith("http"))
                    {
                        fsm.ChangeState(STATE.Connect);
                    }
                    else
                    {
                        if (!url_final.ToLowerInvariant().StartsWith("file://"))
                            url_final = "file://" + url_final;

                        fsm.ChangeState(STATE.Download0);
                    }
                }
            }
        }
        void ExitPlay(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitPlay to {0}", toState);
        }
        #region Playlists
        /// <summary>
        /// Downloads the playlist text, parses it, then either hands every item to the event or
        /// puts the first item in url_final. Both failure paths wait 0.5 s before Stop.
        /// </summary>
        IEnumerator RetrieveURLsFromPlaylist()
        {
            string playlist = string.Empty;
            // retrieve the playlist itself
            if (!url_play.ToLowerInvariant().StartsWith("http", StringComparison.OrdinalIgnoreCase) && !url_play.ToLowerInvariant().StartsWith("file", StringComparison.OrdinalIgnoreCase))
                url_play = "file://" + url_play;
            using (var www = UnityWebRequest.Get(url_play))
            {
                foreach (var kvp in customRequestHeaders)
                    www.SetRequestHeader(kvp.Key, kvp.Value);
                LOG(LogLevel.Debug, "Retrieving {0}", url_play);

                yield return www.SendWebRequest();
                if (www.isNetworkError || !string.IsNullOrWhiteSpace(www.error))
                {
                    string e = string.Format("Can't read playlist from {0} - {1}",url_play, www.error);
                    LOG(LogLevel.Error, e);
                    yield return new WaitForSeconds(0.5f);
                    fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, e);
                    yield break;
                }

                playlist = www.downloadHandler.text;
            }

            // process it
            List<string> plItems = new List<string>();
            // M3U and M3U8 share one parser. Any other playlist type is read as PLS.
            if (playlistType.Value == PlaylistType.M3U || playlistType.Value == PlaylistType.M3U8) plItems = URLsFromM3UPlaylist(playlist);
            else plItems = URLsFromPLSPlaylist(playlist);
            

            // something went wrong ?
            if (plItems.Count < 1 || string.IsNullOrWhiteSpace(plItems[0]))
            {
                string e = string.Format("Can't parse playlist {0}",url_play);
                LOG(LogLevel.Error, e);
                yield return new WaitForSeconds(0.5f);
                fsm.ChangeState(STATE.Stop, (int)STOP_REASON.ERROR, e);
            }
            else
            {
                // event or queued url
                if (retrieveAllPlaylistItems)
                {
                    LOG(LogLevel.Debug, "Sending playlist items: {0}", plItems.Count);
                    OnPlaylistItemsRetrieved.Invoke(gameObject.name, plItems.ToArray());
                    fsm.ChangeState(STATE.Stop);
                }
                else
                {
                    // use the first item
                    url_final = plItems[0];
                    LOG(LogLevel.Debug, "URL from playlist: {0}", url_final);
                }
            }
        }

        /// <summary>
        /// Skips blank lines and '#' comments. http lines are kept as they are. A directory line
        /// adds its top-level files, grouped by extension in supportedPlaylistItemsExtensions
        /// order, so a.ogg comes after z.mp3. Any other line is kept only if it ends with a
        /// supported extension.
        /// </summary>
        List<string> URLsFromM3UPlaylist(string _playlist)
        {
            List<string> urls = new List<string>();
            using (StringReader reader = new StringReader(_playlist))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0 && line[0] != '#')
                    {
                        // direct link ?
                        if (line.ToLowerInvariant().StartsWith("http"))
                            urls.Add(line);
                        else
                        // file(s) ?
                        if (Directory.Exists(line))
                        {
                            // add everything from this directory
                            foreach (var te in supportedPlaylistItemsExtensions)
                            {
                                // Search covers only the top directory, with one search per
                                // extension.
                                var files = Directory.GetFiles(line, "*" + te, SearchOption.TopDirectoryOnly);
                                foreach (var file in files)
                                    urls.Add(file);
                            }
                        }
                        else
                        {
                            // supported file extension ?
                            foreach (var te in supportedPlaylistItemsExtensions)
                                if (line.ToLowerInvariant().EndsWith(te))
                                    urls.Add(line);
                        }
                    }
                }

                return urls;
            }
        }

        /// <summary>
        /// Only "FileN=" entries are used. For example, "File2=music/a.ogg" gives "music/a.ogg",
        /// while "Title2=..." and "NumberOfEntries=..." are skipped. A value is kept if it starts
        /// with http or ends with a supported extension.
        /// </summary>
        List<string> URLsFromPLSPlaylist(string _playlist)
        {
            List<string> urls = new List<string>();
            using (StringReader reader = new StringReader(_playlist))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    // Lines of 4 characters or fewer once trimmed are skipped, so the Substring(0, 4)
                    // below always has enough characters.
                    if (line.Trim().Length > 4)
                    {
                        // The Trim is applied only for these tests. The '=' position below comes
                        // from the untrimmed line.
                        if ("FILE" == line.Trim().Substring(0, 4).ToUpperInvariant())
                        {
                            // With no '=' in the line, IndexOf gives -1 and i is 0, so the whole
                            // trimmed line is tested.
                            int i = line.IndexOf("=") + 1;
                            line = line.Substring(i, line.Length - i).Trim();
                            // direct link ?
                            if (line.ToLowerInvariant().StartsWith("http"))
                                urls.Add(line);
                            else
                            {
                                // supported file extension ?
                                foreach (var te in supportedPlaylistItemsExtensions)
                                    if (line.ToLowerInvariant().EndsWith(te))
                                        urls.Add(line);
                            }
                        }
                    }
                    line = reader.ReadLine();
                }
                return urls;
            }
        }
        #endregion
        #endregion

        #region Stop
        [System.Serializable]
        public class EventWithStringSTOPREASONParameter : UnityEngine.Events.UnityEvent<string, STOP_REASON> { }
        /// <summary>
        /// AUDIO_COMPLETE comes from the PCM callback at end of data, USER from the public API or
        /// OnDestroy, and ERROR from failures in the states.
        /// </summary>
        public enum STOP_REASON { AUDIO_COMPLETE, USER, ERROR }

        /// <summary>
        /// Reports an error first, then stops and unhooks the decoder, closes the stream, stops the
        /// AudioSource and aborts the download, and finally notifies the platform and listeners
        /// with the reason.
        /// </summary>
        void EnterStop(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterStop [{0} {1}] from {2}", (STOP_REASON)enterOpt, msgOpt, fromState);
            // anything to report to the outside ?
            if (enterOpt == (int)STOP_REASON.ERROR)
            {
                LOG(LogLevel.Error, msgOpt);
                OnError.Invoke(gameObject.name, msgOpt);
            }

            if (decoder != null)
            {
                decoder.Stop();
                decoder.OnFinished -= Decoder_OnFinished;
                decoder.OnError -= Decoder_OnError;
            }

            if (decoderStream != null) decoderStream.Close();

            GetComponent<AudioSource>().Stop();

            if (webRequest != null)
            {
                webRequest.Abort();
                // downloadComplete is set before disposal so that code reading it, such as
                // PCMReaderCallback, sees the download as ended.
                if (webRequest.downloadHandler != null)
                {
                    ((ByteStreamDownloadHandler)webRequest.downloadHandler).downloadComplete = true;
                    webRequest.downloadHandler.Dispose();
                }
                webRequest.Dispose();
                webRequest = null;
            }

            Platform.SetStop();

            OnPlaybackStopped.Invoke(gameObject.name, (STOP_REASON)enterOpt);
        }
        void UpdateStop(float dT)
        {
        }
        void ExitStop(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitStop to {0}", toState);
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Counts only time in Stream, so paused time is left out. EnterPlay resets it.
        /// </summary>
        public float dlPlaybackTime { get; protected set; }
        /// <summary>
        /// Empty PCM reads allowed before end of audio is accepted. Stop needs more than 32, i.e.
        /// at least 33 such callbacks, and also a finished download or decoder.
        /// </summary>
        const int pcmZeroFramesMax = 32;
        int pcmZeroFrames;
        /// <summary>
        /// A new clip is built only when not coming from Pause. Its length is decoder.samplerate
        /// sample frames, so it lasts one second, for example 44100 frames at 44100 Hz. Looping
        /// keeps Unity calling PCMReaderCallback for as long as it plays.
        /// </summary>
        void EnterStream(STATE fromState, int enterOpt, string msgOpt)
        {
            LOG(LogLevel.Verbose, "EnterStream {0}", fromState);
            // streaming clip
            if (fromState != STATE.Pause)
            {
                // Reads stay blocked while the clip is set up, so the callback returns silence
                // until Play has been called.
                allowPCMreads = false;
                decodingComplete = false;
                int samples = decoder.samplerate;

                // Create an in-game dynamic one-shot audio clip and assign it to the AudioSource
                AudioSource audioSource = GetComponent<AudioSource>();
                audioSource.clip = AudioClip.Create(url_final, samples, decoder.channels, decoder.samplerate, true, (data) => PCMReaderCallback(data));
                audioSource.loop = true;    // OnAudioRead is continuous - loop doesn't matter, but do not set it false
                LOG(LogLevel.Debug, "Streaming looping audio clip, samples: {0}, channels: {1}, samplerate: {2}", samples, decoder.channels, decoder.samplerate);

                // be positive..
                pcmZeroFrames = 0;  // # of successive 0 frames from reader callback
                // Download statistics restart when playback starts.
                dlRate = 0; dl = 0;
                audioSource.Play();
                allowPCMreads = true;

                // tag data: title / artist, artwork, etc.
                Platform.SetPlay(DefaultArtist());

                OnPlaybackStarted.Invoke(gameObject.name);
            }
        }
        /// <summary>
        /// Runs only in Stream, so tags that arrive while paused are handled on resume.
        /// </summary>
        void UpdateStream(float dT)
        {
            ProcessStats();
            ProcessTags();
        }
        void ExitStream(STATE toState)
        {
            LOG(LogLevel.Verbose, "ExitStream to {0}", toState);
        }

        void ProcessStats()
        {
            dlPlaybackTime += Time.deltaTime;
        }

        /// <summary>
        /// May be called from the download handler's thread and from the artwork coroutine. It
        /// returns only when both the name and the value are blank. Otherwise it stores the value
        /// and raises tagsChanged for ProcessTags.
        /// </summary>
        public void UpdateIcyTag(string tagName, System.Object tagValue)
        {
            lock (tagsLock)
            {
                if (string.IsNullOrWhiteSpace(tagName) && (tagValue == null || string.IsNullOrWhiteSpace(tagValue.ToString())))
                    return;
                tags[tagName] = tagValue;
                tagsChanged = true;
            }
        }
        /// <summary>
        /// Set under tagsLock. ProcessTags clears it before taking the lock, so a tag set during
        /// processing raises it again.
        /// </summary>
        bool tagsChanged;
        /// <summary>
        /// Artwork is always stored under "APIC_3", so each new image replaces the previous entry.
        /// Off the main thread the call is queued and repeated from Update. The this != null check
        /// uses Unity's destroyed-object comparison, so no coroutine is started on a destroyed
        /// component.
        /// </summary>
        public void UpdateIcyTagAPIC_OnMainThread(string texture_url)
        {
            string tagKey = "APIC_" + 3;
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                if (this != null)
                    StartCoroutine(UpdateIcyTagAPIC(tagKey, texture_url));
            } else
            {
                // in case the action was called off main thread
                ScheduleAction(() =>
                {
                    UpdateIcyTagAPIC_OnMainThread(texture_url);
                });
            }
        }
        /// <summary>
        /// On failure a text value takes the tag's place. ProcessTags saves only Texture2D values,
        /// so that text reaches listeners but not the platform image.
        /// </summary>
        IEnumerator UpdateIcyTagAPIC(string tagName, string texture_url)
        {
            using UnityWebRequest wr = UnityWebRequestTexture.GetTexture(texture_url);
            yield return wr.SendWebRequest();
              
            if (string.IsNullOrWhiteSpace(wr.error) && !wr.isHttpError && !wr.isNetworkError && wr.isDone)
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(wr);
                UpdateIcyTag(tagName, texture);
            }
            else
            {
                UpdateIcyTag(tagName, "(unable to load texture) " + texture_url);
            }
        }

        /// <summary>
        /// Codec tags are forwarded every frame that decoder.Tags has entries. APIC bytes are
        /// decoded, saved as PNG and passed on as a texture, and title or artist keys also update
        /// the platform. When any ICY tag has changed, the whole ICY tag set is sent again.
        /// </summary>
        void ProcessTags()
        {
            Dictionary<string, System.Object> codec_tags = decoder.Tags;
            // codec tags - accumulate
            if (codec_tags != null)
            {
                foreach (var item in codec_tags)
                {
                    LOG(LogLevel.Verbose, "New codec tag: {0}:{1}", item.Key, item.Value);
                    if (item.Key.StartsWith("APIC"))
                    {
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // decoded image.
                        Texture2D texture = new Texture2D(2, 2);
                        if (texture.LoadImage(item.Value as byte[]))
                        {
                            // Saved without overwrite, so an existing image file for this url is
                            // reused.
                            var imagePath = SaveTextureToImage(texture);
                            Platform.SetTrackImage(imagePath);   // try to load image from cache - pictures are frequently the same
                            if (OnTagChanged != null) OnTagChanged.Invoke(gameObject.name, item.Key, texture);
                        }
                        else
                            Debug.LogWarningFormat("Unable to load {0} image", item.Key);
                    }
                    else
                    {
                        // Prefix tests are lowercase, so "TITLE" and "title2" both count as
                        // titles.
                        if (item.Key.ToLowerInvariant().StartsWith("title"))
                            Platform.SetTrackTitle(item.Value as string);
                        else if (item.Key.ToLowerInvariant().StartsWith("artist"))
                            Platform.SetTrackArtist(item.Value as string);

                        if (OnTagChanged != null) OnTagChanged.Invoke(gameObject.name, item.Key, item.Value);
                    }
                }
            }

            // Icy tags - update at once

            if (tagsChanged)
            {
                tagsChanged = false;
                lock (tagsLock)
                {
                    // The lock is held while listeners run, so the download thread cannot change
                    // tags during the loop.
                    var tagVEnum = tags.GetEnumerator();
                    while (tagVEnum.MoveNext())
                    {
                        LOG(LogLevel.Verbose, "New Icy tag: {0}:{1}", tagVEnum.Current.Key, tagVEnum.Current.Value);

                        // ARTWORK - save to disk, send os file address to Platform and send Texture2D object to User
                        if (tagVEnum.Current.Key.StartsWith("APIC"))
                        {
                            Texture2D texture = tagVEnum.Current.Value as Texture2D;
                            if (texture != null)
                            {
                                // saved over the last one, as a later track can bring new artwork under the same file name
                                var imagePath = SaveTextureToImage(texture, true);
                                Platform.SetTrackImage(imagePath);
                            }
                        }
                        // Other tags
                        else
                        {
                            if (tagVEnum.Current.Key.ToLowerInvariant().StartsWith("title")) Platform.SetTrackTitle(tagVEnum.Current.Value as string);
                            else if (tagVEnum.Current.Key.ToLowerInvariant().StartsWith("artist")) Platform.SetTrackArtist(tagVEnum.Current.Value as string);
                        }

                        if (OnTagChanged != null) OnTagChanged.Invoke(gameObject.name, tagVEnum.Current.Key, tagVEnum.Current.Value);

                    }
                }
            }
        }

        #region Save tag image to disk, to be loaded by platform UI, otherwise we need to implement Texture2D interface and scale it for use..

        /// <summary>
        /// The file name comes from a hash of url_final, so each stream url gets one image file in
        /// persistentDataPath. Returns null when PNG encoding gives no bytes.
        /// </summary>
        string SaveTextureToImage(Texture2D texture, bool overwrite = false)
        {

            // unique file name in the application's persistent data folder
            string fn = Path.Combine(Application.persistentDataPath, StringHelper.EscapedBase64Hash(url_final) + ".png");

            if (File.Exists(fn) && !overwrite)
                return fn;

            byte[] bytes = texture.EncodeToPNG();
            if (bytes == null) return null;
            File.WriteAllBytes(fn, bytes);
            return fn;
        }

        #endregion

        /// <summary>
        /// Picks icy-name, then icy-url, then icy-description from serverInfo, and otherwise
        /// url_play. The "Ice" start value is always replaced.
        /// </summary>
        protected string DefaultArtist()
        {
            string clipName = "Ice";
            if (serverInfo.ContainsKey("Info"))
                clipName = serverInfo["Info"] as string;
            else if (serverInfo.ContainsKey("Location"))
                clipName = serverInfo["Location"] as string;
            else if (serverInfo.ContainsKey("Description"))
                clipName = serverInfo["Description"] as string;
            else
                clipName = url_play;
            return clipName;
        }
        #endregion

        #region Other properties
        public string url_final { get; protected set; }
        public ulong dl { get; protected set; }
        /// <summary>
        /// Audio bytes received in the last sample window of about one second. For example, dl
        /// 100000 then 116000 gives 16000.
        /// </summary>
        public ulong dlRate { get; protected set; }
        #endregion
        #endregion

        #region Public
        /// <summary>
        /// Queued, so it runs on the main thread in a later Update. It is ignored unless the player
        /// is in Stop.
        /// </summary>
        public void Play()
        {
            ScheduleAction(() =>
            {
                if(!IsRunning) fsm.ChangeState(STATE.Play);
            });
        }
        /// <summary>
        /// The url goes to EnterPlay as msgOpt and is used in place of the url field.
        /// </summary>
        public void Play(string fromUrl)
        {
            ScheduleAction(() =>
            {
                if (!IsRunning)
                    fsm.ChangeState(STATE.Play, -1, fromUrl);
            });
        }

        /// <summary>
        /// USER and AUDIO_COMPLETE change state at once on the caller's thread. An ERROR request is
        /// queued and enters Stop with USER, so OnError is not raised for it.
        /// </summary>
        public void Stop(STOP_REASON stop_reason = STOP_REASON.USER)
        {
            if (stop_reason == STOP_REASON.ERROR)
                ScheduleAction(() => fsm.ChangeState(STATE.Stop, (int)STOP_REASON.USER));
            else
            {
                fsm.ChangeState(STATE.Stop, (int)stop_reason);
            }
        }

        /// <summary>
        /// Queued, and ignored unless the player is in Stream or Pause when it runs.
        /// </summary>
        public void PauseUnpause(bool pause)
        {
            var newstate = pause ? STATE.Pause : STATE.Stream;
            ScheduleAction(() =>
            {
                if(fsm.CurrentState.ID == STATE.Stream || fsm.CurrentState.ID == STATE.Pause)
                    fsm.ChangeState(newstate);
            });
        }

        public long decoderStreamBufferedLength => decoderStream != null ? decoderStream.decoderStreamBufferedLength : 0;
        public long decoderStreamBufferCutoff => decoderStream != null ? decoderStream.decoderStreamBufferCutoff : 0;
        /// <summary>
        /// False before Start has built the state machine.
        /// </summary>
        public bool IsRunning => fsm != null ? fsm.CurrentState.ID != STATE.Stop : false;
        public bool IsPlayingOrPaused => fsm != null ? fsm.CurrentState.ID == STATE.Stream || fsm.CurrentState.ID == STATE.Pause : false;
        public bool IsPaused => fsm != null ? fsm.CurrentState.ID == STATE.Pause : false;
        /// <summary>
        /// Seconds of decoded audio waiting in the decoder's PCM buffer, or 0 with no decoder.
        /// </summary>
        public float BufferedTime => (decoder != null && decoder.outputPCM != null) ? (float)decoder.outputPCM.BufferedDuration.TotalSeconds : 0;
        public float BufferedTimeCap => (decoder != null && decoder.outputPCM != null) ? (float)decoder.outputPCM.BufferDuration.TotalSeconds : 0;
        public bool DecoderBusy => decoder != null ? !decoder.sleeping : false;


        #endregion

        #region Unity framework
        /// <summary>
        /// Silences and clears the AudioSource so nothing plays before a stream clip exists. The
        /// name is cached so LOG never has to read gameObject.
        /// </summary>
        void Awake()
        {
            // Set up audio player
            AudioSource audioSource = GetComponent<AudioSource>();
            audioSource.Stop();
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            audioSource.clip = null;

            go_name = gameObject.name;
        }

        /// <summary>
        /// The state machine is built here, not in Awake, so Update and OnDestroy guard against a
        /// null fsm only up to this point. Actions queued earlier wait in executionQueue.
        /// </summary>
        void Start()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;

            // initialize FSM
            STATE state0 = playOnStart ? STATE.Play : STATE.Stop;
            var reflector = new StateReflector<STATE>(this);
            fsm = new StateMachine<STATE>(reflector.GetStates(), state0);
        }

        /// <summary>
        /// Order per frame: advance the state machine, run at most one queued action, then sample
        /// the download rate. Three queued actions therefore take three frames.
        /// </summary>
        void Update()
        {
            // update FSM
            fsm.Update(Time.deltaTime);

            // process data on main thread
            lock (executionQueue)
            {
                if (executionQueue.Count > 0)
                {
                    Action action = executionQueue.Dequeue();
                    action();
                }
            }

            // buffer download rate
            if ((dlFrameTime += Time.deltaTime) > 1 && webRequest != null && webRequest.downloadHandler != null)
            {
                dlFrameTime = 0;
                dlRate = (ulong)(webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio - dl;
                dl = (ulong)(webRequest.downloadHandler as ByteStreamDownloadHandler).downloadedAudio;
            }
        }

        /// <summary>
        /// Stop is entered at once because the USER reason is not queued.
        /// </summary>
        void OnDestroy()
        {
            // If Start never ran, fsm is null here, because the state machine is only built in
            // Start, and there is nothing to stop.
            if (fsm != null)
                Stop(STOP_REASON.USER);
        }
        #endregion
        #region Data, PCM reader (called from Unity Sound subsystem (some OS thread), so beware
        /// <summary>
        /// Written on the main thread and read on the audio thread. Clearing it makes the callback
        /// return silence.
        /// </summary>
        private bool allowPCMreads = false;

        /// <summary>
        /// Called on Unity's audio thread. It fills the buffer from the decoder's PCM output. After
        /// repeated empty reads, with the download or the decoding finished, it queues a Stop,
        /// since the state machine must only change on the main thread.
        /// </summary>
        void PCMReaderCallback(float[] data)
        {
            Array.Clear(data, 0, data.Length); // clear it, because shorter read will leave remaining samples as they were after last read
            if (allowPCMreads)
            {
                if (decoder == null || decoder.outputPCM == null)
                    return;

                int samples = decoder.outputPCM.ReadSamples(data);
                if (samples < 1)
                {
                    // no samples available - is download complete ?
                    bool done = ((ByteStreamDownloadHandler)webRequest.downloadHandler).downloadComplete;
                    // The counter only increases while in Stream, so a long stall before the end
                    // of the data does not stop playback by itself.
                    if (++pcmZeroFrames > pcmZeroFramesMax && (done || decodingComplete))
                    {
                        LOG(LogLevel.Verbose, "PCMR #{0} DL: {1} Cod: {2}", pcmZeroFrames, done, decodingComplete);
                        // Cleared before queueing so later callbacks do not queue more Stops.
                        allowPCMreads = false;
                        ScheduleAction(() => fsm.ChangeState(STATE.Stop, (int)STOP_REASON.AUDIO_COMPLETE));
                    }
                }
            }
        }
        /// <summary>
        /// Usable from any thread. Update runs the actions in order, one per frame.
        /// </summary>
        void ScheduleAction(Action action)
        {
            lock (executionQueue)
                executionQueue.Enqueue(action);
        }
        readonly Queue<Action> executionQueue = new Queue<Action>();

        #endregion

        #region Helpers
        protected void LOG(LogLevel requestedLogLevel, string format, params object[] args)
        {
            Log.LOG(requestedLogLevel, logLevel, go_name, format, args);
        }
        #endregion
    }
}
