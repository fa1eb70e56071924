/*
 * Builds the reply a launcher receives after sign-in: a plain status word, or a JSON
 * acknowledgement for the PROFIT_DAYS context.
 */
using System;
using System.Security.Cryptography;
using Lynx.AccountTransfer;
namespace TickTerminalBench
{
    /// <summary>
    /// A failed authentication always returns denied. Other contexts return authenticated, and
    /// PROFIT_DAYS also needs profitDaysReady before it returns the JSON acknowledgement.
    /// </summary>
    [Serializable]
    public sealed class LauncherContextAcknowledgement { public string status; public string tradingContext; public string contractId; public string attemptId; public static string Create(LauncherAccountHandoff context,bool authenticated,bool profitDaysReady){ if(!authenticated)return "denied"; if(context.tradingContext!="PROFIT_DAYS")return "authenticated"; if(!profitDaysReady)return "denied"; return UnityEngine.JsonUtility.ToJson(new LauncherContextAcknowledgement{ status="authenticated", tradingContext="PROFIT_DAYS", contractId=context.contractId, attemptId=context.attemptId }); } }
}
