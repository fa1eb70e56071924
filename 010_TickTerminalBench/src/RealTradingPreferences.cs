/*
 * Keeps one JSON file of per-account real-trading choices. Wants reads the file fresh on every
 * call and answers false on any read or parse problem. Set reads the file, rewrites both lists so
 * the account key sits in exactly one of them, and swaps the new file into place. Accounts are
 * keyed by exchange, environment and profile id joined with "|".
 */
using System;
using System.IO;
using System.Linq;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    // Durable UI intent: per-account opt-in or opt-out for real trading,
    // stored as versioned JSON and replaced atomically on change.
    internal sealed class RealTradingPreferences
    {
        internal static readonly RealTradingPreferences Current = new RealTradingPreferences(Path.Combine(Application.persistentDataPath,"TickTerminalBench","real-trading-preferences.v1.json"));
        private readonly string path;
        public RealTradingPreferences(string path){this.path=path;}
        private static string Key(TradingContext context){return context.Connection.Venue.Exchange+"|"+context.Connection.Venue.Environment+"|"+context.Connection.ProfileId;}
        private Settings Read()
        {
            if(!File.Exists(path))return new Settings();
            var parsed=JsonUtility.FromJson<Settings>(File.ReadAllText(path));
            // A file that exists but lacks version 1 or either list counts as unreadable, not as
            // empty settings, so Set throws instead of overwriting it.
            if(parsed==null||parsed.Version!=1||parsed.EnabledAccounts==null||parsed.DisabledAccounts==null)throw new IOException("Trading preferences unavailable.");
            return parsed;
        }
        public bool Wants(TradingContext context)
        {
            // A disabled entry wins over both AlwaysOn and an enabled entry. Any exception,
            // including the one from Read, means not wanted.
            try{var s=Read();var key=Key(context);return !s.DisabledAccounts.Contains(key)&&(s.AlwaysOn||s.EnabledAccounts.Contains(key));}catch{return false;}
        }
        public void Set(TradingContext context,bool enabled)
        {
            var s=Read();var key=Key(context);
            s.EnabledAccounts=s.EnabledAccounts.Where(x=>x!=key).Concat(enabled?new[]{key}:Array.Empty<string>()).ToArray();
            s.DisabledAccounts=s.DisabledAccounts.Where(x=>x!=key).Concat(enabled?Array.Empty<string>():new[]{key}).ToArray();
            // Writing to a sibling .tmp file first leaves the old file intact if the write fails;
            // File.Replace keeps the previous file as .bak.
            Directory.CreateDirectory(Path.GetDirectoryName(path));var tmp=path+".tmp";File.WriteAllText(tmp,JsonUtility.ToJson(s,true));
            if(File.Exists(path))File.Replace(tmp,path,path+".bak");else File.Move(tmp,path);
        }
        [Serializable] private sealed class Settings{public int Version=1;public bool AlwaysOn;public string[]EnabledAccounts=Array.Empty<string>();public string[]DisabledAccounts=Array.Empty<string>();}
    }
}
