/*
 * Strategy page record with no own members, handing Shell to the PageViewModel base.
 */
namespace Lynx.Launcher.ViewModels
{
    public sealed record StrategyViewModel(ShellViewModel Shell) : PageViewModel(Shell)
    {
    }
}
