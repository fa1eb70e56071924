/*
 * Appends one tab-separated row per readiness snapshot to a diagnostics file and hands each row to
 * an asynchronous writer instead of writing it here. Record resolves the file path lazily through
 * EnsurePath on first use. A header row is queued once per run, and only when the file does not
 * exist yet. Every failure is swallowed, so recording can never throw into the caller. Numbers are
 * formatted with the invariant culture, which keeps decimal points and column layout stable across
 * locales.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public static class TerminalReadinessTelemetry
    {
        /// <summary>
        /// Column order here must match the argument order of the string.Join in Record; a new
        /// field needs an entry in both places.
        /// </summary>
        private const string Header="utc\trealtime\tframe\tterminalState\tprogressPercent\thotReady\thotTotal\tminimumHotHistorySec\tmaximumHotFeedLagMs\thotBlockingGaps\tsymbol\tsymbolState\thistoryCoverageSec\tfeedLagMs\topenGapCount\tblockingReason\ttimeToReadyMs\tstateTransition";
        private static string path;
        private static bool headerInitialized;

        public static void Record(TerminalReadinessSnapshot snapshot)
        {
            try
            {
                // Runs before formatting so the header is queued ahead of the first data row.
                EnsurePath();
                CultureInfo c=CultureInfo.InvariantCulture;
                // The state name is upper-cased, and free-text fields pass through Safe so that
                // one snapshot always stays one line with exactly eighteen columns.
                string line=string.Join("\t",
                    DateTime.UtcNow.ToString("O",c),
                    Time.realtimeSinceStartup.ToString("0.000",c),
                    Time.frameCount.ToString(c),
                    snapshot.State.ToString().ToUpperInvariant(),
                    snapshot.ProgressPercent.ToString("0.0",c),
                    snapshot.HotReady.ToString(c),
                    snapshot.HotTotal.ToString(c),
                    snapshot.MinimumHotHistorySeconds.ToString(c),
                    snapshot.MaximumHotFeedLagMs.ToString(c),
                    snapshot.HotBlockingGaps.ToString(c),
                    Safe(snapshot.ActiveSymbol),
                    Safe(snapshot.ActiveSymbolState),
                    snapshot.ActiveHistorySeconds.ToString(c),
                    snapshot.ActiveFeedLagMs.ToString(c),
                    snapshot.ActiveOpenGaps.ToString(c),
                    Safe(snapshot.BlockingReason),
                    snapshot.TimeToReadyMs.ToString(c),
                    Safe(snapshot.Transition));
                TelemetryAsyncWriter.TryEnqueue(path,line);
            }
            catch { }
        }

        private static void EnsurePath()
        {
            // The path is resolved once and then cached for the rest of the run; a blank session
            // directory falls back to a diagnostics folder under persistentDataPath.
            if(string.IsNullOrEmpty(path))
            {
                TelemetrySessionManager.PrepareSession();
                string directory=TelemetrySessionManager.DiagnosticsDirectory;
                if(string.IsNullOrWhiteSpace(directory))directory=Path.Combine(Application.persistentDataPath,"TickTerminalBench","diagnostics");
                Directory.CreateDirectory(directory);
                path=Path.Combine(directory,"terminal_readiness.tsv");
            }
            // The flag is set even when the file already exists, so an existing file gets no
            // second header and File.Exists is checked at most once per run.
            if(!headerInitialized)
            {
                if(!File.Exists(path))TelemetryAsyncWriter.TryEnqueue(path,Header);
                headerInitialized=true;
            }
        }

        /// <summary>
        /// Null becomes empty, and tabs and line breaks become spaces so they cannot split a column
        /// or a row.
        /// </summary>
        private static string Safe(string value) { return (value??string.Empty).Replace('\t',' ').Replace('\r',' ').Replace('\n',' '); }
    }
}
