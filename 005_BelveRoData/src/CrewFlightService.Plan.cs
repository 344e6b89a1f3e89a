/*
 * Assigns crew to a trip on one aircraft. Confirmed trips go through QueueBehindAsync first, then
 * the pick is kept and the trip accepted before PrepareAsync builds the result. All steps share
 * one database context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    private async Task<(IReadOnlyList<string> Errors, (DateTime Start, DateTime End)? Span, IReadOnlyList<Guid> CreatedReliefPilotIds)> PlanAsync(
        Guid tripId, Guid aircraftId, Guid captainId, Guid? foId, CancellationToken ct)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        Trip? trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client).AsNoTracking().FirstOrDefaultAsync(t => t.Id == tripId, ct);
        Aircraft? aircraft = await db.Aircraft.Include(a => a.Type).AsNoTracking().FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        // A missing trip, aircraft or aircraft type returns empty errors, a null span and no
        // relief pilots.
        if (trip is null || aircraft?.Type is null)
        {
            string[] err = Array.Empty<string>();
            return (err, null, Array.Empty<Guid>());
        }

        bool confirmed = trip.Status == TripStatus.Booked;
        DateTime? cancelledFlightDate = null;
        string? committedAnnotation = null;
        IReadOnlySet<Guid>? carriedRecipients = null;
        if (confirmed)
        {
            (cancelledFlightDate, committedAnnotation, carriedRecipients) = await BeforeItAsync(db, trip, aircraft, ct);
        }
        // Only a confirmed trip can reach this; the annotation becomes the sole error and nothing
        // further runs.
        if (committedAnnotation is not null)
        {
            var structural = new[] { committedAnnotation };
            return (structural, null, Array.Empty<Guid>());
        }
        if (trip.Status is TripStatus.Open or TripStatus.Booked)
        {
            await trips.KeepPickAsync(db, trip, aircraft.Type, ct);
        }
        if (trip.Status is TripStatus.Open or TripStatus.Booked)
        {
            // SingleAsync throws unless exactly one company row exists.
            Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
            TripRules.Accept(trip, company.Id, aircraft, aircraft.Type, Now, economy);
        }

        Prepared prep = await PrepareAsync(db, trip, aircraft, captainId, foId, false, ct, confirmed, cancelledFlightDate, carriedRecipients);
        // Only the relief pilots' ids are returned, and the span comes from PlanSpan over the
        // prepared data.
        return (prep.Problems, PlanSpan(prep), prep.ReliefPilots.Select(r => r.Id).ToList());
    }
}
