/*
 * Loads the dump-indicator flag from PlayerPrefs on first read, on by default, and caches it.
 * Setting the flag writes through and saves at once. A test override, when set, takes priority
 * over both.
 */
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>Session-level preference for dump indicators and chart sound.</summary>
    public static class DumpIndicatorSettings
    {
        private static bool? enabled;
        internal static bool? TestOverride;

        public static bool Enabled
        {
            get
            {
                if (TestOverride.HasValue) return TestOverride.Value;
                return (enabled ??
                    (enabled = PlayerPrefs.GetInt(
                        "DumpIndicatorsV3", 1) != 0)).Value;
            }
            set
            {
                enabled = value;
                PlayerPrefs.SetInt("DumpIndicatorsV3", value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
    }
}
