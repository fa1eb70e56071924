/*
 * The launcher's borderless main window over the ShellViewModel: header with navigation, the
 * current page by DataTemplate, and the login, dialog, external-link, welcome and video layers.
 * It keeps its size in the preferences, closes when the shell asks (close after launch), pauses
 * the welcome video when it loses focus and, with "minimize to tray", hides until the next start
 * of Lynx brings it back.
 */
using System.Windows;
using System.Windows.Input;
using Lynx.Launcher.ViewModels;

namespace Lynx.Launcher;

public partial class ShellWindow : Window
{
    private readonly ShellViewModel shell;

    public ShellWindow(ShellViewModel shell)
    {
        InitializeComponent();
        this.shell = shell;
        DataContext = shell;
        Width = shell.Settings.Width;
        Height = shell.Settings.Height;
        shell.CloseRequested += Close;
        Deactivated += (_, _) => Video.PauseForWindow();
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized && shell.Settings.MinimizeToTray) Hide(); };
        Closing += (_, _) => { if (WindowState == WindowState.Normal) shell.SaveWindow(Width, Height); };
    }

    /// <summary>Brings the window forward for a repeat start of Lynx.</summary>
    public void Bring()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void DragHeader(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
}
