using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lynx.Stubs;
using Lynx.Tests.Adapters;
using Lynx.Updates;
using TickTerminalBench;
using UnityEngine;
using Xunit;
using static Lynx.Tests.Terminal.TerminalPlayer;

namespace Lynx.Tests.Terminal;

/// <summary>The workspace jobs, each driven through the overlay as the player builds it, behind an opened licence.</summary>
[Collection("Terminal player")]
public class WorkspaceTests
{
    public WorkspaceTests() => TerminalPlayer.Restart();

    [Fact]
    public void EveryWorkspaceTabShowsItsContentAndTheHotkeyGuideExplainsASelectedCommand()
    {
        Open(() =>
        {
            // At 150 % the scale buttons Auto and 75% lie at the top left, where the A02 panel sits over a chart.
            Click("150%");
            Click("Auto");
            Assert.Equal(0, TerminalPlayer.Run(() => TerminalUiScale.Percent));
            // A fresh start opens on STATS, which is selected again once left.
            var tabs = new (string Tab, string Content)[]
            {
                ("SIGNALS", "DETECT LIBRARY"), ("STATS", "PERFORMANCE OVERVIEW"), ("TRADE SETTINGS", "RISK-BASED SIZING"),
                ("INDICATORS", "CLASSIC INDICATORS"), ("CONNECTIONS", "Exchange Connections"), ("SOUNDS", "EVENT SOUND MAP"),
                ("HOTKEYS", "TOTAL SHORTCUTS"),
            };
            foreach (var (tab, content) in tabs)
            {
                Click(tab);
                Assert.True(Shows("Selected " + tab));
                Assert.True(Shows(content), tab + " shows " + content);
            }
            Assert.False(Shows("BACK TO TIPS"));
            Click("Open search");
            Assert.True(Shows("Selected command · click another row to learn more."));
            Assert.True(Shows("BACK TO TIPS"));
            // A CONNECTIONS row's check box (BingX's, the first button after Bybit's row) selects it for the bulk buttons.
            Click("CONNECTIONS");
            ClickAfter("Not configured");
            Click("Disable trading");
            Assert.True(Shows("Real trading is already off."));
        });
    }

