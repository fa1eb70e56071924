/*
 * Tests of the runtime update core along the updater's path. A release kit stages signed JSON and
 * a zip in update-cache, and the install steps read, verify, extract and activate them. A healthy
 * install is checked, as are refusals that must leave current.json and the folders untouched.
 */
using Lynx.Updates;
using Xunit;

namespace Lynx.Tests.Updates;

public class UpdateCoreTests
{
    static readonly string[] Files = ["Lynx.Runtime.exe", "UnityPlayer.dll", "Lynx.Start.exe", "Lynx.Updater.exe", "Lynx.Runtime_Data/globalgamemanagers"];

    /// <summary>Stages update-cache/id.json and id.zip, as the launcher leaves them for the updater.</summary>
    static string Stage(ReleaseKit kit, long sequence, string version, int expiresInDays = 30, bool badSignature = false, string extraEntry = null)
    {
        // The id is sequence-version, for example 12-1.4.0. It names both cached files, and the
        // tests expect the install folder to match it.
        string id = sequence + "-" + version;
        var zip = kit.Zip(id, Files, "{\"Version\":\"" + version + "\"}", extraEntry);
        var release = new Release
        {
            Version = version, Sequence = sequence, Channel = "stable", Url = "https://updates.invalid/lynx/preview/Lynx-" + id + ".zip",
            Sha256 = zip.Sha256, Size = zip.Size, UnpackedSize = zip.Unpacked, ExpiresUtc = ReleaseKit.Expires(expiresInDays), Protocol = 1, DataSchema = 1
        };
        // With badSignature, the kit flips one signature byte, so the payload is unchanged but
        // verification fails.
        var (payload, signature) = kit.Sign(UpdateCore.Json(release), badSignature);
        File.WriteAllBytes(Path.Combine(kit.Root, "update-cache", id + ".json"), UpdateCore.Json(new SignedRelease { Payload = payload, Signature = signature }));
        return id;
    }

    /// <summary>The updater's path through the core: read, verify, extract into versions/id, activate.</summary>
    static void Install(string root, string id)
    {
        var signed = UpdateCore.Read<SignedRelease>(Path.Combine(root, "update-cache", id + ".json"));
        // Verification compares against the highest sequence recorded so far, which makes sequence
        // 11 fail after 12 is installed.
        Release release = UpdateCore.Verify(signed, UpdateCore.Config(root), UpdateCore.State(root).HighestSequence, DateTime.UtcNow);
        UpdateCore.ExtractVerified(Path.Combine(root, "update-cache", id + ".zip"), Path.Combine(root, "versions", release.DirectoryName), release);
        UpdateCore.Activate(root, release);
    }

    /// <summary>
    /// Every test starts from sequence 12, version 1.4.0, installed and awaiting health.
    /// </summary>
    static ReleaseKit Installed()
    {
        var kit = new ReleaseKit();
        kit.WriteConfig("updates.json", "\"Channel\":\"stable\",\"ManifestUrl\":\"https://updates.invalid/manifest.json\"");
        Install(kit.Root, Stage(kit, 12, "1.4.0"));
        return kit;
    }

    [Fact]
    public void InstallsAVerifiedReleaseAndAwaitsItsHealth()
    {
        using ReleaseKit kit = Installed();
        InstallState state = UpdateCore.State(kit.Root);
        Assert.Equal("12-1.4.0", state.Current);
        // Activation leaves the release pending until its health is confirmed.
        Assert.True(state.PendingHealth);
        Assert.True(File.Exists(Path.Combine(UpdateCore.RuntimeDirectory(kit.Root, state), "Lynx.Runtime_Data", "globalgamemanagers")));
    }

    [Fact]
    public void RefusesBadSignatureOlderSequenceExpiryAndUnsafeEntriesLeavingTheInstall()
    {
        using ReleaseKit kit = Installed();
        // The recorded current.json lets the test show that no refused release changed the active
        // install.
        string current = File.ReadAllText(Path.Combine(kit.Root, "current.json"));
        var refused = new Dictionary<string, string>
        {
            [Stage(kit, 13, "1.5.0", badSignature: true)] = "Invalid release signature",
            [Stage(kit, 11, "1.3.0")] = "Incompatible, expired or non-newer release",
            [Stage(kit, 14, "1.5.1", expiresInDays: -1)] = "Incompatible, expired or non-newer release",
            [Stage(kit, 15, "1.6.0", extraEntry: "../outside.txt")] = "Unsafe archive path",
        };
        // Each staged release is refused with its own message: a bad signature, an older sequence,
        // a release expired a day ago, or a zip entry that climbs out of the folder.
        foreach (var (id, reason) in refused)
            Assert.Equal(reason, Assert.Throws<InvalidDataException>(() => Install(kit.Root, id)).Message);
        Assert.Equal(current, File.ReadAllText(Path.Combine(kit.Root, "current.json")));
        // The unsafe entry must not have been written beside the versions folder.
        Assert.False(File.Exists(Path.Combine(kit.Root, "versions", "outside.txt")));
    }
}
