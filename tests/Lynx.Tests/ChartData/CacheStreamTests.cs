/*
 * Checks the trade-cache stream at three levels: the frame decoder on hand-built frames, a
 * CacheStreamSession fed frames under a lease, and a CacheStreamClient reading from a running
 * LynxMarketCache server. The encoder's arguments are frame type, instrument, revision, the
 * sequence the rows follow, the rows and flags. A frame's rows are numbered from that sequence
 * plus one. The session applies queued frames only when Pump runs, and Read shows the result. The
 * client tests depend on that: they keep pumping until the view reports delivery ready.
 */
using System.IO;
using Lynx.Cache.Streaming;
using Lynx.Stubs;
using Lynx.Trading;
using Xunit;

namespace Lynx.Tests.ChartData;

public class CacheStreamTests
{
    static readonly InstrumentKey Btc = new(new VenueKey("BYBIT", ExchangeEnvironment.Mainnet), "LINEAR", "BTCUSDT");
    /// <summary>
    /// The two rows decode with a receive time three milliseconds after their exchange time,
    /// matching the Trade helper in the client test.
    /// </summary>
    static readonly CacheRow[] Rows = { new(1000, 60000, 0.5, 'B', "t1"), new(1001, 60001, 0.25, 'S', "t2") };

    static CacheFrame Decode(byte[] frame) => CacheStreamDecoder.Decode(frame, frame.Length);

    [Fact]
    public void DecoderReadsEachFrameKind()
    {
        CacheFrame snapshot = Decode(CacheFrames.Encode(CacheFrameType.Snapshot, Btc, 7, 0, Rows));
        // A snapshot that follows sequence 0 and has two rows ends its cursor at sequence 2.
        Assert.Equal((CacheFrameType.Snapshot, 7UL, 2UL, false), (snapshot.Type, snapshot.Cursor.Revision, snapshot.Cursor.Sequence, snapshot.RetentionTruncated));
        Assert.Equal(Btc, snapshot.Cursor.Instrument);
        Assert.Equal("0102030405060708090a0b0c0d0e0f10", snapshot.Cursor.Instance);
        Assert.Equal((1001L, 1004L, 2UL, 60001.0, 0.25, (byte)'S', "t2"), (snapshot.Rows[1].ExchangeTimeMs, snapshot.Rows[1].ReceiveTimeMs,
            snapshot.Rows[1].Sequence, snapshot.Rows[1].Price, snapshot.Rows[1].Size, snapshot.Rows[1].Side, snapshot.Rows[1].Id));

        // Flag 2 marks retention truncation, which lets a snapshot start after sequence 40.
        // Without it, the same frame is refused in the next test.
        Assert.True(Decode(CacheFrames.Encode(CacheFrameType.Snapshot, Btc, 7, 40, Rows, flags: 2)).RetentionTruncated);
        CacheFrame resume = Decode(CacheFrames.Encode(CacheFrameType.Resume, Btc, 7, 2, Rows, flags: 1));
        // Flag 1 marks a source gap. Two rows after sequence 2 put the cursor at 4.
        Assert.Equal((CacheFrameType.Resume, 2UL, 4UL, true), (resume.Type, resume.FromSequence, resume.Cursor.Sequence, resume.SourceGap));
        CacheFrame delta = Decode(CacheFrames.Encode(CacheFrameType.Delta, Btc, 7, 4, Rows[..1]));
        Assert.Equal((CacheFrameType.Delta, 5UL), (delta.Type, delta.Rows[0].Sequence));
    }

    [Fact]
    public void DecoderRefusesMalformedFrames()
    {
        byte[] good = CacheFrames.Encode(CacheFrameType.Snapshot, Btc, 7, 0, Rows);
        byte[] badMagic = (byte[])good.Clone(); badMagic[3] = (byte)'1';
        // The last row takes 51 fixed bytes plus the two-byte id "t2", so offset 48 within it is
        // the side byte, here overwritten with 'X'.
        byte[] badSide = (byte[])good.Clone(); badSide[good.Length - (51 + 2) + 48] = (byte)'X';
        foreach (byte[] frame in new[] {
            badMagic, badSide, good[..^1], good.Append((byte)0).ToArray(),
            CacheFrames.Encode(CacheFrameType.Delta, Btc, 7, 0, Rows),
            CacheFrames.Encode(CacheFrameType.Snapshot, Btc, 7, 40, Rows),
            CacheFrames.Encode(CacheFrameType.Resume, Btc, 0, 2, Rows) })
            Assert.Throws<InvalidDataException>(() => Decode(frame));
    }

