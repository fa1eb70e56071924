/*
 * Names for the statistics artwork sheet's regions (StatsArtworkRegions in TerminalOverlay), by the
 * position StatsIcon reads them at. Without the sheet the icons draw nothing.
 */
namespace TickTerminalBench
{
    public static class TerminalMaterialIconAtlas
    {
        public static class Icon
        {
            public const int TradesHistory = 0;
            public const int Database = 1;
        }
    }
}
