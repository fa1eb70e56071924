/*
 * Holds the inputs and results of reviewing saved strategy files. A source ties a real-mode
 * trading context to an absolute file path, an account and a file kind, and a file review adds a
 * status, a hash and one row per saved strategy with its ids, settings, phase and any issue found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed class LegacyStrategyReviewSource
    {
        public TradingContext Context { get; }
        public string Path { get; }
        internal string Account { get; }
        public LegacyStrategyFileKind Kind { get; }
        public LegacyStrategyReviewSource(TradingContext context,string path,string account,LegacyStrategyFileKind kind)
        {
            // Rejects anything other than a real-mode context, a non-empty account, a rooted path,
            // a defined file kind, and a venue exchange code that matches that kind; the path is
            // then stored in full form.
            if(context.Mode!=TradingMode.Real||string.IsNullOrEmpty(account)||!System.IO.Path.IsPathRooted(path)||!Enum.IsDefined(typeof(LegacyStrategyFileKind),kind)||(kind==LegacyStrategyFileKind.Bybit?context.Connection.Venue.Exchange!="BYBIT":context.Connection.Venue.Exchange!="BINGX"))throw new ArgumentException("Exact original real account/file scope required.");
            Context=context;Path=System.IO.Path.GetFullPath(path);Account=account;Kind=kind;
        }
    }
    public sealed class LegacyStrategyReviewRow
    {
        public string Kind{get;internal set;}
        public string Symbol{get;internal set;}
        public string SavedIds{get;internal set;}
        public string SavedSettings{get;internal set;}
        public string SavedPhase{get;internal set;}
        public string Issue{get;internal set;}
    }
    public sealed class LegacyStrategyFileReview
    {
        public LegacyStrategyReviewSource Source{get;internal set;}
        public string Status{get;internal set;}
        public string Sha256{get;internal set;}
        /// <summary>
        /// Defaults to an empty array, so a review with no rows can still be enumerated.
        /// </summary>
        public IReadOnlyList<LegacyStrategyReviewRow> Rows{get;internal set;}=Array.Empty<LegacyStrategyReviewRow>();
    }
}
