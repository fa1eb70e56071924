/*
 * Checks the trainer update core's health-confirmation rollback. Each release is built, signed,
 * verified against the install's config and highest sequence, extracted into versions and
 * activated. An unconfirmed release is rolled back to the previous one.
 */
using Lynx.TrainerUpdates;
using Xunit;

namespace Lynx.Tests.Updates;

public class TrainerUpdateCoreTests
{
    static readonly string[] Files = ["Lynx.Trainer.exe", "UnityPlayer.dll", "Lynx.Trainer.Start.exe", "Lynx.Trainer.Updater.exe", "Lynx.Trainer_Data/globalgamemanagers"];

    /// <summary>
    /// The release's own JSON goes into the zip as release.json, written before the URL, hash and
    /// sizes are filled in.
    /// </summary>
    static Release Install(ReleaseKit kit, long sequence, string version)
    {
        var release = new Release { Product = "lynx-trainer", Version = version, Sequence = sequence, Channel = "trainer-stable" };
        var zip = kit.Zip(release.DirectoryName, Files, System.Text.Encoding.UTF8.GetString(UpdateCore.Json(release)));
        release.Url = "https://updates.invalid/lynx/trainer/stable/Lynx-Trainer-" + release.DirectoryName + ".zip";
        release.Sha256 = zip.Sha256; release.Size = zip.Size; release.UnpackedSize = zip.Unpacked;
        release.ExpiresUtc = ReleaseKit.Expires(30); release.Protocol = 1; release.DataSchema = 1;
        var (payload, signature) = kit.Sign(UpdateCore.Json(release));
        // Verification takes the highest sequence seen so far, so each install must use a larger
        // sequence.
        Release verified = UpdateCore.Verify(new SignedRelease { Payload = payload, Signature = signature }, UpdateCore.Config(kit.Root), UpdateCore.State(kit.Root).HighestSequence, DateTime.UtcNow);
        UpdateCore.ExtractVerified(zip.Path, Path.Combine(kit.Root, "versions", verified.DirectoryName), verified);
        UpdateCore.Activate(kit.Root, verified);
        return verified;
    }

    [Fact]
    public void UnconfirmedReleaseRollsBackToThePreviousAndIsNeverActivatedAgain()
    {
        using var kit = new ReleaseKit();
        kit.WriteConfig("trainer-updates.json", "\"Product\":\"lynx-trainer\",\"Channel\":\"trainer-stable\"");
        Install(kit, 1, "1.0.0");
        string first = Path.Combine(kit.Root, "versions", "1-1.0.0");
        // Confirms release 1 from its own folder, so it becomes the known good one.
        UpdateCore.Healthy(kit.Root, first);
        Release second = Install(kit, 2, "1.1.0");

        // The older build still running cannot confirm the new one.
        UpdateCore.Healthy(kit.Root, first);
        // Release 2 stays pending, since only its own folder can confirm it.
        Assert.True(UpdateCore.State(kit.Root).PendingHealth);

        UpdateCore.Rollback(kit.Root, "Trainer exited before library readiness");
        InstallState state = UpdateCore.State(kit.Root);
        Assert.Equal(first, UpdateCore.RuntimeDirectory(kit.Root, state));
        Assert.False(state.PendingHealth);
        // A rolled-back release is refused if it is activated again, even though it is correctly
        // signed.
        Assert.Throws<InvalidDataException>(() => UpdateCore.Activate(kit.Root, second));
    }
}
