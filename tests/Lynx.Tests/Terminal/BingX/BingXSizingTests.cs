using Lynx.Tests.Adapters;
using Lynx.Trading;
using TickTerminalBench;
using TickTerminalBench.BingX;
using Xunit;

namespace Lynx.Tests.Terminal;

[Collection("Venue")]
public class BingXSizingTests
{
    [Fact]
    public async Task SizesAnEntryFromRiskAndStopAndRefusesOneOverTheLimits()
    {
        using var venue = new BingXVenue { Hedge = true };
        string journals = Path.Combine(Path.GetTempPath(), "lynx-bingx-" + Guid.NewGuid().ToString("N"));
        using var session = new BingXSession(BingXVenue.Key, BingXVenue.Secret, true, journals, venue.Client());
        decimal permitted = 1000m;
        session.MaximumNotional = () => permitted;
        var instrument = new InstrumentKey(session.Connection.Venue, "LINEAR", BingXVenue.Symbol);
        var settings = new RiskSizingSettings { RiskCapPercent = 1f, CostReservePercent = .15f, MarginBudgetPercent = 20f, MaxLeverage = 5 };

        // Equity 1000 and a 1% risk cap; the 1.8% stop plus two ticks (0.2%) and the 0.15% reserve
        // give a notional of 10 / 2.15% = 465.12, carried by the 200 USDT margin budget at 3x.
        BingXSizingPreview preview = await session.CalculateSizing(instrument, settings, 1.8, default, PositionSide.Long);
        Assert.True(preview.Result.Valid, preview.Result.Message);
        Assert.Equal(1000d, preview.Result.Equity);
        Assert.Equal(2.0, preview.Result.StopPercent, 9);
        Assert.Equal(465.116, preview.Result.Notional, 3);
        Assert.Equal(3, preview.Result.Leverage);
        Assert.Equal(155.039, preview.Result.Margin, 3);
        Assert.Equal(100m, preview.Price);
        Assert.Equal(4.6511m, preview.Quantity);
        Assert.Equal(PositionSide.Long, preview.Side);
        Assert.Empty(venue.Orders); // sizing reads only

        // The same plan above the permitted notional (465.12 with 2% headroom > 400) is refused.
        permitted = 400m;
        preview = await session.CalculateSizing(instrument, settings, 1.8, default, PositionSide.Long);
        Assert.False(preview.Result.Valid);
        Assert.StartsWith("Exchange sizing limit:", preview.Result.Message);

        // Settings beyond the allowed leverage are refused before anything is read.
        settings.MaxLeverage = 21;
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => session.CalculateSizing(instrument, settings, 1.8, default, PositionSide.Long));
        Assert.Equal("Maximum leverage must be 1–20.", refused.Message);
        Directory.Delete(journals, true);
    }
}
