/*
 * Outcomes of adding a request to the repair queue, and a compile-time product switch.
 */
namespace TickTerminalBench
{
    public enum TickRepairQueueEnqueueResult
    {
        Enqueued = 0,
        Duplicate,
        CoolingDown,
        QueueFull
    }

    public static class TrainerProduct
    {
        public const bool Enabled = false;
    }
}
