/*
 * Builds the episode catalogue from installed packs and loose .lynxclip files, linking each clip
 * to saved attempts by content hash. It also orders entries, replays a clip's ticks against a
 * paced clock, and steps through a saved queue. Load gathers the attempts first, then reads the
 * pack episodes and records their hashes so that loose copies of the same content are skipped.
 * Per-file failures go into Errors instead of stopping the load.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using UnityEngine;
namespace TickTerminalBench {
[Serializable] public sealed class TrainingAttempt{public int SchemaVersion=1;public string RulesVersion="paper-v1";public string SessionId;public string EpisodeId;public string ContentSha256;public string StartedUtc;public string UpdatedUtc;public bool Completed;public long PositionMs;public int ClosedTrades;public float StartingEquity,EndingEquity;public string Nickname;public bool HasTradeResult,HasPnlPercent;public double NetPnl,TradeNotional,PnlPercent;public int OpenTrades;public string HotkeyMode,HotkeyScenario,HotkeyRulesVersion,HotkeyGrade;public int HotkeySeed,HotkeyCommands,HotkeyErrors,HotkeyInterrupted;public double HotkeyTotalSeconds,HotkeyAverageSeconds;public HotkeyReaction[] HotkeyReactions;}
/// <summary>
/// Quality is SIMULATED for hotkey clips. Otherwise it is CAPTURED only when the clip is complete,
/// source delay is at most 5000 ms, pre-roll is at least 58 s and the tail is at least 295 s.
/// Progress prefers the hotkey average, then the latest PnL, then completion and attempt counts.
/// </summary>
public sealed class TrainingCatalogEntry{public string Path,Id,Hash,Symbol,Title;public string PackId,PackTitle,Scenario,Difficulty;public long StartMs,MaxSourceDelayMs;public int Trades,Attempts,Completions;public float DurationSeconds,PreSeconds,PostSeconds,IndicatorCoverage,RangePercent;public string Warning;public bool Complete,CacheTimedPreroll;public TrainingAttempt LastCompleted,LastTradeResult,LastHotkeyResult;public string HotkeyMode,HotkeyScenario;public string HotkeyLabel => "Hotkeys | "+(string.IsNullOrEmpty(HotkeyScenario)?"Mixed":HotkeyScenario)+" | "+HotkeyMode;public string Quality=>string.IsNullOrEmpty(HotkeyMode)?(Complete&&MaxSourceDelayMs<=5000&&PreSeconds>=58&&PostSeconds>=295?"CAPTURED":(Complete?(MaxSourceDelayMs>5000?"SOURCE DELAY":"SHORT CAPTURE"):"INTERRUPTED")):"SIMULATED";public string Progress=>LastHotkeyResult?.HotkeyCommands>0?(LastHotkeyResult.HotkeyAverageSeconds.ToString("0.00")+" s avg"):(LastTradeResult?.HasPnlPercent==true?LastTradeResult.PnlPercent.ToString("+0.00;-0.00;0.00")+"%":(LastCompleted?.HasPnlPercent==true?LastCompleted.PnlPercent.ToString("+0.00;-0.00;0.00")+"%":(LastCompleted?.HasTradeResult==true?(LastCompleted.ClosedTrades==0?"No closed trades":"PnL unavailable"):(Completions>0?"Completed (no PnL)":(Attempts>0?"Started "+Attempts.ToString():"New")))));}
public sealed class TrainingCatalog { public readonly List<TrainingCatalogEntry> Entries=new List<TrainingCatalogEntry>(); public readonly List<TrainerPack> Packs=new List<TrainerPack>(); public readonly List<string> Errors=new List<string>();
 /// <summary>
 /// Titles that start with a number sort first by that number; ties and unnumbered titles fall back
 /// to pack title, title and path.
 /// </summary>
 public static IOrderedEnumerable<TrainingCatalogEntry> InEpisodeOrder(IEnumerable<TrainingCatalogEntry> entries){ return entries.OrderBy(e=>EpisodeNumber(e.Title)).ThenBy(e=>e.PackTitle,StringComparer.OrdinalIgnoreCase).ThenBy(e=>e.Title,StringComparer.OrdinalIgnoreCase).ThenBy(e=>e.Path,StringComparer.OrdinalIgnoreCase); }
 /// <summary>
 /// "12 Gap" and "12-b" give 12, while "12a", "Gap" and digits too long for an int give
 /// int.MaxValue and so sort last.
 /// </summary>
 static int EpisodeNumber(string title){string text=(title??"").TrimStart();int end=0; while(end<text.Length && char.IsDigit(text[end])) end++; if(end==0 || (end<text.Length && char.IsLetterOrDigit(text[end]))) return int.MaxValue;int value;return int.TryParse(text.Substring(0,end),out value)?value:int.MaxValue;}
 /// <summary>
 /// Returns lowercase hex without separators, the form compared against manifest Sha256 values
 /// ignoring case.
 /// </summary>
 public static string HashFile(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();} 
 /// <summary>
 /// The trailing separator on root stops a sibling such as "packs/ab" passing as inside "packs/a".
 /// A relative path like "../x.lynxclip" resolves outside the root and throws.
 /// </summary>
 public static string ResolveEpisode(string directory,string relative){ if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative))throw new InvalidDataException("Invalid episode path"); string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; string full=Path.GetFullPath(Path.Combine(root,relative)); if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!full.EndsWith(".lynxclip",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Episode outside pack"); return full; }
 /// <summary>
 /// Counts the distinct whole seconds that hold each indicator kind, divided by the duration
 /// rounded up (minimum 1 s), and averages the three kinds. For a 10 s clip with 5, 10 and 0
 /// covered seconds: (0.5+1+0)/3×100 = 50.
 /// </summary>
 public static float Coverage(TrainingClip clip){string[] kinds={"SCAM RISK","DUMP QUALITY","DUMP REBOUND"};int seconds=Math.Max(1,(int)((clip.EndMs-clip.StartMs+999)/1000));float total=0;foreach(string kind in kinds){var covered=new HashSet<long>();foreach(var indicator in clip.Indicators??new List<TrainingIndicator>())if(indicator!=null&&indicator.Kind==kind&&indicator.TimeMs>=clip.StartMs&&indicator.TimeMs<clip.EndMs)covered.Add((indicator.TimeMs-clip.StartMs)/1000);total+=(float)covered.Count/seconds;}return total/kinds.Length*100f;}
 public static TrainingCatalog Load(string library,string runs){var catalog=new TrainingCatalog();var attempts=new List<TrainingAttempt>();
  // Unreadable attempt files and those not at schema 1 are skipped without an error.
  if(Directory.Exists(runs)) foreach(string path in Directory.GetFiles(runs,"attempt.json",SearchOption.AllDirectories)){try{var attempt=JsonUtility.FromJson<TrainingAttempt>(File.ReadAllText(path)); if(attempt!=null&&attempt.SchemaVersion==1)attempts.Add(attempt);}catch{}}
  // A pack is added to Packs before its episodes are read, so it is listed even if every episode
  // fails. Episode failures are reported under the pack title; manifest failures, including files
  // over 4 MiB or a repeated pack Id, are reported under the file name.
  var loaded=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var packs=Path.Combine(library,"packs"); if(Directory.Exists(packs)) foreach(string manifest in Directory.GetFiles(packs,"pack.json",SearchOption.AllDirectories)){try{if(new FileInfo(manifest).Length>4194304)throw new InvalidDataException("Pack manifest too large");var pack=JsonUtility.FromJson<TrainerPack>(File.ReadAllText(manifest)); if(pack==null||pack.SchemaVersion!=1||string.IsNullOrWhiteSpace(pack.Id)||pack.Episodes==null||catalog.Packs.Any(p=>p.Id==pack.Id))throw new InvalidDataException("Invalid or duplicate pack"); if(pack.Id=="lynx-hotkeys-v1")pack.Title="Hotkey practice (legacy mixed)"; catalog.Packs.Add(pack); var episodeIds=new HashSet<string>(); foreach(var episode in pack.Episodes){try{ if(episode==null||string.IsNullOrEmpty(episode.Id)||!episodeIds.Add(episode.Id)||string.IsNullOrEmpty(episode.Sha256))throw new InvalidDataException("Invalid episode identity"); var entry=ReadEntry(ResolveEpisode(Path.GetDirectoryName(manifest),episode.File),pack,episode,attempts); catalog.Entries.Add(entry); loaded.Add(entry.Hash);}catch(Exception ex){catalog.Errors.Add(pack.Title+": "+ex.Message);}}}catch(Exception ex){catalog.Errors.Add(Path.GetFileName(manifest)+": "+ex.Message);}}
  // Only top-level clips are scanned; a clip whose hash was already loaded from a pack is skipped.
  if(Directory.Exists(library)) foreach(string path in Directory.GetFiles(library,"*.lynxclip")){try{var entry=ReadEntry(path,null,null,attempts); if(!loaded.Contains(entry.Hash))catalog.Entries.Add(entry);}catch(Exception ex){catalog.Errors.Add(Path.GetFileName(path)+": "+ex.Message);}}
  return catalog;
 }
 /// <summary>
 /// The checksum is checked before parsing, and the clip's own Id must equal the manifest episode
 /// Id.
 /// </summary>
 static TrainingCatalogEntry ReadEntry(string path,TrainerPack pack,TrainerPackEpisode episode,List<TrainingAttempt> attempts){ string hash=HashFile(path);if(episode!=null&&!string.Equals(hash,episode.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Episode checksum mismatch: "+episode.Title);var clip=TrainingClip.Read(path);if(episode!=null&&episode.Id!=clip.Id)throw new InvalidDataException("Episode identity mismatch");var ticks=clip.Ticks;float low=ticks.Min(t=>t.Price),high=ticks.Max(t=>t.Price);
  // RangePercent is measured against the first tick price: a low of 0.9, a high of 1.2 and a first
  // price of 1.0 give 30. Negative receive-minus-exchange gaps count as zero delay.
  var result=new TrainingCatalogEntry{Path=path,Id=clip.Id,Hash=hash,Symbol=clip.Symbol,Title=episode?.Title??clip.Symbol,HotkeyMode=clip.HotkeyMode,HotkeyScenario=clip.HotkeyScenario,PackId=pack?.Id??"local",PackTitle=pack?.Title??"My recordings",Scenario=episode?.Scenario??"Unclassified",Difficulty=episode?.Difficulty??"Unrated",StartMs=clip.StartMs,Trades=clip.Ticks.Count,MaxSourceDelayMs=clip.Ticks.Max(t=>Math.Max(0,t.ReceiveMs-t.ExchangeMs)),DurationSeconds=(clip.EndMs-clip.StartMs)/1000f,PreSeconds=(clip.TriggerMs-clip.Ticks[0].ArrivalMs)/1000f,PostSeconds=(clip.Ticks[clip.Ticks.Count-1].ArrivalMs-clip.TriggerMs)/1000f,Complete=clip.Complete,CacheTimedPreroll=clip.CacheTimedPreroll,Warning=clip.Warning,RangePercent=(high-low)/clip.Ticks[0].Price*100f,IndicatorCoverage=Coverage(clip)};
  // Attempts match on content hash, so copies of the same clip share a history. The latest attempt
  // is picked by ordinal comparison of StartedUtc, with SessionId breaking ties.
  result.Attempts=attempts.Count(a=>a.ContentSha256==hash);result.Completions=attempts.Count(a=>a.ContentSha256==hash&&a.Completed);result.LastCompleted=attempts.Where(a=>a.ContentSha256==hash&&a.Completed).OrderByDescending(a=>a.StartedUtc,StringComparer.Ordinal).ThenByDescending(a=>a.SessionId,StringComparer.Ordinal).FirstOrDefault();result.LastTradeResult=attempts.Where(a=>a.ContentSha256==hash&&a.HasPnlPercent).OrderByDescending(a=>a.StartedUtc,StringComparer.Ordinal).ThenByDescending(a=>a.SessionId,StringComparer.Ordinal).FirstOrDefault();result.LastHotkeyResult=attempts.Where(a=>a.ContentSha256==hash&&a.HotkeyCommands>0 ).OrderByDescending(a=>a.StartedUtc,StringComparer.Ordinal).ThenByDescending(a=>a.SessionId,StringComparer.Ordinal).FirstOrDefault();
  return result;}}
/// <summary>
/// Next indexes the first undelivered tick, and remainder carries the fractional milliseconds
/// between Advance calls. Finished needs both the clock at EndMs and every tick delivered.
/// </summary>
public sealed class TrainingTimeline { public readonly TrainingClip Clip; public long NowMs{get;private set;} public int Next{get;private set;} double remainder; public bool Paused=true; public double Speed=1; public bool Finished=>NowMs>=Clip.EndMs&&Next>=Clip.Ticks.Count;
 public TrainingTimeline(TrainingClip clip){clip.Validate();Clip=clip;NowMs=clip.StartMs;}
 /// <summary>
 /// Plays only a fresh timeline up to TriggerMs, clamped into StartMs..EndMs, delivering ticks at
 /// or before it and leaving playback paused.
 /// </summary>
 public void PreloadToSignal(Action<TrainingTick> onTick){if(Next!=0||NowMs!=Clip.StartMs)throw new InvalidOperationException("Preload is only valid for a new timeline.");long signal=Math.Max(Clip.StartMs,Math.Min(Clip.EndMs,Clip.TriggerMs));while(Next<Clip.Ticks.Count&&Clip.Ticks[Next].ArrivalMs<=signal){var tick=Clip.Ticks[Next++];NowMs=tick.ArrivalMs;onTick(tick);}NowMs=signal;remainder=0;Paused=true;}
 /// <summary>
 /// With 0.0167 s at Speed 2, 33.4 ms is due: the clock moves 33 ms and 0.4 is carried. Once more
 /// than budget ticks are due, it returns after delivering budget ticks, leaving NowMs at the last
 /// delivered tick for the next call to measure from.
 /// </summary>
 public void Advance(double realSeconds,Action<TrainingTick> onTick,int budget=10000){ if(Paused||Finished)return; if(double.IsNaN(realSeconds)||double.IsInfinity(realSeconds)||realSeconds<0||Speed<=0||Speed>4||budget<1)throw new ArgumentOutOfRangeException(); double exact=realSeconds*1000*Speed+remainder; long delta=(long)exact; remainder=exact-delta; long limit=Math.Min(Clip.EndMs,NowMs+delta); int processed=0; while(Next<Clip.Ticks.Count&&Clip.Ticks[Next].ArrivalMs<=limit){if(processed++>=budget)return;var tick=Clip.Ticks[Next++];NowMs=tick.ArrivalMs;onTick(tick);}NowMs=limit;}
}
/// <summary>
/// Next compares full paths ignoring case and returns the item after the first match. It returns
/// null at the end of the list, when there is no match, or when current is empty; Hash plays no
/// part.
/// </summary>
[Serializable] public sealed class TrainingQueue { public Item[] Items; [Serializable] public sealed class Item{public string Path;public string Hash;} public static TrainingQueue Read(string path){if(new FileInfo(path).Length>4194304)throw new InvalidDataException("Episode queue is too large.");var queue=JsonUtility.FromJson<TrainingQueue>(File.ReadAllText(path));if(queue?.Items==null||queue.Items.Length>10000)throw new InvalidDataException("Invalid episode queue.");return queue;} public Item Next(string current){if(Items==null||string.IsNullOrEmpty(current))return null;string full=Path.GetFullPath(current);for(int i=0;i<Items.Length;i++) if(Items[i]!=null&&!string.IsNullOrEmpty(Items[i].Path)&&string.Equals(Path.GetFullPath(Items[i].Path),full,StringComparison.OrdinalIgnoreCase)) return i+1<Items.Length?Items[i+1]:null;return null;} }
}
