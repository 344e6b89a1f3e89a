/*
 * Moves a crew leg from waiting, to on call, or to rest. HoldAsync either defers the leg to the
 * latest crew landing still ahead, or signs every member on duty and schedules the call. RestAsync
 * cuts open duty, returns the leg to Planned and replans the trip. Both record what happened
 * through CrewLegRules.Note.
 */
using BelveRo.Core.Trips;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// Crewing for a leg: the crew are called once all of them have landed at the
/// departure field, and when a weather hold outlasts their duty they are stood
/// down to rest and the trip is replanned around their next report time.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task HoldAsync(SaveDbContext db, CrewLeg leg, DateTime due,
        CancellationToken ct)
    {
        // The crew aboard, and when the last of them still in the air lands at
        // the departure field.
        var aboard = leg.PilotIds.ToList();
        var crewOut = await db.Crew.Where(c => aboard.Contains(c.Id)).ToListAsync(ct);
        // When nobody lands after due, DefaultIfEmpty yields DateTime.MinValue, so the check below
        // fails and the crew are called.
        var armAt = crewOut.Select(p => p.ArrivesUtc)
            .OfType<DateTime>().Where(a => a > due).DefaultIfEmpty().Max();
        if (armAt > due)
        {
            leg.NextMomentUtc = armAt;
            CrewLegRules.Note(leg, due, string.Create(Inv, $"The crew is still on the way: they land at {leg.FromIcao} at {armAt:HH:mm}Z."));
            return;
        }

        foreach (var p in crewOut)
        {
            // Only arrivals already past are cleared, and an existing NightsAwayFromUtc is kept.
            if (p.ArrivesUtc is { } arrived && arrived <= due) p.ArrivesUtc = null;
            p.NightsAwayFromUtc ??= due;
            await DutyOnAsync(db, p.Id, leg, due, ct);
        }

        leg.ReportedUtc = due;
        leg.Phase = CrewLegPhase.Reported;
        var callAt = due.AddMinutes(crew.ReportMinutesBeforeDeparture);
        // The call takes the later of planned block-out and due plus the report lead: due 10:00,
        // 60 minutes and block-out 10:30 give 11:00.
        leg.NextMomentUtc = leg.PlannedBlockOutUtc > callAt ? leg.PlannedBlockOutUtc : callAt;
    }

    public async Task RestAsync(SaveDbContext db, Trip trip, CrewLeg leg,
        Aircraft jet, DateTime due, CancellationToken ct)
    {
        var crewIds = leg.PilotIds.ToList();
        var duty = await db.CrewDuties
            .Where(d => crewIds.Contains(d.CrewMemberId) && d.EndUtc > due).ToListAsync(ct);
        // Duty past due ends at due but never before its start: start 14:00 with due 12:00 ends at
        // 14:00.
        foreach (var d in duty) d.EndUtc = due > d.StartUtc ? due : d.StartUtc;

        leg.Phase = CrewLegPhase.Planned;
        leg.ReportedUtc = null;
        leg.WeatherHeldSinceUtc = null;
        await db.SaveChangesAsync(ct);

        await ReplanAsync(db, trip, jet, due, ct);
        // PlannedReportUtc is read only after ReplanAsync has run.
        CrewLegRules.Note(leg, due, string.Create(Inv, $"The crew's duty runs out waiting for the weather: they rest and report again {leg.PlannedReportUtc:ddd dd MMM HH:mm}Z."));
        Tell(leg.CompanyId, string.Create(Inv, $"{jet.Registration}'s crew is out of hours at {leg.FromIcao}: they rest and report again {leg.PlannedReportUtc:ddd HH:mm}Z."), due);
    }
}
