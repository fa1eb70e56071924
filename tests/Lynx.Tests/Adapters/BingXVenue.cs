// The exchange stand-in's BingX venue (stubs/LynxExchange/BingXExchange.cs) with its flow off, so the
// price moves only as a test sets Mark or prints a trade; while it lives, the adapters', the terminal
// session's and the public feed's settings point at it.
using Lynx.Stubs;

namespace Lynx.Tests.Adapters;

public sealed class BingXVenue : BingXExchange
{
    /// <summary>The settings it points are the process's: one venue lives at a time, the next waits for Dispose.</summary>
    static readonly SemaphoreSlim single = new(1, 1);
    bool disposed;

    public BingXVenue() : base(Claim())
    {
        Point("LYNX_BINGX_API_URL", RestUrl);
        Point("LYNX_BINGX_WS_URL", StreamUrl);
    }

    static int Claim() => single.Wait(TimeSpan.FromMinutes(2)) ? 0 : throw new TimeoutException("Another BingX venue is still open in this process.");

    public override void Dispose() { base.Dispose(); if (!disposed) { disposed = true; single.Release(); } }
}
