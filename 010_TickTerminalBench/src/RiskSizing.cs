/*
 * Holds the user's risk-sizing settings and a sizing result, and checks the settings against fixed
 * ranges. Both types hand out shallow copies through Snapshot.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    // Risk-based position sizing: settings, result and settings validation.
    [Serializable] public sealed class RiskSizingSettings
    {
        public bool UseKelly;
        public float KellyFraction=.25f;
        public float RiskCapPercent=1f;
        public float MarginBudgetPercent=20f;
        public int MaxLeverage=5;
        public float CostReservePercent=.15f;
        /// <summary>
        /// Every field is a value type, so MemberwiseClone yields a fully independent copy.
        /// </summary>
        internal RiskSizingSettings Snapshot(){return (RiskSizingSettings)MemberwiseClone();}
    }
    public sealed class RiskSizingResult
    {
        public bool Valid;public string Message;
        public double Equity,StopPercent,Margin,Notional,PlannedLoss,RiskPercent;
        public double KellyExposure,WinRate;public int Leverage,Samples,Wins,Losses;
        internal RiskSizingResult Snapshot(){return (RiskSizingResult)MemberwiseClone();}
    }
    public static class RiskSizing
    {
        public static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
        /// <summary>
        /// Returns the message of the first failing rule, or null when all rules pass. NaN or
        /// infinite values fail every float check. For example, RiskCapPercent 5 passes while 0 or
        /// 5.01 fails, and MaxLeverage 0 or 21 fails.
        /// </summary>
        public static string Validate(RiskSizingSettings s)
        {
            if(s==null||!Finite(s.RiskCapPercent)||s.RiskCapPercent<=0||s.RiskCapPercent>5)return "Risk cap must be above 0 and at most 5%.";
            if(!Finite(s.KellyFraction)||s.KellyFraction<=0||s.KellyFraction>1)return "Kelly fraction must be above 0 and at most 1.";
            if(!Finite(s.MarginBudgetPercent)||s.MarginBudgetPercent<=0||s.MarginBudgetPercent>100)return "Margin budget must be above 0 and at most 100%.";
            if(s.MaxLeverage<1||s.MaxLeverage>20)return "Maximum leverage must be 1–20.";
            if(!Finite(s.CostReservePercent)||s.CostReservePercent<0||s.CostReservePercent>5)return "Cost reserve must be 0–5%.";
            return null;
        }
        private sealed class Outcome{public double Pnl,Notional;public DateTime Closed;}

        /// <summary>
        /// Sizes one entry from the stop distance (percent of price, costs included through the
        /// cost reserve). The loss at the stop is the risk cap of equity, or with Kelly the
        /// fraction of the Kelly exposure that 30 or more closed positions support, never above
        /// the cap. The margin stays within the margin budget and the available balance, and the
        /// leverage is the least that carries the notional, up to MaxLeverage. Example: equity
        /// 1000, cap 1%, stop 2% and reserve 0.15% give a notional of 465.1.
        /// </summary>
        public static RiskSizingResult Calculate(RiskSizingSettings s, double equity, double available, double stopPercent,
            System.Collections.Generic.IEnumerable<TradeStateSimulator.TradeRecord> history, bool real)
        {
            var r = new RiskSizingResult { Equity = equity, StopPercent = stopPercent };
            r.Message = Validate(s);
            if (r.Message != null) return r;
            if (!Finite(equity) || equity <= 0) { r.Message = "Equity is not available."; return r; }
            if (!Finite(stopPercent) || stopPercent <= 0) { r.Message = "A stop distance is required."; return r; }
            double riskPercent = s.RiskCapPercent;
            if (s.UseKelly)
            {
                var outcomes = new System.Collections.Generic.List<Outcome>();
                foreach (var t in history ?? System.Linq.Enumerable.Empty<TradeStateSimulator.TradeRecord>())
                    if (t.IsReal == real && t.NotionalUsd > 0) outcomes.Add(new Outcome { Pnl = t.PnlUsd, Notional = t.NotionalUsd, Closed = t.ClosedAt });
                r.Samples = outcomes.Count;
                double winReturn = 0, lossReturn = 0;
                foreach (var o in outcomes)
                {
                    if (o.Pnl > 0) { r.Wins++; winReturn += o.Pnl / o.Notional; }
                    else if (o.Pnl < 0) { r.Losses++; lossReturn -= o.Pnl / o.Notional; }
                }
                if (r.Samples < 30) { r.Message = "Kelly needs 30 closed positions."; return r; }
                r.WinRate = 100d * r.Wins / r.Samples;
                if (r.Wins == 0 || r.Losses == 0) { r.Message = "Kelly needs both winning and losing positions."; return r; }
                double p = (double)r.Wins / r.Samples, payoff = (winReturn / r.Wins) / (lossReturn / r.Losses);
                r.KellyExposure = p - (1d - p) / payoff;
                if (!(r.KellyExposure > 0)) { r.Message = "The history shows no positive edge."; return r; }
                riskPercent = Math.Min(s.RiskCapPercent, 100d * r.KellyExposure * s.KellyFraction);
            }
            r.RiskPercent = riskPercent;
            r.PlannedLoss = equity * riskPercent / 100d;
            r.Notional = r.PlannedLoss / ((stopPercent + s.CostReservePercent) / 100d);
            double marginLimit = equity * s.MarginBudgetPercent / 100d;
            if (Finite(available) && available >= 0) marginLimit = Math.Min(marginLimit, available);
            if (!(marginLimit > 0)) { r.Message = "No balance is available for margin."; return r; }
            r.Leverage = Math.Max(1, Math.Min(s.MaxLeverage, (int)Math.Ceiling(r.Notional / marginLimit - 1e-9)));
            // A notional the budget cannot carry even at MaxLeverage is cut down to what it can.
            r.Notional = Math.Min(r.Notional, marginLimit * r.Leverage);
            r.Margin = r.Notional / r.Leverage;
            r.PlannedLoss = r.Notional * (stopPercent + s.CostReservePercent) / 100d;
            r.RiskPercent = 100d * r.PlannedLoss / equity;
            r.Valid = r.Notional > 0 && Finite(r.Notional);
            if (!r.Valid) r.Message = "The sizing result is not usable.";
            return r;
        }
    }
}
