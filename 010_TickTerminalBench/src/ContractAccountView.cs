/*
 * Holds one exchange account's balance reading together with the clock that bounds its freshness,
 * and totals such readings across the expected accounts for a header label. The constructor nulls
 * every value that is stale or not yet valued. BalanceRow turns a fresh reading into a balance
 * row, and ObservedAt places the reading on the display clock. Portfolio sums one reading per
 * expected account and reports an unavailable or partial result instead of filling gaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Lynx.ChartData;
using Lynx.ChartData.Contracts;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Lynx.Cache.Streaming;
using UnityEngine.Networking;
using Lynx.Trading;
using Object = UnityEngine.Object;

namespace TickTerminalBench
{
    internal sealed class ContractAccountView
    {
        public Lynx.Trading.TradingContext Context { get; }
        public long Generation { get; }
        public long Revision { get; }
        /// <summary>The clock of the owner that supplied these exact values, not this UI frame.</summary>
        public long ObservedMilliseconds { get; }
        public long DeadlineMilliseconds { get; }
        public string Asset { get; }
        public string Source { get; }
        public decimal? Wallet { get; }
        public decimal? Equity { get; }
        public decimal? AvailableMargin { get; }
        public string AvailableMarginAsset { get; }
        public bool Fresh { get; }

        public ContractAccountView(Lynx.Trading.TradingContext context, long generation, long revision,
            long observed, long deadline, long now, string asset, string source, decimal? wallet,
            decimal? equity, decimal? available, bool current, bool valuationReady, string availableMarginAsset = null)
        {
            if (!context.IsValid || generation <= 0 || revision < 0 || observed < 0 || deadline <= observed ||
                string.IsNullOrWhiteSpace(asset) || string.IsNullOrWhiteSpace(source))
                throw new ArgumentException("A scoped original account observation is required.");
            Context = context; Generation = generation; Revision = revision;
            ObservedMilliseconds = observed; DeadlineMilliseconds = deadline; Asset = asset; Source = source;
            // The reading is fresh only while the caller marks it current and now lies in
            // [observed, deadline). At the deadline itself, the values are dropped.
            Fresh = current && now >= observed && now < deadline;
            Wallet = Fresh ? wallet : null; Equity = Fresh && valuationReady ? equity : null;
            // Available is never derived from Wallet/Equity; and it is never guessed either.
            AvailableMargin = Fresh && valuationReady ? available : null;
            AvailableMarginAsset = availableMarginAsset ?? asset;
        }

        public AccountBalance BalanceRow()
        {
            if (Wallet == null) return null;
            // Available margin is passed on only when it is in the balance's own asset, so a
            // margin held in another asset is never shown as this one.
            return new AccountBalance(Asset, Wallet.Value, Equity,
                AvailableMarginAsset == Asset ? AvailableMargin : null);
        }

        public double ObservedAt(long ownerNow, double displayNow)
        {
            // The reading's age on the owner's clock is subtracted from the display clock. An
            // ownerNow of 10,500, an observed time of 10,000 and a displayNow of 200.0 give 199.5.
            // A negative age is clamped to zero, so the result is never in the future.
            long stale = Math.Max(0L, ownerNow - ObservedMilliseconds);
            return displayNow - stale / 1000.0;
        }

        /// <summary>
        /// A single absent/ambiguous root cannot manufacture a zero.
        /// </summary>
        public static string Portfolio(IEnumerable<Lynx.Trading.TradingContext> expected,
            IEnumerable<ContractAccountView> observations, Lynx.Trading.TradingMode mode,
            ExchangeEnvironment? environment, string asset, bool equity, bool compact)
        {
            // A null environment accepts every environment, and Distinct makes a repeated context
            // count once.
            var roots = expected.Where(c => c.Mode == mode &&
                (!environment.HasValue || c.Connection.Venue.Environment == environment.Value)).Distinct().ToArray();
            var all = observations.Where(v => v != null).ToArray();
            decimal total = 0; int count = 0;
            foreach (var context in roots)
            {
                var values = all.Where(v => v.Context.Equals(context)).Distinct().ToArray();
                // A duplicated root must never add the same account twice, and a
                // second contradictory observation is an honest absence for that root.
                if (values.Length != 1) continue;
                var v = values[0];
                // A reading in another asset is skipped rather than converted, and a null Wallet
                // or Equity counts as absent rather than as zero.
                if (v.Asset != asset) continue;
                decimal? value = equity ? v.Equity : v.Wallet;
                if (value.HasValue) { total += value.Value; count++; }
            }
            if (count == 0) return "Unavailable";
            // Three expected roots with two readings of 100 and 50.5 give "150.50 " in N2 form,
            // followed by the asset and " · PARTIAL".
            return total.ToString(compact ? "0.##" : "N2", CultureInfo.InvariantCulture) +
                " " + asset + (count < roots.Length ? " · PARTIAL" : "");
        }
    }
}
