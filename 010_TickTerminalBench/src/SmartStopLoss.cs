/*
 * Picks a stop-loss price from a recent price extreme, with a percent buffer and a risk cap.
 * SmartStopLoss.Resolve computes the candidate and its risk against entry, and falls back to the
 * fixed-percent price from TradeStateSimulator. SmartStopLossPlan stores the extreme and the
 * percentages at planning time, plus a callback that reports whether the plan still applies. It
 * converts decimal prices to float for the calculation.
 */
using System;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    // Long stops sit below the extreme, short stops above it. Invalid input or
    // a risk beyond the limit falls back to the fixed-percent stop.
    public static class SmartStopLoss
    {
        public static float Resolve(bool isLong, float entry, float extreme,
            float bufferPercent, float maxRiskPercent, float fixedPercent,
            out bool usedExtreme)
        {
            usedExtreme = false;
            // Computed first so every early return uses the same fallback.
            float fallback = TradeStateSimulator.ResolveStandardStopLossPrice(isLong,
                entry, fixedPercent);
            if (entry <= 0f || !RiskSizing.Finite(entry) || extreme <= 0f ||
                !RiskSizing.Finite(extreme)) return fallback;
            // The buffer is a percent of entry, not of the extreme.
            float buffer = entry * bufferPercent * 0.01f;
            // Long, entry 100, extreme 97, buffer 0.5 gives 96.5 and a risk of 3.5 percent; a cap
            // of 4 accepts it, a cap of 3 falls back. The floor keeps a long stop positive.
            float candidate = isLong ? Mathf.Max(1e-06f,
                    extreme - buffer) : extreme + buffer;
            float riskPercent = (isLong ? entry - candidate : candidate - entry) /
                                entry * 100f;
            // Risk is zero or negative when the extreme lies on the wrong side of entry, such as a
            // long extreme above it.
            if (!RiskSizing.Finite(candidate) || riskPercent <= 0f || riskPercent > maxRiskPercent)
                return fallback;
            usedExtreme = true;
            return candidate;
        }
    }

    // Captured stop settings. Resolve re-checks that the plan is still current
    // and that the side has not changed.
    public sealed class SmartStopLossPlan
    {
        public InstrumentKey Instrument { get; }
        public int ChartSessionId { get; }
        public bool IsLong { get; }
        private readonly float extreme, buffer, maxRisk, fixedPercent;
        /// <summary>
        /// With no callback, the plan is never current.
        /// </summary>
        private readonly Func<bool> current;

        internal SmartStopLossPlan(InstrumentKey instrument, int session, bool isLong,
            float extreme, float buffer, float maxRisk, float fixedPercent,
            Func<bool> current)
        {
            Instrument = instrument;
            ChartSessionId = session; IsLong = isLong; this.extreme = extreme;
            this.buffer = buffer; this.maxRisk = maxRisk;
            this.fixedPercent = fixedPercent; this.current = current;
        }

        public bool IsCurrent => current?.Invoke() ?? false;

        public decimal Resolve(bool isLong, decimal reference, out bool usedExtreme)
        {
            // Throws rather than falling back, so the caller must plan again.
            if (!IsCurrent || isLong != IsLong)
                throw new InvalidOperationException("Smart SL chart session or side changed. Check again.");
            // The reference goes through float, so precision beyond float is lost before the
            // decimal result.
            return (decimal)SmartStopLoss.Resolve(isLong, (float)reference,
                extreme, buffer, maxRisk, fixedPercent, out usedExtreme);
        }
    }
}
