/*
 * Home page record adding no members; its Shell argument goes to PageViewModel's constructor.
 */
namespace Lynx.Launcher.ViewModels
{
    public sealed record HomeViewModel(ShellViewModel Shell) : PageViewModel(Shell)
    {
    }
}
