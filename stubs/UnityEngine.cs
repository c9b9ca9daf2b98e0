// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events), which is not here: it is not
// Unity. It does the engine's part for this component only: GameObjects and their components'
// lifecycle, frames and coroutines (Engine), a streamed AudioSource written to a WAV file, Texture2D
// through StbImageSharp and StbImageWriteSharp, and the few statics that the component reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    #region Attributes
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    #endregion

    #region Engine
    /// <summary>
    /// The host's handle on the engine: starts it, runs frames.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrame;
        private static bool started;

        /// <summary>
        /// Calls every static method marked [RuntimeInitializeOnLoadMethod] once.
        /// </summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            string engine = typeof(Engine).Assembly.GetName().Name;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine)))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var method in types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                    if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                        method.Invoke(null, null);
            }
            lastFrame = clock.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// One frame: Start for new components, Update for all, then the coroutines.
        /// </summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = (float)Math.Min(now - lastFrame, Time.maximumDeltaTime);
            Time.time = (float)now;
            lastFrame = now;

            var behaviours = objects.ToArray().SelectMany(o => o.components.ToArray()).OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            // Only Start and Update are sent each frame. Unlike Unity, FixedUpdate and LateUpdate
            // never run here.
            foreach (var b in behaviours)
                Send(b, "Update");

            foreach (var c in coroutines.ToArray())
                if (c.Ready() && !Step(c))
                    coroutines.Remove(c);
        }

        /// <summary>
        /// Runs frames, a frame every frameMs, until done() or the seconds have passed; returns done().
        /// </summary>
        public static bool RunUntil(Func<bool> done, double seconds, int frameMs = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Frame();
                Thread.Sleep(frameMs);
            }
            return done();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (Step(c))
                coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            coroutines.RemoveAll(c => c.owner == owner);
        }

        // runs the coroutine to its next yield; false when it has ended
        private static bool Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) return false;
                c.Wait(c.routine.Current);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        internal static void Send(object target, string message)
        {
            var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        private object waitFor;
        private float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Wait(object instruction)
        {
            waitFor = instruction;
            if (instruction is WaitForSeconds w)
                resumeAt = Time.time + w.seconds;
        }

        internal bool Ready()
        {
            switch (waitFor)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case AsyncOperation op: return op.isDone;
                // Anything else resumes the next frame, a yielded Coroutine included. Unity would
                // wait for a yielded Coroutine to finish.
                default: return true;
            }
        }
    }
    #endregion

    #region Objects and components
    public class Object
    {
        /// <summary>
        /// The name is kept per object. In Unity a component's name is its GameObject's, but here a
        /// component's name stays null.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// This works at once, not at the end of the frame as in Unity, and only on a GameObject.
        /// Destroying a single component does nothing here, where Unity removes it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray())
                {
                    if (c is MonoBehaviour b)
                    {
                        Engine.Send(b, "OnDestroy");
                        Engine.StopCoroutines(b);
                    }
                    if (c is AudioSource source)
                        source.Stop();
                }
                Engine.objects.Remove(go);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Adds the required components first, fills the null [Serializable] public fields as the serializer does, then calls Awake.
        /// </summary>
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null)
                    AddComponent(required.m_Type0);

            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (field.GetValue(component) == null && field.FieldType.IsSerializable && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
            // Only Awake is sent. Unity follows it with OnEnable, which this class never sends.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }
    }
    #endregion

    #region Statics
    public static class Time
    {
        /// <summary>Frame time, at most maximumDeltaTime as in Unity</summary>
        public static float deltaTime { get; internal set; }
        public static float maximumDeltaTime = 1f / 3f;
        public static float time { get; internal set; }
    }

    public static class Application
    {
        private static string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "AudioStreamIce");

        /// <summary>
        /// A folder of the user's that exists; the host may point it elsewhere.
        /// </summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(path); return path; }
            // Unity's persistentDataPath is read-only, so this setter exists only here. The
            // default folder is named for the component rather than for Unity's company and
            // product names.
            set { path = value; }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogFormat(string format, params object[] args) { Log(string.Format(format, args)); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogErrorFormat(string format, params object[] args) { LogError(string.Format(format, args)); }
        public static void LogException(Exception exception) { LogError(exception); }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) { return Math.Min(a, b); }
    }
    #endregion

    #region Audio
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        internal PCMReaderCallback reader;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            // The stream flag is ignored. The callback is kept and called block by block while
            // playing, where Unity calls it up front to fill the data of a clip that is not
            // streamed.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback };
        }
    }

    /// <summary>
    /// Plays its clip from a thread of its own, paced in real time, into the WAV file outputFile (no sound device here).
    /// </summary>
    public class AudioSource : Behaviour
    {
        private const int blockFrames = 1024;
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        /// <summary>
        /// This is stored only, and nothing here plays on awake. Unity plays the assigned clip when
        /// the source awakes.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public AudioClip clip { get; set; }

        /// <summary>
        /// WAV file the audio goes to, named by the host; null plays to nowhere.
        /// </summary>
        public string outputFile;

        private Thread thread;
        private volatile bool playing;

        public void Play()
        {
            Stop();
            if (clip == null) return;
            var playClip = clip;
            playing = true;
            thread = new Thread(() => Output(playClip)) { IsBackground = true, Name = "Audio" };
            thread.Start();
        }

        public void Stop()
        {
            playing = false;
            // This joins the audio thread, so Stop blocks until the current block is written.
            // Unity's Stop returns at once.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
            thread = null;
        }

        private void Output(AudioClip playClip)
        {
            var block = new float[blockFrames * playClip.channels];
            var pcm = new byte[block.Length * 2];
            // Unity sends audio to the sound device. Here it goes to 16-bit PCM in the WAV file,
            // whose header is rewritten after every block so the file stays valid if the process
            // ends mid-play.
            using (var wav = outputFile != null ? new FileStream(outputFile, FileMode.Create) : null)
            {
                WriteWavHeader(wav, playClip, 0);
                var watch = Stopwatch.StartNew();
                long frames = 0;
                // This plays until Stop, whatever samples and loop say. Unity stops a clip that
                // does not loop at its end.
                while (playing)
                {
                    Array.Clear(block, 0, block.Length);
                    playClip.reader?.Invoke(block);
                    for (int i = 0; i < block.Length; i++)
                    {
                        short s = (short)(Math.Max(-1f, Math.Min(1f, block[i] * volume)) * short.MaxValue);
                        pcm[2 * i] = (byte)s;
                        pcm[2 * i + 1] = (byte)(s >> 8);
                    }
                    if (wav != null)
                    {
                        wav.Write(pcm, 0, pcm.Length);
                        WriteWavHeader(wav, playClip, wav.Length - 44);
                    }
                    frames += blockFrames;
                    // Playback is paced against the clock. At 48000 Hz, one 1024-frame block is
                    // 1024000/48000 = 21 ms, so the thread sleeps off any lead over the elapsed
                    // time.
                    int ahead = (int)(frames * 1000L / playClip.frequency - watch.ElapsedMilliseconds);
                    if (ahead > 0)
                        Thread.Sleep(ahead);
                }
            }
        }

        private static void WriteWavHeader(Stream wav, AudioClip playClip, long dataBytes)
        {
            if (wav == null) return;
            long end = wav.Length;
            wav.Position = 0;
            var w = new BinaryWriter(wav);
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            w.Write((int)(36 + dataBytes));
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)playClip.channels);
            w.Write(playClip.frequency);
            w.Write(playClip.frequency * playClip.channels * 2);
            w.Write((short)(playClip.channels * 2));
            w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            w.Write((int)dataBytes);
            w.Flush();
            wav.Position = Math.Max(end, 44);
        }
    }
    #endregion

    #region Textures
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private byte[] rgba;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            rgba = new byte[width * height * 4];
        }

        /// <summary>
        /// Decodes PNG or JPEG data; false for anything else.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            bool png = data != null && data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';
            bool jpeg = data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width;
                height = image.Height;
                rgba = image.Data;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] EncodeToPNG()
        {
            using (var png = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }
    }
    #endregion
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        protected readonly List<TAction> listeners = new List<TAction>();
        public void AddListener(TAction call) { listeners.Add(call); }
        public void RemoveListener(TAction call) { listeners.Remove(call); }
    }

    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 arg0, T1 arg1) { foreach (var l in listeners.ToArray()) l(arg0, arg1); }
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>>
    {
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var l in listeners.ToArray()) l(arg0, arg1, arg2); }
    }
}
