/*
 * Holds the sign-in details the launcher passes to the runtime over a named pipe whose name must
 * be Lynx.Account. followed by a GUID in N format. ReadLineAsync reads one bounded line from the
 * pipe. ValidFor then decides whether the handoff's fields may be used for this install at this
 * moment.
 */
using System;
using System.IO;
using System.Text;

namespace Lynx.AccountTransfer
{
    /// <summary>One-time in-memory launcher grant delivered through a random account pipe.</summary>
    [Serializable]
    public sealed class LauncherAccountHandoff
    {
        public const string EnvironmentKey = "LYNX_ACCOUNT_PIPE";
        public const string PipePrefix = "Lynx.Account.";
        public int schema;
        public string product;
        public string origin;
        public string email;
        public string token;
        public string deviceId;
        public string installation;
        public string expiresAt;
        public bool welcomeHandled;
        public string tradingContext;
        public string contractId;
        public string attemptId;

        /// <summary>Launcher pipe ownership uses this shared name validation before reading.</summary>
        public static bool ValidPipeName(string name)
        {
            Guid sessionId;
            return name != null && name.StartsWith(PipePrefix, StringComparison.Ordinal) &&
                Guid.TryParseExact(name.Substring(PipePrefix.Length), "N", out sessionId);
        }

        public bool ValidFor(string installRoot, DateTimeOffset now)
        {
            // Rejects the handoff unless schema is 1, product is Terminal, and email, token and
            // deviceId are present within their length limits. The origin must be HTTPS or
            // loopback HTTP, with no user info, query or fragment. expiresAt must lie after now
            // and no more than two minutes ahead, so a grant expiring five minutes out is refused.
            Uri origin;
            if (schema != 1 || product != "Terminal" || string.IsNullOrWhiteSpace(email) ||
                string.IsNullOrWhiteSpace(token) || token.Length > 8192 ||
                string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 256 ||
                !Uri.TryCreate(this.origin, UriKind.Absolute, out origin) ||
                (origin.Scheme != "https" && !(origin.Scheme == "http" && origin.IsLoopback)) ||
                origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 ||
                !DateTimeOffset.TryParse(expiresAt, out DateTimeOffset expires) ||
                expires <= now || expires > now.AddMinutes(2))
                return false;
            // An empty or PERSONAL context passes. PROFIT_DAYS also needs an attemptId and a
            // contractId starting with tc_, and any other value fails.
            if (!string.IsNullOrEmpty(tradingContext) && tradingContext != "PERSONAL" &&
                (tradingContext != "PROFIT_DAYS" || string.IsNullOrWhiteSpace(contractId) || string.IsNullOrWhiteSpace(attemptId) ||
                 !contractId.StartsWith("tc_", StringComparison.Ordinal)))
                return false;
            // installation must name the same directory as installRoot once both are resolved and
            // stripped of trailing separators, compared case-insensitively.
            return !string.IsNullOrWhiteSpace(installation) && string.Equals(
                Path.GetFullPath(installation).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Bounded pipe line read; throws if the pipe closes before a full line.</summary>
        public static async System.Threading.Tasks.Task<string> ReadLineAsync(StreamReader reader)
        {
            StringBuilder line = new StringBuilder();
            char[] one = new char[1];
            // Reads one character at a time so nothing past the newline is consumed. A trailing CR
            // is dropped, and at most 16384 characters may come before the newline.
            while (await reader.ReadAsync(one, 0, 1) == 1)
            {
                if (one[0] == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length >= 16 * 1024) throw new InvalidDataException("Account handoff exceeds limit.");
                line.Append(one[0]);
            }
            throw new EndOfStreamException("Incomplete account handoff.");
        }
    }
}
