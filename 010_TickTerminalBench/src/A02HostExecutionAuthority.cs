using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Lynx.ChartData.Canonical;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Lynx.TradingV2;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace TickTerminalBench
{
    internal static class A02HostExecutionAuthority
    {
        internal static readonly object Gate = new object();

        internal static string DirectoryPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lynx", "execution-authority", "bybit");

        internal static bool LegacyExcluded(Lynx.TradingV2.A02Scope original)
        {
            BybitPrivateClient[] clients = UnityEngine.Object.FindObjectsByType<BybitPrivateClient>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (BybitPrivateClient client in clients)
                if (!client.A02ExclusionEstablished(original))
                    return false;
            return true;
        }

        internal static System.IO.FileStream EnterLegacy(string uid, bool testnet)
        {
            if (string.IsNullOrEmpty(uid))
                throw new TradingNotSentException(
                    "Authenticated legacy UID unavailable; financial write refused");
            A02Scope scope = new A02Scope(uid, testnet ? "testnet" : "mainnet", "BTCUSDT");
            System.IO.Directory.CreateDirectory(DirectoryPath);
            try
            {
                return new System.IO.FileStream(
                    A02ExecutionAuthority.LeasePath(DirectoryPath, scope),
                    System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.None);
            }
            catch (System.IO.IOException)
            {
                throw new TradingNotSentException(
                    "Account execution writer ownership unavailable; financial write NOT SENT");
            }
        }
    }

    public sealed class A02LatencyTelemetry
    {
        private static string path, session, build, version;
        private readonly Func<long> clock;
        private readonly Action<string> sink;
        private readonly long started;
        private readonly string id, symbol, environment, exchange;
        private readonly List<string> observationKeys = new List<string>();
        private bool handedOff, accepted, drawn, meshObserved, finished;
        private readonly bool tracked;
        private ScenarioStageTelemetry profile;
        private string link = "";
        private const double ObservationWindowMs = 60000;
        private static readonly List<A02LatencyTelemetry> pending = new List<A02LatencyTelemetry>();
        private static readonly Dictionary<string, A02LatencyTelemetry> byLink = new Dictionary<string, A02LatencyTelemetry>();

        internal A02LatencyTelemetry(string symbol, string environment, Func<long> clock, Action<string> sink,
            bool tracked = false, string exchange = "Bybit")
        {
            this.symbol = symbol; this.environment = environment; this.clock = clock; this.sink = sink; this.tracked = tracked;
            this.exchange = exchange;
            started = clock(); id = Guid.NewGuid().ToString("N");
            Write("input", "");
        }
        public static A02LatencyTelemetry Begin(string symbol, bool testnet)
        {
            return Begin(symbol, "Bybit", testnet ? "Testnet" : "Mainnet");
        }
        public static A02LatencyTelemetry Begin(string symbol, string exchange, string environment)
        {
            try
            {
                EnsureFile();
                A02LatencyTelemetry telemetry = new A02LatencyTelemetry(symbol, environment, System.Diagnostics.Stopwatch.GetTimestamp,
                    line => TelemetryAsyncWriter.TryEnqueue(path, line), true, exchange);
                pending.Add(telemetry);
                return telemetry;
            }
            catch { return null; }
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void PrepareOnStartup()
        {
            try { EnsureFile(); }
            catch { }
        }
        private static void EnsureFile()
        {
            if (path != null) return;
            TelemetrySessionManager.PrepareSession();
            session = TelemetrySessionManager.SessionId;
            version = Application.version; build = BuildIdentity.Current().BuildId;
            path = System.IO.Path.Combine(TelemetrySessionManager.DiagnosticsDirectory, "a02_latency.tsv");
            TelemetryAsyncWriter.TryEnqueue(path, "schema\tutc\tsession\tbuild\tversion\tattempt\tscenario\texchange\tenvironment\tsymbol\torderLinkId\tevent\telapsed_ms\tframe\toutcome");
            Application.quitting += OnQuit;
        }
        private void Write(string stage,string outcome)
        {
            try {
                double elapsed=Math.Max(0,(clock()-started)*1000.0/System.Diagnostics.Stopwatch.Frequency);
                sink(string.Join("\t",new string[]{"1",DateTime.UtcNow.ToString("O"),Safe(session),Safe(build),Safe(version),id,
                    "A02",Safe(exchange),environment,Safe(symbol),Safe(link),stage,elapsed.ToString("F3",CultureInfo.InvariantCulture),
                    Time.frameCount.ToString(CultureInfo.InvariantCulture),outcome}));
            } catch {}
        }
        private static string Safe(string value) { return (value ?? "").Replace('\t',' ').Replace('\r',' ').Replace('\n',' '); }
        public void HandOff() { handedOff = true; }
        public void InputReturned() { if (!handedOff) Finish("LOCAL_NOT_SENT"); }
        public void Registered(string orderLinkId)
        {
            try {
                if (finished) return;
                link = orderLinkId;
                if (profile == null) profile = OrderCommandTrace.CurrentProfile;
                profile?.ExpectFrame();
                BindObservation(link);
                Write("registered", "");
            } catch {}
        }
        public void BindObservation(string key)
        {
            if (!tracked || finished || string.IsNullOrEmpty(key)) return;
            byLink[key] = this;
            if (!observationKeys.Contains(key)) observationKeys.Add(key);
        }
        public void RequestReturned(bool ok)
        {
            if (finished) return;
            if (ok && accepted) return;
            accepted = ok;
            Write(ok ? "create_ack" : "request_not_confirmed", "");
            if (ok) { profile?.Point("S07", "exact_limit_create_ack"); profile?.Begin("S08"); }
            if (!ok) Finish("REQUEST_NOT_CONFIRMED");
            else TryComplete();
        }
        internal void WorkingFrame()
        {
            if (finished || drawn) return;
            drawn = true; Write("working_frame_end", ""); profile?.Frame(); TryComplete();
        }
        internal void WorkingMesh()
        {
            if (finished || meshObserved) return;
            meshObserved = true; Write("working_mesh_committed", ""); profile?.Mesh();
        }
        private void TryComplete() { if (accepted && drawn) { profile?.CompleteFrame(); Finish("SUCCESS"); } }
        private void Finish(string outcome)
        {
            if (finished) return;
            finished = true; Write("completed", outcome);
            if (outcome != "SUCCESS") { profile?.Result(outcome); profile?.Finish(); }
            if (tracked)
            {
                pending.Remove(this);
                foreach (string key in observationKeys)
                {
                    A02LatencyTelemetry owner;
                    if (byLink.TryGetValue(key, out owner) && ReferenceEquals(owner, this))
                        byLink.Remove(key);
                }
            }
        }
        public static bool IsPending(string orderLinkId) { return orderLinkId != null && byLink.ContainsKey(orderLinkId); }
        public static void WorkingFrame(string orderLinkId)
        {
            try { A02LatencyTelemetry telemetry; if (orderLinkId != null && byLink.TryGetValue(orderLinkId, out telemetry)) telemetry.WorkingFrame(); }
            catch {}
        }
        public static void ProjectionBegin(string orderLinkId)
        {
            try {
                A02LatencyTelemetry telemetry;
                if (orderLinkId != null && byLink.TryGetValue(orderLinkId, out telemetry) && !telemetry.meshObserved)
                    telemetry.profile?.Projection();
            } catch {}
        }
        public static void WorkingMesh(string orderLinkId)
        {
            try { A02LatencyTelemetry telemetry; if (orderLinkId != null && byLink.TryGetValue(orderLinkId, out telemetry)) telemetry.WorkingMesh(); }
            catch {}
        }
        internal void Expire(long now) { if ((now - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency >= ObservationWindowMs) Finish("NOT_OBSERVED"); }
        public static void Tick()
        {
            try { long now = System.Diagnostics.Stopwatch.GetTimestamp(); for (int i = pending.Count - 1; i >= 0; i--) pending[i].Expire(now); }
            catch {}
        }
        private static void OnQuit()
        {
            try {
                while (pending.Count > 0) pending[pending.Count - 1].Finish("INTERRUPTED");
                TelemetryAsyncWriter.Flush(1000);
            } catch {}
        }
    }
}
