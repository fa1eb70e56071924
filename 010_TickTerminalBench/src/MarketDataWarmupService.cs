/*
 * Keeps the market data of likely next charts warm: the symbols the overlay hands over (the best
 * empty-slot candidates) get their hot snapshot requested again before it goes stale, so opening
 * one of them starts from fresh trades. RequestWarmupNow runs the next pass at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class MarketDataWarmupService : MonoBehaviour
    {
        public BybitPublicFeed feed;
        /// <summary>Seconds between passes; a hot snapshot counts as fresh for five.</summary>
        public float intervalSeconds = 4f;
        private readonly List<string> extraSymbols = new List<string>();
        private float nextPass;

        public void SetExtraSymbols(List<string> symbols)
        {
            extraSymbols.Clear();
            if (symbols != null) extraSymbols.AddRange(symbols);
        }

        public void RequestWarmupNow() => nextPass = 0f;

        private void Update()
        {
            if (Time.unscaledTime < nextPass || extraSymbols.Count == 0) return;
            nextPass = Time.unscaledTime + Mathf.Max(1f, intervalSeconds);
            if (feed == null) feed = FindObjectOfType<BybitPublicFeed>();
            if (feed == null) return;
            // Earlier candidates are the better ones and get the higher priority.
            for (int i = 0; i < extraSymbols.Count; i++)
                if (!string.IsNullOrEmpty(extraSymbols[i])) feed.RequestHotSnapshotPrefetch(extraSymbols[i], 32 - i);
        }
    }
}
