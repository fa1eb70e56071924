/*
 * Turns the server's account reply into display-ready account figures and text, or builds fixed
 * sample figures. Parse reads the nested member, founding and subscription objects; amounts are
 * kept as normalized text, counts as nullable ints, and dates as Unix seconds. Computed properties
 * parse that text again on each read, so an unparseable amount such as "—" yields zero progress or
 * a "—" label. ProgramSummary and Demo read the current UTC clock, so their output changes over
 * time.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Lynx.Shared;

public sealed record AccountOverview
{
    public bool Loaded { get; init; }
    public bool IsFounding { get; init; }
    /// <summary>
    /// False while nothing was loaded, so an empty instance counts as neither kind of member.
    /// </summary>
    public bool IsMember => Loaded && !IsFounding;
    public string Membership => IsFounding ? "Founding Member" : "Lynx Member";
    public string Coins { get; init; } = "—";
    public string SubscriptionCoins { get; init; } = "—";
    public string ReferralCoins { get; init; } = "—";
    public string TrackCap { get; init; } = "—";
    public string FoundingEntry { get; init; } = "—";
    public string TradingCoins { get; init; } = "—";
    public string PartnershipCoins { get; init; } = "—";
    public int? TradingPoints { get; init; }
    public int? PartnershipPoints { get; init; }
    public int? Referred { get; init; }
    public int? Qualified { get; init; }
    public int? Paid { get; init; }
    public string ReferralCode { get; init; } = "—";
    public string ReferralLink { get; init; } = "";
    public string Badges { get; init; } = "";
    public long JoinedAt { get; init; }
    public long BaseEnd { get; init; }
    public long ExtendedEnd { get; init; }
    public long ExtensionUnlockedAt { get; init; }
    public long LifetimeAt { get; init; }
    public long SubscriptionEnd { get; init; }
    public bool SubscriptionActive { get; init; }

    /// <summary>
    /// Accepts only an optional sign and a decimal point in invariant culture, so "—", blanks,
    /// thousands separators and exponents all give null.
    /// </summary>
    private static decimal? Number(string value) =>
        decimal.TryParse(value, NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? n : (decimal?)null;
    /// <summary>
    /// Keeps up to eight decimals and drops trailing zeros, so 22.50 prints as "22.5".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// With the Demo balance of 67.125 this gives 67.125, ProgressLabel "67%" and Remaining
    /// "32.875"; totals above 100 are capped at 100.
    /// </summary>
    public double Progress => Number(Coins) is not {} n ? 0 : (double)Math.Clamp(n, 0m, 100m);
    public string ProgressLabel => !Loaded || Number(Coins) is null ? "—" : $"{Progress:0}%";
    public string Remaining => Number(Coins) is not {} n ? "—" : Format(Math.Max(0m, 100m-n));
    public string SubscriptionTrack => SubscriptionCoins + " / " + TrackCap + " Lynx Coins";
    public string ReferralTrack => ReferralCoins + " / " + TrackCap + " Lynx Coins";
    /// <summary>
    /// A cap of zero or less, or an unparsed value, gives 0; with 22 of a cap of 50 the result is
    /// 44.
    /// </summary>
    public double SubscriptionProgress => Number(SubscriptionCoins) is {} a && Number(TrackCap) is {} c && c > 0 ? (double)Math.Clamp(a/c*100m, 0m, 100m) : 0;
    public double ReferralProgress => Number(ReferralCoins) is {} a && Number(TrackCap) is {} c && c > 0 ? (double)Math.Clamp(a/c*100m, 0m, 100m) : 0;
    /// <summary>
    /// Leftover is the total minus both tracks; the Demo figures give 67.125 − 22 − 10 = 35.125 LC.
    /// A lifetime date replaces the figure with a fixed note.
    /// </summary>
    public string OtherGrants => Number(Coins) is not {} total || Number(SubscriptionCoins) is not {} sub || Number(ReferralCoins) is not {} refer
        ? "Данные треков ещё не загружены."
        : LifetimeAt > 0 ? "Баланс Lifetime сохранён; треки отражают подтверждённые начисления."
        : "Другие начисления аккаунта: " + Format(total-sub-refer) + " LC";
    public string ReferralStats => $"{(Referred?.ToString() ?? "—")} приглашено · {(Qualified?.ToString() ?? "—")} подтверждено · {(Paid?.ToString() ?? "—")} оплатили";
    public string ProgramSummary
    {
        get
        {
            if (LifetimeAt > 0) return "Founding Program · Lifetime";
            if (JoinedAt <= 0 || BaseEnd <= 0) return "Founding Program · данные не загружены";
            var now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var end=ExtendedEnd>0?ExtendedEnd:BaseEnd;
            // Before the base end, the day count stays within the base period even when an
            // extension exists.
            var effectiveEnd=now<BaseEnd?BaseEnd:end;
            var state=now>=end?"Завершена":now>=BaseEnd?"Продлена":"Активна";
            // Days are whole 86400-second steps and both figures are held to at least 1; with Demo
            // data this reads day 46 of 90 and the state is "Активна".
            return $"Founding Program · {state} · День {Math.Max(1L,(now-JoinedAt)/86400+1)} из {Math.Max(1L,(effectiveEnd-JoinedAt)/86400)}";
        }
    }
    public string ProgramDates => (ExtensionUnlockedAt>0?"Продление открыто: +90 дней · ":"") + "Завершение: " + Date(ExtendedEnd>0?ExtendedEnd:BaseEnd);
    public static string Date(long seconds)
    {
        // FromUnixTimeSeconds throws for values past its range; the catch turns those into "—",
        // just like zero or negative input.
        try { return seconds<=0?"—":DateTimeOffset.FromUnixTimeSeconds(seconds).ToString("dd MMM yyyy", CultureInfo.InvariantCulture); }
        catch (ArgumentOutOfRangeException) { return "—"; }
    }

    public static AccountOverview Parse(JsonElement data, JsonElement validatedLicense = default)
    {
        // A parent that isn't an object, or a missing key, returns a default element, so lookups
        // under a missing branch also give the default.
        static JsonElement Child(JsonElement p, string key)
            => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(key, out var v) ? v : default;
        static string Text(JsonElement p, string key, string fallback="—") => AccountService.Text(p, key, fallback);
        static long Long(JsonElement p, string key)
            => long.TryParse(Text(p, key), out var n) ? n : 0;
        static int? Count(JsonElement p, string key)
            => int.TryParse(Text(p, key), out var n) && n >= 0 ? n : null;
        static string Amount(JsonElement p, string key)
        {
            var text=Text(p, key);
            // Numbers are normalized through Format; other text is passed on unchanged.
            return Number(text) is {} number ? Format(number) : text;
        }

        var member=Child(data, "member");
        var founding=Child(data, "founding");
        var track=Child(founding, "trackCoins");
        var subscription=Child(data, "subscription");
        var badges=Child(founding, "badges");
        var status=Text(member, "membershipStatus");
        // A validated license with this plan id and the allowed flag marks the account as loaded
        // and founding, whatever the membership status.
        var fixtureFounding = Text(validatedLicense, "planId") == "admin-founding" && AccountService.Flag(validatedLicense, "allowed");
        return new AccountOverview {
            Loaded = fixtureFounding || status is "LYNX_MEMBER" or "FOUNDING_MEMBER" or "LYNX_TESTER",
            IsFounding = fixtureFounding || status == "FOUNDING_MEMBER",
            Coins = Amount(data, "lynxCoins"),
            SubscriptionCoins = Amount(member, "subscriptionCoins"),
            ReferralCoins = Amount(member, "referralCoins"),
            TrackCap = Amount(member, "trackCap"),
            FoundingEntry = Amount(track, "FOUNDING"),
            TradingCoins = Amount(track, "TRADING"),
            PartnershipCoins = Amount(track, "PARTNERSHIP"),
            TradingPoints = Count(founding, "tradingPoints"),
            PartnershipPoints = Count(founding, "partnershipPoints"),
            Referred = Count(member, "referred"),
            Qualified = Count(member, "qualified"),
            Paid = Count(member, "paid"),
            ReferralCode = Text(member, "referralCode"),
            ReferralLink = Text(member, "referralLink", ""),
            Badges = badges.ValueKind==JsonValueKind.Array ? string.Join(" · ", badges.EnumerateArray().Where(x=>x.ValueKind==JsonValueKind.String).Select(x=>x.GetString())) : "",
            JoinedAt = Long(founding, "joinedAt"),
            BaseEnd = Long(founding, "baseEnd"),
            ExtendedEnd = Long(founding, "extendedEnd"),
            ExtensionUnlockedAt = Long(founding, "extensionUnlockedAt"),
            LifetimeAt = Math.Max(Long(member, "lifetimeAt"), Long(founding, "lifetimeAt")),
            SubscriptionEnd = Long(subscription, "currentPeriodEnd"),
            SubscriptionActive = Text(member, "subscriptionStatus") == "SUBSCRIPTION_ACTIVE"
        };
    }

    /// <summary>
    /// Sample values fit the track maths above, and every date is an offset from now: joined 45
    /// days ago, base end in 45 days and an extension 90 days past that.
    /// </summary>
    public static AccountOverview Demo(bool founding)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new AccountOverview {
            Loaded = true, IsFounding = founding,
            Coins="67.125", SubscriptionCoins="22", ReferralCoins="10", TrackCap="50", FoundingEntry="40", TradingCoins="7", PartnershipCoins="10",
            TradingPoints=213, PartnershipPoints=24, Referred=18, Qualified=12, Paid=5,
            ReferralCode="FIXTURE", ReferralLink="https://fixture.invalid/invite", Badges=founding?"Founding Tester":"",
            JoinedAt=now-3888000, BaseEnd=now+3888000, ExtendedEnd=now+11664000, ExtensionUnlockedAt=now-86400,
            SubscriptionActive=true, SubscriptionEnd=now+2592000
        };
    }
}
