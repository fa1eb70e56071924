/*
 * Imports either a single clip or a whole pack into the library. Everything is first copied into a
 * hidden staging folder, which finally deletes if it still exists, so a failed import leaves
 * nothing behind. Single clips are stored under their content hash. Packs are checked for schema,
 * size, duplicate IDs, checksums and clip identity, and only then moved into packs under the
 * manifest's hash. Each rejection is an InvalidDataException with a message describing the
 * problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TickTerminalBench
{
    public static class TrainerImporter
    {
        public static string Import(string source, string library)
        {
            // Surrounding spaces and quotes are stripped from the given path; a folder is taken to
            // mean the pack.json inside it.
            source = Path.GetFullPath(source.Trim().Trim('"'));
            if (Directory.Exists(source))
            {
                source = Path.Combine(source, "pack.json");
            }
            Directory.CreateDirectory(library);
            string staging = Path.Combine(library, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                if (source.EndsWith(".lynxclip", StringComparison.OrdinalIgnoreCase))
                {
                    string clip = Path.Combine(staging, "episode.lynxclip");
                    // The size cap is checked on the source before anything is copied.
                    if (new FileInfo(source).Length > 268435456L)
                    {
                        throw new InvalidDataException("Clip exceeds 256 MB.");
                    }
                    File.Copy(source, clip);
                    TrainingClip.Read(clip);
                    // Naming the file by its hash makes re-importing identical bytes a no-op; in
                    // that case the staged copy is removed by finally.
                    string target = Path.Combine(library, TrainingCatalog.HashFile(clip) + ".lynxclip");
                    if (File.Exists(target))
                    {
                        return "Episode already imported.";
                    }
                    File.Move(clip, target);
                    return "Episode imported.";
                }
                if (!string.Equals(Path.GetFileName(source), "pack.json", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Select a .lynxclip file, pack.json or an unpacked pack folder.");
                }
                if (new FileInfo(source).Length > 4194304L)
                {
                    throw new InvalidDataException("Pack manifest too large.");
                }
                File.Copy(source, Path.Combine(staging, "pack.json"));
                // The staged copy is parsed, not the source, so the manifest that is checked is
                // the one that gets installed.
                TrainerPack pack = JsonUtility.FromJson<TrainerPack>(File.ReadAllText(Path.Combine(staging, "pack.json")));
                if (pack == null || pack.SchemaVersion != 1 || string.IsNullOrWhiteSpace(pack.Id) || pack.Episodes == null || pack.Episodes.Length == 0 || pack.Episodes.Length > 2000)
                {
                    throw new InvalidDataException("Invalid pack manifest.");
                }
                string packs = Path.Combine(library, "packs");
                Directory.CreateDirectory(packs);
                // Every installed manifest under packs, at any depth, is compared by Id. A match
                // rejects the import instead of replacing the existing pack.
                foreach (string manifest in Directory.GetFiles(packs, "pack.json", SearchOption.AllDirectories))
                {
                    if (JsonUtility.FromJson<TrainerPack>(File.ReadAllText(manifest))?.Id == pack.Id)
                    {
                        throw new InvalidDataException("This pack is already installed. Existing packs are not replaced.");
                    }
                }
                HashSet<string> ids = new HashSet<string>();
                // total accumulates bytes across episodes: eight 256 MB episodes reach exactly 2
                // GB and pass, while a ninth fails.
                long total = 0L;
                foreach (TrainerPackEpisode episode in pack.Episodes)
                {
                    if (episode == null || string.IsNullOrWhiteSpace(episode.Id) || !ids.Add(episode.Id))
                    {
                        throw new InvalidDataException("Invalid or duplicate episode ID.");
                    }
                    string from = TrainingCatalog.ResolveEpisode(Path.GetDirectoryName(source), episode.File);
                    long size = new FileInfo(from).Length;
                    total += size;
                    if (size > 268435456L || total > 2147483648L)
                    {
                        throw new InvalidDataException("Pack exceeds import size limits (256 MB per episode, 2 GB per pack).");
                    }
                    string to = TrainingCatalog.ResolveEpisode(staging, episode.File);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    // Hash and clip ID are checked on the staged copy, so the file that is
                    // verified is the file that is kept.
                    File.Copy(from, to);
                    if (!string.Equals(TrainingCatalog.HashFile(to), episode.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Episode checksum mismatch.");
                    }
                    if (TrainingClip.Read(to).Id != episode.Id)
                    {
                        throw new InvalidDataException("Episode identity mismatch.");
                    }
                }
                // After the move, the staging path no longer exists, so finally skips the delete.
                string destination = Path.Combine(packs, TrainingCatalog.HashFile(Path.Combine(staging, "pack.json")));
                Directory.Move(staging, destination);
                return "Imported " + pack.Episodes.Length + " episodes. " + pack.Title;
            }
            finally
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
        }
    }
}
