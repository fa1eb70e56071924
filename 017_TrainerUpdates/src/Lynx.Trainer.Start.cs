/*
 * Finds the install root, holds a named mutex for that root so only one launcher runs per install,
 * then starts the runtime that UpdateCore's state selects. When that state has a pending health
 * check, Launch records the attempt in current.json and polls until the child clears the flag,
 * exits or runs past two minutes. If readiness never comes, it rolls back and calls itself again
 * to start the restored version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lynx.TrainerUpdates;

internal static class TrainerLauncher
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var parent = Directory.GetParent(root);
        // For a path like C:\App\versions\2, the root becomes C:\App, so every version shares one
        // mutex scope.
        if (parent != null && parent.Name == "versions") root = parent.Parent.FullName;
        // Hashing the upper-cased path makes the mutex name ignore case and contain no path
        // separators.
        string scope; using (var sha = SHA256.Create()) scope = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Replace("-", "");
        using (var mutex = new Mutex(false, "Local\\LynxTrainerBoot-" + scope))
        {
            bool owned;
            // With a zero timeout, a second launcher for the same install exits at once, and an
            // abandoned mutex counts as acquired.
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) return;
            try { Launch(root); }
            catch (Exception error) { MessageBox.Show(error.Message, "Lynx Trainer startup", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { mutex.ReleaseMutex(); }
        }
    }
    private static bool Running(string runtime)
    {
        foreach (var candidate in Process.GetProcessesByName("Lynx.Trainer")) using (candidate)
        {
            try { if (!candidate.HasExited && string.Equals(candidate.MainModule.FileName, runtime, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { if (!candidate.HasExited) throw new IOException("Close the running Trainer before starting another version."); }
        }
        return false;
    }
    private static void Launch(string root)
    {
        var state = UpdateCore.State(root);
        string runtime = Path.Combine(UpdateCore.RuntimeDirectory(root, state), "Lynx.Trainer.exe");
        if (Running(runtime)) return;
        // A pending check that already has an attempt means the last launch never confirmed
        // readiness.
        if (state.PendingHealth && state.LaunchAttempts > 0)
        {
            UpdateCore.Rollback(root, "Previous startup did not report readiness");
            state = UpdateCore.State(root);
            runtime = Path.Combine(UpdateCore.RuntimeDirectory(root, state), "Lynx.Trainer.exe");
        }
        bool health = state.PendingHealth;
        try
        {
            // The attempt is saved before the start, so a crash here leads to a rollback on the
            // next run.
            if (health) { state.LaunchAttempts++; UpdateCore.WriteAtomic(Path.Combine(root, "current.json"), state); }
            var start = new ProcessStartInfo(runtime) { WorkingDirectory = Path.GetDirectoryName(runtime), UseShellExecute = false };
            start.EnvironmentVariables["LYNX_TRAINER_INSTALL_ROOT"] = root;
            using (var process = Process.Start(start))
            {
                if (!health) return;
                var limit = Stopwatch.StartNew();
                while (!process.WaitForExit(250))
                {
                    // The child signals readiness by clearing PendingHealth.
                    if (!UpdateCore.State(root).PendingHealth) return;
                    if (limit.Elapsed.TotalMinutes > 2) throw new IOException("Trainer has not confirmed startup. Close it and start again to restore the previous version.");
                }
                if (!UpdateCore.State(root).PendingHealth) return;
                UpdateCore.Rollback(root, "Trainer exited before library readiness");
            }
        }
        catch
        {
            // Unless the runtime is still running, roll back and retry with the restored version.
            if (health && !Running(runtime)) { UpdateCore.Rollback(root, "Trainer startup failed"); Launch(root); return; }
            throw;
        }
        // Only reached after the rollback above, so this starts the restored version.
        Launch(root);
    }
}
