/*
 * Runs as a helper started with "--install <root> --release <id>": it checks that the root is the
 * installation it belongs to, shows a small progress window, and runs Install on a background
 * task. Install holds update.lock while it verifies the cached signed release, waits for Lynx
 * processes under the root to exit, backs up user data, extracts into a staging folder, moves that
 * into versions, activates it and starts Lynx.exe. Log sends each step both to the window label
 * and to updater.log. The static form and label are created on the UI thread and read by Log from
 * the worker thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lynx.Updates;

/// <summary>
/// Stages verified versions under an install-relative update lock and switches
/// the active installation only after the original launcher exits.
/// </summary>
internal static class LynxUpdater
{
    /// <summary>
    /// Win32 imports used by MayBeRunningTerminal to read a process's exit status and executable
    /// path directly from a handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inheritHandle,
        int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, uint flags,
        StringBuilder path, ref int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Set in Main and read by Log from the worker thread, which checks IsHandleCreated before
    /// using it.
    /// </summary>
    static Form progressWindow;
    static Label progressLabel;

    /// <summary>
    /// Validates the exact helper command contract before touching files.
    /// A malformed request, or one for another installation, exits without
    /// changing anything.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Set first, so the path switches are in place before any path handling below.
        ConfigureLongPaths();
        // For example "--install C:\Lynx --release 12-1.4.0" passes, while "12-1.4" fails and the
        // helper returns silently; the pattern also keeps separators out of args[3], which later
        // becomes a file name.
        if (args.Length != 4 || args[0] != "--install" ||
            args[2] != "--release" ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                args[3], "^\\d+-\\d+\\.\\d+\\.\\d+(?:\\.\\d+)?$"))
            return;
        string root = Path.GetFullPath(args[1]);
        string baseDirectory = Path.GetFullPath(AppDomain.CurrentDomain
            .BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // The helper may run from root\versions\<id> or from root itself: a base of
        // C:\Lynx\versions\12-1.4.0 gives C:\Lynx, and a base of C:\Lynx gives C:\Lynx.
        string expectedRoot = Directory.GetParent(baseDirectory).Name ==
            "versions"
            ? Directory.GetParent(baseDirectory).Parent.FullName
            : baseDirectory;
        // Trimming the trailing separator and ignoring case lets "c:\lynx\" match "C:\Lynx".
        if (!string.Equals(root.TrimEnd(Path.DirectorySeparatorChar),
                expectedRoot, StringComparison.OrdinalIgnoreCase)) return;
        Application.EnableVisualStyles();
        // The form is disposed when Application.Run returns; work begins only on Shown, so the
        // window is visible before any files are touched.
        using (progressWindow = new Form {
            Text = "Lynx update", ClientSize = new System.Drawing.Size(440, 90),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ControlBox = false, StartPosition = FormStartPosition.CenterScreen,
            BackColor = System.Drawing.Color.FromArgb(8, 13, 16),
            UseWaitCursor = true }) {
            progressLabel = new Label { Text = "Preparing update...",
                ForeColor = System.Drawing.Color.Gainsboro,
                Location = new System.Drawing.Point(18, 20),
                Size = new System.Drawing.Size(404, 56) };
            progressWindow.Controls.Add(progressLabel);
            // Install runs on a pool thread so the window keeps painting; the code after the await
            // resumes on the UI thread, where Close ends Application.Run.
            progressWindow.Shown += async delegate {
                await System.Threading.Tasks.Task.Run(
                    delegate { Install(args, root); });
                progressWindow.Close();
            };
            Application.Run(progressWindow);
        }
    }

    internal static void ConfigureLongPaths()
    {
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
    }

    /// <summary>
    /// "C:\a" becomes "\\?\C:\a", "\\srv\share\a" becomes "\\?\UNC\srv\share\a", and paths that
    /// already carry the prefix are returned unchanged.
    /// </summary>
    internal static string LongPath(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path;
        string full = Path.GetFullPath(path);
        // The \\?\ prefix is Windows-only; on other systems the full path is used as it is.
        if (Path.DirectorySeparatorChar != '\\') return full;
        if (!full.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\" + full;
        return @"\\?\UNC\" + full.Substring(2);
    }

    /// <summary>
    /// The update lock is held while the new version is staged and activated.
    /// No file replacement occurs until any running launcher and embedded
    /// terminal are gone.
    /// </summary>
    static void Install(string[] args, string root)
    {
        // These flags record how far the install got, so the catch undoes only what happened: it
        // rolls back only after Activate and relaunches only once the terminal was confirmed
        // closed.
        bool terminalWasClosed = false;
        bool updateStarted = false;
        try
        {
            // With FileShare.None a second updater on the same root fails here with IOException,
            // which the catch reports; the lock is released only after the launcher has been
            // started.
            using (new FileStream(Path.Combine(root, "update.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // The manifest file is chosen by args[3], and the check below ensures that the
                // verified content names that same release.
                var signed = UpdateCore.Read<SignedRelease>(Path.Combine(
                    root, "update-cache", args[3] + ".json"));
                var release = UpdateCore.Verify(signed, UpdateCore.Config(root),
                    UpdateCore.State(root).HighestSequence, DateTime.UtcNow,
                    true);
                if (release.DirectoryName != args[3])
                    throw new InvalidDataException(
                        "The staged release differs from the approved release");
                string archive = Path.Combine(root, "update-cache",
                    release.DirectoryName + ".zip");
                Log(root, "Waiting for terminal and launcher to exit");
                // Polls every 250 ms; after three minutes it gives up, and because
                // terminalWasClosed is still false, the catch neither rolls back nor relaunches.
                var waiting = Stopwatch.StartNew();
                while (HasRunningTerminal(root))
                {
                    if (waiting.Elapsed.TotalMinutes > 3)
                        throw new IOException(
                            "Terminal is still running. Update cancelled; no files were replaced.");
                    Thread.Sleep(250);
                }
                terminalWasClosed = true;
                // Space for the backup plus the unpacked release is required up front; checked
                // makes an overflow throw instead of wrapping.
                UpdateCore.RequireFreeSpace(root, checked(
                    UserDataSize(UserDataRoot) + release.UnpackedSize));
                Log(root, "Backing up settings and trade history...");
                BackupUserData(root);
                string versions = Path.Combine(root, "versions");
                Directory.CreateDirectory(versions);
                string staging = Path.Combine(versions,
                    ".staging-" + Guid.NewGuid().ToString("N"));
                Log(root, "Verifying and installing the new version...");
                // Verified again after the wait and the backup, which may take minutes, so the
                // checks use the current time and state.
                release = UpdateCore.Verify(signed, UpdateCore.Config(root),
                    UpdateCore.State(root).HighestSequence, DateTime.UtcNow,
                    true);
                // Staging sits inside versions under a unique name, so the later Directory.Move is
                // a rename within one folder.
                UpdateCore.ExtractVerified(archive, staging, release);
                string destination = Path.Combine(versions,
                    release.DirectoryName);
                // A folder already named like the release is moved aside as an orphan, unless the
                // state still lists it as current or previous, in which case the update stops
                // before Activate.
                if (Directory.Exists(destination))
                {
                    var existing = UpdateCore.State(root);
                    if (existing.Current == release.DirectoryName ||
                        existing.Previous == release.DirectoryName)
                        throw new IOException(
                            "Version is already referenced by the installation");
                    Directory.Move(destination, Path.Combine(versions,
                        ".orphan-" + Guid.NewGuid().ToString("N")));
                }
                Directory.Move(staging, destination);
                UpdateCore.Activate(root, release);
                // From here on, a failure makes the catch call Rollback as well as relaunch.
                updateStarted = true;
                Log(root, "Installed " + release.Version +
                    "; awaiting startup confirmation");
                StartLauncher(root);
            }
        }
        catch (Exception ex)
        {
            Log(root, "Update failed: " + ex.GetType().Name + " " + ex.Message);
            try
            {
                // Errors in rollback or relaunch are swallowed, so the user still sees the
                // original failure.
                if (updateStarted)
                    UpdateCore.Rollback(root, "Update failed: " + ex.Message);
                if (terminalWasClosed) StartLauncher(root);
            }
            catch { }
            MessageBox.Show("The update was not completed. The previous version is preserved.\n\n" +
                ex.Message, "Lynx update", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    internal static bool HasRunningTerminal(string root)
    {
        // The added separator stops C:\Lynx from matching a process in C:\Lynx2.
        string prefix = root.TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        foreach (string name in new[] { "Lynx.Runtime", "Lynx", "Lynx.Start" })
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                {
                    try
                    {
                        // Reading Id of a process that has already exited throws
                        // InvalidOperationException, which is ignored so the scan can continue.
                        if (MayBeRunningTerminal(process.Id, prefix)) return true;
                    }
                    catch (InvalidOperationException) { }
                }
        return false;
    }

    /// <summary>
    /// Leans toward "running": it returns false only for a process with a final exit code, an image
    /// outside the prefix, or an open that fails with error 87; other failures, such as being
    /// denied access, keep the wait loop going.
    /// </summary>
    internal static bool MayBeRunningTerminal(int processId, string prefix)
    {
        const uint QueryLimitedInformation = 0x1000;
        const uint StillActive = 259;
        IntPtr process = OpenProcess(QueryLimitedInformation, false,
            processId);
        if (process == IntPtr.Zero)
            return Marshal.GetLastWin32Error() != 87;
        try
        {
            if (GetExitCodeProcess(process, out uint exitCode) &&
                exitCode != StillActive)
                return false;
            // The 32768-character buffer holds extended-length paths; length goes in as the
            // capacity and comes back as the characters written.
            var image = new StringBuilder(32768);
            int length = image.Capacity;
            if (QueryFullProcessImageName(process, 0, image, ref length))
                return image.ToString().StartsWith(prefix,
                    StringComparison.OrdinalIgnoreCase);
            // If the image path cannot be read, the process counts as running unless its exit code
            // shows it has ended.
            return !(GetExitCodeProcess(process, out exitCode) &&
                exitCode != StillActive);
        }
        finally { CloseHandle(process); }
    }

    static void BackupUserData(string root)
    {
        string source = UserDataRoot;
        // With no user data there is nothing to back up, and this is not an error.
        if (!Directory.Exists(source)) return;
        // The UTC time to the second plus a GUID gives every backup a fresh folder, so File.Copy
        // without overwrite never meets an existing file.
        string destination = Path.Combine(root, "backups",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" +
            Guid.NewGuid().ToString("N"));
        CopyData(source, destination);
        Log(root, "User data backup completed");
    }

    static string UserDataRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "Lynx", "Lynx", "TickTerminalBench");

    /// <summary>
    /// Skips "diagnostics" at every depth, as CopyData does, so the estimate matches what is
    /// copied; a linked directory throws before anything is copied.
    /// </summary>
    static long UserDataSize(string directory)
    {
        directory = LongPath(directory);
        if (!Directory.Exists(directory)) return 0;
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("User data contains a directory link");
        long total = 0;
        foreach (var file in Directory.GetFiles(directory))
            total = checked(total + new FileInfo(file).Length);
        foreach (var child in Directory.GetDirectories(directory))
            if (!Path.GetFileName(child).Equals("diagnostics",
                StringComparison.OrdinalIgnoreCase))
                total = checked(total + UserDataSize(child));
        return total;
    }

    /// <summary>Internal recursive copy with specific reparse-point checks.</summary>
    internal static void CopyData(string source, string destination)
    {
        // Both paths are made extended-length before use, and recursion passes the prefixed paths
        // back in unchanged.
        source = LongPath(source);
        destination = LongPath(destination);
        // Links stop the whole backup rather than being followed or skipped, so the copy never
        // leaves the data folder.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("User data contains a directory link; backup cancelled.");
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("User data contains a file link; backup cancelled.");
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), false);
        }
        foreach (var child in Directory.GetDirectories(source))
        {
            string name = Path.GetFileName(child);
            if (name.Equals("diagnostics", StringComparison.OrdinalIgnoreCase))
                continue;
            CopyData(child, Path.Combine(destination, name));
        }
    }

    /// <summary>
    /// Without shell execution, Lynx.exe is started directly with root as its working directory.
    /// </summary>
    static void StartLauncher(string root)
    {
        Process.Start(new ProcessStartInfo(Path.Combine(root, "Lynx.exe"))
        { WorkingDirectory = root, UseShellExecute = false });
    }

    static void Log(string root, string text)
    {
        try
        {
            // Install calls this from a worker thread, so the label is updated through
            // BeginInvoke; before the handle exists, only the file gets the line.
            if (progressWindow != null && progressWindow.IsHandleCreated)
                progressWindow.BeginInvoke(new Action(
                    delegate { progressLabel.Text = text; }));
        }
        catch (InvalidOperationException) { }
        try
        {
            // Any failure to write the log is ignored, so logging can never abort or alter the
            // install.
            File.AppendAllText(Path.Combine(root, "updater.log"),
                DateTime.UtcNow.ToString("O") + " " + text + Environment.NewLine);
        }
        catch { }
    }
}
