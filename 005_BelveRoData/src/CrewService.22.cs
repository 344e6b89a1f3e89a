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
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// Runs the training academy's book against the save — priced and scheduled, in the
/// company's own time. Pure maths lives in <c>Core.Crew.CrewTrainingRules</c>.
/// </summary>
public sealed partial class CrewService(
    IDbContextFactory<SaveDbContext> dbFactory,
    IDbContextFactory<WorldDbContext> worldDbFactory,
    SeedLoader load,
    ICrewRatingGenerator generator,
    ILogger<CrewService> log) : ICrewService
{
    public async Task<TrainingQuote> QuoteTrainingAsync(Guid crewId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);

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
            crew, ratingCatalog.Infos, types, ratingCatalog.RatingOptions, load.Training, fleet);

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
        await using (var world = await worldDbFactory.CreateDbContextAsync(ct))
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
}
