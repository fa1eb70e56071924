namespace TickTerminalBench.BingX
{
    /// <summary>
    /// A standard volume protection covers the position with its unfilled quantity; it needs a
    /// resize only when that remainder differs from the position quantity.
    /// </summary>
    internal static class ProtectionVolumePolicy
    {
        internal static bool RequiresResize(decimal positionQuantity, decimal orderQuantity, decimal? filled)
        {
            return positionQuantity != orderQuantity - (filled ?? 0M);
        }
    }
}
