/*
 * Records each order command as a sequence of stage lines in a per-process journal file, and
 * forwards them to worker telemetry and stage profiling. A trace wraps a command in using. Its
 * constructor makes it the AsyncLocal active trace, and the static Mark, Note, Reject and Stage
 * helpers act on whichever trace is active in the current async flow. A trace started while
 * another is active shares that trace's journal, command id, start time and profile, and its
 * Dispose restores the outer trace. Text passes through Safe, which strips line breaks and masks
 * query strings and key-like values, and each write swallows its own exceptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lynx.Trading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TickTerminalBench
{
    // Protection bugs need a minimal, durable trail. This never logs secrets;
    // values from external errors are redacted before UI capture or diagnostics.
    public sealed class OrderCommandTrace : IDisposable
    {
        private static readonly AsyncLocal<OrderCommandTrace> Active = new AsyncLocal<OrderCommandTrace>();
        /// <summary>
        /// Command ids come from Interlocked.Increment, so the first is 1 and concurrent commands
        /// never share one.
        /// </summary>
        private static long sequence;

        /// <summary>
        /// Static, so it is fixed for the process: all commands of one run go to the same
        /// commands-&lt;Session&gt;.log and carry the same session tag.
        /// </summary>
        private static readonly string Session = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
                                                 Guid.NewGuid().ToString("N").Substring(0, 8);

        private readonly OrderCommandTrace previous;
        private readonly long started, id;
        private readonly string symbol, action;
        private readonly long clientStarted;
        internal readonly ScenarioStageTelemetry Profile;
        private int disposed;
        private int dispatched;
        private readonly string journalPath;
        internal static Action<string> Observer;
        internal static string JournalDirectoryOverride;
        internal static Func<string, string, bool> AppendOverride;
        public static bool IsActive => Active.Value != null;

        internal static string Safe(string value)
        {
            // Line breaks and tabs become spaces, so a value can never start a new journal line.
            var text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            // Keeps a URL up to its '?' and replaces the rest of the query, up to the next
            // whitespace, with [REDACTED].
            text = Regex.Replace(text, @"(?i)(https?://[^\s?]+)\?[^\s]+", "$1?[REDACTED]");
            // Matches api key, api-key, api_key or apikey, secret, signature, authorization or
            // token, optionally quoted, followed by = or :. Example: "token=abc123;" becomes
            // "token=[REDACTED];", since the value ends at whitespace, a comma, a semicolon, an
            // ampersand or a quote; a leading scheme word and its space are masked with the value.
            return Regex.Replace(text, @"(?i)([""']?(?:api[-_ ]?key|secret|signature|authorization|token)[""']?\s*[=:]\s*[""']?)(?:[A-Za-z]+\s+)?[^\s,;&""']+",
                "$1[REDACTED]");
        }

        internal static string Scope(Lynx.Trading.TradingContext context, long generation)
        {
            using (var sha = SHA256.Create())
            {
                // Only the first 12 hex characters (48 bits) of the SHA-256 of ProfileId are
                // written, never the id itself.
                var id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(context.Connection.ProfileId)))
                    .Replace("-", "")
                    .Substring(0, 12);
                return "venue=" + context.Connection.Venue.Exchange + " environment=" +
                       context.Connection.Venue.Environment + " accountHash=" + id + " mode=" + context.Mode +
                       " generation=" + generation;
            }
        }

        internal static string PersistentPath(string directory)
        {
            return Path.Combine(directory, "commands-" + Session + ".log");
        }

        /// <summary>
        /// Writes one timestamped, redacted line without needing an active trace.
        /// </summary>
        internal static void Persist(string path, string detail)
        {
            try
            {
                var line = DateTime.UtcNow.ToString("O") + " session=" + Session + " " + Safe(detail) + "\n";
                if (AppendOverride != null)
                    AppendOverride(path, line);
                else
                    TradingJournal.AppendDiagnostic(path, line);
            }
            catch (Exception)
            {
                // A command record must never turn an exit or terminal stage into an error.
            }
        }

        private void Write(string stage)
        {
            try
            {
                Profile?.Observe(stage);
                // Elapsed time runs from the outermost trace's start; a gap of Stopwatch.Frequency
                // / 2 ticks prints as elapsedMs=500.000, using invariant culture.
                var ms = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                var line = "session=" + Session + " command=" + id + " action=" + Safe(action) + " stage=" +
                           Safe(stage) + " elapsedMs=" + ms.ToString("F3", CultureInfo.InvariantCulture);
                ChartTelemetry.LogWorker("order_pipeline", symbol, line);
                var journalLine = DateTime.UtcNow.ToString("O") + " symbol=" + Safe(symbol) + " " + line + "\n";
                if (AppendOverride != null)
                    AppendOverride(journalPath, journalLine);
                else
                    TradingJournal.AppendDiagnostic(journalPath, journalLine);
                // Observer receives exactly the line appended to the journal.
                Observer?.Invoke(journalLine);
            }
            catch (Exception)
            {
                // Diagnostics must never turn a successful protection command into a failure.
            }
        }

        /// <summary>Record a defensive path in the active command journal, if a command is active.</summary>
        public static void Note(string stage, string detail)
        {
            if (IsActive) Mark(stage + " " + Safe(detail));
        }

        // Local validation can reject before the exchange pipeline begins.
        public static void Reject(string reason)
        {
            Note("local_rejected", reason);
        }

        public OrderCommandTrace(string action, string symbol)
        {
            previous = Active.Value;
            if (previous != null)
            {
                // Nested triggers remain in one durable attempt.
                journalPath = previous.journalPath;
            }
            else
            {
                var directory = JournalDirectoryOverride;
                if (directory == null)
                    directory = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "real_trading");
                journalPath = Path.Combine(directory, "commands-" + Session + ".log");
            }

            this.symbol = symbol ?? "";
            // The profile is inherited from the outer trace. Every trace calls Retain, matched by
            // Release in Dispose, but only a newly created profile gets Begin("S01").
            Profile = previous?.Profile ?? ScenarioStageTelemetry.Create(action, this.symbol);
            Profile?.Retain(action);
            if (Profile != previous?.Profile) Profile?.Begin("S01");
            this.action = action;
            clientStarted = Stopwatch.GetTimestamp();
            // Only the outermost trace takes a new sequence number; nested traces reuse its id and
            // start.
            id = previous?.id ?? Interlocked.Increment(ref sequence);
            started = previous?.started ?? Stopwatch.GetTimestamp();
            // The trace becomes active before Mark, so the first journal line of a command is its
            // action.
            Active.Value = this;
            Mark(action);
        }

        // AsyncLocal is the ownership boundary for adapters and traversal.
        public static void Mark(string stage)
        {
            var trace = Active.Value;
            if (trace == null) return;
            trace.Write(stage);
        }

        internal static ScenarioStageTelemetry CurrentProfile => Active.Value?.Profile;
        public static IDisposable MeasureStage(string stage)
        {
            // Profiling failures are ignored; the result is null when there is no active profile.
            try { return CurrentProfile?.Measure(stage); } catch { return null; }
        }
        public static void StageBegin(string stage)
        {
            try { CurrentProfile?.Begin(stage); } catch {}
        }
        public static void StageEnd(string stage, string endpoint = "explicit_span")
        {
            try { CurrentProfile?.End(stage, endpoint); } catch {}
        }
        public static void StagePoint(string stage, string endpoint)
        {
            try { CurrentProfile?.Point(stage, endpoint); } catch {}
        }
        public static void BindProfile(Lynx.Trading.TradingContext context, long generation)
        {
            try { CurrentProfile?.Bind(Scope(context, generation)); } catch {}
        }

        // Carry the same request position across native/log async boundaries.
        public static Action<string> Capture()
        {
            // The returned delegate holds the trace directly, so stages reported from callbacks
            // outside this async flow still reach the same command. The first stage starting with
            // http_send records dispatch latency from this trace's construction, once only.
            var trace = Active.Value;
            if (trace == null) return null;
            return stage =>
            {
                if (stage.StartsWith("http_send", StringComparison.Ordinal) &&
                    Interlocked.Exchange(ref trace.dispatched, 1) == 0)
                    QualityMetrics.Order(trace.action,
                        (Stopwatch.GetTimestamp() - trace.clientStarted) * 1000d / Stopwatch.Frequency, true);
                trace.Write(stage);
            };
        }

        public void Dispose()
        {
            // The exchange makes disposal run once, even under repeated or concurrent calls.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // A command that never reached an http_send stage is recorded as not dispatched, with
            // 0 ms.
            if (dispatched == 0) QualityMetrics.Order(action, 0, false);
            Mark("scope_complete transportDispatched=" + (dispatched != 0) + " scope=" + action);
            // The completion line is written before the outer trace is restored, so it lands on
            // this command.
            Active.Value = previous;
            Profile?.Release();
        }
    }
}
