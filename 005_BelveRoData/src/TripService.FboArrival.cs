/*
 * Records the side effects of a settled trip or a finished flight: a missed client appointment,
 * and an arrival at an FBO. Both methods only add rows to the given SaveDbContext and never save,
 * so the caller must save afterwards. The missed-appointment path passes a series of gates, builds
 * a history line from the agenda entry, and can start a timed "Stretched" state on the loaded
 * client. The arrival path picks the active chain contract and checks for an exemption. It then
 * has FboDeals judge whether the contract was kept, prices the handling fee, and applies at most
 * one waiver before writing the FboUse and any ledger line.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // A missed client appointment is written to the client's history. The client is then marked "Stretched" for
    // the configured number of days. Nothing is posted while client life events are switched off.
    private async Task PostMissedClientEventAsync(SaveDbContext db, Trip trip, TripSettlement s, Guid companyId,
        Client? client, CancellationToken ct)
    {
        // The settings are read once into a local, so the same object supplies both the gate and
        // MissedTimingDays.
        var lives = _lifeRules;
        if (lives is not { LifeEventsOn: true }) return;

        // Nothing is written for trips without a client, for contract or freelance trips, or for
        // outcome and penalty pairs that ClientLifeEvents.Missed does not count as missed.
        if (trip.ClientId is not { } clientId || trip.IsContract || trip.IsFreelance || !ClientLifeEvents.Missed(s.Outcome, s.Penalty)) return;

        // Only the title and importance are read, untracked; a trip without an agenda entry, or an
        // id with no row, yields null.
        var entry = trip.AgendaEntryId is { } entryId
            ? await db.ClientAgendaEntries.AsNoTracking().Where(e => e.Id == entryId)
                .Select(e => new { e.Title, e.Importance }).FirstOrDefaultAsync(ct)
            : null;

        if (!ClientLifeEvents.MustGo(trip, entry?.Importance, lives.LifeEvents)) return;

        // The text falls back from a non-empty agenda title to a non-empty event name, then to the
        // destination ICAO.
        var what = entry?.Title is { Length: > 0 } t ? t
            : trip.EventName is { Length: > 0 } name ? name : $"your trip to {trip.DestinationIcao}";
        db.ClientHistories.Add(new ClientHistory
        {
            ClientId = clientId, CompanyId = companyId, Kind = ClientHistoryKind.MissedMustGo, AtUtc = Now,
            Line = ClientLifeEvents.MissedLine(what),
            Data = JsonSerializer.Serialize(new { trip = trip.Id, outcome = s.Outcome.ToString() })
        });

        // The history row is added even when client is null; only the state change needs the
        // loaded entity, and it expires MissedTimingDays after Now.
        if (client is not null)
            ClientStates.Begin(client, "Stretched", Now, _charter.Clients.Styles.States, "Stretched after a missed date",
                null, null, null, null, Now.AddDays(lives.LifeEvents.MissedTimingDays), companyId, null);
    }

    // Records an arrival at an FBO. This covers the contract exemption that applies, the handling fee due at the
    // stop, and any waiver of that fee. A waiver comes from the operator's chain contract or from its loyalty tier
    // at that FBO. A waiver also posts a ledger line.
    private async Task PostFboArrivalAsync(SaveDbContext db, Trip? trip, Aircraft jet, FlightLog log, TripLeg? leg,
        FuelQuote quote, string fboId, FacilityOptions facilities, CancellationToken ct)
    {
        var arrival = log.ArrivalIcao;
        var contract = await FboDeals.ActiveAsync(db, jet.CompanyId, ct);
        var exemption = ContractExemption.None;

        if (contract is not null)
        {
            // Keeps only the quoted FBOs that belong to the contracted chain.
            var prices = quote.Prices.Where(p => FboDeals.ChainOf(quote, p.Fbo.Id, facilities) == contract.ChainKey).ToList();

            // The exemptions are tried in order and the first match wins: diverted, event venue,
            // customs, then a trip accepted before the contract started.
            if (leg is not null && leg.ToIcao != arrival)
            {
                // The leg landed somewhere other than where it was planned to.
                exemption = ContractExemption.Diverted;
            }
            else
            {
                EventRoom? room = null;
                var hasRoom = false;
                // The room lookup needs a leg, a trip, an event-room service and a landing time;
                // otherwise the venue exemption cannot apply.
                if (leg is not null && trip is not null && _slots is not null && log.LandingUtc is { } landed)
                {
                    room = await _slots.RoomAsync(db, arrival, landed, trip.Id, ct);
                    hasRoom = room is not null;
                }

                // Venue applies only when the chain has FBOs here and none of them hosts the room.
                // The customs test uses All, which is true on an empty list, so booked customs
                // with no chain FBO also exempts.
                if (hasRoom && prices.Count > 0 && prices.All(p => p.Fbo.Id != room!.Fbos.FirstOrDefault(f => f.HeldByTrip)?.FboId))
                    exemption = ContractExemption.ServiceMissing;
                else if (leg is not null
                    && await db.LegServices.AnyAsync(x => x.LegId == leg.Id && x.Kind == LegServiceKind.Customs, ct)
                    && prices.All(c => !c.Fbo.Services.Contains("Customs")))
                    exemption = ContractExemption.ServiceMissing;
                else if (trip?.AcceptedUtc is { } accepted && contract.StartedUtc is { } started && accepted < started)
                    exemption = ContractExemption.BookedBefore;
            }
        }

        var (kept, judged) = FboDeals.Judge(contract, quote, fboId, facilities, exemption);
        // Without a leg, a kept result of true is cleared to null, while false is left as it is.
        if (leg is null && kept == true) kept = null;

        // Fees follow the aircraft class when the type is known; handling is zero while ramp fees
        // are off.
        var fees = jet.Type is { } type ? _money.FeesFor(type.Class) : _money.FeesPerStop;
        var handling = facilities.RampFees.Enabled ? RampFees.Handling(fees, facilities.RampFees) : decimal.Zero;

        // The contract waiver needs positive handling, contracts with HandlingWaived enabled, an
        // active contract, the chosen FBO in that chain, and an FBO the quote does not mark as
        // owned.
        var waived = handling > 0m && facilities.Contracts is { Enabled: true, HandlingWaived: true } && contract is not null
            && FboDeals.ChainOf(quote, fboId, facilities) == contract.ChainKey && !quote.IsOwned(fboId);

        var tier = FboLoyaltyTier.None;
        // Loyalty is looked up only when the contract did not already waive, so at most one waiver
        // applies.
        if (handling > 0m && !waived && !quote.IsOwned(fboId) && facilities.Loyalty is { Enabled: true } loyalty)
        {
            var counts = FboLoyalty.ArrivalCounts(leg is not null && log.DepartureIcao == leg.FromIcao, log.DepartureIcao, arrival);
            tier = await FboLoyaltyReads.TierWithAsync(db, jet.CompanyId, fboId, log.BlockInUtc ?? Now, counts, loyalty, ct, arrival);
        }

        var loyaltyWaives = FboLoyalty.WaivesHandling(tier);

        // Saved holds the amount only for a contract waiver; a loyalty waiver sets HandlingWaived
        // but leaves Saved at zero.
        db.FboUses.Add(new FboUse
        {
            CompanyId = jet.CompanyId,
            AircraftId = jet.Id,
            AirportIcao = arrival,
            FboId = fboId,
            ChainKey = FboDeals.ChainOf(quote, fboId, facilities),
            Kind = FboUseKind.Parked,
            AtUtc = log.BlockInUtc ?? Now,
            LegId = leg?.Id,
            ContractId = kept is null && judged == ContractExemption.None ? null : contract?.Id,
            Kept = kept,
            Exemption = judged,
            HandlingDue = handling,
            HandlingWaived = waived | loyaltyWaives,
            Saved = waived ? handling : decimal.Zero,
        });

        if (waived)
        {
            // waived implies contract is non-null, so ChainName can be read here.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = jet.CompanyId,
                OccurredUtc = log.BlockInUtc ?? Now,
                Category = LedgerCategory.Fees,
                Amount = handling,
                TripId = trip?.Id,
                FlightLogId = log.Id,
                Description = $"Handling waived at {arrival}: your {contract!.ChainName} contract",
            });
        }
        else if (loyaltyWaives)
        {
            // The ledger line for a loyalty waiver names the tier and the FBO in place of the
            // contract.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = jet.CompanyId,
                OccurredUtc = log.BlockInUtc ?? Now,
                Category = LedgerCategory.Fees,
                Amount = handling,
                TripId = trip?.Id,
                FlightLogId = log.Id,
                Description = $"Handling waived at {arrival}: {tier} at {TripService.FboName(quote, fboId)}",
            });
        }
    }
}
