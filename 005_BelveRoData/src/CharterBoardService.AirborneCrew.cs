/*
 * Lists every in-air crew leg across all companies by bypassing the "Company" query filter, then
 * loads the companies, trips, occupied trip legs and airports those legs refer to into in-memory
 * lookups, one query each. Airports come from a separate world context that is created and
 * disposed within the call. Each leg, with its endpoints, the current UTC time and the AI crew
 * options, goes to CrewLegRules.Position, and legs it cannot place are dropped.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Rankings;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>Builds the airborne flights shown on the charter board map.</summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task<IReadOnlyList<AirborneFlight>> GetAirborneAsync(SaveDbContext save, CancellationToken ct)
    {
        // Reading the time once makes every leg be positioned against the same instant.
        var now = DateTime.UtcNow;

        // Every flying leg, in every company. The leg's crew and trip are read from its companion rows.
        var legs = await save.CrewLegs.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(l => l.Phase == CrewLegPhase.Airborne).ToListAsync(ct);
        // With nothing in the air, the remaining queries are skipped.
        if (legs.Count == 0) return [];

        // Distinct ids keep the Contains list, and so the query's IN list, short.
        var companyIds = legs.Select(l => l.CompanyId).Distinct().ToList();
        var rankings = _services?.GetService(typeof(RankingOptions)) as RankingOptions;
        var companies = await save.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => companyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.AirlineCode, c.RankingsHidden, c.IsSandbox })
            .ToListAsync(ct);
        var companyName = companies.ToDictionary(c => c.Id, c => c.Name);
        var companyTag  = companies.ToDictionary(c => c.Id, c => c.RankingsHidden || c.IsSandbox ? null : c.AirlineCode);

        var tripIds = legs.Select(l => l.TripId).Distinct().ToList();
        var tripPax = await save.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(t => tripIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.Pax, ct);

        // A leg counts as occupied only if its trip leg row has IsOccupied set; legs absent from
        // this set report zero passengers.
        var tripLegIds = legs.Select(l => l.TripLegId).ToList();
        var occupied = (await save.TripLegs.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(l => tripLegIds.Contains(l.Id) && l.IsOccupied)
            .Select(l => l.Id).ToListAsync(ct)).ToHashSet();

        // Airports in ONE query.
        var icaos = legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao, l.AlternateIcao })
            .OfType<string>().Distinct().ToList();
        Dictionary<string, AirportPoint> airports;
        // The lookup is fully materialized before the world context is disposed at the end of the
        // block.
        await using (var world = await _worldFactory.CreateDbContextAsync(ct))
        {
            airports = await world.Airports.AsNoTracking()
                .Where(a => icaos.Contains(a.Icao))
                .ToDictionaryAsync(a => a.Icao, a => new AirportPoint(a.Icao, a.Latitude, a.Longitude), ct);
        }

        // The AI crew options, with a 30-minute top of descent when none are configured.
        var gate = _crew?.Ai ?? new AiCrewOptions { TopOfDescentMinutes = 30 };

        var flights = new List<AirborneFlight>();
        foreach (var leg in legs)
        {
            // Legs whose endpoints aren't known are skipped; the alternate is optional.
            if (!airports.TryGetValue(leg.FromIcao, out var from) ||
                !airports.TryGetValue(leg.ToIcao, out var to)) continue;
            // An unknown alternate becomes null instead of dropping the leg.
            var alt = leg.AlternateIcao is { } a ? airports.GetValueOrDefault(a) : null;
            var position = CrewLegRules.Position(leg, from, to, alt, now, gate);
            // A null position means the rules could not place the leg, so it is left off the
            // board.
            if (position is null) continue;

            // A company missing from the lookup shows as "a company" and takes the default ranking
            // tag.
            flights.Add(new AirborneFlight(
                leg.TripId,
                companyName.GetValueOrDefault(leg.CompanyId) ?? "a company",
                leg.FromIcao, position.ToIcao,
                position.Latitude, position.Longitude, position.HeadingDeg,
                occupied.Contains(leg.TripLegId) ? tripPax.GetValueOrDefault(leg.TripId) : 0,
                position.LandsUtc, Crew: true,
                CompanyCode: companyTag.GetValueOrDefault(leg.CompanyId)));
        }

        // Flights keep the order in which the legs were read.
        return flights;
    }
}
