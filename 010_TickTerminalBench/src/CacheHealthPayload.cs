/*
 * Holds the cache service's health JSON in Unity-serializable fields that JsonUtility fills by
 * exact name, with the nested bybit object carrying feed connection and message counters.
 */
using System;
using UnityEngine;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class CacheHealthPayload
    {
        public string status;
        public string mode;
        public int symbols;
        public long accepted;
        public long fanoutDrops;
        public long validationDrops;
        public long timeRegressions;
        public long uptimeMs;
        public bool memoryBounded;
        public CacheFeedHealth bybit;

        public static CacheHealthPayload Parse(string json)
        {
            var value = JsonUtility.FromJson<CacheHealthPayload>(json);
            // JsonUtility leaves absent fields at their defaults, so a blank status is what
            // rejects a body that is not a health document; callers get an ArgumentException
            // instead of a half-empty payload.
            if (value == null || string.IsNullOrWhiteSpace(value.status))
            {
                throw new ArgumentException("Missing root health status");
            }
            return value;
        }
    }

    [Serializable]
    public sealed class CacheFeedHealth
    {
        public bool connected;
        public long messages;
        public long parseErrors;
    }
}
