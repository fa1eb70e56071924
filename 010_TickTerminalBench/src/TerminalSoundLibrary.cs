using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace TickTerminalBench
{
    /// <summary>
    /// Finds, caches and asynchronously loads the sound clips for each trading event. Samples scans
    /// two roots, the installation root and the bundled folder, for one event kind. It caches the
    /// result as a menu ending in "None" and starts loading every file it found. Load returns null
    /// until a coroutine on a lazily created host object has decoded the clip. After that it
    /// returns the cached clip. Revision goes up whenever the catalog is reset or a clip arrives,
    /// so callers can compare it to tell when to re-read. Sample keys always have the form
    /// "Kind/file.ext".
    /// </summary>
    public sealed class TerminalSoundLibrary : MonoBehaviour
    {
        public static readonly string[] Events={"Entry","Win","Lose","Detect","OpenChart","PlaceLimit","CancelLimit"};
        private static TerminalSoundLibrary instance;
        private static readonly Dictionary<string,AudioClip> clips=new Dictionary<string,AudioClip>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> requested=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string,string[]> catalog=new Dictionary<string,string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts only clips that decoded to at least one sample.
        /// </summary>
        public static int LoadedCount { get { return clips.Values.Count(c=>c!=null&&c.samples>0); } }
        public static int Revision { get; private set; }

        /// <summary>
        /// Keys whose clip never arrived are dropped from requested, so a later Load may start them
        /// again; clips that did load stay cached.
        /// </summary>
        public static void Refresh() { catalog.Clear(); requested.RemoveWhere(key=>!clips.ContainsKey(key)); Revision++; }

        public static string Root
        {
            get
            {
                // When the environment variable is unset, the root is the folder above the data
                // folder. If that folder sits inside a directory named "versions", it moves two
                // levels up to the folder holding "versions". The result is used only when its
                // Sounds/NewSounds exists.
                string configured=Environment.GetEnvironmentVariable("LYNX_INSTALL_ROOT");
                if(string.IsNullOrEmpty(configured))
                {
                    configured=Path.GetFullPath(Path.Combine(Application.dataPath,".."));
                    if(Directory.GetParent(configured)?.Name=="versions")configured=Directory.GetParent(configured).Parent.FullName;
                }
                string released=Path.Combine(configured,"Sounds","NewSounds");
                return Directory.Exists(released)?released:BundledRoot;
            }
        }
        private static string BundledRoot { get { return Path.GetFullPath(Path.Combine(Application.dataPath,"..","Sounds","NewSounds")); } }
        // preferred first: a master installation overrides bundled audio with the same relative path
        internal static string[] FindSamples(string preferredRoot,string bundledRoot,string kind)
        {
            // Example: kind "Win", the preferred root holds Win/a.wav and the bundled root holds
            // Win/a.wav and Win/b.mp3, giving {"Win/a.wav","Win/b.mp3"}. Duplicates collapse
            // case-insensitively, and identical roots are scanned once.
            return new[]{preferredRoot,bundledRoot}.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p=>Path.Combine(p,kind)).Where(Directory.Exists).SelectMany(Directory.GetFiles)
                .Where(p=>new[]{".mp3",".wav",".ogg"}.Contains(Path.GetExtension(p).ToLowerInvariant()))
                .Select(p=> kind + "/" + Path.GetFileName(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray();
        }
        internal static string ResolveSamplePath(string preferredRoot,string bundledRoot,string kind,string name)
        {
            string master=Path.Combine(preferredRoot,kind,name);
            // Falls back to the bundled path without checking it; the caller tests existence.
            return File.Exists(master)?master:Path.Combine(bundledRoot,kind,name);
        }
        public static string[] Samples(string kind)
        {
            // Menus are cached per kind until Refresh clears them, so the directory scan runs once
            // per kind.
            if(catalog.TryGetValue(kind,out string[] cached))return cached;
            string[] discovered=FindSamples(Root,BundledRoot,kind);
            string[] menu=discovered.Concat(new[]{"None"}).ToArray();
            catalog[kind]=menu;
            foreach(string path in discovered)Load(path);
            return menu;
        }
        public static string Normalize(string sample,string kind)
        {
            string[] samples=Samples(kind);
            return PreserveSelection(sample,kind,samples);
        }
        // Keep the selected file even before asynchronous scanning has finished, so opening a
        // panel does not visually revert a custom setting to the first bundled sample.
        public static string PreserveSelection(string sample,string kind,string[] samples)
        {
            string known=samples.FirstOrDefault(s=>string.Equals(s,sample,StringComparison.OrdinalIgnoreCase));
            if(known!=null)return known;
            string[] parts=(sample??"").Replace('\\','/').Split('/');
            // Example: "win\\custom.WAV" with kind "Win" is not in the menu but has a valid shape,
            // so it becomes "Win/custom.WAV". A mismatched kind, "..", an invalid character or
            // another extension falls through to the first menu entry.
            if(parts.Length==2&&string.Equals(parts[0],kind,StringComparison.OrdinalIgnoreCase)&&parts[1]!=".."&&parts[1].IndexOfAny(Path.GetInvalidFileNameChars())<0&&new[]{".wav",".mp3",".ogg"}.Contains(Path.GetExtension(parts[1]).ToLowerInvariant()))return kind+"/"+parts[1];
            // Menus from Samples always contain "None", so a menu from there is never empty.
            return samples[0];
        }
        public static AudioClip Load(string sample)
        {
            if(string.IsNullOrEmpty(sample)||sample=="None")return null;
            if(clips.TryGetValue(sample,out AudioClip loaded))return loaded;
            string[] parts=sample.Replace('\\','/').Split('/');
            // Rejects keys that are not exactly one known event folder plus a bare file name. The
            // Events check is case-sensitive, unlike the dictionaries.
            if(parts.Length!=2||!Events.Contains(parts[0])||Path.GetFileName(parts[1])!=parts[1]||parts[1]=="..")return null;
            string path=ResolveSamplePath(Root,BundledRoot,parts[0],parts[1]);
            // requested.Add guards against a second coroutine for the same key while the first is
            // still running.
            if(!File.Exists(path)||!requested.Add(sample))return null;
            if(instance==null){instance=new GameObject("Terminal sound library").AddComponent<TerminalSoundLibrary>();DontDestroyOnLoad(instance.gameObject);}
            instance.StartCoroutine(instance.LoadFile(sample,path));
            return null;
        }
        private IEnumerator LoadFile(string sample,string path)
        {
            // Extensions other than .mp3 and .ogg are decoded as WAV.
            AudioType type=Path.GetExtension(path).ToLowerInvariant()==".mp3"?AudioType.MPEG:Path.GetExtension(path).ToLowerInvariant()==".ogg"?AudioType.OGGVORBIS:AudioType.WAV;
            using(UnityWebRequest request=UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri,type))
            {
                yield return request.SendWebRequest();
                // Success caches the clip and bumps Revision; failure only logs, and the key stays
                // in requested until Refresh.
                if(request.result==UnityWebRequest.Result.Success){clips[sample]=DownloadHandlerAudioClip.GetContent(request);Revision++;}
                else Debug.LogWarning("Sound load failed: "+sample+" · "+request.error);
            }
        }
        /// <summary>
        /// Returns the sign of the net result, with NaN counted as zero: 12.5 gives 1, -3 gives -1.
        /// </summary>
        public static int Outcome(float realizedNetPnl) { return float.IsNaN(realizedNetPnl)?0:(realizedNetPnl>0f?1:(realizedNetPnl<0f?-1:0)); }
    }
}
