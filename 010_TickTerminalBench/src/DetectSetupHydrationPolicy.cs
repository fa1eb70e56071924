/*
 * Hydrates a detect setup exactly when one is pending; seeding general history alone never
 * triggers it.
 */
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class DetectSetupHydrationPolicy
    {
        public static bool ShouldHydrate(bool seedGeneralHistory, bool hasPendingDetectSetup)
        {
            return hasPendingDetectSetup;
        }
    }
}
