using Lynx.Startup;
using Xunit;

namespace Lynx.Tests.Updates;

public class TerminalInstanceLeaseTests
{
    [Fact]
    public void LetsOneHolderInAndReportsTheSecond()
    {
        string name = "Local\\Lynx.Tests." + Guid.NewGuid().ToString("N");
        using var first = new TerminalInstanceLease(name);
        Assert.True(first.TryAcquire());
        // A mutex is re-entrant on its owning thread, so the second launch runs on another one.
        bool second = true;
        Exception error = null;
        var other = new Thread(() =>
        {
            try { using var lease = new TerminalInstanceLease(name); second = lease.TryAcquire(); }
            catch (Exception e) { error = e; }
        });
        other.Start();
        other.Join();
        Assert.False(second);
        Assert.Null(error);
    }
}
