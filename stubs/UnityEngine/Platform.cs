// Stand-in for the Unity engine (UnityEngine): Application, Time, Screen, Input, Cursor,
// PlayerPrefs, SystemInfo, QualitySettings, Resources and TextAsset for a player on this machine.
// The platform reports itself truthfully (LinuxPlayer); paths, version and screen size are set by
// the player; Input takes its keys, clicks and text from PlayerLoop.Script; PlayerPrefs live in a
// text file under persistentDataPath.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Application
    {
        public static string companyName { get; internal set; } = "DefaultCompany";
        public static string productName { get; internal set; } = "Lynx";
        public static string version { get; internal set; } = "";
        public static string unityVersion => "2022.3.0f1";
        public static string dataPath { get; internal set; } = Path.Combine(AppContext.BaseDirectory, "Lynx_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath { get; internal set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", companyName, productName);
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), companyName, productName);
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying { get; internal set; }
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        internal static bool quitRequested; internal static int exitCode;
        /// <summary>Like Unity, the quit happens at the end of the current frame.</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) { quitRequested = true; Application.exitCode = exitCode; }
        /// <summary>
        /// Only writes the URL to the log, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
        internal static bool WantsToQuit() => wantsToQuit == null || wantsToQuit.GetInvocationList().Cast<Func<bool>>().All(f => f());
        internal static void Quitting() => quitting?.Invoke();
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double frameStart, last;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static float time => (float)frameStart;
        public static float unscaledTime => (float)frameStart;
        public static double unscaledTimeAsDouble => frameStart;
        public static float deltaTime => (float)last;
        public static float unscaledDeltaTime => (float)last;
        internal static void BeginFrame() { double now = realtimeSinceStartupAsDouble; last = frameCount == 0 ? 0.02 : now - frameStart; frameStart = now; frameCount++; }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        /// <summary>
        /// A fixed value here, where Unity reports the display's actual DPI.
        /// </summary>
        public static float dpi => 96f;
        /// <summary>
        /// fullscreenMode is ignored, and only the stored width and height change.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; }
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        /// <summary>
        /// Empty body, so the cursor image never changes, unlike Unity, which applies the texture
        /// and hotspot.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        /// <summary>
        /// Gives the process architecture name, where Unity gives the processor's model name.
        /// </summary>
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>Megabytes, from /proc/meminfo where it exists.</summary>
        public static int systemMemorySize
        {
            get
            {
                try { var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")); return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024); }
                catch (Exception) { return 0; }
            }
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string File => Path.Combine(Application.persistentDataPath, "prefs");
        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (System.IO.File.Exists(File)) foreach (var line in System.IO.File.ReadAllLines(File)) { int tab = line.IndexOf('\t'); if (tab > 0) values[Uri.UnescapeDataString(line.Substring(0, tab))] = line.Substring(tab + 1); }
                return values;
            }
        }
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            System.IO.File.WriteAllLines(File, values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + p.Value));
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha1 = 49, Alpha3 = 51,
        A = 97, C = 99, D = 100, X = 120, Z = 122, Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Home = 278, End = 279,
        F1 = 282, F3 = 284, F5 = 286, F8 = 289, F10 = 291,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }

    /// <summary>
    /// Keys and mouse buttons held, pressed and released this frame, from the lines PlayerLoop.Script
    /// is given; each input also becomes an IMGUI event of the frame.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonDown = new bool[3], buttonUp = new bool[3];
        static readonly List<Action> next = new List<Action>();
        internal static readonly List<Event> events = new List<Event>();
        static readonly List<Event> pending = new List<Event>();
        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        static string typed = ""; static Vector2 scroll;
        public static bool anyKeyDown => down.Count > 0 || buttonDown.Any(b => b);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && buttons[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && buttonDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && buttonUp[button];

        static EventModifiers Modifiers() => (held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift) ? EventModifiers.Shift : 0)
            | (held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl) ? EventModifiers.Control : 0)
            | (held.Contains(KeyCode.LeftAlt) || held.Contains(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        static Event New(EventType type) => new Event { type = type, mousePosition = new Vector2(mousePosition.x, Screen.height - mousePosition.y), modifiers = Modifiers() };

        /// <summary>Applies the input queued for this frame; what it queues in turn (a key's release) waits for the next.</summary>
        internal static void BeginFrame()
        {
            down.Clear(); up.Clear(); Array.Clear(buttonDown, 0, 3); Array.Clear(buttonUp, 0, 3);
            var now = next.ToArray(); next.Clear(); foreach (var a in now) a();
            events.Clear(); events.AddRange(pending); pending.Clear();
            inputString = typed; typed = ""; mouseScrollDelta = scroll; scroll = Vector2.zero;
        }

        /// <summary>Screen point in GUI coordinates: x right, y down from the top left.</summary>
        internal static void Move(float x, float y)
        {
            mousePosition = new Vector3(x, Screen.height - y, 0f);
            if (buttons.Any(b => b)) { var e = New(EventType.MouseDrag); e.button = Array.IndexOf(buttons, true); pending.Add(e); }
        }
        internal static void Key(KeyCode key, bool press, char character = '\0')
        {
            if (press) { held.Add(key); down.Add(key); var e = New(EventType.KeyDown); e.keyCode = key; e.character = character; pending.Add(e); }
            else { held.Remove(key); up.Add(key); var e = New(EventType.KeyUp); e.keyCode = key; pending.Add(e); }
        }
        internal static void Button(int button, bool press, int clickCount = 1)
        {
            buttons[button] = press; if (press) buttonDown[button] = true; else buttonUp[button] = true;
            var e = New(press ? EventType.MouseDown : EventType.MouseUp); e.button = button; e.clickCount = clickCount; pending.Add(e);
        }
        internal static void Type(string text)
        {
            foreach (char c in text) { var e = New(EventType.KeyDown); e.character = c; pending.Add(e); }
            typed += text;
        }
        internal static void Scroll(float dy) { scroll = new Vector2(0f, dy); var e = New(EventType.ScrollWheel); e.delta = new Vector2(0f, -dy * 3f); pending.Add(e); }
        internal static void Later(Action action) => next.Add(action);
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; }
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }
    }

    /// <summary>
    /// Loads from the Resources folder beside dataPath: text assets from any file of that name,
    /// textures from image files. What is not there is null.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Only TextAsset and Texture2D are produced, and any other T gives null, while Unity loads
        /// any asset type kept under Resources. The first file whose name matches, with any
        /// extension, is the one used.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path) ?? "");
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null) return null;
            if (typeof(T) == typeof(TextAsset)) return new TextAsset(System.IO.File.ReadAllBytes(file)) as T;
            if (typeof(T) == typeof(Texture2D)) { var t = new Texture2D(2, 2); t.LoadImage(System.IO.File.ReadAllBytes(file)); return t as T; }
            return null;
        }
    }

    /// <summary>
    /// Empty here, so none of Unity's Random members, such as Range or value, exist.
    /// </summary>
    public static class Random { }
}
