/*
 * Declares the immutable result records the data layer returns: a fleet entry that pairs an
 * aircraft with its value, loan and optional rent-out or sale cap, an aircraft's per-day usage,
 * and a ferry-flight quote.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// RentOut, SaleCapUsd and SaleCapUntilUtc default to null, so a caller that omits them gets an
/// entry with no rent-out and no sale cap.
/// </summary>
public sealed record FleetAircraft(
    Aircraft Aircraft, decimal Value, Loan Financing, bool IsActive, bool OnTrip,
    RentOutInfo? RentOut = null, decimal? SaleCapUsd = null, DateTime? SaleCapUntilUtc = null);
/// <summary>
/// Days is exposed only as IReadOnlyList, so this record offers no way to add or remove days.
/// </summary>
public sealed record FleetDays(Guid AircraftId, IReadOnlyList<FleetDay> Days);
/// <summary>
/// Shop and Rented are independent flags, so one day can carry both alongside its Hours.
/// </summary>
public sealed record FleetDay(DateTime DayUtc, double Hours, bool Shop, bool Rented);

/// <summary>
/// What the resale backfill (<c>DbGameRepository.BackfillResaleValuesAsync</c>) did on
/// its last upgrade pass — the honest breakdown for the admin route, rather than a
/// bare "filled N" that would hide how many came from the player's own ledger rather
/// than the tread-life model.
/// </summary>
public sealed record ResaleBackfill(int Considered, int FromLease, int FromLedger)
{
    /// <summary>How many were filled in, by whichever source had something.</summary>
    public int Filled => FromLease + FromLedger;

    /// <summary>Eligible rows left untouched because neither source had anything —
    /// an owned, unencumbered row with no ledger history and no `tach_at_lease_start_hours`
    /// to anchor the model. Counted separately rather than folded into the total, so a
    /// low `Filled` reads as "everything looked fine" rather than an unexplained gap.</summary>
    public int LeftAlone => Considered - Filled;
}
/// <summary>
/// Hours defaults to 0 when not given, while BlockHours has no default and must always be passed.
/// </summary>
public sealed record FerryQuote(Guid AircraftId, string Registration, string TypeName, string FromIcao, string ToIcao,
    double DistanceNm, decimal FeeUsd, int Days, double BlockHours, DateTime ArrivesUtc, double Hours = 0);
