/*
 * Tracks the welcome flow: whether it finished, when, and the current step, which starts at 1.
 */
namespace Lynx.Shared;

public sealed class WelcomeState
{
    public bool Completed { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public int CurrentStep { get; set; } = 1;
}