    [Fact]
    public void StatsShowClosedTradesExportThemAndArchiveThemForLaterViewing()
    {
        var trade = TerminalPlayer.Find<TradeStateSimulator>();
        var found = TerminalPlayer.Run(() => trade.TradeHistory.ToList());
        Open(() =>
        {
            var opened = DateTime.UtcNow.AddMinutes(-30);
            // Ids of this run: a store that outlived an earlier run keeps that run's archived ids.
            int id = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1_000_000_000);
            TerminalPlayer.Run(() => trade.ReplaceTradeHistory(new[]
            {
                new TradeStateSimulator.TradeRecord(id, "SOLUSDT", true, 100f, 103f, 10f, 100f, 10, 3f, 30f, 0.1f, "TP", opened, opened.AddMinutes(5), 0f, 0f),
                new TradeStateSimulator.TradeRecord(id + 1, "ETHUSDT", true, 2000f, 1990f, 10f, 100f, 10, -0.5f, -5f, 0.1f, "SL", opened.AddMinutes(10), opened.AddMinutes(12), 0f, 0f),
            }));
            Click("STATS");
            Assert.True(Shows("+2.50$"), "net PnL of both trades");
            Assert.True(Shows("50.0%"), "one win of two");

            Click("EXPORT");
            string exports = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "exports");
            string file = Directory.GetFiles(exports, "trades_*.tsv").OrderBy(File.GetLastWriteTimeUtc).Last();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.Contains(lines, l => l.Contains("SOLUSDT")); Assert.Contains(lines, l => l.Contains("ETHUSDT"));
            Assert.True(Shows("Exported 2 trades to " + file));

            Click("ARCHIVE+CLEAR");
            Assert.True(Shows("ARCHIVE TRADE HISTORY?"));
            Click("ARCHIVE+CLEAR", last: true);
            Assert.False(Shows("ARCHIVE TRADE HISTORY?"));
            Assert.Empty(TerminalPlayer.Run(() => trade.TradeHistory.ToList()));
            Assert.True(Shows("+0.00$"));

            Click("ARCHIVES");
            Assert.True(Shows("TRADE HISTORY ARCHIVES"));
            Click("OPEN");
            Assert.True(Shows("Archived trades | REAL + EMU as recorded | Current history preserved."));
            Assert.True(Shows("+2.50$"));
            Click("CURRENT STATS");
        });
        TerminalPlayer.Run(() => trade.ReplaceTradeHistory(found));
    }

    [Fact]
    public void TradeSettingsCardsApplyAndSaveTheOrderAndExitValues()
    {
        Open(() =>
        {
            Click("TRADE SETTINGS");
            string[] rows = { "Margin, USDT", "Leverage, 1-20x", "Take profit, %" };
            string[] found = rows.Select(row => Text(Field(row))).ToArray();
            Edit(rows[0], "25");
            Edit(rows[1], "4");
            Edit(rows[2], "2.5");
            Assert.True(Shows("100"));
            Click("APPLY");
            Assert.True(Shows("APPLIED | Order 100 USDT"));
            string saved = File.ReadAllText(Path.Combine(UserDataStore.Instance.DatabasePath, "settings", "trade_settings_json.txt"));
            var trade = TerminalPlayer.Find<TradeStateSimulator>();
            Assert.Equal("(25, 4, 2.5)", TerminalPlayer.Run(() => (trade.defaultOrderMarginUsd, trade.defaultLeverage, trade.defaultTakeProfitPercent).ToString()));
            Assert.Contains("2.5", saved);
            for (int i = 0; i < rows.Length; i++) Edit(rows[i], found[i]);
            Click("APPLY");
        });
    }

    [Fact]
    public void SymbolSearchOpensChartTabsThatPinAndCloseWithEsc()
    {
        Open(() =>
        {
            var simulator = TerminalPlayer.Find<MarketSimulator>();
            string[] Tabs() => TerminalPlayer.Run(() => Enumerable.Range(0, simulator.SymbolCount).Select(simulator.GetSymbol).ToArray());
            foreach (string query in new[] { "sol", "ETH" })
            {
                // The search box keeps the last symbol, so it is cleared first.
                string box = TerminalPlayer.Drawn.First(l => l.StartsWith("TextField"));
                ClickAfter("Exch:", "TextField");
                TerminalPlayer.Input(Enumerable.Repeat("key Backspace", Text(box).Length).Append("type " + query).Append("key Return").ToArray());
                for (int i = 0; i < 200 && !Tabs().Contains(query.ToUpperInvariant() + "USDT"); i++) { Thread.Sleep(20); TerminalPlayer.Frames(1); }
            }
            // Cleared, so the box's own lookup (after a pause in typing) does not open ETH again once closed.
            TerminalPlayer.Input("key Backspace", "key Backspace", "key Backspace");
            Assert.True(Shows("Search symbol..."));
            Assert.True(Shows("Button SOL") && Shows("Button ETH"));
            Assert.Equal(new[] { "SOLUSDT", "ETHUSDT" }, Tabs());
            Assert.Equal("ETHUSDT", TerminalPlayer.Run(() => simulator.CurrentSymbol));
            Assert.False(Shows("TERMINAL WORKSPACE"));

            Click("SOL", clicks: 2);
            Assert.True(Shows("Button *SOL"));
            Assert.Contains("SOLUSDT", UserDataStore.Instance.GetSetting("tab_state_json", ""));
            Click("*SOL");
            Assert.Equal("SOLUSDT", TerminalPlayer.Run(() => simulator.CurrentSymbol));

            TerminalPlayer.Input("key Escape", "wait 2");
            Assert.Equal(new[] { "ETHUSDT" }, Tabs());
            Assert.DoesNotContain("SOLUSDT", UserDataStore.Instance.GetSetting("tab_state_json", ""));

            // Over the chart, BingX is chosen in the venue menu under the top bar's "Exch:" button, and the search opens its chart.
            using (var venue = new BingXVenue())
            {
                // The public feed reads with its own client, which trusts no test certificate: its REST goes to the plain port.
                Environment.SetEnvironmentVariable("LYNX_BINGX_API_URL", venue.PlainUrl);
                var drawn = TerminalPlayer.Drawn.ToList();
                float[] exch = Box(drawn[drawn.FindIndex(l => Text(l) == "Exch:") - 1]);
                TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {exch[0] + exch[2] / 2} {exch[1] + exch[3] / 2}"), "wait 3");
                Click("BingX", last: true);
                ClickAfter("Exch:", "TextField");
                TerminalPlayer.Input("type btc", "key Return");
                Assert.True(Until(() => Tabs().Contains(BingXVenue.Symbol)), string.Join(", ", Tabs()));
                Assert.Equal(BingXVenue.Symbol, TerminalPlayer.Run(() => simulator.CurrentSymbol));
                // The box cleared and the chart's tab clicked, Esc closes the chart.
                TerminalPlayer.Input("key Backspace", "key Backspace", "key Backspace");
                Click("BTC");
                TerminalPlayer.Input("key Escape", "wait 2");
                Assert.Equal(new[] { "ETHUSDT" }, Tabs());
            }
            TerminalPlayer.Input("key Escape", "wait 2");
            Assert.True(Shows("TERMINAL WORKSPACE"));
        });
    }

    [Fact]
    public void EnterOutsideTheSymbolSearchLeavesTheSelectedChart()
    {
        Open(() =>
        {
            var simulator = TerminalPlayer.Find<MarketSimulator>();
            foreach (string query in new[] { "sol", "eth" })
            {
                string box = TerminalPlayer.Drawn.First(l => l.StartsWith("TextField"));
                ClickAfter("Exch:", "TextField");
                TerminalPlayer.Input(Enumerable.Repeat("key Backspace", Text(box).Length).Append("type " + query).Append("key Return").ToArray());
                Assert.True(Until(() => TerminalPlayer.Run(() => simulator.CurrentSymbol) == query.ToUpperInvariant() + "USDT"));
            }
            // The box still reads ETH, past its own lookup after a pause in typing; the SOL tab is chosen and Enter pressed with the box unfocused.
            for (int i = 0; i < 40; i++) { Thread.Sleep(25); TerminalPlayer.Frames(1); }
            Click("SOL");
            Assert.Equal("SOLUSDT", TerminalPlayer.Run(() => simulator.CurrentSymbol));
            TerminalPlayer.Input("key Return");
            Assert.False(Until(() => TerminalPlayer.Run(() => simulator.CurrentSymbol) != "SOLUSDT"));
        });
    }

    [Fact]
    public void TheWorkspaceHomeOffersASignedReleaseNewerThanTheInstalledOne()
    {
        // The player runs from an install at 12-1.4.0 (its release.json) whose channel is a signed manifest served over https here,
        // under a certificate trusted in the test process's user store until the end (one CN=127.0.0.1 root at a time).
        string install = Directory.CreateTempSubdirectory("lynx-install-").FullName;
        string data = TerminalPlayer.Run(() => Application.dataPath), site = Directory.CreateDirectory(Path.Combine(install, "site")).FullName;
        using var signer = RSA.Create(2048);
        using var server = new LynxBackend(FreePort(), Path.Combine(install, "backend.log"));
        int port = FreePort();
        using var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(server.ServeUpdates(site, port)));
        using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Add(certificate); }
        var key = signer.ExportParameters(false);
        UpdateCore.WriteAtomic(Path.Combine(install, "updates.json"), new UpdateConfig
            { ManifestUrl = $"https://127.0.0.1:{port}/manifest.json", Modulus = Convert.ToBase64String(key.Modulus), Exponent = Convert.ToBase64String(key.Exponent) });
        File.WriteAllText(Path.Combine(install, "release.json"), "{\"Version\":\"1.4.0\",\"Sequence\":12}");
        byte[] release = UpdateCore.Json(new Release { Version = "1.5.0", Sequence = 13, Channel = "stable", Url = "https://127.0.0.1/lynx/preview/Lynx-13-1.5.0.zip",
            Sha256 = new string('a', 64), Size = 10, UnpackedSize = 20, ExpiresUtc = DateTime.UtcNow.AddDays(1).ToString("O"), Protocol = 1, DataSchema = 1 });
        File.WriteAllBytes(Path.Combine(site, "manifest.json"), UpdateCore.Json(new SignedRelease
            { Payload = Convert.ToBase64String(release), Signature = Convert.ToBase64String(signer.SignData(release, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }));
        try
        {
            TerminalPlayer.Run(() => Application.dataPath = Path.Combine(install, "Lynx_Data"));
            TerminalPlayer.Restart();
            Open(() => Assert.True(Until(() => Shows("Button UPDATE TO 1.5.0"))));
        }
        finally
        {
            TerminalPlayer.Run(() => { Application.dataPath = data; Application.version = ""; });
            TerminalPlayer.Restart();
            using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Remove(certificate); }
        }
    }

    [Fact]
    public void SwitchingToRealTradingVerifiesTheSavedBybitAccountAndSwitchingBackReturnsToEmulation()
    {
        using var venue = new Lynx.Tests.TradingV2.BybitVenue();
        Environment.SetEnvironmentVariable("LYNX_BYBIT_WS_URL", "ws://127.0.0.1:9/"); // the switch needs no private stream; this keeps it off the exchange's address
        var trade = TerminalPlayer.Find<TradeStateSimulator>();
        var bybit = TerminalPlayer.Find<BybitPrivateClient>();
        try
        {
            Open(() =>
            {
                Click("TRADE SETTINGS");
                ClickAfter("Emulation Mode");
                Assert.True(Shows("Save the original account credentials in Connections."));
                Assert.False(TerminalPlayer.Run(() => trade.RealExecutionSelected));

                Click("CONNECTIONS");
                Edit("API Key", Lynx.Tests.TradingV2.BybitVenue.Key);
                Edit("API Secret", Lynx.Tests.TradingV2.BybitVenue.Secret);
                Click("Save Changes");
                // The exchange clock, which signing waits for, as the latency monitor sets it from the venue's time.
                TerminalPlayer.Run(() => ExchangeClock.Observe(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ExchangeClock.MonotonicMs, ExchangeClock.MonotonicMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                Click("TRADE SETTINGS");
                ClickAfter("Emulation Mode");
                for (int i = 0; i < 200 && !Shows("Real Mode"); i++) { Thread.Sleep(20); TerminalPlayer.Frames(1); }
                Assert.True(Shows("Bybit: trading enabled; native readiness is checked before entry"));
                Assert.True(TerminalPlayer.Run(() => trade.RealExecutionSelected));

                ClickAfter("Real Mode");
                Assert.True(Shows("Emulation for all venues. Orders execute internally."));
                Assert.True(Shows("Emulation Mode"));
                Assert.False(TerminalPlayer.Run(() => trade.RealExecutionSelected || bybit.TradingEnabled));
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("LYNX_BYBIT_WS_URL", null);
            TerminalPlayer.Run(() => bybit.Configure("", "", false, false));
        }
    }

    /// <summary>Opens the licence for the test's body, on the workspace (Esc closes charts other tests left open), and closes it after.</summary>
    static void Open(Action body)
    {
        var trade = TerminalPlayer.Find<TradeStateSimulator>();
        TerminalPlayer.OpenLicenceForTest();
        // Emulation, no field focused, whatever earlier tests left; the mode found is restored after.
        bool real = TerminalPlayer.Run(() =>
        {
            GUIUtility.keyboardControl = 0;
            bool selected = trade.RealExecutionSelected;
            if (selected) { trade.bybitPrivate.TrySetTradingMode(false, out _); trade.SelectExecutionMode(false); }
            return selected;
        });
        for (int i = 0; i < 30 && TerminalPlayer.Run(() => UnityEngine.Object.FindAnyObjectByType<MarketSimulator>().HasActiveSymbol); i++)
            TerminalPlayer.Input("key Escape", "wait 1");
        TerminalPlayer.Frames(3);
        try { body(); }
        finally { if (real) TerminalPlayer.Run(() => trade.SelectExecutionMode(true)); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }

    static string Kind(string line) => line.Substring(0, line.IndexOf(" (")) + " " + Text(line);

    /// <summary>Whether the last frame drew this text, or, given as "Button SOL", a button with it.</summary>
    static bool Shows(string text) => TerminalPlayer.Drawn.Any(line => Text(line) == text || Kind(line) == text);

    /// <summary>Clicks the first control drawn with this text, or the last (a modal draws over what is under it).</summary>
    static void Click(string text, bool last = false, int clicks = 1)
    {
        var drawn = TerminalPlayer.Drawn.Where(l => Text(l) == text);
        float[] r = Box(last ? drawn.Last() : drawn.First());
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2} {clicks}"), "wait 3");
    }

    /// <summary>Clicks the first control of the kind drawn after the line with this text (a switch or field beside its label).</summary>
    static void ClickAfter(string text, string kind = "Button")
    {
        var drawn = TerminalPlayer.Drawn.ToList();
        float[] r = Box(drawn.Skip(drawn.FindIndex(l => Text(l) == text)).First(l => l.StartsWith(kind)));
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"), "wait 3");
    }

    /// <summary>The first field drawn after its label.</summary>
    static string Field(string label)
    {
        var drawn = TerminalPlayer.Drawn.ToList();
        return drawn.Skip(drawn.FindIndex(l => Text(l) == label)).First(l => l.StartsWith("TextField") || l.StartsWith("PasswordField"));
    }

    /// <summary>Replaces the text of the first field drawn after its label.</summary>
    static void Edit(string label, string value)
    {
        string field = Field(label);
        float[] r = Box(field);
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"));
        // The new text goes before the old, which is then deleted, so the field never stands empty.
        TerminalPlayer.Input(new[] { "key Home", "type " + value }.Concat(Enumerable.Repeat("key Delete", Text(field).Length)).Append("wait 2").ToArray());
    }
}
