/*
 * Lands one crew leg within its own context, loading the leg, its trip with legs and client, and
 * the aircraft with its type. A diverted accepted trip parks the leg for a choice. An accepted trip
 * with a known aircraft saves the done leg, then replans. Any other case saves it and cancels the
 * trip's open work.
 */
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>Land one finished crew leg: hold it for a divert choice, or park it and settle the trip.</summary>
    public async Task LandAsync(Guid legId, LegCompletion? completion, CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // FirstAsync throws when legId is missing. The trip and aircraft may be null, and every
        // later step allows for that.
        var leg = await db.CrewLegs.FirstAsync(l => l.Id == legId, ct);
        var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.Id == leg.TripId, ct);
        var aircraft = await db.Aircraft.Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == leg.AircraftId, ct);
        // Block-in time if recorded, else the current time, so notes, deadline and messages all
        // share one moment.
        var nowUtc = leg.BlockInUtc ?? Now;
        var tail = aircraft?.Registration ?? "Your aircraft";

        // Only an accepted trip with a divert airport set takes this path, and it returns before the
        // leg is marked done.
        if (trip is { Status: TripStatus.Accepted, DivertedAtIcao: { } diverted })
        {
            leg.Phase = CrewLegPhase.Waiting;
            leg.NextMomentUtc = nowUtc.AddHours(Ai.DiversionDecisionHours);
            CrewLegRules.Note(leg, nowUtc, $"Parked at {diverted}: the trip waits for your choice.");
            Tell(leg.CompanyId,
                string.Create(Inv,
                    $"{tail} landed at {diverted}, not {leg.ToIcao}. Choose what happens next by " +
                    $"{leg.NextMomentUtc:HH:mm}Z (Fleet trips), or the crew will."),
                nowUtc);
            await db.SaveChangesAsync(ct);
            return;
        }

        leg.Phase = CrewLegPhase.Done;
        leg.NextMomentUtc = null;
        leg.DoneUtc = nowUtc;
        CrewLegRules.Note(leg, nowUtc, $"Parked at {leg.ArrivalIcao ?? leg.ToIcao}.");

        if (trip is { Status: TripStatus.Accepted } && aircraft is not null)
        {
            // Saves the closed leg before ReplanAsync runs on the same context.
            await db.SaveChangesAsync(ct);
            await ReplanAsync(db, trip, aircraft, nowUtc, ct);
            // Trim drops the trailing space left when completion or its message is null.
            Tell(leg.CompanyId, $"{tail} landed at {leg.ArrivalIcao ?? leg.ToIcao}. {completion?.Message}".Trim(), nowUtc);
        }
        else
        {
            await db.SaveChangesAsync(ct);
            if (trip is not null) await CancelOpenAsync(db, trip.Id, ct);
            Tell(leg.CompanyId, $"{tail} landed at {leg.ArrivalIcao ?? leg.ToIcao}: " +
                                $"{completion?.Message ?? trip?.OutcomeNote ?? "the trip is done."}", nowUtc);
        }

        // Persists whatever the replan or cancel step changed.
        await db.SaveChangesAsync(ct);
    }
}
