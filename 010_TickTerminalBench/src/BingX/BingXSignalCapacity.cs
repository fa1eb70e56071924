using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// Signal capacity of one BingX instrument on the archive server: its signal universe role
    /// ("TU"/"WU", or null when not listed) and its 30-second trade rate from the active market.
    /// </summary>
    public sealed class BingXSignalCapacity
    {
        public InstrumentKey Instrument;
        public string Universe;
        public double TradesPerSecond;
        public bool Fresh;
        public bool Listed { get { return !string.IsNullOrEmpty(Universe); } }

        public static async Task<BingXSignalCapacity> ReadAsync(Uri endpoint, InstrumentKey key, long nowMs, CancellationToken token, HttpClient http)
        {
            var source = new CacheStreamHistorySource();
            var universe = await source.ReadSignalUniverseAsync(endpoint, token, http);
            var active = await source.ReadActiveMarketAsync(endpoint, token, http);
            var row = universe.instruments?.FirstOrDefault(x => x != null && x.instrument != null && x.instrument.Key.Equals(key));
            var rate = active.instruments?.FirstOrDefault(x => x != null && x.instrument != null && x.instrument.Key.Equals(key));
            return new BingXSignalCapacity { Instrument = key, Universe = row?.universe, TradesPerSecond = rate?.tps30s ?? 0.0, Fresh = universe.IsFresh(nowMs) && !active.stale };
        }
    }
}
