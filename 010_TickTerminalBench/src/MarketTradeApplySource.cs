/*
 * Apply-source labels as logs and classifiers compare them: trimmed, lower-case, with spaces and
 * dashes as underscores, so "Detect-Setup Snapshot" and "detect_setup_snapshot" are one source; a
 * missing label is "unknown".
 */
namespace TickTerminalBench
{
    public static class MarketTradeApplySource
    {
        public static string Normalize(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return "unknown";
            return source.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        }
    }
}
