/*
 * Stand-in for the Unity trainer player Lynx.Trainer.exe (a host program that is not rebuilt here).
 * It does the one part of the player that the trainer starter relies on: once its data file
 * Lynx.Trainer_Data/globalgamemanagers has loaded, it confirms startup through
 * UpdateCore.Healthy for the folder it runs from, as TrainerUpdateManager.LibraryReady does. A
 * build whose data is missing or empty exits with code 1 without confirming.
 */
using System;
using System.IO;
using Lynx.TrainerUpdates;

internal static class TrainerRuntime
{
    private static int Main()
    {
        string runtime = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string root = Environment.GetEnvironmentVariable("LYNX_TRAINER_INSTALL_ROOT");
        if (string.IsNullOrEmpty(root)) return 1;
        string data = Path.Combine(runtime, "Lynx.Trainer_Data", "globalgamemanagers");
        if (!File.Exists(data) || new FileInfo(data).Length == 0)
        {
            Console.Error.WriteLine("Lynx.Trainer: player data could not be loaded: " + data);
            return 1;
        }
        UpdateCore.Healthy(root, runtime);
        Console.WriteLine("Lynx.Trainer: ready in " + runtime);
        return 0;
    }
}
