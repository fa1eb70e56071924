using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Lynx.Stubs;
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

[CollectionDefinition("Terminal player", DisableParallelization = true)]
public sealed class TerminalPlayerCollection { }

/// <summary>
/// The terminal as stubs/UnityPlayer runs it: the same main scene, booted once for the test process on
/// one player thread, against the account stand-in, with its user data in a folder of its own. Tests
/// hand work to that thread and run frames there.
/// </summary>
public static class TerminalPlayer
{
    private static readonly BlockingCollection<Action> work = new();
    private static readonly Lazy<bool> booted = new(Boot);
    public static LynxBackend Backend { get; private set; }
    public static BybitExchange Exchange { get; private set; }

    private static bool Boot()
    {
        Backend = new LynxBackend(FreePort(), Path.Combine(Path.GetTempPath(), "lynx-player-backend.log"));
        Backend.Start();
        Environment.SetEnvironmentVariable("LYNX_ACCOUNT_URL", Backend.Url);
        Environment.SetEnvironmentVariable("LYNX_MARKET_ACTIVITY_URL", Backend.Url + "/api/market-activity");
        // The exchange stand-in's Bybit venue (no trade flow): the feed's REST client takes its origin once, as the scene is built.
        Exchange = new BybitExchange(flow: false);
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", Exchange.PlainUrl);
        Environment.SetEnvironmentVariable("LYNX_BYBIT_WS_URL", Exchange.StreamUrl);
        // The other outside servers the scene reaches point at this machine too (nothing listens on the cache port unless a test starts a cache there;
        // telemetry goes over https only, which the account stand-in does not answer).
        Environment.SetEnvironmentVariable("LYNX_BINANCE_WS_URL", Exchange.StreamUrl[..Exchange.StreamUrl.IndexOf('/', 6)]);
        Environment.SetEnvironmentVariable("LYNX_MARKET_CACHE_URL", "http://127.0.0.1:" + FreePort());
        Environment.SetEnvironmentVariable("LYNX_TELEMETRY_URL", "https" + Backend.Url["http".Length..]);
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "Player" };
        thread.Start();
        Post(() => { Program.ReadVersion(); PlayerLoop.Boot(typeof(TerminalOverlay).Assembly, Program.BuildMainScene); });
        return true;
    }

    /// <summary>The tests' player data stays out of the user's own player folder, whichever test comes first.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnDataFolder() => Application.persistentDataPath = Directory.CreateTempSubdirectory("lynx-player-").FullName;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static void Post(Action action)
    {
        Exception failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { action(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) throw new TargetInvocationException(failure);
    }

    /// <summary>Runs code on the player thread, between frames.</summary>
    public static void Run(Action action) { _ = booted.Value; Post(action); }

    public static T Run<T>(Func<T> function) { T result = default; Run(() => { result = function(); }); return result; }

    /// <summary>
    /// A fresh start, so a test does not begin where another left the terminal: the scene is closed
    /// as the player closes it at quit, and built again over user data of its own (or, keeping the
    /// data, as the next start after a quit); the version is read again from the install's
    /// release.json, as the player starts.
    /// </summary>
    public static void Restart(bool keepData = false) => Run(() =>
    {
        foreach (var o in PlayerLoop.objects.ToArray()) o.DestroyNow();
        PlayerLoop.coroutines.Clear();
        if (keepData) PlayerPrefs.Save(); else OwnDataFolder();
        typeof(UserDataStore).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        typeof(PlayerPrefs).GetField("values", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        Program.ReadVersion();
        PlayerLoop.Boot(typeof(TerminalOverlay).Assembly, Program.BuildMainScene);
    });

    public static void Frames(int count) => Run(() => { for (int i = 0; i < count; i++) PlayerLoop.Frame(); });

    /// <summary>One input line a frame, as the player's --input script: "click X Y", "key Return", "type text", "wait N".</summary>
    public static void Input(params string[] lines)
    {
        foreach (string line in lines)
        {
            if (line.StartsWith("wait ")) Frames(int.Parse(line.Substring(5)));
            else { Run(() => PlayerLoop.Script(line)); Frames(1); }
        }
    }

    /// <summary>The labels, buttons and fields the last frame drew, with their rectangles.</summary>
    public static IReadOnlyList<string> Drawn => Run(() => PlayerLoop.Drawn.ToList());

    /// <summary>The text of a drawn line.</summary>
    public static string Text(string line) => line.Substring(line.IndexOf(") ") + 2);

    /// <summary>The screen rectangle of a drawn line: x, y, width, height.</summary>
    public static float[] Box(string line) => line.Substring(line.IndexOf('(') + 1, line.IndexOf(')') - line.IndexOf('(') - 1)
        .Split(',').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// <summary>Runs frames in real time until the condition holds (about 10 s at most).</summary>
    public static bool Until(Func<bool> done)
    {
        for (int i = 0; i < 400; i++)
        {
            Frames(1);
            if (done()) return true;
            Thread.Sleep(25);
        }
        return false;
    }

    public static T Find<T>() where T : Component => Run(() => UnityEngine.Object.FindAnyObjectByType<T>());

    /// <summary>
    /// Opens the licence the way the code's own previews set LicenseClient's state by reflection: a
    /// validated ACTIVE licence, capped at maxOrderNotionalUsd when given. Tests alone call this.
    /// </summary>
    public static void OpenLicenceForTest(decimal? maxOrderNotionalUsd = null) => Licence(true, maxOrderNotionalUsd);

    public static void CloseLicence() => Licence(false, null);

    private static void Licence(bool open, decimal? limit) => Run(() =>
    {
        var client = UnityEngine.Object.FindAnyObjectByType<LicenseClient>();
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        typeof(LicenseClient).GetProperty("AccountAuthenticated").SetValue(client, open);
        typeof(LicenseClient).GetProperty("IsValidated").SetValue(client, open);
        typeof(LicenseClient).GetField("licenseStatus", all).SetValue(client, open ? "ACTIVE" : string.Empty);
        typeof(LicenseClient).GetField("tradingLimit", all).SetValue(client, limit);
    });
}
