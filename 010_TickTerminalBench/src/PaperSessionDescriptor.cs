/*
 * Writes a simulated session's opening balance, leverage, fees and order-notional ceiling once, as
 * invariant-culture decimal strings in JSON, and reads them back with schema, contract and id
 * checks.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    [Serializable]
    internal sealed class PaperSessionDescriptor
    {
        public int schema;
        public string contract;
        public string sessionId;
        public string openingBalance;
        public string leverage;
        public string makerFee;
        public string takerFee;
        public string riskCeiling;
        public static string SaveNew(string directory,string id,PaperAccountSettings settings)
        {
            string format(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
            // Settings without a MaximumOrderNotional are refused, so every saved session has a
            // risk ceiling.
            Guid parsed; if (!Guid.TryParseExact(id,"N",out parsed) || settings==null || !settings.MaximumOrderNotional.HasValue) throw new ArgumentException("Invalid declared Paper session.");
            PaperSessionDescriptor value=new PaperSessionDescriptor { schema=1, contract="1.5", sessionId=id,
                openingBalance=format(settings.OpeningBalance), leverage=format(settings.Leverage), makerFee=format(settings.MakerFeePercent),
                takerFee=format(settings.TakerFeePercent), riskCeiling=format(settings.MaximumOrderNotional.Value) };
            // Each session gets its own subdirectory named by its id.
            string path=Path.Combine(directory,id,"session-v1.json"); Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream writer=new FileStream(path+".writer-lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            { if (File.Exists(path)) throw new IOException("A declared simulation session cannot be overwritten.");
              AtomicUserFile.Write(path,JsonUtility.ToJson(value,true)); }
            return path;
        }
        public static PaperSessionDescriptor Load(string path,string expectedId)
        {
            // Descriptors over 16 KiB are refused before parsing.
            if (new FileInfo(path).Length>16384L) throw new InvalidDataException("Paper session descriptor exceeds size limit.");
            PaperSessionDescriptor value=JsonUtility.FromJson<PaperSessionDescriptor>(File.ReadAllText(path));
            Guid parsed;
            // The descriptor must have schema 1, contract "1.5" and the expected id, and that id
            // must be in "N" GUID form.
            if (value==null || value.schema!=1 || value.contract!="1.5" || value.sessionId!=expectedId || !Guid.TryParseExact(expectedId,"N",out parsed)) throw new InvalidDataException("Paper session schema or identity mismatch.");
            value.Settings(); // Validates fail-closed risk and fee values before resume.
            return value;
        }
        public PaperAccountSettings Settings()
        {
            // Only digits and a decimal point are accepted, so a sign, whitespace or exponent
            // throws a FormatException, and a missing field throws as a null argument.
            decimal parse(string value) { return decimal.Parse(value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture); }
            return new PaperAccountSettings(parse(openingBalance),parse(leverage),parse(makerFee),parse(takerFee),
                Lynx.Trading.TradingPositionMode.OneWay,parse(riskCeiling));
        }
    }
}
