/*
 * Assigns relief pilots to a trip leg, passing an OfpCheck through and returning it with any new
 * warnings or errors. It works out how many relief seats the block needs, drops seats above that
 * count, then fills seats 1 to needed in order. Each seat keeps the pilot already in it if that
 * pilot is still free, and otherwise asks ReliefForAsync for one. The working set is shared across
 * seats, and the first seat that cannot be filled ends the method.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Seats the relief pilots a leg's block time calls for. A pilot already in a seat is kept
    /// while still free; otherwise a free pilot is brought in. Seats beyond what the leg needs
    /// are released. A seat nobody can fill is reported as an error.
    /// </summary>
    public async Task<OfpCheck> CreateLegAsync(
        SaveDbContext db,
        Trip trip,
        TripLeg leg,
        AircraftType type,
        Company company,
        OfpCheck check,
        double? blockMinutes,
        CancellationToken ct)
    {
        // How many relief pilots the block needs, and the night figure the messages quote.
        var (needed, night) = await ReliefNeededAsync(db, trip, leg, type, ct);
        var onBoard = (await ReliefOfAsync(db, trip.Id, ct)).Select(p => (Relief: p.Row, Crew: p.Pilot)).ToList();
        // Seats are cut before the needed checks, so when needed is 0 or negative every seat
        // numbered 1 or above is dropped; with needed 1, a seat 2 is dropped.
        foreach (var (s, _) in onBoard.Where(p => p.Relief.Seat > needed))
            db.TripReliefPilots.Remove(s);

        // A block no relief arrangement covers comes back as a warning, not an error.
        if (needed < 0) // no relief arrangement covers this block: say so
            return check with { Warnings = [.. check.Warnings, NoCrewCovers(night)] };
        if (needed == 0) return check; // a normal two-pilot flight needs none

        // Already on this trip other than as relief.
        var working = await NotReliefAsync(db, trip, ct);

        // Crew already flying relief elsewhere.
        var reliefing = await OnCrewTripsAsync(db, ct, trip.Id);
        // Read once so every seat's availability and StretchDay use the same instant.
        var now = Now;

        for (var seat = 1; seat <= needed; seat++)
        {
            var kept = onBoard.FirstOrDefault(p => p.Relief.Seat == seat).Crew;
            CrewMember? crew = kept is not null && CrewRules.Available(kept, _crewTime, now)
                && !working.Contains(kept.Id) && !reliefing.Contains(kept.Id)
                ? kept // the pilot already in this seat is still free: keep it
                : await ReliefForAsync(db, type, leg.FromIcao, working, ct);

            if (crew is null)
            {
                // Nobody can take this seat. The block time is still recorded on a scheduled
                // leg, and the shortfall is reported.
                if (blockMinutes is > 0)
                {
                    // This update is sent to the database at once, and only while the leg's status
                    // is 0.
                    await db.TripLegs
                        .Where(l => l.Id == leg.Id && (int)l.Status == 0)
                        .ExecuteUpdateAsync(s => s.SetProperty(l => l.OfpPlannedBlockMinutes, blockMinutes), ct);
                }
                return check with { Errors = [.. check.Errors, NeedsRelief(night, seat)] };
            }

            // Later seats and ReliefForAsync then skip this pilot, so one pilot never fills two
            // seats.
            working.Add(crew.Id);
            var existing = onBoard.FirstOrDefault(p => p.Relief.Seat == seat).Relief;
            // An existing row for the seat is reused rather than adding a second one.
            if (existing is not null) existing.CrewMemberId = crew.Id;
            else
                db.TripReliefPilots.Add(new TripReliefPilot
                {
                    CompanyId = company.Id, TripId = trip.Id, CrewMemberId = crew.Id, Seat = seat
                });
            check = await EnsureCrewReadyAsync(db, company, crew, trip, leg, check, "relief pilot", ct);

            // A pilot already queued for another trip gets a caution.
            if ((await QueuedPilotsAsync(db, ct)).GetValueOrDefault(crew.Id) is { } queuedTrip)
                check = check with { Warnings = [.. check.Warnings, QueuedCaution(crew.Name, queuedTrip)] };

            StretchDay(crew, now, blockMinutes);
        }
        return check;
    }
}
