// Stand-in for the Unity engine (UnityEngine): PlayerLoop is the frame-loop driver a player calls
// (the host's side, not a Unity API). Boot installs the main-thread SynchronizationContext, runs the
// [RuntimeInitializeOnLoadMethod] methods of the loaded code in Unity's order around the scene the
// player builds; Frame runs one frame (context pump, Start, Update, coroutines, the IMGUI passes,
// end-of-frame coroutines, deferred Destroy, quit); Script feeds input lines; Drawn holds what the
// last frame's IMGUI drew; Finished and ExitCode report an Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("UnityPlayer")]
[assembly: InternalsVisibleTo("Lynx.Tests")]

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        static readonly MainThreadContext context = new MainThreadContext();
        static double lastFrame;

        internal static bool Finished { get; private set; }
        internal static int ExitCode => Application.exitCode;
        /// <summary>Each line is one label, button, field, box or texture of the last Repaint, with its screen rectangle.</summary>
        internal static IReadOnlyList<string> Drawn => GUI.drawn;

        internal static void Boot(Assembly code, Action buildScene)
        {
            context.thread = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
            Application.isPlaying = true;
            foreach (var stage in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                Initialize(code, stage);
            buildScene?.Invoke();
            Initialize(code, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Initialize(Assembly code, RuntimeInitializeLoadType stage)
        {
            foreach (var type in code.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == stage)
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs one frame; false once the player has quit.</summary>
        internal static bool Frame()
        {
            if (Finished) return false;
            if (Application.targetFrameRate > 0)
            {
                double wait = lastFrame + 1.0 / Application.targetFrameRate - Time.realtimeSinceStartupAsDouble;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            lastFrame = Time.realtimeSinceStartupAsDouble;
            Time.BeginFrame(); Input.BeginFrame();
            context.Pump();
            EventSystems.PointerEventData.Dispatch();
            foreach (var b in Behaviours()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
            Resume(false);
            GUI.Frame(Behaviours().Where(b => Message(b.GetType(), "OnGUI") != null).ToList());
            Resume(true);
            coroutines.RemoveAll(c => c.done);
            var dying = pendingDestroy.ToArray(); pendingDestroy.Clear();
            foreach (var o in dying) o.DestroyNow();
            if (Application.quitRequested) Quit();
            return !Finished;
        }

        static List<Behaviour> Behaviours() => components.OfType<Behaviour>().ToList();

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray()) if (c.Ready(endOfFrame)) c.Step();
        }

        static void Quit()
        {
            Application.quitRequested = false;
            if (!Application.WantsToQuit()) return;
            Application.Quitting();
            foreach (var b in Behaviours()) Send(b, "OnApplicationQuit");
            foreach (var g in objects.ToArray()) g.DestroyNow();
            PlayerPrefs.Save();
            Finished = true;
        }

        /// <summary>Sends OnApplicationPause(paused) to every behaviour, as a suspend or resume does.</summary>
        internal static void Pause(bool paused) { foreach (var b in Behaviours()) Send(b, "OnApplicationPause", paused); }

        /// <summary>
        /// One input line: "move X Y", "click X Y [COUNT]", "down X Y", "up X Y", "key NAME",
        /// "hold NAME", "release NAME", "type TEXT" or "scroll DY"; X and Y are screen pixels from
        /// the top left. It takes effect in the next frame; a key is released in the frame after.
        /// </summary>
        internal static void Script(string line)
        {
            var p = line.Trim().Split(new[] { ' ' }, 2); if (p[0].Length == 0) return;
            Input.Later(() => Apply(p[0], p.Length > 1 ? p[1] : "", line));
        }

        static void Apply(string verb, string rest, string line)
        {
            float[] n = rest.Split(' ').Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f).ToArray();
            switch (verb)
            {
                case "move": Input.Move(n[0], n[1]); break;
                case "down": Input.Move(n[0], n[1]); Input.Button(0, true); break;
                case "up": Input.Move(n[0], n[1]); Input.Button(0, false); break;
                case "click": Input.Move(n[0], n[1]); int count = n.Length > 2 ? (int)n[2] : 1; Input.Button(0, true, count); Input.Button(0, false, count); break;
                case "key": var k = Key(rest); Input.Key(k, true); Input.Later(() => Input.Key(k, false)); break;
                case "hold": Input.Key(Key(rest), true); break;
                case "release": Input.Key(Key(rest), false); break;
                case "type": Input.Type(rest); break;
                case "scroll": Input.Scroll(n[0]); break;
                default: throw new ArgumentException("Unknown input line: " + line);
            }
        }

        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);

        internal static void Send(Behaviour b, string name, object argument = null)
        {
            var m = Message(b.GetType(), name); if (m == null) return;
            try
            {
                object result = m.Invoke(b, argument == null ? null : new[] { argument });
                if (result is IEnumerator routine && b is MonoBehaviour mono) mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { if (!(e.InnerException is ExitGUIException)) Debug.LogException(e.InnerException); else throw e.InnerException; }
        }

        static MethodInfo Message(Type type, string name)
        {
            string key = type.FullName + "." + name;
            if (messages.TryGetValue(key, out var found)) return found;
            var args = name == "OnApplicationPause" ? new[] { typeof(bool) } : Type.EmptyTypes;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                if ((found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null)) != null) break;
            return messages[key] = found;
        }

        /// <summary>Runs posted continuations on the main thread, those queued before each pump.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();
            internal int thread;
            public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == thread) { d(state); return; }
                using (var done = new ManualResetEventSlim())
                {
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }
            public override SynchronizationContext CreateCopy() => this;
            internal void Pump()
            {
                int count; lock (queue) count = queue.Count;
                while (count-- > 0)
                {
                    KeyValuePair<SendOrPostCallback, object> item; lock (queue) item = queue.Dequeue();
                    try { item.Key(item.Value); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
