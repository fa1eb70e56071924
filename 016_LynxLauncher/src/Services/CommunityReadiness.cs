/*
 * Launcher services the view models call: page navigation, and the community readiness checks
 * (is Discord installed, is a VPN or Browsec present, are discord.com and browsec.com reachable).
 * Links leave the launcher only through ValidateExternal, an https allow-list of the community
 * sites.
 */
using System.Net.NetworkInformation;
using Lynx.Shared;

namespace Lynx.Launcher.Services;

public interface INavigationService
{
    event Action<PageId>? Changed;
    void Navigate(PageId page);
}

public sealed record CommunityLocalStatus(bool DiscordInstalled, string Discord, string Vpn, string Browsec);

public sealed record CommunityNetworkStatus(bool DiscordReachable, string Discord, string Browsec);

public static class CommunityReadiness
{
    private static readonly string[] AllowedHosts = ["discord.com", "browsec.com"];

    /// <summary>
    /// Discord counts as installed only when Update.exe sits under the per-user Discord folder.
    /// Browsec counts when its folder exists under the per-user Programs folder or under Program
    /// Files.
    /// </summary>
    public static CommunityLocalStatus InspectLocal()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        bool discord = File.Exists(Path.Combine(local, "Discord", "Update.exe"));
        bool browsec = Directory.Exists(Path.Combine(local, "Programs", "Browsec VPN")) || Directory.Exists(Path.Combine(programs, "Browsec VPN"));
        // Any interface that is up and is a PPP or tunnel type, or whose description contains
        // "VPN" in any letter case, counts as an active VPN.
        bool vpn = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
            && (n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel || n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)));
        return new(discord, discord ? "Discord установлен." : "Discord не найден. Можно открыть приглашение в браузере.",
            vpn ? "VPN-подключение активно." : "Активное VPN-подключение не найдено.",
            browsec ? "Browsec установлен." : "Browsec не найден.");
    }

    /// <summary>
    /// When http is null, the call uses its own client with an 8-second timeout, disposed on
    /// return. That client is created even when one is passed in.
    /// </summary>
    public static async Task<CommunityNetworkStatus> CheckNetworkAsync(HttpClient? http, CancellationToken ct)
    {
        using HttpClient own = new() { Timeout = TimeSpan.FromSeconds(8) };
        var client = http ?? own;
        async Task<bool> Reachable(string url)
        {
            // Any status below 500, such as 403 or 404, counts as reachable because the host
            // answered; only the headers are awaited. Network errors, timeouts and cancellation
            // through ct give false rather than throwing.
            try { using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct); return (int)response.StatusCode < 500; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
        }
        // The two sites are checked one after the other, so a slow Discord check delays the
        // Browsec check.
        bool discord = await Reachable("https://discord.com/"), browsec = await Reachable("https://browsec.com/");
        return new(discord, discord ? "Discord доступен." : "Discord недоступен из этой сети. Откройте помощь по подключению.",
            browsec ? "Сайт Browsec доступен." : "Сайт Browsec недоступен из этой сети.");
    }

    public static Uri ValidateExternal(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || !uri.IsDefaultPort
            || !AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Эта ссылка не относится к сообществу Lynx и не будет открыта.");
        return uri;
    }
}
