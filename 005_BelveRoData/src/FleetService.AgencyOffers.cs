/*
 * Builds the agency's rental offer list from one database context: it picks a search origin,
 * collects idle operator aircraft and open listings, loads airports and types for both, prices
 * each candidate, adds player offers and sorts the result. Airports and types are loaded once into
 * dictionaries so candidates are matched in memory. A candidate with an unknown airport or type,
 * or beyond the search radius, is dropped without error.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<RentalOffer>> RentalOffersAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // SingleAsync throws unless the Companies table holds exactly one row.
        var agency = await db.Companies.AsNoTracking().SingleAsync(ct);
        // A null pilot location falls back to the home base as the search origin.
        var baseIcao = agency.PilotLocationIcao ?? agency.HomeBaseIcao;
        var busy = await FleetQueries.BusyOperatorAircraftAsync(db, ct);
        // Aircraft held through sub-charters at Now join the busy set, so they are filtered out
        // with the operator's own bookings.
        busy.UnionWith(await SubcharterService.HeldAircraftAsync(db, Now, ct));
        var operators = await db.Operators.AsNoTracking().Include(o => o.Fleet).Where(o => o.FoldedUtc == null).ToListAsync(ct);
        var pairs = operators.SelectMany(o => o.Fleet.Select(a => (Operator: o, Fleet: a)))
            .Where(x => x.Fleet.RentedByCompanyId == null && !busy.Contains(x.Fleet.Id)).ToList();
        // Registrations already in the Aircraft table, compared case-insensitively; matching
        // listings are hidden and the set is passed on to player offers.
        var taken = (await db.Aircraft.AsNoTracking().Select(a => a.Registration).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A player offer is published, so anyone may take it; the agency's does
        // not show once it has been placed.
        var listings = await db.AircraftListings.AsNoTracking()
            .Where(l => l.ExpiresUtc > Now && l.RentedByCompanyId == null && l.SoldToOperatorUtc == null).ToListAsync(ct);
        var airports = await AirportsAsync(pairs.Select(x => x.Fleet.LocationIcao).Concat(listings.Select(l => l.LocationIcao)).Append(baseIcao).Distinct(), ct);
        // Without the origin airport no distance can be measured, so the whole result is empty.
        if (!airports.TryGetValue(baseIcao, out var base0)) return Array.Empty<RentalOffer>();
        // ToDictionaryAsync throws if two types share a JetCardName.
        var byName = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);

        var offers = new List<RentalOffer>();
        foreach (var (op, a) in pairs)
            if (airports.TryGetValue(a.LocationIcao, out var at) && byName.TryGetValue(a.TypeName, out var t)
                && GeoMath.DistanceNm(base0.Latitude, base0.Longitude, at.Latitude, at.Longitude) is var d && d <= _options.RentalSearchNm
                && RentalRates(t, ValueOf(t, Now.Year - _options.RentalAircraftAgeYears, _options.RentalAircraftAgeYears * _options.HoursPerYear(t.Class), _options.RentalAircraftCondition)) is { } r0)
            {
                var r = r0;
                // Any non-null RentCheaperFromUtc qualifies, but only while the books are enabled
                // with trade on; all three rates are then discounted together.
                if (a.RentCheaperFromUtc is { } from && _operatorBooks is { Enabled: true, Trade: true })
                    r = (Discount(r.hourly), Discount(r.dailyMinimum), Discount(r.deposit));
                offers.Add(new(a.Id, op.Name, a.TypeName, a.Registration, a.LocationIcao, Math.Round(d),
                               r.dailyMinimum, r.hourly, r.deposit, false, false, 0, 0, 0, null, null));
            }
        foreach (var l in listings.Where(x => !taken.Contains(x.Registration)))
            if (airports.TryGetValue(l.LocationIcao, out var at) && byName.TryGetValue(l.TypeName, out var t)
                && GeoMath.DistanceNm(base0.Latitude, base0.Longitude, at.Latitude, at.Longitude) is var d && d <= _options.RentalSearchNm
                && RentalRates(t, ValueOf(t, l.YearBuilt, l.AirframeHours, l.ConditionPercent)) is { } r)
                offers.Add(new(l.Id, l.Seller, l.TypeName, l.Registration, l.LocationIcao, Math.Round(d),
                               r.dailyMinimum, r.hourly, r.deposit, true, false, 0, 0, 0, null, null));

        offers.AddRange(await RentalOffers(db, agency, base0, taken, ct));
        // Distances were rounded when the offers were built, so offers within the same whole
        // nautical mile are ordered by hourly rate.
        return offers.OrderBy(o => o.DistanceNm).ThenBy(o => o.HourlyRate).ToList();

        // An operator renting cheaper takes RentCheaperPercent off each figure.
        decimal Discount(decimal v) => Math.Round(v * (1m - (decimal)_operatorBooks!.RentCheaperPercent / 100m), 2, MidpointRounding.AwayFromZero);
    }
}
