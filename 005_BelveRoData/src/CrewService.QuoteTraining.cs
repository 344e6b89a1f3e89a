/*
 * Builds a training quote for one active pilot. It loads the pilot from the save database and
 * returns early with a message if the pilot is absent or has blockers. Otherwise it asks
 * CrewTrainingRules for offers limited to aircraft types in the fleet and matches each offer to
 * its running schools. It reads coordinates for those schools' airports and the pilot's location
 * from the world database, then drops any offer that no school runs.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Runs the training academy's book against the save — priced and scheduled, in the
/// company's own time. Pure maths lives in <c>Core.Crew.CrewTrainingRules</c>.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    public async Task<TrainingQuote> QuoteTrainingAsync(Guid crewId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);

        var crew = await db.Crew.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == crewId && x.Status == CrewStatus.Hired, ct);
        // An unknown id, or a pilot whose status is not Active, gets an empty name, no courses and
        // one message.
        if (crew is null)
            return new TrainingQuote(crewId, "", [], ["That pilot isn't on the payroll."]);

        var blockers = await TrainingBlockersAsync(db, crew, ct);
        if (blockers.Count > 0)
            return new TrainingQuote(crew.Id, crew.Name, [], blockers);

        // ToDictionary throws if two types share a JetCardName.
        var types = (await TypesAsync(db, ct)).ToDictionary(t => t.JetCardName);
        var fleet = (await db.Aircraft.AsNoTracking()
                .Where(a => a.Type != null)
                .Select(a => a.Type!.JetCardName)
                .ToListAsync(ct))
            .ToHashSet();

        var offers = CrewTrainingRules.Offers(
            crew, _pilots.Infos, types, _pilots.RatingOptions, _crewOptions.Training, fleet);

        // This list stays index-aligned with offers, because QuoteCourse reads running[i] for the
        // offer at position i.
        var running = offers.Select(SchoolsRunning).ToList();
        var places = running
            .SelectMany(s => s)
            .Select(s => s.AirportIcao)
            .Append(crew.LocationIcao)
            .Distinct()
            .ToList();

        Dictionary<string, (double Latitude, double Longitude)> coords;
        // The world database uses its own context, which is disposed before any course is quoted.
        await using (var world = await _world.CreateDbContextAsync(ct))
        {
            var airports = await world.Airports.AsNoTracking()
                .Where(a => places.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                .ToListAsync(ct);
            coords = airports.ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude));
        }

        var quotes = offers
            .Select((offer, i) => QuoteCourse(offer, running[i], coords, crew))
            .ToList();

        // A successful quote always carries an empty blocker list.
        return new TrainingQuote(crew.Id, crew.Name, quotes.Where(q => q.Schools.Count > 0).ToList(), []);
    }

    /// <summary>
    /// One course with the schools that run it, nearest to the pilot first and at most
    /// SchoolsPerCourse of them: the airline ticket there, and the nights away for the course's
    /// days when the school is away from home. A school whose airport has no position is left out.
    /// </summary>
    private CourseQuote QuoteCourse(CourseOffer offer, IReadOnlyList<FlightSchool> schools,
        IReadOnlyDictionary<string, (double Latitude, double Longitude)> at, CrewMember crew)
    {
        var here = at.TryGetValue(crew.LocationIcao, out var p) ? p : ((double Latitude, double Longitude)?)null;
        var quoted = new List<CourseSchool>();
        foreach (var s in schools)
        {
            if (here is not { } from || !at.TryGetValue(s.AirportIcao, out var to)) continue;
            var nm = s.AirportIcao == crew.LocationIcao ? 0
                : Math.Round(GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude));
            var ticket = nm == 0 || _charterOptions is null ? 0m : Travel.TicketUsd(nm, _charterOptions.Freelance);
            var hours = nm == 0 || _charterOptions is null ? 0 : Travel.Hours(nm, _charterOptions.Freelance, false);
            var nights = s.AirportIcao == crew.HomeIcao ? 0 : offer.Days;
            var nightsUsd = nights * _crewOptions.Ai.NightAwayUsd;
            quoted.Add(new CourseSchool(s.Id, s.Name, s.AirportIcao, nm, ticket, hours, nights, nightsUsd,
                offer.FeeUsd + ticket + nightsUsd));
        }
        return new CourseQuote(offer, quoted.OrderBy(q => q.DistanceNm).Take(SchoolsPerCourse).ToList());
    }
}
