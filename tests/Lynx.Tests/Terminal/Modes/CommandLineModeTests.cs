/*
 * Runs the terminal as a separate dotnet process for each command-line mode, inside a fresh
 * temporary directory that is both the working directory and HOME, so relative outputs and
 * per-user files land there and Dispose removes them together. Player returns the exit code and
 * the combined output. Each test then checks the mode's exit code, its log markers, and the files
 * or screen text it wrote under that directory.
 */
using System.Diagnostics;
using System.Text.Json;
using Lynx.Stubs;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The terminal's command-line modes, each started as a user starts it: the player with the mode's
/// switch, whose bootstrap runs the mode after the scene loads; checked by what the mode writes and
/// its exit code. Rendering is the engine stand-in's, so the images are blank placeholders.
/// </summary>
public sealed class CommandLineModeTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("lynx-modes-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Every run has --frames 5000 appended after the test's own arguments, and the given
    /// environment entries are set on top of the inherited environment after HOME.
    /// </summary>
    private (int Exit, string Log) Player(Dictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
        foreach (string arg in args.Concat(new[] { "--frames", "5000" })) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = dir;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var player = Process.Start(start);
        // Standard error is drained asynchronously while standard output is read to its end, so a
        // child that fills the error pipe cannot stall while this side waits on output.
        var errors = player.StandardError.ReadToEndAsync();
        string log = player.StandardOutput.ReadToEnd();
        player.WaitForExit();
        // Standard error is appended after standard output, so a marker is found in either stream,
        // but their relative order is lost.
        return (player.ExitCode, log + errors.Result);
    }

    private (int Exit, string Log) Player(params string[] args) => Player(new Dictionary<string, string>(), args);

    [Fact]
    public void OrderLifecycleSmokeReplaysFillFundingFlatAndCloseAndPasses()
    {
        var (exit, _) = Player("--order-lifecycle-smoke", Path.Combine(dir, "smoke"));
        Assert.Equal(0, exit);
        // The mode's verdict is its result.json, compared as an exact string, so any added or
        // reordered field fails the test.
        Assert.Equal("{\"passed\":true,\"opened\":360,\"closed\":360,\"orders\":2,\"rawJournal\":true}", File.ReadAllText(Path.Combine(dir, "smoke", "result.json")));
        Assert.NotEmpty(File.ReadAllText(Path.Combine(dir, "smoke", "real_executions.tsv")));
    }

    [Fact]
    public void DropLevelsPreviewFindsTheDumpDepthOnBothFallsWithoutTrainerTypes()
    {
        var (exit, log) = Player("--drop-levels-preview", "--output", dir);
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Error: DYNAMIC_DUMP_SMOKE", log);
        Assert.DoesNotContain("Error: TERMINAL_PRODUCT_SMOKE", log);
        Assert.Contains("DYNAMIC_DUMP_SMOKE second=75 enabled=True depth=", log);
        // One capture is expected for each listed second; for example, dynamic-75.png goes with
        // the log's second=75 line.
        Assert.All(new[] { 62, 64, 75, 80 }, second => Assert.True(File.Exists(Path.Combine(dir, "dynamic-" + second + ".png"))));
    }

    [Fact]
    public void LauncherSplashEventOutsideWindowsSkipsTheWindowsOnlyCalls()
    {
        // A new GUID gives each run its own event name.
        var (exit, log) = Player("--frames", "300", "--lynx-splash-event", "Local\\LynxSplash-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, exit);
        Assert.DoesNotContain("Exception", log);
    }

    [Fact]
    public void BillingContractPreviewDrawsTheBillingFixtures()
    {
        // A few frames in, the first fixture's member is on screen (the testing programme reads the same fixture: not enrolled).
        var (exit, _) = Player("--frames", "5", "--my-lynx-preview", "--billing-contract-preview", "--output", dir, "--screen", Path.Combine(dir, "screen.txt"));
        Assert.Equal(0, exit);
        Assert.Contains(File.ReadLines(Path.Combine(dir, "screen.txt")), line => line.EndsWith(") 67.125 / 100 Lynx Coins"));
    }

    [Fact]
    public void ActivityPreviewDrawsTheLiveHeatmapFromTheActivityServer()
    {
        // The backend listens on a free port and is disposed when the test ends; the player
        // reaches it through LYNX_MARKET_ACTIVITY_URL.
        using var backend = new LynxBackend(TerminalPlayer.FreePort(), Path.Combine(dir, "backend.log"));
        backend.Start();
        var (exit, log) = Player(new Dictionary<string, string> { ["LYNX_MARKET_ACTIVITY_URL"] = backend.Url + "/api/market-activity" },
            "--activity-preview", "--activity-live", "--output", Path.Combine(dir, "activity"), "--screen", Path.Combine(dir, "screen.txt"));
        Assert.Equal(0, exit);
        Assert.Contains("ACTIVITY_PREVIEW_COMPLETE live=True map=True status=Warming", log);
        Assert.True(File.Exists(Path.Combine(dir, "activity-weekly.png")) && File.Exists(Path.Combine(dir, "activity-history.png")));
        Assert.Contains(File.ReadLines(Path.Combine(dir, "screen.txt")), line => line.EndsWith(" Market Activity"));
    }

    [Fact]
    public void ActivityPreviewWritesItsCapturesUnderARelativeOutputPrefix()
    {
        // The relative prefix resolves against the player's working directory, so "activity"
        // becomes dir/activity-weekly.png and dir/activity-history.png, the same files the
        // absolute prefix in the previous test produces.
        var (exit, log) = Player("--frames", "600", "--activity-preview", "--output", "activity");
        Assert.Equal(0, exit);
        Assert.Contains("ACTIVITY_PREVIEW_COMPLETE live=False map=True", log);
        Assert.True(File.Exists(Path.Combine(dir, "activity-weekly.png")) && File.Exists(Path.Combine(dir, "activity-history.png")));
    }

    [Fact]
    public void LskReferenceCalibrationWorkerReplaysAClipAndConfirmsEveryTradeOnTheChart()
    {
        // A version-1 clip as the calibration fixture holds it, 10 ms apart: the calibration
        // worker sends the first 7 363 ticks as the preroll snapshot, the last 500 live.
        const long start = 1_797_300_000_000;
        // 7 863 ticks at 10 ms steps span 78 630 ms, which is EndMs minus StartMs; sizes cycle
        // from 1 to 7, and every third tick is a sell.
        var ticks = Enumerable.Range(0, 7_863).Select(i => new
        {
            ExchangeMs = start + i * 10L, ReceiveMs = start + i * 10L + 3, ArrivalMs = start + i * 10L + 5, Sequence = i + 1, Id = "t" + i,
            Price = 1f + 0.01f * MathF.Sin(i / 300f), Size = 1 + i % 7, Buy = i % 3 != 0,
        }).ToList();
        string clip = Path.Combine(dir, "clip.json"), output = Path.Combine(dir, "lsk", "run.csv");
        File.WriteAllText(clip, JsonSerializer.Serialize(new { Version = 1, Symbol = "LSKUSDT", StartMs = start, EndMs = start + ticks.Count * 10L, Ticks = ticks }));
        var (exit, _) = Player("--lynx-lsk-reference", "--reference", clip, "--output", output, "--calibration", "1", "--seed", "1", "--context", "test");
        Assert.Equal(0, exit);
        // Both expected and actual equal the full tick count: 7 363 preroll ticks plus 500 live
        // ones.
        Assert.Equal("{\"expected\":7863,\"actual\":7863,\"diskDrained\":true}", File.ReadAllText(output + ".result.json"));
        using var result = JsonDocument.Parse(File.ReadAllText(output + ".calibration.json"));
        Assert.True(result.RootElement.GetProperty("Complete").GetBoolean() && result.RootElement.GetProperty("IntegrityVerified").GetBoolean());
        Assert.Equal(7863, result.RootElement.GetProperty("Confirmed").GetInt32());
        Assert.True(File.Exists(output + ".progress.json") && File.Exists(output + ".png"));
    }

    [Fact]
    public void PerformanceUiPreviewShowsAStoredProfileAndItsGuardWarning()
    {
        string profile = Path.Combine(dir, "profile.json");
        // The profile holds a single case, and the mode captures the report and the guard warning
        // as separate images.
        File.WriteAllText(profile, "{\"Context\":\"test\",\"Cases\":[{\"Context\":\"test\",\"Seed\":300000,\"Speed\":1,\"Repeat\":1}]}");
        var (exit, _) = Player("--lynx-performance-ui", "--output", Path.Combine(dir, "ui"), "--preview-report", profile, "--screen", Path.Combine(dir, "screen.txt"));
        Assert.Equal(0, exit);
        Assert.True(File.Exists(Path.Combine(dir, "ui", "report.png")) && File.Exists(Path.Combine(dir, "ui", "warning.png")));
        Assert.Contains(File.ReadLines(Path.Combine(dir, "screen.txt")), line => line.EndsWith(" Enable Feed Capacity Guard?"));
    }
}
