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
    }
}
