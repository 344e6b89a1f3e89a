/*
 * Turns stored trips and their crew legs into the read-only views the board shows, and supplies
 * airport positions, runway ends and weather. ViewsAsync reads in batches: one query each for
 * legs, pilots and aircraft across the whole list, then one lookup of airport points in a separate
 * context from worldFactory. It then builds each trip's view in memory. LegView and LegState turn one leg
 * into its row and status line, both judged at a single captured instant. MetarAtAsync keeps the
 * _historyReads counter across calls, and the shown code only ever increments it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    private async Task<IReadOnlyList<CrewTripView>> ViewsAsync(SaveDbContext db,
        IReadOnlyList<Trip> list, CancellationToken ct)
    {
        if (list.Count == 0) return [];
        var ids = list.Select(t => t.Id).ToList();
        // Legs are sorted by Sequence before grouping, so each trip's group, and fl[0] below, is
        // in flying order.
        var legs = (await db.CrewLegs.AsNoTracking().Where(l => ids.Contains(l.TripId)).ToListAsync(ct))
            .OrderBy(l => l.Sequence).ToLookup(l => l.TripId);
        // Captain, copilot and every leg's relief pilots are gathered and de-duplicated so one
        // query fetches all names; OfType drops unset ids.
        var pilotIds = list.SelectMany(t => new[] { t.CaptainId, t.CopilotId })
            .Concat(legs.SelectMany(g => g).SelectMany(l => new[] { l.ReliefPilotId, l.ReliefPilot2Id })).OfType<Guid>().Distinct().ToList();
        var pilots = await db.Crew.AsNoTracking().Where(c => pilotIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        var aircraftIds = legs.SelectMany(g => g).Select(l => l.AircraftId).Distinct().ToList();
        // The Deleted filter is switched off so a trip still shows the registration of an aircraft
        // that has been marked deleted.
        var fleet = await db.Aircraft.AsNoTracking().IgnoreQueryFilters(["Deleted"]).Include(a => a.Type)
            .Where(a => aircraftIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        // Only the world database holds coordinates.
        var points = await PointsAsync(legs.SelectMany(g => g).SelectMany(l => new[] { l.FromIcao, l.ToIcao, l.AlternateIcao }), ct);
        // Read once so every leg and status line in this call is judged at the same instant.
        var now = Now;
        return [.. list.Select(t =>
        {
            var fl = legs[t.Id].ToList();
            // The trip's aircraft is its first leg's; with no legs it stays null, and the view
            // gets Guid.Empty and empty strings.
            var aircraft = fl.Count > 0 && fleet.TryGetValue(fl[0].AircraftId, out var a) ? a : null;
            var views = fl.Select(l => LegView(l, points, now)).ToList();
            var open = fl.FirstOrDefault(l => l.IsOpen);
            var waiting = fl.FirstOrDefault(l => l.Phase == CrewLegPhase.Waiting);
            // A leg waiting for routing outranks the open leg: a flying trip shows that prompt,
            // else the open leg's line, else Planned; other trips show their outcome note or the
            // status name.
            var state = t.Status == TripStatus.Accepted
                ? waiting is null ? open is null ? "Planned" : LegState(open, now)
                    : "Waiting for your choice at " + (t.DivertedAtIcao ?? waiting.ArrivalIcao)
                : t.OutcomeNote ?? t.Status.ToString();
            // CaptainId must be set, since its .Value throws for a trip without one. The start
            // flag is true only while flying with no block-out on the trip or any leg.
            return new CrewTripView(
                t.Id, Itinerary.Route(t, " → "), t.ClientName,
                t.Status, aircraft?.Id ?? Guid.Empty, aircraft?.Registration ?? "",
                aircraft?.Type?.DisplayName ?? "", t.CaptainId!.Value,
                pilots.GetValueOrDefault(t.CaptainId.Value)?.Name ?? "the captain",
                t.CopilotId, t.CopilotId is { } co ? pilots.GetValueOrDefault(co)?.Name : null,
                views,
                t.Status == TripStatus.Accepted && t.FirstBlockOutUtc is null
                    && fl.All(l => l.BlockOutUtc is null),
                waiting?.NextMomentUtc, t.DivertedAtIcao, state,
                [.. fl.SelectMany(l => new[] { l.ReliefPilotId, l.ReliefPilot2Id }).OfType<Guid>().Distinct()
                    .Select(id => pilots.GetValueOrDefault(id)?.Name).OfType<string>()]);
        })];
    }

    private CrewLegView LegView(CrewLeg l, IReadOnlyDictionary<string, AirportPoint> points, DateTime now)
    {
        // An open leg's drawn position, worked out for now when both ends are known.
        CrewLegPosition? position = null;
        // A missing alternate point only passes null, and with either end missing the leg has no
        // position.
        if (points.TryGetValue(l.FromIcao, out var from) && points.TryGetValue(l.ToIcao, out var to))
            position = CrewLegRules.Position(l, from, to,
                l.AlternateIcao is { } alt ? points.GetValueOrDefault(alt) : null, now, Ai);
        // Fuel shows the block-out reading and falls back to the plan; the log becomes one entry
        // per newline, with blank lines dropped.
        return new CrewLegView(
            l.Id, l.TripLegId, l.Sequence, l.FromIcao, l.ToIcao, l.Phase, LegState(l, now),
            l.PlannedReportUtc, l.PlannedBlockOutUtc, l.PlannedTakeoffUtc, l.PlannedLandingUtc,
            l.PlannedBlockInUtc, l.ReportedUtc, l.BlockOutUtc, l.TakeoffUtc, l.LandingUtc,
            l.BlockInUtc, l.ArrivalIcao, l.AlternateIcao, l.Diverted,
            l.FuelBlockOutGal ?? l.PlannedFuelGal,
            string.IsNullOrEmpty(l.Log) ? [] : l.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries),
            position, l.FlightLogId);
    }

    /// <summary>What the board reads under each leg while it lasts.</summary>
    internal static string LegState(CrewLeg l, DateTime now) => l.Phase switch
    {
        CrewLegPhase.Planned => string.Create(Inv, $"The crew reports {l.PlannedReportUtc:ddd dd MMM HH:mm}Z at {l.FromIcao}"),
        CrewLegPhase.Waiting when l.LandingUtc is null => l.WeatherHeldSinceUtc is { } since
            ? string.Create(Inv, $"Held by the weather at {l.FromIcao} since {since:HH:mm}Z")
            : string.Create(Inv, $"On duty at {l.FromIcao}, leaving {l.NextMomentUtc ?? l.PlannedBlockOutUtc:HH:mm}Z"),
        CrewLegPhase.Taxiing => "Taxiing out at " + l.FromIcao,
        CrewLegPhase.Airborne => l.Diverted
            ? string.Create(Inv, $"Diverting to {l.ArrivalIcao}, landing {l.LandingUtc:HH:mm}Z")
            : string.Create(Inv, $"In the air to {l.ToIcao}, landing {l.LandingUtc:HH:mm}Z"),
        CrewLegPhase.Landed => "Landed at " + (l.ArrivalIcao ?? l.ToIcao) + ", taxiing in",
        CrewLegPhase.Waiting => "Landed at " + l.ArrivalIcao + ": waiting for your choice",
        CrewLegPhase.Done => string.Create(Inv, $"Parked at {l.ArrivalIcao ?? l.ToIcao} {l.BlockInUtc:HH:mm}Z"),
        _ => "Cancelled",
    };

    private async Task<IReadOnlyDictionary<string, AirportPoint>> PointsAsync(IEnumerable<string> icaos, CancellationToken ct)
    {
        // Nulls such as an unset alternate are dropped and duplicates merged; with nothing left,
        // no world context is opened. ICAOs missing from the airports table are simply absent from
        // the result.
        var wanted = icaos.OfType<string>().Distinct().ToList();
        if (wanted.Count == 0) return new Dictionary<string, AirportPoint>();
        await using var world = await worldFactory.CreateDbContextAsync(ct);
        return await world.Airports.AsNoTracking().Where(a => wanted.Contains(a.Icao))
            .ToDictionaryAsync(a => a.Icao, a => new AirportPoint(a.Icao, a.Latitude, a.Longitude), ct);
    }

    private static double Nm(AirportPoint a, AirportPoint b) => GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude);

    private async Task<IReadOnlyList<RunwayEnd>> RunwayEndsAsync(string icao, CancellationToken ct)
    {
        // Opens its own world context on each call and passes all of the station's runways, with
        // charters.HardSurfaceCodes, to PatternRide.Ends.
        await using var world = await worldFactory.CreateDbContextAsync(ct);
        var runways = await world.Runways.AsNoTracking().Where(r => r.AirportIcao == icao).ToListAsync(ct);
        return PatternRide.Ends(runways, charters.HardSurfaceCodes);
    }

    /// <summary>
    /// The report the captain reads at a station: the current one when the moment is
    /// recent, otherwise the latest from the history before it, within a read budget.
    /// </summary>
    private async Task<Metar?> MetarAtAsync(string icao, DateTime atUtc, DateTime nowUtc, CancellationToken ct)
    {
        // An unknown station still gets a point, with NaN coordinates, so the sources are asked by
        // ICAO.
        var point = (await PointsAsync([icao], ct)).GetValueOrDefault(icao) ?? new AirportPoint(icao, double.NaN, double.NaN);
        // Moments up to 20 minutes old, and any in the future, read the current report: with now
        // at 10:00, 09:45 gives 15 and qualifies, while 09:30 gives 30 and goes to history.
        if ((nowUtc - atUtc).TotalMinutes <= 20)
            return metars is null ? null : (await metars.MetarsAtAsync([point], ct)).GetValueOrDefault(icao);
        // Each history read spends one of Ai.CatchUpMetarReads, clamped at zero; with 3, the
        // fourth past moment gets null. The result is also null when history is not set.
        if (history is null || _historyReads >= Math.Max(0, Ai.CatchUpMetarReads)) return null;
        _historyReads++;
        // Of the reports returned, the newest by ObservedUtc wins; if none come back, the result
        // is null.
        return (await history.MetarsBeforeAsync(point, atUtc, 1.5, ct)).OrderByDescending(m => m.ObservedUtc).FirstOrDefault();
    }

    /// <summary>The forecast at a station, when a forecast source is set.</summary>
    private async Task<Taf?> TafAsync(string icao, CancellationToken ct) =>
        tafs is null ? null : (await tafs.TafsAsync([icao], ct)).GetValueOrDefault(icao);
}
