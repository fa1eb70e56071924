/*
 * Tracks the install state of the terminal and trainer and runs update checks, downloads and first
 * installs for the terminal. Refresh is the shared step: it re-reads the configured path, picks
 * the startup executable, reads the installed version and sets the launch state, and most public
 * methods call it before and after their work. CheckAsync fetches and verifies a signed release
 * and caches it in available; DownloadAsync reads that cache, downloads the archive and hands it
 * to the updater. InstallAsync instead verifies a separate signed setup manifest and runs the
 * installer silently. Static helpers read feature versions from build-info.json and locate and
 * hash-check the starter episode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Lynx.AccountTransfer;
using Lynx.Updates;

namespace Lynx.Shared;

public sealed class ProductService(LocalStore store, AccountService account, IAnalytics log, Func<bool>? terminalIsRunning = null, Func<bool>? activateTerminal = null) : IProductService, IUpdateService
{
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    private LocalStore store = store;
    private AccountService account = account;
    private IAnalytics log = log;
    private Func<bool>? terminalIsRunning = terminalIsRunning;
    private Func<bool>? activateTerminal = activateTerminal;
    /// <summary>
    /// Holds each product's signed manifest with its verified release. CheckAsync adds an entry
    /// only when the release is newer than what is installed and removes the entry otherwise, so
    /// DownloadAsync treats an entry as "there is something to install".
    /// </summary>
    private readonly Dictionary<LynxProduct, (SignedRelease Signed, Release Release)> available = [];

    /// <summary>
    /// A delegate passed to the constructor decides when present; without one, the window-based
    /// helper answers.
    /// </summary>
    private bool TerminalRunning() => terminalIsRunning?.Invoke() ?? RunningTerminalWindow.Exists();

    private bool ActivateTerminal() => activateTerminal?.Invoke() ?? RunningTerminalWindow.Activate();

    public void Refresh(ProductState product)
    {
        // Does nothing while the product is busy, so the state set by a running install or update
        // is not overwritten mid-operation.
        if (product.Busy) return;
        product.InstallPath = product.Product == LynxProduct.Terminal ? store.Preferences.TerminalPath : store.Preferences.TrainerPath;
        product.Executable = "";
        if (!Directory.Exists(product.InstallPath))
        {
            // With no install folder, only the terminal can still show Running, and only through
            // the window probe, because a copy may be running from another location.
            product.State = product.Product == LynxProduct.Terminal && TerminalRunning() ? ProductLaunchState.Running : ProductLaunchState.NotInstalled;
            return;
        }

        string root = product.InstallPath;
        // Candidates are tried in order and the first existing file wins, with an empty string
        // when none exists. For the terminal the main executable comes before the starter, and for
        // the trainer the starter comes first.
        string[] startupFiles = product.Product == LynxProduct.Terminal
            ? ["Lynx.exe", "Lynx.Start.exe"]
            : ["Lynx.Trainer.Start.exe", "Lynx.Trainer.exe"];
        product.Executable = startupFiles.Select(name => Path.Combine(root, name)).FirstOrDefault(File.Exists) ?? "";
        if (File.Exists(Path.Combine(root, "current.json")))
        {
            InstallState state = UpdateCore.State(root);
            // Keeps the text after the first hyphen only. For example "terminal-1.2.3-beta"
            // becomes "1.2.3-beta", a value with no hyphen is kept whole, and a null Current gives
            // "".
            product.InstalledVersion = (state.Current ?? "").Split('-', 2).Last();
        }
        // Priority order: running (window probe for the terminal, then processes under the root),
        // then missing, then update available, else ready.
        product.State = product.Product == LynxProduct.Terminal && TerminalRunning() ? ProductLaunchState.Running
            : IsRunning(product) ? ProductLaunchState.Running
            : !product.Installed ? ProductLaunchState.NotInstalled
            : product.UpdateAvailable ? ProductLaunchState.UpdateAvailable : ProductLaunchState.Ready;
    }

    /// <summary>
    /// Matches processes by name and counts only those whose main module lies under the install
    /// root. The root gets a trailing separator so that a root of C:\Apps\Term does not match
    /// C:\Apps\Terminal2\x.exe.
    /// </summary>
    public static bool IsRunning(ProductState product)
    {
        if (string.IsNullOrWhiteSpace(product.InstallPath)) return false;
        string root = Path.GetFullPath(product.InstallPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] names = product.Product == LynxProduct.Terminal ? ["Lynx", "Lynx.Runtime", "Lynx.Start"] : ["Lynx.Trainer", "Lynx.Trainer.Start"];
        foreach (string name in names)
            foreach (Process process in Process.GetProcessesByName(name))
                using (process)
                    try
                    {
                        if (process.MainModule?.FileName?.StartsWith(root, StringComparison.OrdinalIgnoreCase) == true) return true;
                    }
                    catch (Win32Exception)
                    {
                        // A process whose module path cannot be read is counted as running under
                        // this root rather than skipped.
                        return true;
                    }
                    catch (InvalidOperationException)
                    {
                        // MainModule throws this when the process has already exited, so that
                        // process is ignored.
                        continue;
                    }
        return false;
    }

    /// <summary>
    /// Reads build-info.json from the active runtime directory and returns true only when
    /// ProfitDaysContextAckVersion is the integer 1. A missing file, unreadable state or bad JSON
    /// gives false, but exception types outside the filter still propagate.
    /// </summary>
    public static bool SupportsProfitDaysAcknowledgement(string installRoot)
    {
        try
        {
            InstallState installState = UpdateCore.State(installRoot);
            using JsonDocument wrapper = JsonDocument.Parse(File.ReadAllText(Path.Combine(UpdateCore.RuntimeDirectory(installRoot, installState), "build-info.json")));
            return wrapper.RootElement.TryGetProperty("ProfitDaysContextAckVersion", out JsonElement version)
                   && version.TryGetInt32(out int accepted) && accepted == 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires an installed terminal, a signed-in account, no running copy and a build that
    /// reports trading-context support. It then opens the account pipe, starts the terminal with
    /// the pipe name and returns whatever selection the pipe worker produces. Disposing the Process
    /// object only releases its handle; the terminal keeps running.
    /// </summary>
    public async Task<TradingContextSelection> CheckPersonalAndSelectAsync(ProductState product, long revision,
        Func<string, Task<TradingContextSelection>> select)
    {
        Refresh(product);
        if (product.Product != LynxProduct.Terminal || !product.Installed || !account.Authenticated)
            throw new InvalidOperationException("Для Personal Check нужен установленный совместимый Terminal и вход в Lynx.");
        if (TerminalRunning() || product.State == ProductLaunchState.Running)
        {
            // A running copy is brought forward and the call is refused, because the handoff can
            // reach the terminal only through the environment at process start.
            ActivateTerminal();
            throw new InvalidOperationException("Для безопасной проверки закройте Terminal самостоятельно. Уже запущенный процесс не переключается.");
        }
        if (!SupportsTradingContext(product.InstallPath))
            throw new InvalidOperationException("PERSONAL_STATE_UNKNOWN: эта сборка Terminal не поддерживает Personal Check. Прежний выбор сохраняется.");
        using TerminalAccountLaunch pipe = new(log.Track);
        // The handoff carries the session token and the device id and is stamped to expire 90
        // seconds after creation, in round-trip ISO 8601 format.
        LauncherAccountHandoff handoff = Handoff(product, "", null, null);
        // The pipe worker is started before the process so the server side exists by the time the
        // terminal connects.
        Task<TradingContextSelection> worker = pipe.CheckPersonalAndSelectAsync(handoff, revision, select);
        ProcessStartInfo startInfo = new(product.Executable)
        {
            WorkingDirectory = product.InstallPath,
            UseShellExecute = false
        };
        // Setting child environment variables requires UseShellExecute to be false, which the
        // start info above sets.
        startInfo.Environment["LYNX_ACCOUNT_PIPE"] = pipe.PipeName;
        using Process process = Process.Start(startInfo)
                                ?? throw new InvalidOperationException("Не удалось запустить безопасную проверку Terminal.");
        return await worker;
    }

    /// <summary>
    /// Starts the product, or brings a running terminal forward. The terminal needs a session,
    /// which it receives over its own account pipe, with the Profit Days contract and attempt when
    /// given; the launch counts only once the terminal acknowledges it. The trainer gets the
    /// starter episode as its argument for a first episode.
    /// </summary>
    public async Task LaunchAsync(ProductState product, bool firstEpisode = false, string contractId = "", string attemptId = "")
    {
        Refresh(product);
        if (product.Product == LynxProduct.Terminal && product.State == ProductLaunchState.Running) { ActivateTerminal(); return; }
        if (!product.Installed) throw new InvalidOperationException("Продукт не установлен. Укажите папку установки в Настройках → Пути.");
        ProcessStartInfo startInfo = new(product.Executable) { WorkingDirectory = product.InstallPath, UseShellExecute = false };
        if (product.Product == LynxProduct.Trainer)
        {
            if (firstEpisode) startInfo.ArgumentList.Add(FindStarter(product.InstallPath, store.Preferences.StarterClip));
            using Process trainer = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить Trainer.");
            log.Track("product_launched", product.Product + (firstEpisode ? " first_episode" : ""));
            return;
        }
        if (!account.Authenticated) throw new InvalidOperationException("Для запуска Terminal войдите в аккаунт Lynx.");
        bool profitDays = contractId.Length > 0 || attemptId.Length > 0;
        if (profitDays && !SupportsProfitDaysAcknowledgement(product.InstallPath))
            throw new InvalidOperationException("Эта сборка Terminal не подтверждает контракт и попытку Profit Days. Обновите Terminal.");
        using TerminalAccountLaunch pipe = new(log.Track);
        LauncherAccountHandoff handoff = profitDays ? Handoff(product, "PROFIT_DAYS", contractId, attemptId) : Handoff(product, "", null, null);
        Task worker = pipe.TransferAsync(handoff);
        startInfo.Environment[LauncherAccountHandoff.EnvironmentKey] = pipe.PipeName;
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить Terminal.");
        await worker;
        log.Track("product_launched", product.Product.ToString());
    }

    private LauncherAccountHandoff Handoff(ProductState product, string tradingContext, string? contractId, string? attemptId) => new()
    {
        schema = 1,
        product = "Terminal",
        origin = account.Origin,
        email = account.Email,
        token = account.SessionToken,
        deviceId = store.Preferences.DeviceId,
        installation = product.InstallPath,
        expiresAt = DateTimeOffset.UtcNow.AddSeconds(90).ToString("O"),
        welcomeHandled = true,
        tradingContext = tradingContext,
        contractId = contractId,
        attemptId = attemptId
    };

    /// <summary>
    /// Same probe as the other build-info checks, keyed on TradingContextVersion; the install path
    /// and launch state are checked before this in CheckPersonalAndSelectAsync.
    /// </summary>
    public static bool SupportsTradingContext(string root)
    {
        try
        {
            InstallState state = UpdateCore.State(root);
            string runtime = UpdateCore.RuntimeDirectory(root, state);
            using JsonDocument wrapper = JsonDocument.Parse(File.ReadAllText(Path.Combine(runtime, "build-info.json")));
            return wrapper.RootElement.TryGetProperty("TradingContextVersion", out JsonElement version)
                   && version.TryGetInt32(out int accepted) && accepted == 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Identical to SupportsTradingContext except it requires TradingContextReadOnlyVersion to be
    /// 1.
    /// </summary>
    public static bool SupportsTradingContextReadOnly(string root)
    {
        try
        {
            InstallState state = UpdateCore.State(root);
            string runtime = UpdateCore.RuntimeDirectory(root, state);
            using JsonDocument wrapper = JsonDocument.Parse(File.ReadAllText(Path.Combine(runtime, "build-info.json")));
            return wrapper.RootElement.TryGetProperty("TradingContextReadOnlyVersion", out JsonElement version)
                   && version.TryGetInt32(out int accepted) && accepted == 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// A configured path wins, but only if the file exists and ends in .lynxclip. Otherwise
    /// pack.json is looked up under Content in the root, then under the active runtime's
    /// Episodes/packs when a current.json exists. Only the first listed episode is used. An empty
    /// Episodes array or a missing property throws from First or GetProperty instead of the
    /// messages below.
    /// </summary>
    public static string FindStarter(string root, string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (!File.Exists(configured) || !configured.EndsWith(".lynxclip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Стартовый .lynxclip не найден. Выберите его в настройках.");
            return Path.GetFullPath(configured);
        }
        string directory = Path.Combine(root, "Content", "lynx-starter-50-beta");
        string listing = Path.Combine(directory, "pack.json");
        if (!File.Exists(listing) && File.Exists(Path.Combine(root, "current.json")))
        {
            directory = Path.Combine(UpdateCore.RuntimeDirectory(root, UpdateCore.State(root)), "Episodes", "packs",
                "lynx-starter-50-beta");
            listing = Path.Combine(directory, "pack.json");
        }
        if (!File.Exists(listing)) throw new InvalidOperationException("Стартовый набор не найден. Укажите .lynxclip в Настройках → Пути.");
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(listing));
        JsonElement first = json.RootElement.GetProperty("Episodes").EnumerateArray().First();
        string file = Path.GetFullPath(Path.Combine(directory, first.GetProperty("File").GetString()!));
        string canonicalDirectory = Path.GetFullPath(directory);
        // The episode path is resolved against the pack folder and must stay inside it, so an
        // entry such as ../x.lynxclip that resolves outside the folder is rejected.
        if (!file.StartsWith(canonicalDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            throw new InvalidDataException("Неверный путь эпизода в наборе.");
        using FileStream stream = File.OpenRead(file);
        // Compares the file's SHA-256 as hex, ignoring case, with the Sha256 value in the listing.
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(first.GetProperty("Sha256").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Проверка целостности эпизода не пройдена.");
        return file;
    }

    /// <summary>
    /// The trainer has no channel and an install without update config only gets a message.
    /// Otherwise this fetches the manifest and verifies it against the highest sequence recorded
    /// locally. It then caches or clears the release and calls Refresh again so State reflects
    /// UpdateAvailable.
    /// </summary>
    public async Task CheckAsync(ProductState product, CancellationToken ct)
    {
        if (product.Busy) return;
        Refresh(product);
        if (product.Product == LynxProduct.Trainer)
        {
            product.Detail = "Канал обновлений Trainer ещё не опубликован. Доступна локальная версия.";
            return;
        }
        if (!UpdateCore.HasConfig(product.InstallPath)) { product.Detail = "Канал обновлений не настроен. Локальная версия доступна."; return; }
        using HttpClient http = UpdateCore.CreateHttp();
        UpdateConfig config = UpdateCore.Config(product.InstallPath);
        SignedRelease signed = await UpdateCore.FetchAsync(http, config, ct);
        long initialHighest = UpdateCore.State(product.InstallPath).HighestSequence;
        Release release = UpdateCore.Verify(signed, config, initialHighest, DateTime.UtcNow, requireNew: false);
        InstallState state = UpdateCore.State(product.InstallPath);
        // An update is available only if its sequence beats both the configured starting sequence
        // and the recorded highest. For example, with an initial sequence of 10 and a highest of
        // 12, a release numbered 12 is not available and one numbered 13 is.
        product.UpdateAvailable = release.Sequence > Math.Max(config.InitialSequence, state.HighestSequence);
        product.LatestVersion = release.Version;
        if (product.UpdateAvailable) available[product.Product] = (signed, release);
        else available.Remove(product.Product);
        Refresh(product);
        product.Detail = product.UpdateAvailable ? release.Notes : "Установлена актуальная версия.";
        log.Track("product_manifest_loaded", product.Product.ToString());
    }

    /// <summary>
    /// Only the terminal is supported. A missing install is delegated to InstallAsync; otherwise a
    /// fresh CheckAsync runs, and the method returns quietly when nothing newer was cached. Sign-in
    /// and the updater helper inside the active runtime are required before any download.
    /// </summary>
    public async Task DownloadAsync(ProductState product, CancellationToken ct)
    {
        if (product.Product != LynxProduct.Terminal) throw new InvalidOperationException("Канал обновлений продукта пока не настроен.");
        Refresh(product);
        if (!product.Installed) { await InstallAsync(product, ct); return; }
        await CheckAsync(product, ct);
        if (!available.TryGetValue(product.Product, out var update)) return;
        if (!account.Authenticated) throw new InvalidOperationException("Для загрузки обновления войдите в аккаунт Lynx.");
        string helper = Path.Combine(UpdateCore.RuntimeDirectory(product.InstallPath, UpdateCore.State(product.InstallPath)), "Lynx.Updater.exe");
        if (!File.Exists(helper)) throw new InvalidOperationException("В установке отсутствует Lynx.Updater.exe. Требуется восстановить комплект продукта.");
        product.State = ProductLaunchState.Updating;
        try
        {
            string cache = Path.Combine(product.InstallPath, "update-cache");
            Directory.CreateDirectory(cache);
            using HttpClient http = UpdateCore.CreateHttp();
            string archive = Path.Combine(cache, update.Release.DirectoryName + ".zip");
            log.Track("download_started", product.Product.ToString());
            await UpdateCore.DownloadAuthenticatedAsync(http, update.Release, archive, account.SessionToken, store.Preferences.DeviceId,
                bytes => product.Progress = bytes * 100.0 / update.Release.Size, ct);
            // The signed manifest is stored in the cache next to the archive, under the same base
            // name with a .json extension.
            UpdateCore.WriteAtomic(Path.Combine(cache, update.Release.DirectoryName + ".json"), update.Signed);
            log.Track("download_completed", product.Product.ToString());
            // When the product is running, the files stay in the cache and installation is left
            // for a later call.
            if (IsRunning(product))
            {
                product.Detail = "Обновление загружено. Закройте продукт и нажмите «Обновить» для установки.";
                return;
            }
            ProcessStartInfo startInfo = new(helper) { WorkingDirectory = Path.GetDirectoryName(helper)!, UseShellExecute = false };
            // The updater gets the install root and the release folder name as separate arguments
            // and is not awaited; this method returns once it has started.
            foreach (string argument in new[] { "--install", product.InstallPath, "--release", update.Release.DirectoryName }) startInfo.ArgumentList.Add(argument);
            using Process? process = Process.Start(startInfo);
            product.Detail = "Установка передана updater. Он проверит пакет и сохранит предыдущую версию.";
        }
        finally { product.State = ProductLaunchState.Ready; Refresh(product); }
    }

    /// <summary>
    /// First install of the terminal. The update config comes from the launcher's own folder
    /// because no install exists yet, and verification uses 0 as the highest known sequence. The
    /// installer must exit with code 0 and leave the terminal executable plus a current release
    /// that matches the verified one; only then is the path saved to preferences.
    /// </summary>
    public async Task InstallAsync(ProductState product, CancellationToken ct)
    {
        if (product.Product != LynxProduct.Terminal) throw new InvalidOperationException("Установка Trainer пока не опубликована.");
        if (product.Busy) return;
        Refresh(product);
        if (product.Installed) return;
        UpdateConfig config = UpdateCore.Config(AppContext.BaseDirectory);
        using HttpClient http = UpdateCore.CreateHttp();
        product.State = ProductLaunchState.Installing;
        try
        {
            SignedRelease signed = await UpdateCore.FetchAsync(http, config, ct);
            Release release = UpdateCore.Verify(signed, config, 0, DateTime.UtcNow);
            string setupName = "LynxSetup-" + release.DirectoryName;
            UpdateConfig setupConfig = new()
            {
                Modulus = config.Modulus,
                Exponent = config.Exponent,
                Channel = config.Channel,
                ManifestUrl = new Uri(new Uri(release.Url), setupName + ".json").AbsoluteUri
            };
            SignedRelease setupSigned = await UpdateCore.FetchAsync(http, setupConfig, ct);
            Release setup = UpdateCore.Verify(setupSigned, setupConfig, 0, DateTime.UtcNow);
            string setupUrl = new Uri(new Uri(release.Url), setupName + ".exe").AbsoluteUri;
            // Ties the separately signed setup to the verified release by sequence, version and
            // exact URL, so a setup from another release is refused.
            if (setup.Sequence != release.Sequence || setup.Version != release.Version || setup.Url != setupUrl)
                throw new InvalidDataException("Описание установщика не соответствует релизу.");
            string cache = Path.Combine(store.Root, "downloads");
            string file = Path.Combine(cache, setupName + ".exe");
            product.Detail = "Скачиваем Lynx Terminal " + release.Version;
            await UpdateCore.DownloadAsync(http, setup, file,
                bytes => product.Progress = bytes * 100.0 / setup.Size, ct);
            ct.ThrowIfCancellationRequested();
            product.Detail = "Устанавливаем Lynx Terminal " + release.Version;
            ProcessStartInfo startInfo = new(file) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
            // Installer switches for a silent run with no message boxes, restart or icons. The
            // target folder is the configured install path, and the log goes into the downloads
            // folder.
            foreach (string argument in new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/NOICONS", "/DIR=" + product.InstallPath, "/LOG=" + Path.Combine(cache, setupName + "-install.log") })
                startInfo.ArgumentList.Add(argument);
            using Process process = Process.Start(startInfo) ?? throw new IOException("Не удалось запустить установщик.");
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new IOException("Установка не завершена. Код: "+process.ExitCode);
            if (!File.Exists(Path.Combine(product.InstallPath, "Lynx.exe")) || UpdateCore.State(product.InstallPath).Current != release.DirectoryName) throw new InvalidDataException("Установленная версия не соответствует релизу.");
            store.Preferences.TerminalPath = product.InstallPath;
            store.Save();
            product.Detail = "Lynx Terminal "+release.Version+" установлен.";
            log.Track("terminal_installed", release.Version);
        }
        finally { product.State = ProductLaunchState.Ready; Refresh(product); }
    }
}
