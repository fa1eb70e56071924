/*
 * Defines the UserFolders collection, whose tests run one at a time because they change
 * process-wide environment variables, and tests LocalStore's saved preferences, device-id adoption
 * and OnboardingContent's input checks. StoreTests captures XDG_DATA_HOME when constructed and
 * restores it in Dispose, along with deleting its scratch root, so one test's redirect of the data
 * folder does not carry into the next.
 */
using Lynx.Shared;
using Xunit;

namespace Lynx.Tests.Shared;

/// <summary>Tests that point the user folders (XDG_DATA_HOME, HOME) at a scratch folder run alone.</summary>
[CollectionDefinition(nameof(UserFolders), DisableParallelization = true)]
public sealed class UserFolders;

[Collection(nameof(UserFolders))]
public sealed class StoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("lynx-store-").FullName;
    /// <summary>
    /// Captured at construction; restoring null unsets the variable again.
    /// </summary>
    private readonly string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public void Dispose() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); Directory.Delete(root, true); }

    [Fact]
    public void Preferences_load_save_and_clamp_the_welcome_step()
    {
        var folder = Path.Combine(root, "launcher");
        var store = new LocalStore(folder);
        store.Preferences.ApiUrl = "http://127.0.0.1:5180";
        store.Preferences.LastPage = PageId.Community;
        // Step 9 is saved but expected to read back as 5 after reload, the clamped value.
        store.Preferences.Welcome.CurrentStep = 9;
        store.Preferences.WelcomeByAccount["a@b.c"] = new WelcomeState { Completed = true };
        store.Save();

        var again = new LocalStore(folder).Preferences;
        Assert.Equal(("http://127.0.0.1:5180", PageId.Community, 5), (again.ApiUrl, again.LastPage, again.Welcome.CurrentStep));
        Assert.True(again.WelcomeByAccount["a@b.c"].Completed);
        // The device id generated for a new store is expected to be saved and read back unchanged.
        Assert.Equal(store.Preferences.DeviceId, again.DeviceId);
    }

    [Fact]
    public void First_start_adopts_the_terminal_device_id()
    {
        // LocalApplicationData is <root>/share here, so the terminal's LocalLow folder is <root>/LocalLow.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "share")).FullName);
        var legacy = Path.Combine(root, "LocalLow", "Lynx", "Lynx", "TickTerminalBench", "user_data", "settings");
        Directory.CreateDirectory(legacy);
        // The surrounding spaces and newline are expected to be trimmed on adoption.
        File.WriteAllText(Path.Combine(legacy, "device_id.txt"), "  terminal-device-7 \n");

        var store = new LocalStore();
        // The default root is expected under XDG_DATA_HOME at Lynx/Launcher.
        Assert.Equal(Path.Combine(root, "share", "Lynx", "Launcher"), store.Root);
        Assert.Equal("terminal-device-7", store.Preferences.DeviceId);
        // The adopted id is saved in preferences, so a store opened on the same root reads it
        // back.
        Assert.Equal("terminal-device-7", new LocalStore(store.Root).Preferences.DeviceId);

        // A 257-character id is expected not to be adopted; deleting preferences.json forces
        // another first start.
        File.WriteAllText(Path.Combine(legacy, "device_id.txt"), new string('x', 257));
        File.Delete(Path.Combine(store.Root, "preferences.json"));
        Assert.NotEqual(257, new LocalStore().Preferences.DeviceId.Length);
    }

    [Fact]
    public void Onboarding_accepts_only_local_videos_and_discord_invitations()
    {
        var video = Path.Combine(root, "Resources", "Videos", "welcome-trade.mp4");
        // An empty path with no default video present is expected to give null.
        Assert.Null(OnboardingContent.VideoPath("", root));
        Directory.CreateDirectory(Path.GetDirectoryName(video)!);
        File.WriteAllText(video, "");
        // Whitespace falls back to the default video under the root once it exists; a relative
        // path and a non-mp4 file are both expected to be refused.
        Assert.Equal(video, OnboardingContent.VideoPath(" ", root));
        Assert.Null(OnboardingContent.VideoPath("Resources/Videos/welcome-trade.mp4", root));
        File.WriteAllText(Path.Combine(root, "clip.avi"), "");
        Assert.Null(OnboardingContent.VideoPath(Path.Combine(root, "clip.avi"), root));

        // A discord.gg short link is expected to be trimmed and rewritten to the
        // discord.com/invite form.
        Assert.Equal("https://discord.com/invite/lynx-1", OnboardingContent.DiscordWebInvitation(" https://discord.gg/lynx-1 ").AbsoluteUri);
        Assert.Equal("https://discord.com/invite/abc", OnboardingContent.DiscordInvitation("https://discord.com/invite/abc", true).AbsoluteUri);
        foreach (var bad in new[] { "http://discord.gg/x", "https://discord.com/channels/x", "https://evil.example/invite/x", "https://discord.gg/a%20b", "" })
            Assert.Throws<InvalidOperationException>(() => OnboardingContent.DiscordWebInvitation(bad));
        // With the flag false, the same short link that the web form accepts is refused.
        Assert.Throws<InvalidOperationException>(() => OnboardingContent.DiscordInvitation("https://discord.gg/x", false));
    }
}
