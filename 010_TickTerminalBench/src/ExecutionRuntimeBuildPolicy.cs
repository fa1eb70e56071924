/*
 * Validates the requested execution build mode: null defaults to contract, contract and legacy
 * pass through unchanged, and anything else throws ArgumentException.
 */
namespace TickTerminalBench
{
    public static class ExecutionRuntimeBuildPolicy
    {
        public static string ResolveMode(string requested)
        {
            string value = requested ?? "contract";
            if (value != "contract" && value != "legacy")
                throw new System.ArgumentException(
                    "Execution build mode must be contract or legacy.", nameof(requested));
            return value;
        }
    }
}
