/*
 * Which build of the terminal is running, read once from the release.json the installer places
 * beside the player's data folder (the file the updater also checks). Without that file the build
 * is the player's own Application.version and counts as a release, never as a dev build.
 */
using System;
using System.IO;
using Lynx.Updates;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class BuildIdentity
    {
        /// <summary>Version shown to the user, with the channel when it is not stable.</summary>
        public string Label { get; private set; }
        /// <summary>Version and release sequence, for telemetry rows.</summary>
        public string BuildId { get; private set; }
        /// <summary>True only for a release of the dev channel.</summary>
        public bool IsDev { get; private set; }

        private static BuildIdentity current;

        public static BuildIdentity Current()
        {
            if (current != null) return current;
            string version = Application.version, channel = null;
            long sequence = 0;
            try
            {
                string path = Path.Combine(Path.GetFullPath(Path.Combine(Application.dataPath, "..")), "release.json");
                if (File.Exists(path))
                {
                    Release release = UpdateCore.Read<Release>(path);
                    version = string.IsNullOrEmpty(release.Version) ? version : release.Version;
                    channel = release.Channel;
                    sequence = release.Sequence;
                }
            }
            catch (Exception exception) { Debug.LogWarning("Release metadata unavailable: " + exception.GetType().Name); }
            bool stable = string.IsNullOrEmpty(channel) || string.Equals(channel, "stable", StringComparison.OrdinalIgnoreCase);
            return current = new BuildIdentity
            {
                Label = stable ? version : version + " " + channel,
                BuildId = sequence > 0 ? version + "+" + sequence : version,
                IsDev = string.Equals(channel, "dev", StringComparison.OrdinalIgnoreCase)
            };
        }
    }
}
