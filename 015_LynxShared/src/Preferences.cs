/*
 * Holds the launcher's user settings as plain get/set properties whose defaults make a freshly
 * constructed instance usable on its own. Most defaults are literals. The terminal path is
 * computed by probing folders each time an instance is built. Each new instance also draws a fresh
 * random device id of 32 hex digits without hyphens, which stays unless it is overwritten after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lynx.Updates;

namespace Lynx.Shared;

public sealed class Preferences
{
    public bool RunWithWindows { get; set; }

    public bool MinimizeToTray { get; set; }

    public bool CloseAfterLaunch { get; set; }

    public PageId LastPage { get; set; }

    /// <summary>
    /// Checks the per-user local programs folder first, then a fixed drive folder, and returns the
    /// first one that contains the terminal executable. If neither does, it returns a Terminal
    /// folder beside the running application whether or not that folder exists.
    /// </summary>
    private static string DefaultTerminalPath()
    {
        string named = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Lynx");
        if (File.Exists(Path.Combine(named, "Lynx.exe")))
            return named;
        if (File.Exists(@"D:\TRADING\Terminal\Lynx.exe"))
            return @"D:\TRADING\Terminal";
        return Path.Combine(AppContext.BaseDirectory, "Terminal");
    }

    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");

    public string ApiUrl { get; set; } = "https://api.example";

    public string TerminalPath { get; set; } = DefaultTerminalPath();

    public string TrainerPath { get; set; } = @"D:\TRADING\Trainer";

    public string StarterClip { get; set; } = "";

    public string DiscordUrl { get; set; } = "";

    public string WelcomeVideoPath { get; set; } = "";

    public bool ShowTips { get; set; } = true;

    public double Width { get; set; } = 1560;

    public double Height { get; set; } = 920;

    public WelcomeState Welcome { get; set; } = new();

    public Dictionary<string, WelcomeState> WelcomeByAccount { get; set; } = new(StringComparer.Ordinal);
}
