/*
 * Returns the saved signal-detect store or, when nothing is saved, the bundled default preset,
 * validating only the bundled one.
 */
using System;
using UnityEngine;

namespace TickTerminalBench
{
    public static class DefaultSignalSettings
    {
        public static SignalDetectConfigStore Load(string savedJson, out bool seeded)
        {
            // seeded tells the caller the bundled defaults were used; null and empty both count.
            seeded = string.IsNullOrEmpty(savedJson);
            if (seeded)
            {
                var asset = Resources.Load<TextAsset>("DefaultSignalDetects");
                if (asset == null) throw new InvalidOperationException("Default signal preset is missing.");
                savedJson = asset.text;
            }
            var store = JsonUtility.FromJson<SignalDetectConfigStore>(savedJson);
            if (seeded) SignalPresetFile.Validate(store);
            return store;
        }
    }
}
