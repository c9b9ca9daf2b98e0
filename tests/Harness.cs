/*
 * Builds a GameObject with the component and its AudioSource, points the source's output at a
 * fresh temp WAV, and records the events it listens for in lists, fields and a tag dictionary.
 * Tests construct it with a URL and an optional setup callback, then drive frames with Run or
 * RunToStop and read the recorded state. Test parallelization is turned off for the assembly
 * because harnesses share static state such as Platform, Console output and persistentDataPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Ice = AudioStreamIce.AudioStreamIce;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AudioStreamIce.Tests
{
    /// <summary>
    /// Starts the component the way the example does, and records what it reports.
    /// </summary>
    sealed class Harness : IDisposable
    {
        public readonly GameObject go = new GameObject("Test");
        public readonly Ice ice;
        /// <summary>
        /// A new GUID per harness keeps the output files of different tests apart, and Dispose
        /// deletes the file.
        /// </summary>
        public readonly string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        public readonly List<string> events = new List<string>();
        public readonly Dictionary<string, object> tags = new Dictionary<string, object>();
        public string[] playlist;
        public string error;

        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

        public Harness(string url, Action<Ice> setup = null)
        {
            Engine.Start();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ice-tests");
            ice = go.AddComponent<Ice>();
            ice.url = url;
            go.GetComponent<AudioSource>().outputFile = wav;
            ice.OnPlaybackStarted.AddListener(n => events.Add("started"));
            ice.OnPlaybackStopped.AddListener((n, reason) => events.Add("stopped " + reason));
            ice.OnPlaybackPaused.AddListener((n, paused) => events.Add("paused " + paused));
            ice.OnError.AddListener((n, e) => error = e);
            // A later value for the same key overwrites the earlier one, so tags hold only the
            // latest value.
            ice.OnTagChanged.AddListener((n, key, value) => tags[key] = value);
            ice.OnPlaylistItemsRetrieved.AddListener((n, items) => playlist = items);
            // setup runs after the listeners are attached, so settings it changes, such as
            // audioFormat or playOnStart, are in place before any frame runs.
            setup?.Invoke(ice);
        }

        public bool Run(Func<bool> until, double seconds = 20) => Engine.RunUntil(until, seconds);

        /// <summary>Runs frames until OnPlaybackStopped; returns the reason.</summary>
        public string RunToStop(double seconds = 20)
        {
            Run(() => events.Exists(e => e.StartsWith("stopped")), seconds);
            // Returns the first stop event, or null if the time ran out without one.
            return events.Find(e => e.StartsWith("stopped"));
        }

        /// <summary>Seconds of the WAV output whose 1024-frame blocks are not silent.</summary>
        public double AudibleSeconds()
        {
            var bytes = File.ReadAllBytes(wav);
            // Reads the channel count at offset 22 and the sample rate at offset 24 of the
            // standard 44-byte WAV header, and treats samples as 16-bit.
            int channels = BitConverter.ToInt16(bytes, 22), rate = BitConverter.ToInt32(bytes, 24);
            int block = 1024 * channels * 2, audible = 0;
            for (int i = 44; i + block <= bytes.Length; i += block)
            {
                int peak = 0;
                for (int j = i; j < i + block; j += 2)
                    peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(bytes, j)));
                // A block counts only if some sample's magnitude exceeds 1000, and the trailing
                // partial block is never scanned.
                if (peak > 1000) audible++;
            }
            // Example: 150 audible stereo blocks at 44100 Hz give 150 * 1024 / 44100 ≈ 3.48 s.
            return audible * 1024.0 / rate;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(go);
            File.Delete(wav);
        }
    }
}
