/*
 * Plays terminal sounds through one hidden GameObject that owns an AudioSource per sound kind plus
 * one for previews. Play checks the global settings and the per-kind entry, enforces a per-kind
 * cooldown, creates the source on first use, and starts the clip. Configure and the per-frame
 * Update reapply mute state and master volume to every source already created.
 */
namespace TickTerminalBench
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    [Serializable]
    public sealed class TerminalAudioEvent
    {
        public bool Enabled = true;
        public float Volume = 1f;
        public float Pitch = 1f;
        public int CooldownMs;
    }

    [Serializable]
    public sealed class TerminalAudioSettings
    {
        public float Master = 1f;
        public bool MuteUnfocused;
        public bool Ui = true;
        public bool Trading = true;
        public TerminalAudioEvent[] Events;

        /// <summary>
        /// Repairs deserialized values in place. Events is forced to exactly seven entries, and an
        /// array of any other length is replaced outright, discarding its entries. Null entries get
        /// defaults, NaN volume or pitch resets to 1, and values are clamped: volume to 0–1, pitch
        /// to 0.5–1.5, cooldown to 0–10000 ms.
        /// </summary>
        public void Normalize()
        {
            Master = float.IsNaN(Master) ? 1f : Mathf.Clamp01(Master);
            if (Events == null || Events.Length != 7)
                Events = new TerminalAudioEvent[7];
            for (int i = 0; i < 7; i++)
            {
                ref TerminalAudioEvent e = ref Events[i];
                if (e == null)
                    e = new TerminalAudioEvent();
                e.Volume = float.IsNaN(e.Volume) ? 1f : Mathf.Clamp01(e.Volume);
                e.Pitch = float.IsNaN(e.Pitch) ? 1f : Mathf.Clamp(e.Pitch, 0.5f, 1.5f);
                e.CooldownMs = Mathf.Clamp(e.CooldownMs, 0, 10000);
            }
        }
    }

    public sealed class TerminalAudio : MonoBehaviour
    {
        private static TerminalAudio instance;

        public static TerminalAudioSettings Settings { get; private set; } = new TerminalAudioSettings();
        public static AudioClip PreviewClip { get; private set; }
        public static string LastStatus { get; private set; } = "No preview played";
        /// <summary>
        /// Playback time of the preview clip in seconds, or 0 when nothing is previewing.
        /// </summary>
        public static float PreviewPosition => instance != null && instance.sources.TryGetValue("Preview", out var source) && source.isPlaying ? source.time : 0f;

        public static void Configure(TerminalAudioSettings value)
        {
            Settings = value ?? new TerminalAudioSettings();
            Settings.Normalize();
            if (instance != null)
                instance.Update();
        }

        /// <summary>
        /// Kinds not found in TerminalSoundLibrary.Events use a default entry that is enabled and
        /// has no cooldown. Previews skip the per-kind enabled flag, the category switches and the
        /// cooldown, but still obey Master and MuteUnfocused.
        /// </summary>
        public static void Play(AudioSource fallback, AudioClip clip, float gain, string kind, bool preview = false)
        {
            if (clip == null)
            {
                if (preview) LastStatus = "Sample unavailable / loading";
                return;
            }
            Settings.Normalize();
            int index = Array.IndexOf(TerminalSoundLibrary.Events, kind);
            TerminalAudioEvent evt = index >= 0 ? Settings.Events[index] : new TerminalAudioEvent();
            bool ui = kind == "OpenChart" || kind == "Startup";
            if (Settings.Master <= 0 || (Settings.MuteUnfocused && !Application.isFocused) ||
                (!preview && (!evt.Enabled || (ui ? !Settings.Ui : !Settings.Trading))))
            {
                if (preview) LastStatus = "Muted by global settings";
                return;
            }

            if (instance == null)
                instance = new GameObject("Terminal audio playback").AddComponent<TerminalAudio>();
            string channel = preview ? "Preview" : kind;
            double now = Time.realtimeSinceStartupAsDouble;
            // For example, with CooldownMs 250 and the last play at 10.0 s, a call at 10.2 s is
            // 200 ms later and is dropped without updating lastPlay.
            if (!preview && instance.lastPlay.TryGetValue(channel, out double previous) &&
                (now - previous) * 1000d < evt.CooldownMs)
                return;
            if (!instance.sources.TryGetValue(channel, out AudioSource source))
            {
                source = instance.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                instance.sources[channel] = source;
            }
            // sourceGain is set for every channel that has a source, so Update can index it
            // without a missing key.
            instance.lastPlay[channel] = now;
            instance.sourceGain[channel] = evt.Volume;
            source.volume = Settings.Master * evt.Volume;
            source.pitch = evt.Pitch;
            source.mute = false;
            // The preview channel restarts a single clip so PreviewPosition can track it. Other
            // kinds use PlayOneShot, so overlapping plays of one kind mix instead of cutting each
            // other off.
            if (preview)
            {
                source.Stop();
                source.clip = clip;
                source.Play();
                PreviewClip = clip;
                LastStatus = "Preview playing";
                return;
            }
            source.PlayOneShot(clip, gain);
        }

        /// <summary>
        /// Called by Unity each frame and directly by Configure, so setting changes also mute or
        /// rescale sounds that are already playing.
        /// </summary>
        private void Update()
        {
            foreach (KeyValuePair<string, AudioSource> item in sources)
            {
                bool ui = item.Key == "OpenChart" || item.Key == "Startup";
                item.Value.mute = (Settings.MuteUnfocused && !Application.isFocused) ||
                    (item.Key != "Preview" && (ui ? !Settings.Ui : !Settings.Trading));
                item.Value.volume = Settings.Master * sourceGain[item.Key];
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }

        private readonly Dictionary<string, AudioSource> sources = new Dictionary<string, AudioSource>();
        private readonly Dictionary<string, double> lastPlay = new Dictionary<string, double>();
        private readonly Dictionary<string, float> sourceGain = new Dictionary<string, float>();
    }
}
