/*
 * Chooses the visual index where a live public trade is drawn. Select returns the exchange-time
 * projection as given, so a trade lands at the same point on the time axis whether or not its
 * symbol is active.
 */
namespace TickTerminalBench
{
    /// <summary>
    /// Visual projection policy for live public trades.
    ///
    /// Trading/persistence must use exchange trade time. The selected visual index is
    /// the exchange-time projection, unchanged, for active and inactive symbols alike.
    /// </summary>
    public static class LiveTradeVisualProjection
    {
        public const float MaxBehindSeconds = 0.65f;
        public const float MaxFutureSeconds = 0.18f;

        public static float Select(
            bool isActiveSymbol,
            float exchangeTimeVisualIndex,
            float symbolCursor,
            float visualTicksPerSecond)
        {
            return exchangeTimeVisualIndex;
        }
    }
}
