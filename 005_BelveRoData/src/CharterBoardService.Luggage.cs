/*
 * Works out a trip's luggage profile and picks a client's lead partner company. LuggagePartyAsync
 * checks the LuggageOn switch, asks LuggageTripAsync for the trip facts, adds any extra passengers
 * and hands the result to Luggage.Party with the aircraft's seat count. LuggageTripAsync draws
 * those facts from the trip, the geo data and the client's household and profile.
 * LeadAllowanceAsync runs two queries on the given context, qualifying relations first and then
 * live companies, and keeps the first relation whose company survives.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>The trip's party under <see cref="LuggageOn"/>, with <paramref name="extraPax"/> added aboard and the aircraft's seat count; null when the switch is off or the leg has no one aboard.</summary>
    public async Task<LuggageParty?> LuggagePartyAsync(Trip job, AircraftType type, Client? client, CancellationToken ct, int extraPax = 0)
    {
        var options = LuggageOn;
        if (options != null)
        {
            var trip = await LuggageTripAsync(job, client, ct);
            if (trip == null)
            {
                return null;
            }

            LuggageTrip value;
            // Zero or negative extraPax leaves the count alone; four aboard plus two extra gives a
            // copy with Pax 6.
            if (extraPax > 0)
            {
                value = trip with { Pax = trip.Pax + extraPax };
            }
            else
            {
                value = trip;
            }

            // An aircraft type with no MaxPax passes a seat count of 0.
            return Luggage.Party(value, type.MaxPax.GetValueOrDefault(), options);
        }

        return null;
    }

    /// <summary>What the luggage party is weighed by, read from the rows; null skips it (off, ferry, freelance, no one aboard, or no legs).</summary>
    public async Task<LuggageTrip?> LuggageTripAsync(Trip job, Client? client, CancellationToken ct)
    {
        var options = LuggageOn;
        if (options == null || job.Pax <= 0 || job.IsFerry || job.IsFreelance)
        {
            return null;
        }

        var geo = await GeoAsync(ct);
        var itinerary = Itinerary.Of(job);
        if (itinerary.Count == 0)
        {
            return null;
        }

        // Each leg's haul by its two airports' countries, where the destination table knows them.
        var haul = Luggage.Longest(from leg in itinerary
            select Luggage.Haul(leg.FromIcao, geo.Usable.GetValueOrDefault(leg.FromIcao)?.Country,
                leg.ToIcao, geo.Usable.GetValueOrDefault(leg.ToIcao)?.Country, options));
        // Month, character, season months and latitude all come from the first leg's destination
        // and window start.
        var legIcao = itinerary[0].ToIcao;
        var month = itinerary[0].WindowStartUtc.Month;
        var location = geo.Characters.GetValueOrDefault(legIcao);
        var value = geo.Usable.TryGetValue(legIcao, out var present) ? present.SeasonMonths : null;
        // Latitude comes from the airport table first, then the usable entry, and is 0 when
        // neither has the code.
        var latitude = geo.Airports.TryGetValue(legIcao, out var position) ? position.Latitude : present?.Latitude ?? 0;
        var night = Luggage.NightsAway(job);
        var home = job.Type == TripType.Leisure
            ? client?.Profile.SecondHomes.FirstOrDefault(h => h.Icao == legIcao)
            : null;
        // A second home counts when it lists no months or lists the trip's month; only Leisure
        // trips look one up, matching its airport against the destination code.
        var method = home != null && (home.Months.Count == 0 || home.Months.Contains(month));
        var household = client?.Household;
        // With no household on record, no children are counted aboard.
        var number = household == null ? 0 : Luggage.ChildrenAboard(job.Type, job.Pax, household.Partner != null, household.Children.Count(ClientHousehold.AtHome));
        // Requirements are split on semicolons, trimmed and stripped of empties, then matched
        // whole and case-sensitively.
        var office = job.SoftRequirements.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new LuggageTrip(job.Id, job.Type, job.Pax, number, night, method, Luggage.SkiSeason(location, value, latitude, month, options), location?.Contains("golf") == true, client?.Profile.Interests.Contains("golf") ?? false, (job.IsContract && job.Type == TripType.Executive), MemoryExtensions.Contains(office, "Extra baggage", StringComparer.Ordinal), MemoryExtensions.Contains(office, "Pet on board", StringComparer.Ordinal), haul);
    }

    /// <summary>The luggage rules while they are on; null switches every luggage check off.</summary>
    internal LuggageOptions? LuggageOn => _luggage is { Enabled: true } o ? o : null;

    /// <summary>
    /// A leg's verdict and the limit it was judged by: the party against what the type lifts with
    /// the pilots aboard and the takeoff fuel, the fuel worked out over the leg when none is given.
    /// </summary>
    internal (LuggageVerdict Verdict, PayloadLimit? Limit) LegCheck(LuggageParty party, AircraftType type, int pilots,
        double nm, double? takeoffFuelLb, string route, LuggageOptions o)
    {
        // An unknown fuel burn counts as 0, which leaves no fuel figure for the leg.
        var burn = _economy.CostsFor(type.JetCardName)?.FuelBurnGalPerBlockHour ?? 0;
        var fuel = Luggage.LegFuelLb(nm, type, burn, o.EstimateAlternateNm, _crew?.Ai.ReserveMinutes ?? 0,
            _economy.BlockTime, _economy.Fuel);
        var limit = Luggage.Limit(type, pilots, takeoffFuelLb ?? fuel?.TripLb, fuel?.ReserveLb ?? 0, o);
        return (Luggage.Verdict(party, limit, type, o, route), limit);
    }

    /// <summary>A leg's verdict alone, as <see cref="LegCheck"/> gives it.</summary>
    internal LuggageVerdict LegVerdict(LuggageParty party, AircraftType type, int pilots, double nm,
        double? takeoffFuelLb, string route, LuggageOptions o)
        => LegCheck(party, type, pilots, nm, takeoffFuelLb, route, o).Verdict;

    /// <summary>
    /// The worst verdict over the job's legs for this type with the crew aboard; null when luggage is
    /// off or the job has no party.
    /// </summary>
    public async Task<LuggageVerdict?> LuggageAsync(Trip job, AircraftType type, Client? client, int crew, CancellationToken ct)
    {
        if (LuggageOn is not { } o || await LuggagePartyAsync(job, type, client, ct) is not { } party) return null;
        return Luggage.Worst(Itinerary.Of(job).Select(leg =>
            LegVerdict(party, type, crew, leg.DistanceNm, null, leg.FromIcao + " → " + leg.ToIcao, o)));
    }

    /// <summary>The client's most loyal active company relation at or above <paramref name="atLeast"/>, ties broken by company id, skipping deleted companies; null when there is none.</summary>
    public async Task<ValueTuple<Guid, double>?> LeadAllowanceAsync(Guid clientId, double atLeast, SaveDbContext save, CancellationToken ct)
    {
        var relations = save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.ClientId == clientId && !r.IsDormant && r.Loyalty >= atLeast)
            .OrderByDescending(r => r.Loyalty)
            .ThenBy(r => r.CompanyId);
        // The list keeps the query order, highest loyalty first and ties by ascending company id.
        var values = await relations.Select(r => new { r.CompanyId, r.Loyalty }).ToListAsync(ct);
        if (values.Count == 0)
        {
            return null;
        }

        var ids = (from r in values
            select r.CompanyId).ToList();
        // Deleted companies are dropped in a second query, so the ranking order still comes from
        // the first list.
        var table = save.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(co => ids.Contains(co.Id) && co.DeletedUtc == null)
            .Select(co => co.Id);
        var value2 = await table.ToListAsync(ct);
        HashSet<Guid> open = value2.ToHashSet();
        // The first survivor in ranked order wins; if the 0.9 company is deleted and a 0.8 one is
        // live, the 0.8 one is returned.
        var value3 = values.FirstOrDefault(r => open.Contains(r.CompanyId));
        ValueTuple<Guid, double>? result;
        // Reached when every qualifying company has been deleted.
        if (value3 == null)
        {
            result = null;
        }
        else
        {
            result = (value3.CompanyId, value3.Loyalty);
        }

        return result;
    }
}
