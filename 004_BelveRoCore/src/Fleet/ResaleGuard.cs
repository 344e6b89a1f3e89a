/*
 * Caps what a recently purchased airframe can fetch on sale at its recorded purchase price, for a
 * configured number of days after it joined. HoldsUntil computes the lapse instant, CapNow turns
 * it into a cap or null for a given moment, and Airframe and Proceeds apply that cap to a market
 * bid and to sale proceeds.
 */
namespace BelveRo.Core.Fleet;

/// <summary>The resale guard: for the first N days after a purchase, an
/// airframe's sale value is capped by what was paid for it. Config-only.</summary>
public static class ResaleGuard
{
    /// <summary>When the guard lapses: the configured number of days after joining. Null
    /// when disabled, when no positive price was paid, or when the day count is not
    /// positive.</summary>
    public static DateTime? HoldsUntil(decimal? paidUsd, DateTime joinedUtc, FleetOptions o)
        => o.ResaleGuardEnabled && paidUsd is > 0 && o.ResaleGuardDays > 0
            ? joinedUtc.AddDays(o.ResaleGuardDays)
            : null;

    /// <summary>The sale-facing cap: the recorded cost while the guard holds at <paramref name="nowUtc"/>
    /// — once it lapses, null, the appraisal stands alone.
    /// Purchase-only: with no recorded cost the guard has no basis, so no cap at all.</summary>
    public static decimal? CapNow(decimal? paidUsd, DateTime joinedUtc, DateTime nowUtc, FleetOptions o)
    {
        var until = HoldsUntil(paidUsd, joinedUtc, o);
        // The comparison is strict, so at the lapse instant itself the cap is already gone.
        return until is { } t && nowUtc < t ? paidUsd : null;
    }

    /// <summary>The airframe's contribution to the sale basis: the market bid,
    /// capped by the recorded cost while the guard holds.</summary>
    public static decimal Airframe(decimal marketBid, decimal? paidUsd, DateTime joinedUtc,
        DateTime nowUtc, FleetOptions o) =>
        CapNow(paidUsd, joinedUtc, nowUtc, o) is { } cap ? Math.Min(marketBid, cap) : marketBid;

    /// <summary>The proceeds of a sale: the airframe AND its fitted equipment at the sale
    /// percentage, summed and rounded to the nearest $1,000. While the guard holds and the
    /// airframe's share exceeds the cap, the cap replaces it and the sum is rounded DOWN to
    /// the $1,000.</summary>
    public static decimal Proceeds(decimal airframeValue, decimal fittedValue, double salePercent,
        decimal? paidUsd, DateTime joinedUtc, DateTime nowUtc, FleetOptions o)
    {
        // Both shares are taken at the sale percentage before comparing, so the cap tests the
        // discounted airframe share, not its full value.
        var a = airframeValue * (decimal)salePercent / 100m;
        var b = fittedValue * (decimal)salePercent / 100m;
        // Example: paid 100,000, airframe 120,000 and fitted 15,000 at 90% give 108,000 over the
        // cap, so 100,000 + 13,500 floors to 113,000.
        return CapNow(paidUsd, joinedUtc, nowUtc, o) is { } cap && a > cap
            ? Math.Floor((cap + b) / 1000m) * 1000m
            : AircraftMarket.RoundTo(a + b, 1000m);
    }
}
