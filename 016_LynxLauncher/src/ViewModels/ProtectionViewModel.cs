/*
 * Protection page record, no members of its own, passing Shell to PageViewModel.
 */
namespace Lynx.Launcher.ViewModels;

public sealed record ProtectionViewModel(ShellViewModel Shell) : PageViewModel(Shell)
{
}
