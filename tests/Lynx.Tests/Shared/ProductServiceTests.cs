/*
 * Exercises ProductService's update check, package download and product launch against real child
 * processes and an HTTPS server on the loopback address. Each test owns a temporary root holding a
 * LocalStore and scratch installs; Installed writes an install's update channel and state, Signed
 * builds the manifest bytes that LocalHttps serves, and SignedIn gets a session from a LynxBackend
 * by reading the sign-in code from its log. Launches are observed through shell scripts that write
 * their arguments or environment to files, which Appears polls. Analytics events go into a shared
 * list through Log so tests can assert on them.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Lynx.Shared;
using Lynx.Stubs;
using Lynx.Updates;
using Xunit;

namespace Lynx.Tests.Shared;

/// <summary>
/// ProductService over scratch installs: the update check against a signed manifest served over
/// HTTPS on this machine (its certificate trusted in the test process's scratch HOME), and product starts
/// through small shell scripts standing in for the product executables.
/// </summary>
[Collection(nameof(UserFolders))]
public sealed class ProductServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root holding the store, the installs and the
    /// backend log; Dispose deletes it recursively, so nothing a test writes survives it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("lynx-products-").FullName;
    private readonly LocalStore store;
    /// <summary>
    /// Log.Track adds under a lock on this list because tracking can happen off the test thread;
    /// the tests only check whether a name is present.
    /// </summary>
    private readonly List<string> events = [];

    public ProductServiceTests() => store = new LocalStore(Path.Combine(root, "store"));

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The test process keeps its user certificate store in a scratch HOME from its start: the
    /// runtime fixes that store's folder at its first TLS check, so a HOME set later is not seen.
    /// Each test's root (all named CN=127.0.0.1) leaves the store when the test ends.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ScratchHome() => Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("lynx-home-").FullName);

    /// <summary>
    /// The two trailing delegates always return false. With no account, a fresh AccountService over
    /// the same store is built that has not been signed in here; the download and launch tests rely
    /// on this to reach their refusal paths.
    /// </summary>
    private ProductService Products(AccountService account = null) => new(store, account ?? new AccountService(store), new Log(events), () => false, () => false);

    /// <summary>
    /// Only the event name is kept; the detail argument is dropped.
    /// </summary>
    private sealed class Log(List<string> events) : IAnalytics { public void Track(string eventName, string detail = null) { lock (events) events.Add(eventName); } }

    /// <summary>
    /// Writes a POSIX shell script with a shebang, named after the executable the product would
    /// start. The mode is set to user read, write and execute only, which makes the file runnable;
    /// SetUnixFileMode is a Unix-only call, so these tests need a Unix host.
    /// </summary>
    private static string Script(string folder, string name, string body)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Polls up to 200 times at 50 ms, about 10 seconds, because the started script writes its file
    /// asynchronously. If the file never appears, ReadAllText throws and the test fails. Trim drops
    /// the newline that echo adds.
    /// </summary>
    private static async Task<string> Appears(string path)
    {
        for (int i = 0; i < 200 && !File.Exists(path); i++) await Task.Delay(50);
        return File.ReadAllText(path).Trim();
    }

    /// <summary>
    /// HTTPS on 127.0.0.1 under a certificate trusted in the scratch HOME's store until
    /// dispose; each request's head lines go to the answer, which gives the status and body.
    /// </summary>
    private sealed class LocalHttps : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port; Port reads it back and is
        /// only meaningful once Start has run in the constructor.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// A copy without the private key, kept so Dispose removes exactly this entry from the root
        /// store.
        /// </summary>
        private readonly X509Certificate2 trusted;
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public LocalHttps(Func<List<string>, (int Status, byte[] Body)> answer)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            // A critical CA basic constraint, so the self-signed certificate can serve as its own
            // trust anchor in the Root store.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Validity runs from a day ago to a day ahead, so small clock differences at either
            // end do not invalidate it.
            using var issued = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Round-tripping through PFX gives a server certificate that carries its private key
            // independently of issued, which is disposed when the constructor returns.
            var certificate = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pfx), null);
            trusted = X509CertificateLoader.LoadCertificate(issued.RawData);
            // On Unix the CurrentUser Root store lives under HOME, which is why ScratchHome
            // redirects HOME before any TLS use.
            using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Add(trusted); }
            listener.Start();
            // Connections are handled one at a time, one request each: the reply says Connection:
            // close and the client is disposed after the write.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(certificate);
                    var reader = new StreamReader(tls);
                    var head = new List<string>();
                    while (await reader.ReadLineAsync() is { Length: > 0 } line) head.Add(line);
                    var (status, body) = answer(head);
                    // The reason phrase is the HttpStatusCode enum name, so 404 goes out as "404
                    // NotFound"; Content-Length tells the client where the body ends.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n").Concat(body).ToArray());
                }
            });
        }

        public void Dispose()
        {
            // The certificate leaves the root store before the listener stops.
            using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { roots.Open(OpenFlags.ReadWrite); roots.Remove(trusted); }
            // A pending accept on the stopped listener throws, which ends the background loop.
            listener.Stop();
        }
    }

    /// <summary>A terminal install at 12-1.4.0 whose update channel is the manifest on this machine.</summary>
    private string Installed(RSA signer, int port)
    {
        // Only the public key is exported; the install stores its modulus and exponent as base64,
        // the key its manifests are checked against.
        var parameters = signer.ExportParameters(false);
        var install = Path.Combine(root, "terminal");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Lynx.exe"), "");
        UpdateCore.WriteAtomic(Path.Combine(install, "updates.json"), new UpdateConfig
        {
            ManifestUrl = $"https://127.0.0.1:{port}/terminal/manifest.json",
            Modulus = Convert.ToBase64String(parameters.Modulus!), Exponent = Convert.ToBase64String(parameters.Exponent!)
        });
        // The install reports release 12-1.4.0 with highest sequence 12; in the update-check test,
        // sequence 12 is expected to count as current and 13 as an update.
        UpdateCore.WriteAtomic(Path.Combine(install, "current.json"), new InstallState { Current = "12-1.4.0", HighestSequence = 12 });
        // The tests rely on the preferences pointing at this folder for the product to find the
        // terminal install.
        store.Preferences.TerminalPath = install;
        return install;
    }

    private static byte[] Signed(RSA signer, long sequence, string version, string host = "updates.invalid", string sha256 = null, long size = 10, bool tampered = false)
    {
        var payload = UpdateCore.Json(new Release
        {
            Version = version, Sequence = sequence, Channel = "stable", Url = $"https://{host}/lynx/preview/Lynx-{sequence}-{version}.zip",
            Sha256 = sha256 ?? new string('a', 64), Size = size, UnpackedSize = 20, ExpiresUtc = DateTime.UtcNow.AddDays(1).ToString("O"), Notes = "Новая версия " + version, Protocol = 1, DataSchema = 1
        });
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Flipping the lowest bit of the first signature byte leaves the payload intact but makes
        // the signature fail verification.
        if (tampered) signature[0] ^= 1;
        return UpdateCore.Json(new SignedRelease { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// Starts the backend, points the store at it and requests a code, then takes the last
    /// space-separated word of the log's last line as the code. This only works if the backend has
    /// logged the code as that line's final token by the time SendCodeAsync returns.
    /// </summary>
    private async Task<AccountService> SignedIn(LynxBackend backend)
    {
        backend.Start();
        store.Preferences.ApiUrl = backend.Url;
        var account = new AccountService(store);
        await account.SendCodeAsync("trader@example.com");
        await account.SignInAsync("trader@example.com", File.ReadLines(Path.Combine(root, "backend.log")).Last().Split(' ')[^1]);
        return account;
    }

    [Fact]
    public async Task Update_check_reads_a_signed_manifest()
    {
        // The server lambda captures this variable, so each reassignment below changes what the
        // next request receives without restarting the server.
        byte[] manifest = [];
        using var server = new LocalHttps(_ => (200, manifest));
        using var signer = RSA.Create(2048);
        Installed(signer, server.Port);
        var products = Products();
        var terminal = new ProductState { Product = LynxProduct.Terminal };

        // Sequence 12 equals the installed highest sequence, so no update is expected.
        manifest = Signed(signer, 12, "1.4.0");
        await products.CheckAsync(terminal, CancellationToken.None);
        Assert.Equal((false, ProductLaunchState.Ready, "1.4.0"), (terminal.UpdateAvailable, terminal.State, terminal.InstalledVersion));
        Assert.Equal("Установлена актуальная версия.", terminal.Detail);

        // Sequence 13 is above 12, so an update is expected, with the release notes as the detail.
        manifest = Signed(signer, 13, "1.5.0");
        await products.CheckAsync(terminal, CancellationToken.None);
        Assert.Equal((true, ProductLaunchState.UpdateAvailable, "1.5.0"), (terminal.UpdateAvailable, terminal.State, terminal.LatestVersion));
        Assert.Equal("Новая версия 1.5.0", terminal.Detail);

        // A bad signature is expected to throw rather than update the product state.
        manifest = Signed(signer, 14, "1.6.0", tampered: true);
        await Assert.ThrowsAsync<InvalidDataException>(() => products.CheckAsync(terminal, CancellationToken.None));
    }

    [Fact]
    public async Task Update_downloads_with_the_session_and_hands_off_to_the_updater()
    {
        using var backend = new LynxBackend(FreePort(), Path.Combine(root, "backend.log"));
        var account = await SignedIn(backend);
        byte[] manifest = [], package = Encoding.UTF8.GetBytes("Lynx 1.5.0 package");
        // The package is served only to the signed-in session's bearer token on this device.
        using var server = new LocalHttps(head =>
            head[0] == "GET /terminal/manifest.json HTTP/1.1" ? (200, manifest)
            : head[0] != "GET /lynx/preview/Lynx-13-1.5.0.zip HTTP/1.1" ? (404, [])
            : head.Contains("Authorization: Bearer " + account.SessionToken) && head.Contains("X-Device-ID: " + store.Preferences.DeviceId) ? (200, package) : (401, []));
        // The previous value is saved and restored in finally because environment variables are
        // process-wide; the package URLs signed below use this same host and port.
        var updateHost = Environment.GetEnvironmentVariable("LYNX_UPDATE_HOST");
        Environment.SetEnvironmentVariable("LYNX_UPDATE_HOST", "127.0.0.1:" + server.Port);
        try
        {
            using var signer = RSA.Create(2048);
            var install = Installed(signer, server.Port);
            // The updater script sits in the folder of the current release 12-1.4.0 and appends
            // its arguments to updater.txt beside itself, so a second hand-off would add a line
            // and break the equality check below.
            var runtime = Path.Combine(install, "versions", "12-1.4.0");
            Script(runtime, "Lynx.Updater.exe", "echo \"$@\" >> \"$(dirname \"$0\")/updater.txt\"");
            var terminal = new ProductState { Product = LynxProduct.Terminal };
            var cache = Path.Combine(install, "update-cache");

            // A package whose bytes do not match the signed hash is refused and nothing is handed on.
            manifest = Signed(signer, 13, "1.5.0", "127.0.0.1:" + server.Port, new string('0', 64), package.Length);
            // Without a signed-in account the download is expected to be refused; with one, the
            // package is fetched but fails against the all-zero hash.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Products().DownloadAsync(terminal, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => Products(account).DownloadAsync(terminal, CancellationToken.None));
            // GetFiles throws if the cache folder is missing, so this also requires that the
            // folder exists, only empty.
            Assert.Empty(Directory.GetFiles(cache));

            // Convert.ToHexString gives uppercase hex, and the size matches the package exactly.
            manifest = Signed(signer, 13, "1.5.0", "127.0.0.1:" + server.Port, Convert.ToHexString(SHA256.HashData(package)), package.Length);
            await Products(account).DownloadAsync(terminal, CancellationToken.None);
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(cache, "13-1.5.0.zip")));
            // The manifest is expected to be cached byte for byte next to the package, both named
            // by sequence and version.
            Assert.Equal(manifest, File.ReadAllBytes(Path.Combine(cache, "13-1.5.0.json")));
            Assert.Equal($"--install {install} --release 13-1.5.0", await Appears(Path.Combine(runtime, "updater.txt")));
            Assert.Contains("download_completed", events);
        }
        finally { Environment.SetEnvironmentVariable("LYNX_UPDATE_HOST", updateHost); }
    }

    [Fact]
    public async Task Trainer_starts_with_its_starter_episode()
    {
        var install = Path.Combine(root, "trainer");
        Script(install, "Lynx.Trainer.Start.exe", "echo \"$@\" > \"$(dirname \"$0\")/args.txt\"");
        // The starter pack's pack.json lists the episode with the uppercase hex SHA-256 of its
        // contents.
        var pack = Directory.CreateDirectory(Path.Combine(install, "Content", "lynx-starter-50-beta")).FullName;
        File.WriteAllText(Path.Combine(pack, "first.lynxclip"), "episode");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("episode")));
        File.WriteAllText(Path.Combine(pack, "pack.json"), "{\"Episodes\":[{\"File\":\"first.lynxclip\",\"Sha256\":\"" + hash + "\"}]}");
        store.Preferences.TrainerPath = install;

        await Products().LaunchAsync(new ProductState { Product = LynxProduct.Trainer }, firstEpisode: true);
        // With firstEpisode set, the episode file's path is expected as the only argument to the
        // trainer's start script.
        Assert.Equal(Path.Combine(pack, "first.lynxclip"), await Appears(Path.Combine(install, "args.txt")));

        File.WriteAllText(Path.Combine(pack, "first.lynxclip"), "changed");
        // Changing the episode's bytes breaks the hash in pack.json, so the launch is expected to
        // be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Products().LaunchAsync(new ProductState { Product = LynxProduct.Trainer }, firstEpisode: true));
    }

    [Fact]
    public async Task Terminal_starts_signed_in_and_receives_the_session_over_its_pipe()
    {
        var install = Path.Combine(root, "terminal");
        // The script records the pipe name that the launch passes to the terminal through
        // LYNX_ACCOUNT_PIPE.
        Script(install, "Lynx.exe", "echo \"$LYNX_ACCOUNT_PIPE\" > \"$(dirname \"$0\")/pipe.txt\"");
        store.Preferences.TerminalPath = install;
        var terminal = new ProductState { Product = LynxProduct.Terminal };
        // Before any sign-in the terminal launch is expected to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Products().LaunchAsync(terminal));

        using var backend = new LynxBackend(FreePort(), Path.Combine(root, "backend.log"));
        var account = await SignedIn(backend);
        // A server address changed since the start applies after a restart: the terminal gets the session's own.
        store.Preferences.ApiUrl = "http://127.0.0.1:1";

        // The launch is not awaited yet: it is expected to finish only after the terminal answers
        // on the pipe.
        var launch = Products(account).LaunchAsync(terminal);
        var pipe = await Appears(Path.Combine(install, "pipe.txt"));
        using var client = new System.IO.Pipes.NamedPipeClientStream(".", pipe, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(10000);
        // The hand-off must carry the session token and the backend address the session signed in
        // with, not the changed ApiUrl.
        var handoff = await Lynx.AccountTransfer.LauncherAccountHandoff.ReadLineAsync(new StreamReader(client, Encoding.UTF8, false, 1024, true));
        Assert.Contains(account.SessionToken, handoff);
        Assert.Contains("\"origin\":\"" + backend.Url + "\"", handoff);
        // This answer is what lets the pending launch complete and record product_launched.
        await client.WriteAsync(Encoding.UTF8.GetBytes("authenticated\n"));
        await launch;
        Assert.Contains("product_launched", events);
    }

    /// <summary>
    /// Binds port 0 to learn a free port, then releases it; the port is free at that moment but
    /// could be taken again before the backend binds it.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
    }
}
