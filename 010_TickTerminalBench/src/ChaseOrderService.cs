/*
 * Validates settings for a buy order that follows the market price and formats the exchange
 * request for it. ChaseSettings bounds the user's inputs. ChaseEntry carries one order's persisted
 * state along with runtime-only flags and timers. CreateBody checks the settings, quantity,
 * maximum price and symbol before it builds the JSON.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using Lynx.ChartData;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class ChaseSettings
    {
        public float OffsetPercent, MaxRisePercent = 0.15f, TimeoutSeconds = 5f;
        public CommonChaseOrderPolicy CommonPolicy;
        /// <summary>
        /// Any NaN or infinite number, or a policy value outside the declared enum, makes the
        /// settings invalid.
        /// </summary>
        public bool Valid =>
            float.IsFinite(OffsetPercent) && OffsetPercent >= 0f && OffsetPercent <= 1f &&
            float.IsFinite(MaxRisePercent) && MaxRisePercent >= 0.01f && MaxRisePercent <= 1f &&
            float.IsFinite(TimeoutSeconds) && TimeoutSeconds >= 2f && TimeoutSeconds <= 30f &&
            Enum.IsDefined(typeof(CommonChaseOrderPolicy), CommonPolicy);
        public ChaseSettings Copy() => new ChaseSettings
        {
            OffsetPercent = OffsetPercent, MaxRisePercent = MaxRisePercent,
            TimeoutSeconds = TimeoutSeconds, CommonPolicy = CommonPolicy
        };
    }

    [Serializable]
    public sealed class ChaseEntry
    {
        public string LocalId, StrategyId, Symbol, Account, Message;
        public float Quantity, InitialBid, Price, MaxPrice, ManualTakeProfit, TpPercent, SlPercent, ExecutedQuantity;
        public long StartedMs, DeadlineMs, Revision, QuoteMs;
        public ChaseSettings Settings;
        public ChasePhase Phase;
        public bool StopRequested, Protected, SawPosition, ChildrenConfirmed;
        public string[] ChildIds = Array.Empty<string>();
        /// <summary>
        /// These fields are NonSerialized, so the flags, the cancellation source and the timers go
        /// back to their defaults when an entry is deserialized.
        /// </summary>
        [NonSerialized] public bool Submitting, Polling, Stopping, Protecting;
        [NonSerialized] public CancellationTokenSource CreateCancellation;
        [NonSerialized] public long NextPoll, NextStop, NextProtect;
        [NonSerialized] public long DeadlineMono;
        public bool Pending => Phase != ChasePhase.Completed && Phase != ChasePhase.Rejected;
        public bool NeedsAttention => Pending || (SawPosition && !Protected);
        public bool Expired(long now) => now >= DeadlineMs;

        public static string CreateBody(ChaseEntry entry)
        {
            if (entry.Settings == null || !entry.Settings.Valid || !float.IsFinite(entry.Quantity) ||
                entry.Quantity <= 0f || !float.IsFinite(entry.MaxPrice) || entry.MaxPrice <= 0f ||
                string.IsNullOrEmpty(entry.Symbol))
                throw new ArgumentException("Invalid Chase entry");
            // Only uppercase ASCII letters and digits pass, because the symbol is placed into the
            // JSON without escaping.
            foreach (char c in entry.Symbol)
                if ((c < 'A' || c > 'Z') && (c < '0' || c > '9')) throw new ArgumentException("Invalid symbol");
            // The invariant culture keeps '.' as the decimal point. The offset is scaled by 100
            // and rounded, so 0.05 becomes 5.
            return "{\"category\":\"UTA_USDT\",\"symbol\":\"" + entry.Symbol +
                   "\",\"side\":\"Buy\",\"strategyType\":\"chaseOrder\",\"size\":\"" +
                   entry.Quantity.ToString("0.########", CultureInfo.InvariantCulture) +
                   "\",\"positionIdx\":0,\"reduceOnly\":false,\"chasePercentE4\":" +
                   Mathf.RoundToInt(entry.Settings.OffsetPercent * 100f).ToString(CultureInfo.InvariantCulture) + ",\"maxChasePrice\":\"" +
                   entry.MaxPrice.ToString("0.########", CultureInfo.InvariantCulture) + "\"}";
        }

        /// <summary>
        /// Rounding the quotient to five places before flooring stops float error from losing a
        /// tick: 122.9999999 rounds to 123. With tick 0.01, a price of 1.2345 gives 123.45, which
        /// floors to 123, so the result is 1.23.
        /// </summary>
        public static float FloorPrice(float price, float tick) => (float)(Math.Floor(Math.Round((double)price / tick, 5)) * tick);
    }
}
