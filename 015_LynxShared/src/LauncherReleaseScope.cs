/*
 * Release switch of the launcher's trading catalogue. Under PersonalOnly the launcher shows only
 * personal trading and lists the programmes as coming soon; this build ships the full catalogue.
 */
namespace Lynx.Shared;

public static class LauncherReleaseScope
{
    public static bool PersonalOnly { get; } = false;

    /// <summary>The personal card, then the programmes as cards that cannot be opened.</summary>
    public static IReadOnlyList<TradingModeCard> PersonalCatalogue(TradingModeCard personal) =>
    [
        personal,
        new() { Id = "profit-days", Name = "Profit Days", Status = "Soon", Source = "DEMO · виртуальные средства", Summary = "Profit Days · Soon",
            Highlights = "", Conditions = "", NextStep = "Программа появится в следующей версии.", IsComingSoon = true },
        new() { Id = "capital", Name = "Lynx Capital", Status = "Soon", Source = "CAPITAL · средства Lynx", Summary = "Lynx Capital · Soon",
            Highlights = "", Conditions = "", NextStep = "Программа появится в следующей версии.", IsComingSoon = true }
    ];
}
