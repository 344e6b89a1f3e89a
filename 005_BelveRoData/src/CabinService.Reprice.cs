/*
 * Recomputes the company cost and client price of every cabin-service row on a booking's legs that
 * are not cancelled, and writes the results back onto the rows. Legs are walked in stop order, and
 * each leg is paired with the plan at index stop minus one; for example, stop 2 uses the second
 * plan. Owned FBOs that have not been sold are loaded once and reused for every leg. A leg with no
 * rows, or with no matching plan, is skipped.
 */
using System.Dynamic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Finance;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <inheritdoc/>
    private async Task RebuildAsync(Booking b, SaveDbContext db, CancellationToken ct)
    {
        var trip = b.Trip;
        var a = await AircraftOfAsync(db, trip, ct);
        var owned = await db.OwnedFbos.AsNoTracking().Where(f => f.SoldUtc == null).ToListAsync(ct);

        foreach (var leg in trip.Legs.Where(l => l.Status != LegStatus.Voided).OrderBy(l => l.Stop))
        {
            var rows = b.Rows.Where(r => r.LegId == leg.Id).ToList();
            if (rows.Count == 0) continue;
            if (b.Plans.ElementAtOrDefault(leg.Stop.Value - 1) is not { } leg1) continue;
            var departurePlace = b.Places.GetValueOrDefault(leg1.FromIcao);
            var arrivalPlace = b.Places.GetValueOrDefault(leg1.ToIcao);

            // Catering: priced off the list at the departure.
            if (rows.FirstOrDefault(r => r.Kind == LegServiceKind.Catering) is { } catering)
            {
                var list = CateringList(catering.Catering.GetValueOrDefault(),
                    catering.Champagne && ChampagnePaysAt(leg, trip, b.Rows),
                    trip, departurePlace);
                // Ownership here means an owned FBO at the catering row's airport.
                var ownDeparture = owned.Any(f => f.AirportIcao == catering.AirportIcao);
                decimal cost = CabinRules.CompanyCost(list, ownDeparture, options);
                // A contract level is looked up only when the departure is not owned and the trip
                // has a company; no FBO id is passed.
                FboContractLevel? contracted = !ownDeparture && trip.CompanyId is { } ccompany
                    ? await FboDeals.ServicesLevelAsync(db, fuel, ccompany, catering.AirportIcao, null, ct)
                    : null;
                if (contracted is not null) cost = FboContracts.Services(cost, contracted);
                catering.Cost = cost;
                // A service on the house still keeps its full company cost.
                catering.ClientPays = catering.OnTheHouse ? 0 : CabinRules.ClientPays(list, options);
            }

            var generators = rows.Where(r => r.Kind != LegServiceKind.Catering).ToList();
            // Once catering is priced, a leg with no generators has nothing more to price.
            if (generators.Count == 0) continue;

            bool hasGenerators = generators.Any(r => r.Kind == LegServiceKind.Customs);
            // The arrival FBO is resolved and stored on the leg first, because both the ownership
            // check and the contract lookup depend on it.
            leg.ArrivalFboId = await ArrivalFboAsync(leg.ArrivalFboId, arrivalPlace, hasGenerators, owned, ct);
            var fboId = leg.ArrivalFboId;
            bool ownArrival = fboId is not null && owned.Any(f => f.FboId == fboId);
            FboContractLevel? arrivalContracted = !ownArrival && trip.CompanyId is { } dcompany
                ? await FboDeals.ServicesLevelAsync(db, fuel, dcompany, leg1.ToIcao, leg.ArrivalFboId, ct)
                : null;

            foreach (var row in generators)
            {
                // A row at the leg's departure airport is priced off the departure place and gets
                // no arrival discount.
                bool hasCustoms = row.Kind == LegServiceKind.Car
                    && row.AirportIcao == leg1.FromIcao && row.AirportIcao != leg1.ToIcao;
                var list = row.Kind == LegServiceKind.Car
                    ? CarList(trip, hasCustoms ? departurePlace : arrivalPlace)
                    : CustomsList(a);
                decimal cost = CabinRules.CompanyCost(list, ownArrival && !hasCustoms, options);
                // The contract discount applies only to rows priced at the arrival.
                if (!hasCustoms && arrivalContracted is not null) cost = FboContracts.Services(cost, arrivalContracted);
                row.Cost = cost;
                row.ClientPays = row.OnTheHouse ? 0 : CabinRules.ClientPays(list, options);
            }
        }
    }
}
