/*
 * Testing page record; its only state is the Shell passed to PageViewModel.
 */
namespace Lynx.Launcher.ViewModels
{
    public sealed record TestingViewModel(ShellViewModel Shell) : PageViewModel(Shell)
    {
    }
}
