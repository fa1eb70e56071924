/*
 * Turns a raw symbol list from the command line or an environment variable into a short, ordered,
 * de-duplicated list of normalized symbols. Resolve picks the source, ParseSymbols splits and caps
 * the list, and NormalizeSymbol strips separators and upper-cases each token.
 */
namespace TickTerminalBench
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Parses an explicit isolated-test request. It performs no UI, transport, or
    /// trading operation, so headless tests can exercise the grammar directly.
    /// </summary>
    public static class TerminalAutotestOpenPlan
    {
        public const string EnvironmentVariable = "LYNX_AUTOTEST_OPEN_SYMBOLS";
        public const string CommandLineSwitch = "--lynx-autotest-open-symbols";

        /// <summary>
        /// A command-line value, even an empty one from "--switch=", takes precedence over
        /// environmentValue; only an absent switch falls back.
        /// </summary>
        public static List<string> Resolve(string environmentValue, string[] commandLineArgs,
            int maxSymbols = 4)
        {
            return ParseSymbols(FirstCommandLineValue(commandLineArgs) ?? environmentValue,
                maxSymbols);
        }

        /// <summary>
        /// Splits on commas, semicolons and whitespace, keeps the first occurrence of each
        /// normalized symbol in input order, and stops at maxSymbols. For example, "btc/usdt,
        /// eth-usdt;BTCUSDT" gives BTCUSDT and ETHUSDT. Blank input or a non-positive maxSymbols
        /// gives an empty list.
        /// </summary>
        public static List<string> ParseSymbols(string raw, int maxSymbols = 4)
        {
            var result = new List<string>(Math.Max(0, maxSymbols));
            if (string.IsNullOrWhiteSpace(raw) || maxSymbols <= 0)
                return result;

            string[] tokens = raw.Split(
                new[] { ',', ';', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length && result.Count < maxSymbols; i++)
            {
                string normalized = NormalizeSymbol(tokens[i]);
                if (normalized.Length > 0 && !result.Contains(normalized))
                    result.Add(normalized);
            }
            return result;
        }

        /// <summary>
        /// Accepts both "--switch=value" and "--switch value", case-insensitively, and returns the
        /// first match. A bare switch as the last argument has no value and is skipped.
        /// </summary>
        private static string FirstCommandLineValue(string[] args)
        {
            if (args == null)
                return null;
            for (int i = 0; i < args.Length; i++)
            {
                string argument = args[i] ?? string.Empty;
                if (argument.StartsWith(CommandLineSwitch + "=",
                    StringComparison.OrdinalIgnoreCase))
                {
                    return argument.Substring(CommandLineSwitch.Length + 1);
                }
                if (string.Equals(argument, CommandLineSwitch,
                    StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        private static string NormalizeSymbol(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            // Uses a stack buffer for values of up to 64 characters, which avoids a heap array for
            // typical symbols. Tokens made only of separators normalize to empty and are dropped
            // by ParseSymbols.
            Span<char> chars = value.Length <= 64 ? stackalloc char[value.Length] : new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '/' || ch == '-' || ch == '_' || char.IsWhiteSpace(ch))
                    continue;
                chars[length++] = char.ToUpperInvariant(ch);
            }
            return new string(chars.Slice(0, length));
        }
    }
}
