/*
 * Decides whether to offer a quick pilot hire for the trip in hand. It runs a chain of checks on
 * one database context and returns null at the first check that rules the hire out; otherwise it
 * returns a formatted suggestion line.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewService(IDbContextFactory<SaveDbContext> dbFactory, PilotJobs jobs,
    OpsOptions ops, TimeHorizonService horizon, DeadlineService deadlines,
    CrewRosterService roster) : ICrewService
{
    /// <summary>A quick-hire line for the trip in hand, or null. Null when there is no trip
    /// in hand or its leg has left, when its aircraft needs no first officer, in a sandbox
    /// company, when a pilot is already seated or free at the departure airport, or when a
    /// later leg of the trip is still to come.</summary>
    public async Task<string?> MissedWorkDueTodayAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var (trip, leg) = await TripInHandAsync(db, ct);
        if (trip is null || leg is null || LegProgress.HasLeft(leg)) return null;
        var acType = (await AircraftOfAsync(db, trip, ct))?.Type;
        if (acType is null || !CrewRules.NeedsFirstOfficer(acType)) return null;
        // SingleAsync expects exactly one company row and throws if there are none or several.
        var sandbox = await db.Companies.AsNoTracking().SingleAsync(ct);
        if (sandbox.IsSandbox) return null;
        var info = jobs.InfoFor(acType.JetCardName);
        var from = leg.FromIcao;
        // The || short-circuits, so the free-pilot lookup runs only when no pilot is seated.
        var covered = await SeatedAsync(db, trip, from, info, ct) is not null
            || await FreeAtAsync(db, from, info, trip, ct) is not null;
        if (covered) return null;
        if (LegAfterTheDay(trip, leg, Now) is not null) return null;
        // Invariant culture fixes the decimal point, and with the 0.# format 2.5 hours prints as
        // 2.5 and 3 hours as 3.
        return string.Create(CultureInfo.InvariantCulture,
            $"A pilot rated on it at {from}, seated now for {ops.QuickHireHours:0.#} h: {Usd.Text(DayPilotPay(acType, CrewRole.Captain))}");
    }
}
