/*
 * Rates whether a quote and the chart are fit to act on: FeedQuality derives a status, reason,
 * render lag and a separate material-risk flag from one snapshot, and FeedQualityLamp debounces
 * that risk flag so the red lamp only changes after a state has held for three seconds.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public readonly struct FeedQuality
    {
        public const float MaxPriceAgeSeconds = 5f;
        public readonly string Status;
        public readonly string Reason;
        public readonly bool CanUsePrice;
        public readonly float PriceAgeSeconds;
        public readonly long RenderLagMs;
        public readonly bool HasMaterialRisk;
        public static bool IsTradablePrice(float price, float age)
        {
            // Requires a positive finite price whose age lies from 0 to 5 seconds inclusive.
            return price > 0f && !float.IsInfinity(price) && !float.IsNaN(price) && age >= 0f && age <= MaxPriceAgeSeconds;
        }

        public FeedQuality(bool canUsePrice, float age, long markTime, long renderedTime, bool connected, bool followingLive, int pending)
        {
            CanUsePrice = canUsePrice; PriceAgeSeconds = age;
            // Lag is -1 when not following live or either time is missing, and 0 when the rendered
            // time is ahead.
            RenderLagMs = followingLive && markTime > 0 && renderedTime > 0 ? Math.Max(0L, markTime - renderedTime) : -1L;
            // Risk is separate from Status: 500 ms lag gives DEGRADED "Chart catching up" but no
            // risk, which needs 1000 ms or more.
            HasMaterialRisk = !canUsePrice || !connected || (followingLive && (RenderLagMs < 0 || RenderLagMs >= 1000));
            // Checks run in order and the first match sets Status and Reason.
            if (!canUsePrice) { Status = "BLOCKED"; Reason = "Execution quote unavailable"; return; }
            if (!connected) { Status = "DEGRADED"; Reason = "Feed disconnected"; return; }
            if (!followingLive) { Status = "DEGRADED"; Reason = "Chart viewing history"; return; }
            if (RenderLagMs < 0) { Status = "DEGRADED"; Reason = "Waiting for chart"; return; }
            if (age > 1f) { Status = "DEGRADED"; Reason = "Execution quote aging"; return; }
            if (RenderLagMs > 250 || pending >= 2200) { Status = "DEGRADED"; Reason = "Chart catching up"; return; }
            Status = "READY"; Reason = "Live price and chart";
        }
    }

    public sealed class FeedQualityLamp
    {
        public const double ConfirmationSeconds = 3d;
        bool initialized, candidateRisk;
        double candidateSince, changedAt;
        string symbol;
        public bool IsRed { get; private set; }

        public void Observe(string currentSymbol, bool materialRisk, double now)
        {
            if (!initialized) { initialized = true; symbol = currentSymbol; IsRed = candidateRisk = materialRisk; candidateSince = changedAt = now; return; }
            // A new symbol, a changed risk value or time going backward restarts the candidate
            // timer.
            if (symbol != currentSymbol || candidateRisk != materialRisk || now < candidateSince) { symbol = currentSymbol; candidateRisk = materialRisk; candidateSince = now; }
            // Flips only after the candidate held 3 s and 3 s passed since the last flip: risk
            // from 10 s, last flip at 2 s, turns red at 13 s.
            if (candidateRisk != IsRed && now - candidateSince >= ConfirmationSeconds && now - changedAt >= ConfirmationSeconds) { IsRed = candidateRisk; changedAt = now; }
        }
    }
}
