/*
 * Picks relief pilots and fuel stops for charter trips from the save database. Relief candidates
 * come from one query of open crew legs and one of active crew, and the two are combined in
 * memory. The fuel-stop path opens its own context and reads the active trip without tracking. It
 * then checks the aircraft type's nonstop range and walks planned legs in sequence until one needs
 * a stop, filtering that leg's offers by market fuel quotes when a market client exists.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Active crew not flying any open crew leg and not already relief on the trip, by name.</summary>
    private async Task<List<CrewMember>> ReliefCandidatesAsync(Trip trip, SaveDbContext db, CancellationToken ct)
    {
        // Only Released and Cancelled legs are treated as closed; every other phase counts as
        // crewed, and all four seat ids are pulled.
        var crewed = await db.CrewLegs
            .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => new { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .ToListAsync(ct);
        // Empty seats are null and drop out through OfType<Guid>, so they add nothing to the set.
        var onCrewTrips = crewed
            .SelectMany(l => new Guid?[] { l.CaptainId, l.FirstOfficerId, l.ReliefPilotId, l.ReliefPilot2Id })
            .OfType<Guid>()
            .ToHashSet();
        var relief = await ReliefIdsAsync(db, trip.Id, ct);
        var active = await db.Crew.Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct);
        // Candidates must also be based at the trip's origin airport.
        return active
            .Where(c => !onCrewTrips.Contains(c.Id) && !relief.Contains(c.Id) && c.HomeIcao == trip.OriginIcao)
            .OrderBy(c => c.Name)
            .ToList();
    }

    /// <summary>The active trip's first planned leg beyond nonstop reach, with its fuel-stop offers;
    /// with a fuel market attached, only stops that post prices are offered.</summary>
    public async Task<FuelStopChoice?> FuelStopChoiceAsync(CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        // A trip that has diverted gets no fuel-stop choice.
        if (trip == null || trip.DivertedAtIcao != null) return null;

        var aircraft = await AircraftForAsync(db, trip, ct);
        var type = aircraft?.Type;
        // A null nonstop range means fuel-stop planning does not apply to this aircraft type.
        if (type == null || FuelStops.NonstopNm(type, _charter.FuelStops) == null) return null;

        IReadOnlyCollection<DestinationAirport>? stops = null;
        foreach (var leg in trip.Legs.Where(l => l.Status == LegStatus.Pending).OrderBy(l => l.Sequence))
        {
            var distance = await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct);
            if (distance == null) continue;
            var nm = distance.Value;
            if (!FuelStops.NeedsStop(nm, type, _charter.FuelStops)) continue;

            // Stop airports load once, only when the first leg needing a stop is found, and the
            // leg's endpoints are taken from that list before a single-airport lookup.
            stops ??= await StopAirportsAsync(ct);
            var from = stops.FirstOrDefault(a => a.Icao == leg.FromIcao) ?? await AirportAsync(leg.FromIcao, ct);
            var to = stops.FirstOrDefault(a => a.Icao == leg.ToIcao) ?? await AirportAsync(leg.ToIcao, ct);
            var all = stops;

            // If either endpoint can't be resolved, the choice is still returned, with no offers.
            IReadOnlyList<FuelStopOffer> offers = from == null || to == null
                ? Array.Empty<FuelStopOffer>()
                : await Task.Run(() => FuelStops.Offers(from, to, all, type, Math.Max(type.TakeoffFt ?? 0, type.LandingFt ?? 0), _charter.FuelStops), ct);

            if (_fuel != null)
            {
                var priced = new List<FuelStopOffer>();
                foreach (var offer in offers)
                {
                    // Quotes are fetched one offer at a time, and an offer stays only if its quote
                    // lists at least one price.
                    if ((await _fuel.QuoteAsync(offer.Icao, ct)).Prices.Count > 0)
                        priced.Add(offer);
                }
                offers = priced;
            }

            // Only the first leg needing a stop is returned, with its distance rounded, so a
            // 1234.6 nm leg reports 1235.
            return new FuelStopChoice(leg, Math.Round(nm),
                FuelStops.BeyondReach(nm, type, _charter.FuelStops), offers);
        }
        // Reached when no planned leg needs a stop or when no leg has a known distance.
        return null;
    }
}
