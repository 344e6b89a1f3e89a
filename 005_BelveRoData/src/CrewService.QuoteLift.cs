/*
 * Quotes a chartered lift that carries chosen active crew, and optionally the player, from the one
 * airport they share to a destination. It rejects the request with readable reasons if anyone is
 * elsewhere, in transit, on a course, out of hire hours, short of a first officer or tied to an
 * open crew leg. It then reads both airports and their longest runways from the world database and
 * finds operators' idle aircraft near the departure field with enough seats and runway fit. It
 * prices each aircraft from the market rate, adjusts for relationship standing, and adds the empty
 * flights to the pickup and back home. Offers are ranked by arrival, then price.
 */
namespace BelveRo.Data;

using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

/// <summary>Crew captains: who can be hired, what they cost, and the lifts that move them.</summary>
public sealed partial class CrewService : ICrewService
{
    /// <summary>
    /// What it would cost to fly <paramref name="crewIds"/>, and the player when asked, to <paramref name="toIcao"/>
    /// on an operator's aircraft that is free near the airport they are at.
    /// </summary>
    private async Task<(LiftQuote Quote, List<CrewMember> Crew)> QuoteLiftAsync(
        SaveDbContext db, IReadOnlyList<Guid> crewIds, string toIcao, bool player, CancellationToken ct)
    {
        // A null destination becomes empty here, which is later reported as "Choose where to."
        toIcao = (toIcao ?? "").Trim().ToUpperInvariant();
        var lifts = _crewOptions.Lifts;
        if (!lifts.Enabled || _charterOptions is null)
            return (Empty("", ["Booking an operator isn't offered."]), []);

        var now = Now;
        // Duplicate ids are collapsed first, so [a, a] becomes [a] and the count check below still
        // matches one active crew member.
        var ids = crewIds.Distinct().ToList();
        var company = await db.Companies.SingleAsync(ct);
        var crew = await db.Crew.Where(c => ids.Contains(c.Id) && c.Status == CrewStatus.Hired).ToListAsync(ct);
        // A mismatch means an id was not found or that crew member is not Active.
        if (crew.Count != ids.Count)
            return (Empty("", ["One of them isn't on the payroll."]), []);
        // An empty crew list is allowed only when the player alone travels.
        if (crew.Count == 0 && !player)
            return (Empty("", ["Choose who travels."]), []);

        // The departure airport is the first crew member's location, or the player's when no crew
        // travel; everyone else is checked against it.
        var from = crew.FirstOrDefault()?.LocationIcao ?? company.PilotLocationIcao ?? "";
        var problems = new List<string>();
        foreach (var c in crew)
        {
            // Each `continue` keeps one problem per person from these checks; the availability and
            // first-officer checks are exclusive, so the shortage is looked up only for an
            // available captain.
            if (c.LocationIcao != from) { problems.Add($"{c.Name} is at {c.LocationIcao}, not {from}: one lift carries those at one airport."); continue; }
            if (c.ArrivesUtc is { } arrives && arrives > now) { problems.Add($"{c.Name} is still travelling to {from}."); continue; }
            if (CrewRules.InTraining(c, now)) { problems.Add(OnCourse(c)); continue; }
            if (!CrewRules.Available(c, _crewOptions, now)) problems.Add($"{c.Name}'s hours as a quick hire are up.");
            else if (await FirstOfficerNeededAsync(db, c, toIcao, ct) is { } shortage) problems.Add(shortage);
        }
        // Any leg that is neither Completed nor Cancelled and names a chosen person in any of its
        // four seats blocks the whole lift.
        if (crew.Count > 0 && await db.CrewLegs.AnyAsync(l => (crew.Select(c => c.Id).Contains(l.CaptainId)
            || (l.FirstOfficerId != null && crew.Select(c => c.Id).Contains(l.FirstOfficerId.Value))
            || (l.ReliefPilotId != null && crew.Select(c => c.Id).Contains(l.ReliefPilotId.Value))
            || (l.ReliefPilot2Id != null && crew.Select(c => c.Id).Contains(l.ReliefPilot2Id.Value)))
            && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled, ct))
            problems.Add("One of them is on a crew's trip: let it finish or take it back first.");
        if (player)
        {
            if (company.PilotLocationIcao != from) problems.Add($"You're at {company.PilotLocationIcao}, not {from}.");
            if (company.PilotArrivesUtc is { } arrives && arrives > now) problems.Add("You're travelling already.");
            // Any trip in hand (accepted, without a captain) blocks the player's travel.
            if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct))
                problems.Add("Finish your trip in hand before travelling. Or send it back to bookings, or cancel it (Trip page).");
        }
        if (toIcao.Length == 0) problems.Add("Choose where to.");
        else if (toIcao == from) problems.Add($"They're at {toIcao} already.");
        // Identical messages from several people are shown once; the crew still return so the
        // caller can name them.
        if (problems.Count > 0)
            return (Empty(from, problems.Distinct().ToArray()), crew);

        await using var world = await _world.CreateDbContextAsync(ct);
        // Both airports come from a single query and are then split by code.
        var salesport = await world.Airports.AsNoTracking().Where(a => a.Icao == from || a.Icao == toIcao).ToListAsync(ct);
        var fld = salesport.FirstOrDefault(a => a.Icao == from);
        if (fld is null) return (Empty(from, [$"{from} isn't in the airport database."]), crew);
        var to = salesport.FirstOrDefault(a => a.Icao == toIcao);
        if (to is null) return (Empty(from, [$"{toIcao} isn't in the airport database."]), crew);
        var nm = Math.Round(GeoMath.DistanceNm(fld.Latitude, fld.Longitude, to.Latitude, to.Longitude));
        // The aircraft has to fit the shorter of the two fields' longest runways.
        var toRunway = await world.Runways.AsNoTracking().Where(r => r.AirportIcao == toIcao).MaxAsync(r => (double?)r.LengthFt, ct) ?? 0;
        // An airport with no runways yields 0, so the minimum is 0 and only types whose
        // JetCardMinRunwayFt is 0 or unset pass the filter below; e.g. 7000 and 5000 ft give 5000.
        var fromRunway = await world.Runways.AsNoTracking().Where(r => r.AirportIcao == from).MaxAsync(r => (double?)r.LengthFt, ct) ?? 0;
        var runway = Math.Min(toRunway, fromRunway);

        // E.g. two crew plus the player need 3 seats.
        var seats = crew.Count + (player ? 1 : 0);
        var latest = now.AddHours(lifts.MaxWaitHours);
        // The second time adds ReadyHours and twice the repositioning hours for the trip distance
        // after the latest start.
        var need = new CapacityNeed(from, fld.Latitude, fld.Longitude, latest,
            latest.AddHours(Travel.RepositionHours(nm, _charterOptions.Freelance) * 2 + lifts.ReadyHours),
            seats, AircraftClass.VeryLightJet, nm, lifts.SearchNm, type => (type.JetCardMinRunwayFt ?? 0) <= runway);

        var airports = await OperatorHolds.FleetNearAsync(db, world, fld.Latitude, fld.Longitude, lifts.SearchNm, ct);
        var idle = OperatorCapacity.Find(need, airports, await OperatorHolds.ReadAsync(db, now, airports, _subcharterOptions, ct),
            now, _charterOptions.Freelance, _charterOptions.RangeDistanceFactor);
        var profiles = ClassProfiles.Build(await TypesAsync(db, ct));
        var places = await world.Airports.AsNoTracking()
            .Where(x => idle.Select(i => i.Operator.HomeIcao).Contains(x.Icao))
            .Select(x => new { x.Icao, x.Latitude, x.Longitude }).ToDictionaryAsync(x => x.Icao, ct);
        var city = _charterBoard is null ? null : await _charterBoard.CountryAsync(from, ct);
        var standings = _relations is null ? new Dictionary<Guid, RelationView>()
            : await _relations.ForCompanyAsync(db, company.Id, now, ct);

        var options = new List<LiftOption>();
        foreach (var air in idle)
        {
            // Aircraft whose class has no profile cannot be priced and are skipped.
            if (!profiles.TryGetValue(air.Type.Class, out var profile)) continue;
            // Speed falls back from the type's cruise to its jet-card cruise to the class profile,
            // and a non-positive result is skipped.
            var ktas = air.Type.MaxCruiseKtas ?? air.Type.JetCardCruiseKtas ?? profile.CruiseKtas;
            if (ktas <= 0) continue;

            var readyUtc = air.AtUtc.AddHours(lifts.ReadyHours);
            // Truncates to the minute and adds one, so 10:42:30 and 10:42:00 both become 10:43.
            readyUtc = readyUtc.AddTicks(-(readyUtc.Ticks % TimeSpan.TicksPerMinute)).AddMinutes(1);
            var arrivesUtc = readyUtc.AddHours(CharterPricing.EstimateBlockHours(nm, ktas, _economy.BlockTime));
            arrivesUtc = arrivesUtc.AddTicks(-(arrivesUtc.Ticks % TimeSpan.TicksPerSecond));
            decimal quote = LiftMarket(air.Type.Class, nm, profile, readyUtc, _economy, city, seats);
            // Operators without a recorded relation are treated as Neutral.
            var standing = standings.GetValueOrDefault(air.Operator.Id)?.Standing ?? RelationStanding.Neutral;
            if (_relations is not null) quote = OperatorRelations.WithQuote(quote, standing, _relations.Options);
            // The flight home runs from the destination to the operator's base; an unknown base
            // costs nothing.
            var reposition = places.TryGetValue(air.Operator.HomeIcao, out var home)
                ? GeoMath.DistanceNm(to.Latitude, to.Longitude, home.Latitude, home.Longitude) : 0;
            // Quote plus empty legs to the pickup and back home, rounded to whole dollars with
            // halves away from zero, e.g. 12,345.5 becomes 12,346.
            var total = Math.Round(quote
                + OperatorCapacity.EmptyFlightCost(air.PositioningNm, air.Type, _economy)
                + OperatorCapacity.EmptyFlightCost(reposition, air.Type, _economy), 0, MidpointRounding.AwayFromZero);
            options.Add(new LiftOption(air.Operator.Id, air.Operator.Name, air.Aircraft.Id, air.Aircraft.Registration,
                air.Type.JetCardName, air.PositioningNm, readyUtc, arrivesUtc, total, air.Operator.HomeIcao,
                Math.Round(reposition),
                standing == RelationStanding.Neutral ? null : standing.ToString(),
                _relations is null ? null : OperatorRelations.QuoteWords(standing, _relations.Options)));
        }
        // Earliest arrival wins, then lower price; at least one offer is kept even when MaxOptions
        // is zero or negative.
        var ranked = options.OrderBy(p => p.ArrivesUtc).ThenBy(p => p.Usd).Take(Math.Max(1, lifts.MaxOptions)).ToList();
        // The player is listed as "You" after the crew.
        var names = crew.Select(c => c.Name).Concat(player ? Enumerable.Repeat("You", 1) : []).ToList();
        return (new LiftQuote(from, toIcao, nm, names, ranked,
            ranked.Count == 0 ? [$"No operator within {lifts.SearchNm:N0} nm of {from} has an aircraft free to fly {seats} there in the next {lifts.MaxWaitHours:0} hours."] : []), crew);
    }

    /// <summary>
    /// A rejected quote has no destination, zero distance and no names or offers, only the reasons.
    /// </summary>
    private static LiftQuote Empty(string from, string[] because) => new(from, "", 0, [], [], because);
}
