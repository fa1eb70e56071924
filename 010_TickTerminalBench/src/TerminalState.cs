/*
 * Limits the terminal applies across its whole session.
 */
namespace TickTerminalBench
{
    public static class TerminalState
    {
        /// <summary>
        /// Live trades a session may hold queued; the capacity observer reports saturation and the
        /// calibration fails a run at this size.
        /// </summary>
        public const int SessionLiveLimit = 4096;
    }
}
