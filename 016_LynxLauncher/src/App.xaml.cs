/*
 * Start of the launcher (Lynx.exe). One launcher runs per user session: a repeat start brings the
 * running one forward and exits. The primary builds the local store, event log, account and
 * product services, navigation and the shell view model, shows the main window, restores the
 * session and checks updates (InitializeAsync), then opens the welcome while it is not completed.
 * "--demo" runs the launcher on sample data with every external action off.
 */
using System.Windows;
using System.Windows.Interop;
using Lynx.Launcher.ViewModels;
using Lynx.Shared;

namespace Lynx.Launcher;

public partial class App : Application
{
    private LauncherSingleInstance? instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ShellWindow? window = null;
        instance = new LauncherSingleInstance(LauncherSingleInstance.SessionName, () => Dispatcher.BeginInvoke(() => window?.Bring()));
        if (!instance.IsPrimary)
        {
            instance.SignalExisting();
            Shutdown();
            return;
        }
        var demo = e.Args.Contains("--demo");
        var store = new LocalStore();
        var log = new EventLog(store);
        var account = new AccountService(store);
        var products = new ProductService(store, account, log);
        var shell = new ShellViewModel(store, account, products, log, new NavigationService(), demo);
        window = new ShellWindow(shell);
        MainWindow = window;
        window.Show();
        instance.RegisterWindow(new WindowInteropHelper(window).Handle);
        await shell.InitializeAsync();
        if (!shell.Settings.Welcome.Completed)
        {
            shell.WelcomeOpen = true;
            shell.SetStep(shell.Settings.Welcome.CurrentStep);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instance?.Dispose();
        base.OnExit(e);
    }
}
