/*
 * Settings page record, empty body, forwarding its Shell to PageViewModel's primary constructor.
 */
namespace Lynx.Launcher.ViewModels
{
    public sealed record SettingsViewModel(ShellViewModel Shell) : PageViewModel(Shell)
    {
    }
}
