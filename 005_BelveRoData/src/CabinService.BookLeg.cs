/*
 * Answers which cabin leg an airframe flies next on the in-progress trip without a captain, and
 * books catering or a ground car on one leg of a trip. Lookups read without tracking. Booking
 * loads the trip's booking, matches the leg's stop to a plan, adds or updates a LegService row,
 * marks it on the house, then reprices through RepriceAsync. The result is the cost taken on, or a
 * refusal message.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Inflight;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Catering and ground cars booked on a charter's legs, offered by the
/// airport tiers from the world config.
/// </summary>
public sealed partial class CabinService : ICabinService
{
    /// <summary>
    /// The cabin leg for the airframe's next leg on the trip in progress,
    /// or empty outside one. A lookup, not a booking: it never writes.
    /// </summary>
    public async Task<CabinLeg> InflightLegAsync(Guid aircraftId, CancellationToken ct = default)
    {
        // The property pattern also returns empty when inflight is null.
        if (inflight is not { Enabled: true }) return CabinLeg.Empty;

        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Only the first matching trip is used. Its legs are loaded so TripRules.NextLeg can
        // choose among them.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted
                                      && t.CaptainId == null, ct);
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        // Since && binds tighter than ||, a leg with no aircraft assigned matches any airframe,
        // and only a leg assigned to a different one is rejected.
        if (trip is null || leg is null || leg.AircraftId is { } assigned && assigned != aircraftId)
            return CabinLeg.Empty;

        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        // The overload is awaited inside the using scope because it reuses this context.
        return aircraft is null ? CabinLeg.Empty : await InflightLegAsync(db, trip, leg, aircraft, ct);
    }

    /// <summary>Books catering or the car on one leg: the added price, or why it was refused.</summary>
    internal async Task<(decimal? Added, string? Refused)> BookLegAsync(
        SaveDbContext db, Trip trip, TripLeg leg, bool catering, CancellationToken ct)
    {
        if (!options.Enabled) return (null, "Cabin services are off in this world.");

        // The itinerary lists stops; the book's rows carry a leg.
        if (leg.Stop is not { } stop)
            return (null, "That leg carries no client.");

        var booking = await LoadAsync(trip, db, ct);
        // Stops count from one, so stop 1 reads Plans[0]. A stop of zero, below zero or past the
        // last plan gives null.
        var plan = booking.Plans.ElementAtOrDefault(stop - 1);
        if (plan is null) return (null, "That stop isn't on the trip.");

        LegService? row;

        if (catering)
        {
            // Catering loads at the departure: a leg that's left never takes it.
            if (LegProgress.HasLeft(leg)) return (null, "The leg has left: the catering was loaded at the departure.");
            // Catering needs only a place entry at the departure; unlike the car, no tier is
            // checked.
            if (booking.Places.GetValueOrDefault(plan.FromIcao) is null)
                return (null, $"No caterer to book at {plan.FromIcao}.");

            row = booking.Rows.FirstOrDefault(r => r.LegId == leg.Id && r.Kind == LegServiceKind.Catering);
            if (row?.Catering == CateringLevel.Full && row.Champagne)
                return (null, "Full catering with champagne is booked already.");

            // Raise receives the existing row, or null on a first booking.
            var (level, champagne) = Raise(row);
            if (row is null)
            {
                row = new LegService
                {
                    CompanyId = trip.CompanyId!.Value,
                    TripId = trip.Id,
                    LegId = leg.Id,
                    Kind = LegServiceKind.Catering,
                    AirportIcao = plan.FromIcao,
                };
                db.LegServices.Add(row);
                // The row joins booking.Rows as well as the context, so the booking handed to
                // RepriceAsync already contains it.
                booking.Rows.Add(row);
            }
            row.Catering = level;
            row.Champagne = champagne;
        }
        else
        {
            // The car meets them where they land: refused once they are
            // there, and refused where no car goes at all.
            if (leg.Status == LegStatus.Flown) return (null, "They've landed.");
            // An existing ground row skips the tier check, so booking the car again only reprices
            // it.
            row = booking.Rows.FirstOrDefault(r => r.LegId == leg.Id && r.Kind == LegServiceKind.Car);
            if (row is null)
            {
                var tier = booking.Places.GetValueOrDefault(plan.ToIcao)?.Tier;
                if (tier is not { } t || !CabinRules.CarOffered(t, options))
                    return (null, $"No car service to book at {plan.ToIcao}.");

                row = new LegService
                {
                    CompanyId = trip.CompanyId!.Value,
                    TripId = trip.Id,
                    LegId = leg.Id,
                    Kind = LegServiceKind.Car,
                    AirportIcao = plan.ToIcao,
                };
                db.LegServices.Add(row);
                booking.Rows.Add(row);
            }
        }

        // The service comes in on the house.
        var billedBefore = row.Cost;
        // A row already on the house counted nothing against the client.
        var paidBefore = row.OnTheHouse ? 0m : row.ClientPays;
        row.OnTheHouse = true;

        await RebuildAsync(booking, db, ct);
        // Cost change plus what the client stopped paying. For example, cost 100 with the client
        // paying 40, repriced to 130, returns 130 - 100 + 40 = 70.
        return (row.Cost - billedBefore + paidBefore, null);
    }
}
