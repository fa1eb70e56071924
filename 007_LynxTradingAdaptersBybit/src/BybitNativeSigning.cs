/*
 * Produces request signatures and decimal text for the exchange's REST calls.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lynx.TradingAdapters.Bybit
{
    public static class BybitNativeSigning
    {
        public static string Sign(long timestampMs,string key,string secret,string exactPayload,int receiveWindowMs=5000)
        {
            if(timestampMs<=0||receiveWindowMs<=0) throw new ArgumentOutOfRangeException();
            if(string.IsNullOrEmpty(key)||string.IsNullOrEmpty(secret)) throw new ArgumentException("Credentials required");
            // The signed text joins timestamp, key, window and payload with no separators, e.g.
            // 1000, key K, window 5000 and payload P give "1000K5000P". It is hashed as lowercase
            // hex HMAC-SHA256 keyed by the secret.
            string payload=timestampMs.ToString(CultureInfo.InvariantCulture)+key+receiveWindowMs.ToString(CultureInfo.InvariantCulture)+exactPayload;
            using(var h=new HMACSHA256(Encoding.UTF8.GetBytes(secret))) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Formats in invariant culture without exponent or trailing zeros: 1.5000m gives "1.5" and
        /// 2m gives "2".
        /// </summary>
        public static string Number(decimal value) { return value.ToString("0.############################",CultureInfo.InvariantCulture); }
    }
}
