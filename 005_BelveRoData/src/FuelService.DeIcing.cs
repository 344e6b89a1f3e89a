/*
 * Decides whether an aircraft needs de-icing at its current airport and, if so, books the charge.
 * It finds the aircraft's last block-in, skips the charge if de-icing was already recorded since
 * then, and works out shelter and nights spent outside. It then fetches recent weather
 * observations to price the need and applies any contracted service level. The ledger entry and
 * service use are only added to the context; saving is left to the caller.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class FuelService : IFuelService
{
    public async Task ChargeDeIcingAsync(Aircraft jet, DateTime atUtc, SaveDbContext db, Guid? tripId, CancellationToken ct)
    {
        // With de-icing disabled or no weather source, no charge is ever made.
        if (_facilities is null || _facilities.DeIcing is not { Enabled: true } || _metars is null)
            return;
        var kind = jet.Type;
        if (kind is null)
            return;
        try
        {
            var icao = jet.LocationIcao;

            // Wet since the aircraft last blocked in, or from now if it never did.
            var parkedSince = await db.FlightLogs.AsNoTracking()
                .Where(f => f.AircraftId == jet.Id && f.BlockInUtc != null
                            && f.BlockInUtc <= atUtc)
                .OrderByDescending(f => f.BlockInUtc)
                .Select(f => f.BlockInUtc).FirstOrDefaultAsync(ct) ?? atUtc;

            // Any de-icing use recorded since the last block-in means this ground stay was already
            // charged.
            var calledAt = await db.FboUses.AnyAsync(
                u => u.AircraftId == jet.Id && u.Kind == FboUseKind.DeIce
                     && u.AtUtc >= parkedSince, ct);
            if (calledAt)
                return;

            var p = await AirportPointAsync(icao, ct);
            if (p is null)
                return;
            // Parked at 02:00 and charged at 08:30 gives 6.5 hours, which becomes the weather
            // window. A zero result from the never-landed case is raised to 1 hour by the clamp
            // below.
            var hours = Math.Max(0, (atUtc - parkedSince).TotalHours);

            // Heated hangared space is dry.
            var hangar = await db.HangarRentals.AsNoTracking()
                .Where(h => h.AircraftId == jet.Id && h.AirportIcao == icao
                            && (h.EndedUtc == null || h.EndedUtc >= atUtc.AddMinutes(-30)))
                .ToListAsync(ct);
            // An unsold owned FBO at this airport, or an open hangar rental tied to an FBO, counts
            // as sheltered.
            var owned = await db.OwnedFbos.AsNoTracking()
                .AnyAsync(f => f.CompanyId == jet.CompanyId && f.AirportIcao == icao && f.SoldUtc == null, ct)
                || hangar.Any(h => h.FboId != null && h.EndedUtc == null);
            var out_ = AircraftMarket.NightsOutside(parkedSince, atUtc, p.Longitude,
                hangar.Select(h => (h.StartedUtc, h.EndedUtc ?? atUtc)));

            // The weather fetch gets at most 3 seconds on top of the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            var history = await _metars.MetarsBeforeAsync(p, atUtc,
                Math.Clamp(hours, 1, 14), cts.Token);

            // When sheltered, cold-soak is zero and the overnight-outside flag is off.
            var need = DeIcing.Need(history, fromHangar: owned,
                hoursOutside: owned ? 0 : hours,
                nightOutside: out_ > 0 && !owned, _facilities.DeIcing);
            var cost = DeIcing.Cost(need, kind.Class, _facilities.DeIcing);
            if (cost <= 0)
                return;

            // Line service agreement covers scheduled de-icing.
            var dealId = jet.ParkedAtIcao == icao ? jet.ParkedFboId : null;
            // The parked FBO's deal applies only when the aircraft is parked at this same airport.
            var level = await FboDeals.ServicesLevelAsync(db, this, jet.CompanyId,
                icao, dealId, ct);
            if (level is not null)
                cost = FboContracts.Services(cost, level);
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = jet.CompanyId, OccurredUtc = atUtc,
                Category = LedgerCategory.FboCosts, Amount = -cost,
                TripId = tripId, AircraftId = jet.Id,
                Description = $"De-icing at {icao}, {jet.Registration}: {DeIcing.Text(need)}"
            });
            // This use record is what the check above finds on later calls, so the same stay is
            // never charged twice.
            db.FboUses.Add(new FboUse
            {
                CompanyId = jet.CompanyId, AircraftId = jet.Id,
                AirportIcao = icao, FboId = dealId ?? "",
                Kind = FboUseKind.DeIce, AtUtc = atUtc, Paid = cost
            });
            _logger.LogInformation("De-icing {Registration} at {Icao}: {Need}, {Cost:N0} USD",
                jet.Registration, icao, need, cost);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A timeout or other failure only logs and makes no charge; cancellation by the
            // caller's own token propagates.
            _logger.LogWarning(e, "De-icing not worked out for {Registration} at {Icao}",
                jet.Registration, jet.LocationIcao);
        }
    }
}
