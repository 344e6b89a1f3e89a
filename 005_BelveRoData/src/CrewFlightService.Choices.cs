/*
 * Builds the crew-planning picture for one charter job: it loads the trip and the single company
 * row, and returns early with readable problems if either check fails. Otherwise it lists each
 * candidate aircraft with where it sits and why it can't fly the job. It then settles on one
 * aircraft, either the caller's or the first one with no problems. For that aircraft it lists
 * every employed crew member as a possible captain and first officer, and it asks for day-pilot
 * offers for the seats the type needs.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<CrewChoices> ChoicesAsync(
        Guid tripId, Guid? aircraftId = null, CancellationToken ct = default)
    {
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);

        Trip? trip = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(
            t => t.Id == tripId, ct);
        if (trip is null)
            return new CrewChoices(tripId, "", null, false, [], [], [], ["That job is no longer there."], null, null);

        // SingleAsync throws unless exactly one company row exists.
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        string route = Itinerary.Route(trip, " → ");

        if (TripProblems(trip, company) is { Count: > 0 } problems)
            return new CrewChoices(tripId, route, null, false, [], [], [], problems, null, null);

        DateTime now = Now;
        IReadOnlyList<Aircraft> aircraft = await CandidateAircraftAsync(db, trip, ct);

        // One airport lookup for the lot of them plus the origin (D-113).
        List<CrewChoice> aircraftChoices = [];
        IReadOnlyDictionary<string, AirportPoint> points = await PointsAsync(
            aircraft.Select(a => a.LocationIcao).Append(trip.OriginIcao), ct);

        // A completed trip skips this check entirely; otherwise this collects aircraft ids from
        // open legs on other trips.
        HashSet<Guid> playerFo = trip.Status == TripStatus.Completed ? [] : (await OpenLegs(db)
            .AsNoTracking().Where(l => l.TripId != trip.Id)
            .Select(l => l.AircraftId).Distinct().ToListAsync(ct)).ToHashSet();

        foreach (Aircraft jet in aircraft)
        {
            points.TryGetValue(jet.LocationIcao, out AirportPoint? here);
            _ = points.TryGetValue(trip.OriginIcao, out AirportPoint? origin);

            // The distance appears only when both airports resolve and differ, so an aircraft
            // parked at the origin shows only "at" its ICAO code.
            string? where = here is not null && origin is not null && jet.LocationIcao != trip.OriginIcao
                ? $"at {jet.LocationIcao}, {Nm(here, origin):N0} nm from {trip.OriginIcao}"
                : $"at {jet.LocationIcao}";

            // This copies into a mutable list so the busy-elsewhere reason can be appended.
            List<string> reasons = [.. await BlockersAsync(db, jet, trip, now, ct)];
            if (playerFo.Contains(jet.Id))
                reasons.Add("With a crew on another trip.");

            aircraftChoices.Add(new CrewChoice(jet.Id, $"{jet.Registration} · {jet.Type?.DisplayName}", where, reasons));
        }

        // A caller-supplied id wins even when its choice has reasons; otherwise the first choice
        // whose Ok is true is used.
        Guid? chosen = aircraftId is not null
            ? aircraftId
            : aircraftChoices.FirstOrDefault(r => r.Ok)?.Id;

        Aircraft? jet2 = aircraft.FirstOrDefault(a => a.Id == chosen);

        // An unknown id or a missing type returns the aircraft list with empty crew lists and no
        // problems.
        if (jet2?.Type is not AircraftType type)
            return new CrewChoices(tripId, route, null, false, aircraftChoices, [], [], [], null, null);

        List<CrewMember> crew = await db.Crew.AsNoTracking()
            .Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct);
        // Both crew lists share this oldest-hire-first order.
        List<CrewMember> everyone = crew.OrderBy(c => c.HiredUtc).ToList();
        List<AircraftType> types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);

        HashSet<Guid> playerFo2 = await TripService.WithPlayerAsync(db, ct, trip.Id);

        IReadOnlyDictionary<string, AirportPoint> homes = await PointsAsync(
            everyone.Select(c => c.LocationIcao).Append(jet2.LocationIcao), ct);

        string? whole = await crews.DayPilotQuoteAsync(
            db, trip, company.Id, jet2.Id, now, type, CrewRole.Captain, ct);
        // A first-officer offer is requested only when the type needs one; otherwise it stays
        // null.
        string? house = CrewRules.NeedsFirstOfficer(type)
            ? await crews.DayPilotQuoteAsync(db, trip, company.Id, jet2.Id, now, type, CrewRole.FirstOfficer, ct)
            : null;

        return new CrewChoices(tripId, route, jet2.Id, CrewRules.NeedsFirstOfficer(type), aircraftChoices,
            everyone.Select(c => PilotChoice(c, types, jet2, homes, now, playerFo2, asCaptain: true)).ToList(),
            everyone.Select(c => PilotChoice(c, types, jet2, homes, now, playerFo2, asCaptain: false)).ToList(), [],
            whole, house);
    }

    /// <summary>
    /// One pilot as a choice: their hours and where they are, with the distance to the aircraft
    /// when both airports resolve and differ, and PilotProblems for the seat.
    /// </summary>
    private CrewChoice PilotChoice(CrewMember c, IReadOnlyList<AircraftType> types, Aircraft jet,
        IReadOnlyDictionary<string, AirportPoint> homes, DateTime now, IReadOnlySet<Guid> withPlayer, bool asCaptain)
    {
        homes.TryGetValue(c.LocationIcao, out AirportPoint? here);
        homes.TryGetValue(jet.LocationIcao, out AirportPoint? there);
        string where = here is not null && there is not null && c.LocationIcao != jet.LocationIcao
            ? $"{c.TotalHours:N0} h, at {c.LocationIcao}, {Nm(here, there):N0} nm from {jet.LocationIcao}"
            : $"{c.TotalHours:N0} h, at {c.LocationIcao}";
        return new CrewChoice(c.Id, c.Name, where, PilotProblems(c, jet.Type!, asCaptain, withPlayer, types, now));
    }
}