    [Fact]
    public void SessionAppliesContinuousFramesAndFailsOnAGap()
    {
        CacheStreamSession session = new(4);
        long lease = session.Begin(Btc, false, out CacheCursor? checkpoint);
        Assert.Null(checkpoint);
        Assert.True(session.Enqueue(lease, CacheFrames.Encode(CacheFrameType.Snapshot, Btc, 7, 0, Rows)));
        Assert.True(session.Enqueue(lease, CacheFrames.Encode(CacheFrameType.Delta, Btc, 7, 2, Rows[..1])));
        // Pump returns how many frames it applied, here the snapshot and the delta.
        Assert.Equal(2, session.Pump());
        // Reading after sequence 1 leaves rows 2 and 3. The delta's single row became sequence 3.
        CacheStoreView view = session.Read(afterSequence: 1);
        Assert.Equal(("delivery_ready", 3UL), (view.Status, view.Cursor!.Value.Sequence));
        Assert.Equal(new[] { 2UL, 3UL }, view.Rows.Select(r => r.Sequence));

        // The cursor stands at 3, so a delta following 4 skips sequence 4 and breaks continuity.
        Assert.True(session.Enqueue(lease, CacheFrames.Encode(CacheFrameType.Delta, Btc, 7, 4, Rows[..1])));
        session.Pump();
        Assert.Equal(("delivery_discontinuity", false), (session.Read().Status, session.Read().DeliveryReady));
        // A frame under an old lease is refused at Enqueue.
        Assert.False(session.Enqueue(lease - 1, CacheFrames.Encode(CacheFrameType.Delta, Btc, 7, 3, Rows[..1])));
    }

    static async Task<CacheStoreView> PumpUntil(CacheStreamSession session, Func<CacheStoreView, bool> done)
    {
        // Polls for about five seconds at most. If the condition never holds, it returns the last
        // view so the caller's assertion reports what arrived.
        for (int i = 0; i < 500; i++)
        {
            session.Pump();
            CacheStoreView view = session.Read();
            if (done(view)) return view;
            await Task.Delay(10);
        }
        return session.Read();
    }

    [Fact]
    public async Task ClientTakesASnapshotThenResumesFromItsCursor()
    {
        using LynxMarketCache server = new(Terminal.TerminalPlayer.FreePort(), null);
        server.Start();
        Uri baseUri = new(server.Url);
        LynxMarketCache.Trade Trade(CacheRow r) => new(r.ExchangeTimeMs, r.ExchangeTimeMs + 3, r.Price, r.Size, r.Side == 'B', r.Id);
        server.Record("BYBIT", "BTCUSDT", [Trade(Rows[0])], true);
        // The ETHUSDT trade between the two BTCUSDT trades must not appear in the BTCUSDT
        // snapshot.
        server.Record("BYBIT", "ETHUSDT", [Trade(new CacheRow(999, 3000, 1, 'B', "e1"))], true);
        server.Record("BYBIT", "BTCUSDT", [Trade(Rows[1])], true);
        using CacheStreamClient client = new(new CacheStreamSession(8192, 256, 2097152), true);

        await client.ConnectAsync(baseUri, Btc, resume: false, CancellationToken.None);
        CacheStoreView snapshot = await PumpUntil(client.Session, v => v.DeliveryReady);
        Assert.Equal(new[] { "t1", "t2" }, snapshot.Rows.Select(r => r.Id));
        Assert.Equal(2UL, snapshot.Cursor!.Value.Sequence);

        client.Disconnect();
        server.Record("BYBIT", "BTCUSDT", [Trade(new CacheRow(1002, 60002, 1, 'S', "t3"))], true);
        // After one more trade is recorded, the resume picks up from the cursor at 2 and adds t3
        // to the rows already held.
        await client.ConnectAsync(baseUri, Btc, resume: true, CancellationToken.None);
        CacheStoreView resumed = await PumpUntil(client.Session, v => v.DeliveryReady);
        Assert.Equal(new[] { "t1", "t2", "t3" }, resumed.Rows.Select(r => r.Id));
        Assert.Equal(3UL, resumed.Cursor!.Value.Sequence);

        // A client built with a default session and no second argument refuses to connect.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CacheStreamClient(new CacheStreamSession()).ConnectAsync(baseUri, Btc, false, CancellationToken.None));
    }
}
