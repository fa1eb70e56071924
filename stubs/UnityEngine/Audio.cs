// Stand-in for the Unity engine (UnityEngine): audio without a sound device. Clips hold their
// sample data; sources keep their settings and play silently for the clip's length; the web
// request for an audio clip reads a file:// or http(s) URI on a worker and decodes PCM WAV.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Plays audio without any sound output: a clip keeps its float samples and counts as loaded at
    /// once, a source only tracks a start and end time against Time.realtimeSinceStartupAsDouble,
    /// and an audio-clip request reads its bytes on a worker task and builds the clip with FromWav.
    /// </summary>
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        float[] data;
        int frequency;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool LoadAudioData() => true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Copy(data, 0, this.data, offsetSamples * channels, data.Length); return true; }
        public bool GetData(float[] data, int offsetSamples) { Copy(this.data, offsetSamples * channels, data, 0, data.Length); return true; }
        static void Copy(float[] from, int at, float[] to, int start, int count) { int n = Math.Min(count, Math.Min(from.Length - at, to.Length - start)); if (n > 0) Array.Copy(from, at, to, start, n); }

        /// <summary>PCM 8/16/24/32-bit or 32-bit float WAV; null for anything else.</summary>
        internal static AudioClip FromWav(string name, byte[] b)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int i = 12; i + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, i, 4); int size = BitConverter.ToInt32(b, i + 4), at = i + 8;
                if (id == "fmt ") { format = BitConverter.ToInt16(b, at); channels = BitConverter.ToInt16(b, at + 2); rate = BitConverter.ToInt32(b, at + 4); bits = BitConverter.ToInt16(b, at + 14); }
                else if (id == "data" && channels > 0 && bits > 0)
                {
                    int step = bits / 8, count = Math.Min(size, b.Length - at) / step;
                    var clip = Create(name, count / channels, channels, rate, false);
                    for (int k = 0; k < count; k++)
                    {
                        int p = at + k * step;
                        clip.data[k] = format == 3 ? BitConverter.ToSingle(b, p) : bits == 8 ? (b[p] - 128) / 128f : bits == 16 ? BitConverter.ToInt16(b, p) / 32768f
                            : bits == 24 ? (b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) / 2147483648f : BitConverter.ToInt32(b, p) / 2147483648f;
                    }
                    return clip;
                }
                i = at + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        double playing = double.NegativeInfinity, until = double.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => Time.realtimeSinceStartupAsDouble < until;
        public float time => isPlaying ? (float)(Time.realtimeSinceStartupAsDouble - playing) : 0f;
        public void Play() { playing = Time.realtimeSinceStartupAsDouble; until = playing + (clip != null ? clip.length : 0f); }
        public void Stop() { until = double.NegativeInfinity; }
        /// <summary>
        /// PlayOneShot does nothing in this stub, unlike Unity, which plays the clip once at the
        /// source's volume scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Task task;
        internal bool isDone => task == null || task.IsCompleted;
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        readonly string uri; internal readonly AudioType audioType; internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }
        internal UnityWebRequest(string uri, AudioType audioType) { this.uri = uri; this.audioType = audioType; }

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Task.Run(Fetch) };

        async Task Fetch()
        {
            byte[] bytes;
            try
            {
                var u = new Uri(uri);
                // For http(s), a non-success status makes GetByteArrayAsync throw, so it ends as
                // ConnectionError here, unlike Unity, which reports ProtocolError.
                if (u.IsFile) bytes = File.ReadAllBytes(u.LocalPath);
                else using (var http = new HttpClient()) bytes = await http.GetByteArrayAsync(u).ConfigureAwait(false);
            }
            catch (Exception e) { error = e.Message; result = Result.ConnectionError; return; }
            // Only WAV is decoded here; MPEG and OGGVORBIS end as DataProcessingError, unlike
            // Unity, which decodes them.
            clip = audioType == AudioType.WAV ? AudioClip.FromWav(Path.GetFileNameWithoutExtension(uri), bytes) : null;
            if (clip == null) { error = "Audio format " + audioType + " cannot be decoded here"; result = Result.DataProcessingError; }
            else result = Result.Success;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
