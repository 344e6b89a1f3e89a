/*
 * Decides whether a managed owner's aircraft can fly a job, books the owner's job onto that
 * aircraft, and counts missed owner trips toward the owner giving notice. OwnerTripBlocker is a
 * pure check that returns a reason string or null. BookOwnerTripAsync changes the trip, runs
 * Trips' booking steps when Trips is set, and posts one news line for each clashing charter.
 * MissedOwnerTripAsync keeps a rolling JSON list of miss times on the agreement. Neither async
 * method calls SaveChanges, so the changes persist only when the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Management: an operator flies someone else's aircraft on their behalf. The owner leaves after too many
/// missed trips, and the owner's own trips keep the airframe first.
/// </summary>
public sealed partial class ManagementService : IManagementService
{
    /// <summary>
    /// Why the owner's aircraft cannot fly this job (no type, too many passengers, a leg past its range),
    /// or null when it can.
    /// </summary>
    internal static string? OwnerTripBlocker(BelveRo.Core.Domain.Trip job, ManagedOwner owner)
    {
        var type = owner.Aircraft.Type;
        if (type is null)
        {
            return "The owner's aircraft has no type.";
        }
        int? seats = BelveRo.Core.Cabin.CabinRules.Seats(type, owner.Aircraft.ExecutiveLayout);
        // A null seat count skips the passenger check, so only a known seat count can block the
        // job.
        if (seats is int s && job.Pax > s)
        {
            return $"{job.Pax} passengers, over its {s} seats.";
        }
        // Takes the longest itinerary leg, and uses the job's own distance when there are no legs.
        // For example, legs of 400 and 1,150 nm give 1,150.
        double longest = Itinerary.Of(job).Select(l => (double)l.DistanceNm).DefaultIfEmpty(job.DistanceNm).Max();
        // RangeNm takes precedence over JetCardRangeNm. When neither is set, the range check is
        // skipped.
        if ((type.RangeNm ?? type.JetCardRangeNm) is double range && longest > range)
        {
            return $"A {longest:N0} nm leg, past its {range:N0} nm range.";
        }
        return null;
    }

    /// <summary>
    /// The owner's job is booked as an owner trip: the owner's aircraft on the books for it, and any charter
    /// already booked on that aircraft that clashes with it named on the news.
    /// </summary>
    private async Task BookOwnerTripAsync(SaveDbContext db, Trip job, ManagedOwner owner, DateTime now, CancellationToken ct)
    {
        var a = owner.Agreement;
        // An existing positive market price is kept. A zero or negative one is first filled from
        // the current price, before PriceAt runs with 0m.
        if (job.MarketPrice <= 0m)
        {
            job.MarketPrice = job.Price;
        }
        CharterPricing.PriceAt(job, 0m);   // The door's charge (plans/29 B.4).
        job.Status = TripStatus.Booked;
        job.CompanyId = a.CompanyId;
        job.ManagementId = a.Id;
        job.IsOwnerTrip = true;
        job.BookedAircraftId = owner.Aircraft.Id;
        job.UpdatedUtc = now;
        // When Trips is set, its booking steps and claim run. Otherwise only the accept time and
        // the no-show expiry are set here.
        if (Trips is not null)
        {
            await Trips.BookedStepsAsync(
                db, job, a.CompanyId, owner.Aircraft.Type?.Class, job.RegionId is not null, ct);
            Trips.ClaimedOnSave(db, job);
        }
        else
        {
            // No operator live (tests of the management rules alone), one leg.
            job.AcceptedUtc = now;
            job.ExpiresUtc = TripRules.NoShowLimitUtc(job, _economy.Penalties);
        }
        _news?.Add(a.CompanyId,
            $"{a.OwnerName} wants their {a.TypeName} {a.Registration}: {Itinerary.Route(job)}, {job.DepartureWindowStartUtc:ddd dd MMM HH:mm}Z. It's on the Booked tab.", now);
        // The owner's own trip comes first, always: another charter that cannot sit
        // clear of it is named on the news.
        foreach (var clash in (await db.Trips.AsNoTracking().Include(t => t.Legs)
                .Where(t => t.BookedAircraftId == owner.Aircraft.Id && !t.IsOwnerTrip
                    && t.Status == TripStatus.Booked && t.Id != job.Id)
                .ToListAsync(ct))
            .Where(c => TripRules.Overlaps(c, job)))
        {
            _news?.Add(a.CompanyId,
                $"{a.OwnerName}'s trip {Itinerary.Route(job)} clashes with {Itinerary.Route(clash)} on " +
                $"{a.Registration}, and the owner comes first. Give the charter to a crew in another aircraft of its class or larger. " +
                $"Or hand it to an operator, or cancel it (Booked tab).", now);
        }
        _log.LogInformation("Management {Id}: {Owner}'s job {Route} booked as an owner trip on {Registration} for company {Company}",
            a.Id, a.OwnerName, Itinerary.Route(job), a.Registration, a.CompanyId);
    }

    /// <summary>
    /// An owner's trip was missed (no-show): the miss is a dated fact, and enough of them in the window and
    /// the owner gives notice.
    /// </summary>
    internal async Task MissedOwnerTripAsync(SaveDbContext db, Trip trip, DateTime now, CancellationToken ct)
    {
        // Trips that are not owner trips, and owner trips without a management id, are ignored.
        if (!trip.IsOwnerTrip || trip.ManagementId is not Guid id)
        {
            return;
        }
        var a = await db.ManagementAgreements.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (a is null)
        {
            return;
        }
        // A JSON null in the stored list yields an empty list.
        var misses = JsonSerializer.Deserialize<List<DateTime>>(a.MissesJson) ?? new();
        misses.Add(now);
        // The new miss is added before pruning, so it always counts. With a 90-day window, a miss
        // 100 days old drops and one 30 days old stays.
        misses.RemoveAll(m => m < now.AddDays(-_options.MissedWindowDays));
        a.MissesJson = JsonSerializer.Serialize(misses);
        a.UpdatedUtc = now;
        // Only an Active agreement moves to Ending. Later misses are still recorded but neither
        // reset the notice nor post news again.
        if (a.Status == ManagementStatus.Active && misses.Count >= _options.EndAfterMissed)
        {
            a.Status = ManagementStatus.Notice;
            a.NoticeBy = NoticeBy.Owner;
            a.NoticeUtc = now;
            a.EndsUtc = now.AddDays(_options.NoticeDays);
            a.End = ManagementEnd.OwnerGaveNotice;
            _news?.Add(a.CompanyId, $"{a.OwnerName} gave notice after {misses.Count} missed trips: their {a.TypeName} {a.Registration} leaves {a.EndsUtc:dd MMM yyyy}.", now);
        }
    }

    private T? Resolve<T>() where T : class => _services?.GetService(typeof(T)) as T;
}
