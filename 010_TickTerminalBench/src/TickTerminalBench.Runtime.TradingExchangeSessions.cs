/*
 * Nested holder types pass data between the session component's startup code and its chart code.
 * They hold fields and delegates only, and their only behaviour is Dispose and the Price getter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        #region Production startup path

        /// <summary>
        /// Dispose only invokes Release and does nothing when Release is unset. Each call invokes
        /// it again, so disposing twice runs Release twice.
        /// </summary>
        internal sealed class ContractPrivateStartupPort : IDisposable
        {
            internal Func<bool> Ready;
            internal Func<CancellationToken, Task> Connect;
            internal Func<Task> Drain;
            internal Action Release;
            public void Dispose() { Release?.Invoke(); }
        }

        internal sealed class ContractStartupDependencies
        {
            internal string JournalDirectory;
            internal string OwnershipDirectory;
            internal Func<System.Net.Http.HttpClient> CreateHttp;
            internal Func<bool> Entitled;
            internal Func<TradingContext, Action<string>, Action, ContractPrivateStartupPort> PrivateSession;
        }

        #endregion

        #region BingX lifecycle

        public sealed class ProtectionDrag
        {
            internal ChartTabContext Tab;
            internal long Binding;
            internal long Revision;
            internal long PermissionRevision;
            internal long InputAt;
            internal double Started;
            internal AccountPosition Position;
            internal AccountOrder Order;
            internal bool Consumed;
            internal SessionLease Lease;
            internal TradingPositionMode Mode;
            /// <summary>
            /// The setters are internal, so code outside this assembly can read these flags but not
            /// change them.
            /// </summary>
            public bool Stop { get; internal set; }
            public bool Limit { get; internal set; }
            /// <summary>
            /// Returns the order's limit price when Limit is true and its trigger price otherwise.
            /// It reads Order on every call rather than caching a value.
            /// </summary>
            public decimal Price => Limit ? Order.Price.Value : Order.TriggerPrice.Value;
        }

        sealed class PreparedTabSizing
        {
            public BingX.BingXSizingPreview Preview;
            public ChartTabContext Tab;
            public long Revision;
            public SessionLease Lease;
            public string Inputs;
            public double Created;
        }

        #endregion
    }
}
