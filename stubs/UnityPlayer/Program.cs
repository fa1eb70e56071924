// UnityPlayer: a stand-in for the Unity player, the host's part that Unity does for the Lynx terminal
// (010_TickTerminalBench) and no more. It loads the terminal's assembly, runs its
// [RuntimeInitializeOnLoadMethod] methods in Unity's order around the main scene, builds that scene
// the way the scene file would (objects, components and the Inspector fields they are wired with; the
// objects stay inactive until every field is set, so Awake sees a wired scene), then runs frames until
// Application.Quit or --frames N. Application.version is that of the install's release.json beside the data folder.
//   --frames N     stop after N frames (the player then quits as a closed window does)
//   --input FILE   input script, one line a frame: "click X Y", "key Return", "type text", "wait N", ...
//   --screen FILE  write the last frame's drawn labels, buttons and fields with their rectangles
// Every other argument is the terminal's; it reads them through Environment.GetCommandLineArgs().
// A scene component whose class is not in the terminal's build yet is left out and named on stderr.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Lynx.Tests")]

static class Program
{
    static readonly Assembly terminal = Assembly.Load("TickTerminalBench");
    static readonly List<string> missing = new List<string>();

    static int Main(string[] args)
    {
        int frames = int.Parse(Option(args, "--frames") ?? "0");
        string input = Option(args, "--input"), screen = Option(args, "--screen");
        var script = new Queue<string>(input == null ? Array.Empty<string>() : File.ReadAllLines(input));
        ReadVersion();
        PlayerLoop.Boot(terminal, BuildMainScene);
        if (missing.Count > 0) Console.Error.WriteLine("Scene components not in the build yet: " + string.Join(", ", missing.Distinct()));
        int frame = 0, wait = 0;
        bool running = true;
        while (running && (frames <= 0 || frame < frames))
        {
            if (wait > 0) wait--;
            else if (script.Count > 0)
            {
                string line = script.Dequeue().Trim();
                if (line.StartsWith("wait ")) wait = int.Parse(line.Substring(5)) - 1;
                else if (line.Length > 0 && !line.StartsWith("#")) PlayerLoop.Script(line);
            }
            running = PlayerLoop.Frame();
            frame++;
        }
        if (screen != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(screen)));
            File.WriteAllLines(screen, PlayerLoop.Drawn);
        }
        // At the frame limit the window is closed: a quit that wantsToQuit may still hold back a while.
        for (int closing = 0; running && closing < 600; closing++)
        {
            if (closing % 60 == 0) Application.Quit();
            running = PlayerLoop.Frame();
        }
        Console.Error.WriteLine("Player stopped after " + frame + " frames" + (PlayerLoop.Finished ? ", exit code " + PlayerLoop.ExitCode : ", quit refused"));
        return PlayerLoop.Finished ? PlayerLoop.ExitCode : 1;
    }

    static string Option(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>A built player carries its version: Application.version is the Version of the running install's
    /// release.json (the file the release zip holds beside the player's data folder), when there is one.</summary>
    internal static void ReadVersion()
    {
        string release = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")), "release.json");
        if (File.Exists(release)) Application.version = Lynx.Updates.UpdateCore.Read<Lynx.Updates.Release>(release).Version;
    }

    static readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>A scene root, inactive until the scene is complete: as a scene file loads, every
    /// field is set before any Awake runs.</summary>
    static GameObject Root(string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        roots.Add(root);
        return root;
    }

    /// <summary>The main scene: what the scene file holds and the fields its Inspector sets.</summary>
    internal static void BuildMainScene()
    {
        var cameraObject = Root("Main Camera");
        cameraObject.tag = "MainCamera";
        var camera = cameraObject.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 5.2f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = (Color)(Terminal("TerminalTheme")?.GetField("Background")?.GetValue(null) ?? new Color(0f, 0f, 0f, 1f));
        cameraObject.transform.position = new Vector3(0f, 0f, -10f);

        var core = Root("Terminal core");
        var simulator = Add(core, "MarketSimulator");
        var trade = Add(core, "TradeStateSimulator");
        var instrumentRules = Add(core, "BybitInstrumentRules");
        var realOrderState = Add(core, "RealOrderStateManager");
        var privateWebSocket = Add(core, "BybitPrivateWebSocket");
        var bybitPrivate = Add(core, "BybitPrivateClient");
        var licenseClient = Add(core, "LicenseClient");
        Add(core, "TerminalExchangeSessions");
        var a02 = Add(core, "A02UnityController");
        Set(trade, "market", simulator);
        Set(trade, "bybitPrivate", bybitPrivate);
        Set(bybitPrivate, "licenseClient", licenseClient);
        Set(bybitPrivate, "instrumentRules", instrumentRules);
        Set(bybitPrivate, "orderState", realOrderState);
        Set(bybitPrivate, "privateWebSocket", privateWebSocket);

        var feedObject = Root("Market feed");
        var dataCache = Add(feedObject, "MarketDataCache");
        var bybitFeed = Add(feedObject, "BybitPublicFeed");
        Set(bybitFeed, "simulator", simulator);
        Set(bybitFeed, "dataCache", dataCache);
        var executionBook = Add(feedObject, "ExecutionBookFeed");
        Set(executionBook, "Market", simulator); Set(executionBook, "Trade", trade); Set(executionBook, "Feed", bybitFeed);
        var binanceFeed = Add(Root("Binance reference feed"), "BinanceReferencePriceFeed");
        Set(binanceFeed, "simulator", simulator);

        var canvasObject = Root("Trading canvas");
        var canvas = Add(canvasObject, "TradingCanvasRoot");
        Component Layer(string type)
        {
            var layer = new GameObject(type);
            layer.transform.SetParent(canvasObject.transform, false);
            return Add(layer, type);
        }
        var chart = Layer("TickChartRenderer");
        var depth = Layer("DepthRenderer");
        var volume = Layer("VolumeRenderer");
        var tradeOverlay = Layer("TradeOverlayRenderer");
        var crosshair = Layer("CrosshairRenderer");
        var binanceLine = Layer("BinanceReferencePriceRenderer");
        Set(chart, "simulator", simulator); Set(chart, "bybitFeed", bybitFeed);
        Set(depth, "simulator", simulator); Set(depth, "chart", chart);
        Set(volume, "simulator", simulator); Set(volume, "chart", chart);
        Set(tradeOverlay, "chart", chart); Set(tradeOverlay, "trade", trade); Set(tradeOverlay, "depth", depth); Set(tradeOverlay, "licenseClient", licenseClient);
        Set(crosshair, "chart", chart); Set(crosshair, "trade", trade);
        Set(binanceLine, "chart", chart); Set(binanceLine, "simulator", simulator); Set(binanceLine, "feed", binanceFeed);
        var a02Pointer = Add(depth.gameObject, "A02DepthPointer");
        Set(a02Pointer, "Depth", depth); Set(a02Pointer, "Host", tradeOverlay); Set(a02Pointer, "Controller", a02); Set(tradeOverlay, "A02Pointer", a02Pointer);

        var overlayObject = Root("Overlay");
        var overlay = Add(overlayObject, "TerminalOverlay");
        var signalDetector = Add(overlayObject, "SignalDetector");
        var dataWarmup = Add(overlayObject, "MarketDataWarmupService");
        var pipelineHealth = Add(overlayObject, "ChartPipelineHealthMonitor");
        var uiTelemetry = Add(overlayObject, "UiRuntimeTelemetry");
        // Service singletons the code reads through their Current/Instance and nothing creates.
        Add(overlayObject, "MarketActivityClient"); Add(overlayObject, "QualityTelemetryClient"); Add(overlayObject, "TradeStatsClient");
        Set(uiTelemetry, "simulator", simulator); Set(uiTelemetry, "bybitFeed", bybitFeed); Set(uiTelemetry, "chart", chart); Set(uiTelemetry, "signalDetector", signalDetector);
        Set(overlay, "simulator", simulator); Set(overlay, "tradingCanvas", canvas); Set(overlay, "chart", chart);
        Set(overlay, "trade", trade); Set(overlay, "depth", depth); Set(overlay, "tradeOverlay", tradeOverlay);
        Set(overlay, "volume", volume); Set(overlay, "bybitFeed", bybitFeed); Set(overlay, "bybitPrivate", bybitPrivate);
        Set(overlay, "binanceReferenceFeed", binanceFeed); Set(overlay, "licenseClient", licenseClient); Set(overlay, "dataCache", dataCache);
        Set(overlay, "realOrderState", realOrderState);
        Set(overlay, "privateWebSocket", privateWebSocket);
        Set(overlay, "signalDetector", signalDetector); Set(overlay, "dataWarmup", dataWarmup); Set(overlay, "pipelineHealth", pipelineHealth);
        Set(overlay, "A02Presentation", a02); Set(a02, "Chart", chart); Set(a02, "PresentationHost", overlay);
        foreach (var root in roots) root.SetActive(true);
    }

    static Type Terminal(string name) => terminal.GetType("TickTerminalBench." + name);

    static Component Add(GameObject target, string typeName)
    {
        Type type = Terminal(typeName);
        if (type == null || !typeof(Component).IsAssignableFrom(type)) { missing.Add(typeName); return null; }
        return target.AddComponent(type);
    }


    /// <summary>Sets an Inspector field, as the scene file does; both ends must be in the build.</summary>
    static void Set(Component target, string field, Component value)
    {
        if (target == null || value == null) return;
        FieldInfo f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (f == null || !f.FieldType.IsInstanceOfType(value)) { Console.Error.WriteLine("Scene field missing: " + target.GetType().Name + "." + field); return; }
        f.SetValue(target, value);
    }
}
