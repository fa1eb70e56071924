/*
 * Test rows in the trade-cache stream's version 2 frame layout that CacheStreamDecoder reads, written by
 * the market cache stand-in's own encoder (stubs/LynxMarketCache); the stand-in itself serves the stream.
 */
using Lynx.Cache.Streaming;
using Lynx.Stubs;
using Lynx.Trading;

namespace Lynx.Tests.ChartData;

internal record CacheRow(long ExchangeTimeMs, double Price, double Size, char Side, string Id);

internal static class CacheFrames
{
    public static readonly byte[] Instance = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    public static byte[] Encode(CacheFrameType type, InstrumentKey key, ulong revision, ulong from, IReadOnlyList<CacheRow> rows, ushort flags = 0)
        => LynxMarketCache.StreamFrame((byte)type, Instance, revision, key.Venue.Exchange, key.Symbol, from,
            rows.Select((r, i) => new LynxMarketCache.Trade(r.ExchangeTimeMs, r.ExchangeTimeMs + 3, r.Price, r.Size, r.Side == 'B', r.Id) { Seq = from + (ulong)i + 1 }).ToList(), flags);
}
