/*
 * Reads over the operator's own aircraft. FittedValuesAsync loads the fittings alive at a given
 * moment, and FittedValues sums each aircraft's CabinRules.FittedValue by fitting age in years.
 * HoldingOperatorAircraft selects trips bound to an operator aircraft in Confirmed, Detained,
 * FarmOut or Sightseeing status, across all companies. BusyOperatorAircraftAsync reduces those
 * trips to distinct aircraft ids. ActiveAircraftAsync returns the company's chosen aircraft when
 * it is delivered and not rented out, else the earliest-created aircraft meeting the same test.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

/// <summary>How the server draws the company's working equipment. Two owned deliveries
/// are bought tools and the retired airframe is a museum piece, so they are not part
/// of the working fleet; charter aircraft are none of its business. The active
/// airframe is preferred when on strength, else the first delivered tool — and
/// it must be delivered: an awaiting-delivery owned craft cannot deploy.
///
/// The same "owned and in service" question is asked with a staleness decision
/// (can this trip be redrawn off the craft a leg left it on) and, separately, a
/// liveness decision (may that trip be flown, NOW) — and the two are not the
/// same question. A lessee may relocate a craft the operator lets flying, paid,
/// from anywhere (CharterEndpoints.OperatorServicing), but
/// while that is true the board must not call such a trip stale and remove it:
/// the craft it is bound to may never come back inside the remaining window, so
/// its revenue would be swept with no redraw ever attempted.
/// Both decisions live here, so they cannot drift apart again.</summary>
public static class FleetQueries
{
    /// <summary>Per-craft fitted values (the same <see cref="CabinRules.FittedValue"/>
    /// the endpoint uses for the fitted-values read) — the valuer's loss
    /// schedule, so the per-trip figure reads the same whether the server
    /// scheduled it or the client did.</summary>
    public static async Task<Dictionary<Guid, decimal>> FittedValuesAsync(
        this SaveDbContext db, DateTime atUtc, CabinOptions? cabin, FleetOptions fleet,
        CancellationToken ct = default)
    {
        // Without cabin options there is nothing to value, so the result is an empty dictionary
        // rather than null.
        if (cabin is null) return [];
        // Lifting the Deleted filter loads fittings removed later than atUtc. Example: installed
        // day 0 and deleted day 100; at day 50 it counts, at day 100 it does not, because
        // DeletedUtc > atUtc fails.
        var options = await db.AircraftOptions.IgnoreQueryFilters(["Deleted"]).AsNoTracking()
            .Where(o => o.InstalledUtc <= atUtc && (o.DeletedUtc == null || o.DeletedUtc > atUtc))
            .ToListAsync(ct);
        // The same alive condition is applied again inside FittedValues, which gives the same
        // rows.
        return FittedValues(options, atUtc, cabin, fleet);
    }

    /// <inheritdoc cref="FittedValuesAsync"/>
    /// <remarks>The pure summation, for a read that already holds its option rows
    /// (the history list). The alive filter is non-optional: a sold or scrapped
    /// fitting adds nothing to the fit's value, so counting it would inflate
    /// every loss the valuer scheduled against it.</remarks>
    public static Dictionary<Guid, decimal> FittedValues(
        IEnumerable<AircraftOption> options, DateTime atUtc,
        CabinOptions? cabin, FleetOptions fleet)
    {
        // Matches the async overload: no cabin options gives an empty result.
        if (cabin is null) return [];
        // Age is days divided by 365.25, so 730.5 days gives 2.0 years. Aircraft with no live
        // fittings get no key at all, rather than zero.
        return options
            .Where(o => o.InstalledUtc <= atUtc && (o.DeletedUtc == null || o.DeletedUtc > atUtc))
            .GroupBy(o => o.AircraftId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(o => CabinRules.FittedValue(
                    o.PricePaid, (atUtc - o.InstalledUtc).TotalDays / 365.25, cabin, fleet)));
    }

    /// <summary>Trips that occupy an owned operator aircraft — the pool
    /// <see cref="TripStaleness.OperatorAircraftTrips"/> reads: booked and
    /// under way (accepted). Tenanted flights hold the craft too: Company-only
    /// (see <see cref="CompanyWebQueries"/>).</summary>
    public static IQueryable<Trip> HoldingOperatorAircraft(this SaveDbContext db)
        => db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(t =>
            t.OperatorAircraftId != null && (t.Status == TripStatus.Booked
                || t.Status == TripStatus.Accepted));

    /// <summary>Owned aircraft currently holding a trip — the craft that must not
    /// relocate. Distinct, so read it (never Count): one aircraft holding many
    /// future trips is one craft, not many.</summary>
    public static async Task<HashSet<Guid>> BusyOperatorAircraftAsync(
        this SaveDbContext db, CancellationToken ct = default)
        => [.. await HoldingOperatorAircraft(db)
            .Select(t => t.OperatorAircraftId!.Value).Distinct().ToListAsync(ct)];

    /// <summary>The aircraft the company books fly on: the editable
    /// <see cref="Company.ActiveAircraftId"/> when that craft is delivered,
    /// else the first working fleet member — delivered, and on strength. The
    /// one definition of "active" every site imports: bookings, the valuer's
    /// class base, presence, the status roll-ups, and the enroute helpers
    /// (RELEASE-1-16.14.4) — awaiting-delivery and rented-out craft are not it.
    /// Null when nothing is delivered and fielded.</summary>
    /// <param name="track">Materialize tracked: the caller mutates the result
    /// (booking leg positions), so it must be the context's copy.</param>
    public static async Task<Aircraft?> ActiveAircraftAsync(
        this SaveDbContext db, CancellationToken ct = default, bool track = false)
    {
        // SingleOrDefaultAsync expects at most one company row. The id is null when there is no
        // row or no choice has been made.
        var activeId = await db.Companies.AsNoTracking()
            .Select(c => c.ActiveAircraftId).SingleOrDefaultAsync(ct);
        // "Delivered" here means no pending DeliveryDueUtc and not rented out. The Type navigation
        // is loaded with the aircraft.
        var delivered = db.Aircraft
            .Include(a => a.Type)
            .Where(a => a.DeliveryDueUtc == null && a.RentedOutTo == null);
        // By default the result is untracked; track keeps it attached so the caller's changes are
        // saved.
        if (!track) delivered = delivered.AsNoTracking();
        if (activeId is { } id)
        {
            // The chosen id must also pass the delivered filter.
            var active = await delivered.FirstOrDefaultAsync(a => a.Id == id, ct);
            // A chosen aircraft that is awaiting delivery or rented out is skipped, and the
            // fallback applies.
            if (active is not null) return active;
        }
        // The fallback is the earliest CreatedUtc among qualifying aircraft. It returns null when
        // none qualify.
        return await delivered.OrderBy(a => a.CreatedUtc).FirstOrDefaultAsync(ct);
    }
}
