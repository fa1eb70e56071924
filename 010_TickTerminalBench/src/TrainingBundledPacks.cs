/*
 * Installs bundled episode packs into the library, one directory at a time. Each pack is verified
 * in place first: it must have a schema-1 manifest, every episode's SHA-256 must match, and every
 * clip must validate. Only then is it copied in through a temporary directory.
 */
using System; using System.IO; using UnityEngine;
namespace TickTerminalBench {
/// <summary>
/// A pack whose target directory already exists is left untouched. Any invalid bundled pack throws
/// and stops the remaining packs from being installed.
/// </summary>
public static class TrainingBundledPacks { public static void Ensure(string library,string bundledLibrary){var packs=Path.Combine(bundledLibrary,"packs");if(!Directory.Exists(packs))return;foreach(var dir in Directory.GetDirectories(packs)){var manifest=Path.Combine(dir,"pack.json");if(!File.Exists(manifest))continue;var target=Path.Combine(library,"packs",Path.GetFileName(dir));if(Directory.Exists(target))continue;var pack=JsonUtility.FromJson<TrainerPack>(File.ReadAllText(manifest));if(pack==null||pack.SchemaVersion!=1||pack.Episodes==null||pack.Episodes.Length==0)throw new InvalidDataException("Invalid bundled episode pack.");foreach(var episode in pack.Episodes){var file=TrainingCatalog.ResolveEpisode(dir,episode.File);if(!string.Equals(TrainingCatalog.HashFile(file),episode.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Bundled episode checksum mismatch: "+episode.Title);TrainingClip.Read(file).Validate();}
// Only the manifest and the listed episodes are copied, into a uniquely named directory that is
// then moved into place. An IOException from the move is treated as success when the target now
// exists. The finally block removes any leftover temporary directory.
Directory.CreateDirectory(library);var temporary=Path.Combine(library,".bundled-"+Guid.NewGuid().ToString("N"));try{Directory.CreateDirectory(temporary);File.Copy(manifest,Path.Combine(temporary,"pack.json"));foreach(var episode in pack.Episodes){var file=TrainingCatalog.ResolveEpisode(temporary,episode.File);Directory.CreateDirectory(Path.GetDirectoryName(file));File.Copy(TrainingCatalog.ResolveEpisode(dir,episode.File),file);}Directory.CreateDirectory(Path.GetDirectoryName(target));try{Directory.Move(temporary,target);}catch(IOException){if(!Directory.Exists(target))throw;}}finally{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}}}}
[Serializable] public sealed class TrainerPack{public int SchemaVersion=1;public int Revision=1;public string Id;public string Title;public string Description;public string Publisher;public string DifficultyMethod;public TrainerPackEpisode[] Episodes;}
[Serializable] public sealed class TrainerPackEpisode{public string Id;public string File;public string Sha256;public string Title;public string Scenario;public string Difficulty;}}
