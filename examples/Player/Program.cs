// The host's part: starts the engine stand-in, creates a GameObject with AudioStreamIce, runs frames
// and prints what the component reports.
// Usage: Player <url> [AUTODETECT|MPEG|OGGVORBIS|OGGOPUS] [seconds] [output.wav]
using System;
using System.Linq;
using UnityEngine;
using Ice = AudioStreamIce.AudioStreamIce;

// Exit code 2 marks a missing url; a normal run returns 0.
if (args.Length < 1)
{
    Console.WriteLine("Usage: Player <url> [AUTODETECT|MPEG|OGGVORBIS|OGGOPUS] [seconds] [output.wav]");
    return 2;
}
// Invariant culture makes "2.5" parse the same in every locale. Without a value, the run is capped
// at 3600 seconds, one hour.
double seconds = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 3600;
string wav = args.Length > 3 ? args[3] : "output.wav";

Engine.Start();
var go = new GameObject("Player");
var ice = go.AddComponent<Ice>();
ice.url = args[0];
// Enum.Parse ignores case here, so "oggopus" works. An unknown name throws.
if (args.Length > 1)
    ice.audioFormat = Enum.Parse<Ice.AUDIO_FORMAT>(args[1], true);
go.GetComponent<AudioSource>().outputFile = wav;
// This also ignores case, so the aliases WARNING and DEBUG parse too.
if (Environment.GetEnvironmentVariable("LOGLEVEL") is string level)
    ice.logLevel = Enum.Parse<AudioStreamSupport.LogLevel>(level, true);

bool stopped = false;
ice.OnPlaybackStarted.AddListener(name => Console.WriteLine("OnPlaybackStarted {0} ({1})", name, ice.resolved_audioFormat));
ice.OnTagChanged.AddListener((name, key, value) => Console.WriteLine("OnTagChanged {0}: {1}", key, value is Texture2D t ? $"Texture2D {t.width}x{t.height}" : value));
ice.OnPlaybackPaused.AddListener((name, paused) => Console.WriteLine("OnPlaybackPaused {0}", paused));
ice.OnPlaybackStopped.AddListener((name, reason) => { Console.WriteLine("OnPlaybackStopped {0}", reason); stopped = true; });
ice.OnError.AddListener((name, error) => Console.WriteLine("OnError {0}", error));
ice.OnPlaylistItemsRetrieved.AddListener((name, items) => Console.WriteLine("OnPlaylistItemsRetrieved {0}", string.Join(" | ", items)));

// Frames run on this thread until the OnPlaybackStopped listener sets stopped or the time cap
// passes.
Engine.RunUntil(() => stopped, seconds);
// On timeout, Destroy sends OnDestroy and stops the AudioSource. Its Stop joins the audio thread
// before the totals below are printed.
if (!stopped)
    UnityEngine.Object.Destroy(go);

foreach (var info in ice.serverInfo)
    Console.WriteLine("serverInfo {0}: {1}", info.Key, info.Value);
Console.WriteLine("Platform: playing {0}, name {1}, title {2}, artist {3}, image {4}",
    Platform.IsPlaying, Platform.PlayName, Platform.TrackTitle, Platform.TrackArtist, Platform.TrackImage);
Console.WriteLine("Audio written to {0}", wav);
return 0;
