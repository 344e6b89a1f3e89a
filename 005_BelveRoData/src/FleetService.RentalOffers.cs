/*
 * Builds the rental offers a company can take at its airport. It checks the feature gates, then
 * loads idle aircraft owned by other companies. It drops any the airport cannot take or whose home
 * airport is closed or unknown. Owner names, busy aircraft, open squawks and optional cabin
 * fittings are then looked up in batches, keyed by the surviving ids, before each aircraft becomes
 * a RentalOffer.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<List<RentalOffer>> RentalOffers(
        SaveDbContext db, Company company, Airport here, HashSet<string> taken, CancellationToken ct)
    {
        // gated
        if (_options.RentOutEnabled is false || _options.RentOutPlayerRenters is false ||
            await MayRentFromPlayersAsync(db, company.Id, ct) is false)
            return [];

        // Read once so the maintenance-window filter and the fly-blocker check judge the same
        // instant.
        var now = Now;

        // everything rentable right now
        var list = await db.Aircraft.IgnoreQueryFilters(["Company"])
            .AsNoTracking()
            .Include(a => a.Type)
            .Where(a => a.RentOutHourlyRate != null
                        && a.RentedOutTo == null
                        && a.CompanyId != company.Id
                        && a.DeliveryDueUtc == null
                        && a.InFlightSinceUtc == null
                        && a.Tenure != AircraftTenure.Rented
                        && (a.InMaintenanceUntilUtc == null
                            || a.InMaintenanceUntilUtc <= now))
            .ToListAsync(ct);

        // An aircraft whose location ICAO is missing from the result is removed.
        var airports = await AirportsAsync(list.Select(a => a.LocationIcao), ct);
        list.RemoveAll(a => !airports.ContainsKey(a.LocationIcao));
        if (list.Count is 0)
            return [];

        // Taken after filtering, so the later queries only cover aircraft that can still be
        // offered.
        var ids = list.Select(a => a.Id).ToList();
        var owners = list.Select(a => a.CompanyId).Distinct().ToList();

        // the offer names its owner
        var name = await db.Companies.IgnoreQueryFilters(["Company"])
            .AsNoTracking()
            .Where(c => owners.Contains(c.Id) && c.DeletedUtc == null)
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // aircraft already busy elsewhere are not offered
        var busy = await BusyAircraftAsync(db, ids, ct);

        // open squawks, so the fly blockers can be checked from the list alone
        var squawks = await OpenSquawksAsync(db, ids, ct);

        // cabins travel with the offer when cabin options are enabled
        var bk = _cabin is { Enabled: true }
            ? await db.AircraftOptions.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(o => ids.Contains(o.AircraftId))
                .ToListAsync(ct)
            : [];
        // A lookup returns an empty sequence for an aircraft with no options, so indexing it below
        // never fails.
        var goingWith = bk.ToLookup(o => o.AircraftId);

        var offers = new List<RentalOffer>();
        foreach (var a in list)
        {
            // Owners with DeletedUtc set are absent from name, so their aircraft are skipped here.
            if (!name.TryGetValue(a.CompanyId, out var rentee)
                || busy.Contains(a.Id))
                continue;
            // Fly blockers are only checked when maintenance options exist; a single blocker drops
            // the offer.
            if (_maintenance is not null
                && MaintenanceRules.FlyBlockers(a, squawks, now, _maintenance).Count > 0)
                continue;

            var band = InBand(a);
            // The asking terms and record come from the aircraft's band under the rent-out
            // options.
            var (asked, record) = RentOutRules.Terms(band, _options);

            // Cabin fittings are attached only when cabin options are enabled, otherwise null.
            offers.Add(new RentalOffer(
                a.Id, rentee, a.Type.JetCardName, a.Registration,
                a.LocationIcao, Math.Round(GeoMath.DistanceNm(here.Latitude, here.Longitude, airports[a.LocationIcao].Latitude, airports[a.LocationIcao].Longitude)),
                asked, band, record,
                false,
                true,
                a.YearBuilt, a.AirframeHours, a.ConditionPercent,
                CabinRules.Seats(a, _cabin), _cabin is { Enabled: true } ? CabinGoingWith(a, goingWith[a.Id].ToList(), _cabin) : null));
        }
        return offers;
    }
}
