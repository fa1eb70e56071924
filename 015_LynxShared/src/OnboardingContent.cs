/*
 * Validates two user-configurable onboarding inputs before use: a local welcome video path and a
 * community invite link. Neither keeps state. A bad video path yields null, while a bad or missing
 * invite throws with a message for the user.
 */
using System;
using System.IO;
using System.Linq;
using Lynx.Updates;

namespace Lynx.Shared;

public static class OnboardingContent
{
    /// <summary>
    /// An empty setting falls back to the bundled welcome video. The path must be fully qualified,
    /// must not start with a double backslash and must end in .mp4, .m4v or .wmv. The full path
    /// comes back only if the file exists; for example, a relative videos\a.mp4 gives null.
    /// </summary>
    public static string? VideoPath(string? configuredPath, string applicationDirectory)
    {
        string candidate = string.IsNullOrWhiteSpace(configuredPath)
            ? Path.Combine(applicationDirectory, "Resources", "Videos", "welcome-trade.mp4")
            : configuredPath.Trim();
        if (!Path.IsPathFullyQualified(candidate) || candidate.StartsWith(@"\\", StringComparison.Ordinal)
            || !new[] { ".mp4", ".m4v", ".wmv" }.Contains(Path.GetExtension(candidate), StringComparer.OrdinalIgnoreCase)) return null;
        return File.Exists(candidate) ? Path.GetFullPath(candidate) : null;
    }

    public static Uri DiscordInvitation(string configuredUrl, bool authenticated)
    {
        // The sign-in check comes first, so a signed-out user gets the sign-in message even when
        // the link is also invalid.
        if (!authenticated) throw new InvalidOperationException("Войдите в аккаунт Lynx, чтобы перейти в сообщество.");
        return DiscordWebInvitation(configuredUrl);
    }

    public static Uri DiscordWebInvitation(string configuredUrl)
    {
        // Only absolute https links with no user info and the default port pass this check.
        if (!Uri.TryCreate(configuredUrl.Trim(), UriKind.Absolute, out Uri? invitation) || invitation.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(invitation.UserInfo) || !invitation.IsDefaultPort) throw new InvalidOperationException("Добавьте HTTPS-приглашение в Discord в Настройках → Уведомления.");
        string[] parts = invitation.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string code = invitation.Host.Equals("discord.gg", StringComparison.OrdinalIgnoreCase) && parts.Length == 1 ? parts[0]
            : invitation.Host.Equals("discord.com", StringComparison.OrdinalIgnoreCase) && parts.Length == 2 && parts[0] == "invite" ? parts[1] : "";
        if (code.Length == 0 || code.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
            throw new InvalidOperationException("Нужна ссылка-приглашение вида https://discord.gg/код.");
        return new Uri("https://discord.com/invite/" + code);
    }
}
