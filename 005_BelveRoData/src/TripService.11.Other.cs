/*
 * Another version's move of a trip to another aircraft, moved out of TripService.Courier.cs and left out
 * of the build: a MoveToAircraftAsync over recurrences, availability designators, duty seats and
 * plan snapshots this version has not. TripService.Reissue.cs's MoveToAircraftAsync is this version's.
 */
using System.Text.Json;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BelveRo.Data;

public sealed partial class TripService
{
    /// <summary>
    /// Returns lines for the user, and warnings do not stop the move. Only a missing trip, a
    /// freelance leg, the same or no current aircraft, a missing target or an untyped target return
    /// before the change.
    /// </summary>
    public async Task<IReadOnlyList<string>> MoveToAircraftAsync(Guid tripId, Guid aircraftId,
        CancellationToken ct = default)
    {
        var found = await LoadAsync(tripId, ct);
        if (found is null) return new[] { "That trip isn't there anymore." };
        var (db, trip, leg, _) = found.Value;
        var lines = new List<string>();

        // For a recurring trip whose party exceeds the target's MaxSeats + 1, the work goes to
        // ScheduleAsync and its single line is returned. With MaxSeats 6, a party of 8 takes this
        // path, while 7 moves normally.
        if (trip.RecurrenceId is Guid recurrenceId && leg.Aircraft is { } current && current.Id != aircraftId && current.Registration is { Length: > 0 } reg
            && await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct) is { } standIn
            && standIn.Type is { } standInType && trip.CompanyId is { } companyId && trip.Pax > standInType.MaxSeats + 1)
        {
            var operator2 = await OperatorAsync(companyId, ct);
            return [await ScheduleAsync(db, current, standIn, recurrenceId, trip, standInType, companyId, operator2, ct)];
        }

        if (leg.TripType == TripType.Freelance || trip.IsFreelance)
            return new[] { $"Leg {leg.Sequence} already flies as {Availability.Designator(leg)}; change the trip as it is booked." };
        if (leg.Aircraft is null || leg.Aircraft.Id == aircraftId)
            return new[] { $"Leg {leg.Sequence} already flies as {Availability.Designator(leg)}; there's nothing else to fly it with." };
        if (await db.Aircraft.Include(a => a.Type)
                .FirstOrDefaultAsync(a => a.Id == aircraftId, ct) is not { } jet)
            return new[] { "That aircraft isn't on the books anymore." };
        if (jet.Type is not { } type)
        {
            lines.Add($"{Availability.Label(jet)} doesn't have a type yet: give it one on the Fleet page before " +
                "flying a trip with it.");
            return lines;
        }

        // Runs only when a Market delegate is set. Airports not found are built from the ICAO code
        // alone, and an empty result adds a warning that both fields are unusable.
        if (Market is not null)
        {
            var from = await AirportAsync(leg.FromIcao, ct) ?? new Airport(leg.FromIcao, "", "0.00 0.00");
            var to = await AirportAsync(leg.ToIcao, ct) ?? new Airport(leg.ToIcao, "", "0.00 0.00");
            if (!(await Market(new[] { jet }, from, to, [type], ct)).Any())
                lines.Add(
                    $"{jet.Registration}'s {type.DisplayName} can't use that runway ({leg.FromIcao} or {leg.ToIcao}): the move can only go ahead overruled.");
        }

        // A failed position check is only a warning line here, while readiness treats it as a
        // failure.
        var verdict = WhereCheck(jet, leg, Now);
        if (!verdict.Ok) lines.Add(verdict.Text);

        // Maintenance lines are gathered only for an aircraft that belongs to a company.
        var state = jet.CompanyId is { } job ? await ReadinessSoarAsync(db, jet, Now, ct) : null;
        if (state is not null)
            lines.AddRange(MaintenanceChecks(jet, state.Squawks, Now, MaintenanceOn!)
                .Where(c => !c.Ok).Select(c => c.Text));

        // Runs only when the tanks report no positive fuel and the aircraft sits at a hub. The
        // price is 0 when there is no company, and the note appears only when fuelling locally
        // carries a charge.
        if (!(jet.FuelOnBoardGal is > 0) && await HubAsync(jet.LocationIcao, ct) is { } base2)
        {
            decimal price = jet.CompanyId is { } fuelJob ? await FuelPriceAsync(db, fuelJob, base2.IcaoCode, ct) : 0m;
            if (FuelPlan.Locally(type, jet.FuelOnBoardGal, base2, price, PlanOn()).UsdCharge is > 0m)
                lines.Add(
                    $"{jet.Registration} is above {base2.IcaoCode}, its home field: fuel isn't pre-loaded, and " +
                    $"the crew (or a service truck, something that's costed into the charter) have to buy what " +
                    "it uses.");
        }

        // The first pass handles the captain (Fly) and the second the first officer (Cru). Each
        // takes the person in that seat on the target aircraft's newest in-progress leg and picks
        // the first on-duty candidate who is someone else.
        if (jet.CompanyId is { } operatorId)
        for (var dhSeat = 0; dhSeat < 2; dhSeat++)
        {
            var fly = dhSeat == 0 ? PilotDuty.Fly : PilotDuty.Cru;
            var candidates = await Flyers.OnAsync(db, operatorId, fly, PilotSeat.Left,
                CrewWhen(trip, PilotSeat.Left, Now), PilotOpt());
            // An in-progress leg has blocked out, has no start fuel recorded and is occupied; the
            // newest OFP decides when there are several.
            var inYoke = await db.TripLegs.AsNoTracking()
                .Where(l => l.AircraftId == aircraftId && l.BlockOutUtc != null && l.StartFuelGal == null && l.IsOccupied
                    && (fly == PilotDuty.Fly ? l.CaptainId : l.FirstOfficerId) != null)
                .OrderByDescending(l => l.OfpGeneratedUtc)
                .Select(l => fly == PilotDuty.Fly ? l.CaptainId : l.FirstOfficerId).FirstOrDefaultAsync(ct);
            if (inYoke is { } yoke && candidates.FirstOrDefault(p => p.Id != yoke) is { } fresh && fly == PilotDuty.Fly)
                (await LoadAsync(tripId, ct))?.Leg.CaptainId = fresh.Id;
            else if (inYoke is not null && candidates.FirstOrDefault(p => p.Id != inYoke) is { } fresh2)
                (await LoadAsync(tripId, ct))?.Leg.FirstOfficerId = fresh2.Id;
        }

        // Reloads the trip into a new context for saving. Any saved OFP details are patched with
        // the new aircraft's range, falling back to the type's maximum.
        var (mdb, _, movedLeg, _) = (await LoadAsync(tripId, ct))!.Value;
        if (movedLeg.OfpDetailsJson is { } stale) movedLeg.OfpDetailsJson = OfpDetails.Patched(stale,
            new OfpDetails(Range: jet.RangeNm ?? type.MaxRangeNm, Wow: true), Now);

        // The snapshot holds the leg and its old AircraftId. The extra step sets the new id, and
        // SingleAsync throws unless exactly one aircraft has it.
        await SaveWith(Plan, mdb, new Snapshot(leg, leg.AircraftId), $"changing the aircraft to {jet.Registration}", ct,
            extra: async store => { movedLeg.AircraftId = (await mdb.Aircraft.SingleAsync(a => a.Id == aircraftId, ct)).Id; });
        // Re-prices the courier with the new type and its fuel for the leg, charged to the
        // aircraft's company at block-out time, or now if the leg has not blocked out.
        var courier = jet.CompanyId is { } chargedTo
            ? MoveAir(await CourierAsync(db, trip, movedLeg, type, PilotsOn(trip, movedLeg, type), await jet.FuelForLegLb(movedLeg), chargedTo, movedLeg.BlockOutUtc ?? Now, ct, await ExtraPaxOpenAsync(db, movedLeg, ct)))
            : null;
        SendLeg(movedLeg.Id, $"{jet.Registration} flies this leg now");
        SendLeg(movedLeg.Id, $"{jet.Registration} now");
        if (courier is not null) lines.Add(courier);
        // Remembered client requests come last, after any courier line.
        if (jet.CompanyId is { } rememberedBy) lines.AddRange(await RememberedAsync(db, trip, jet, rememberedBy, ct));
        return lines;
    }
}
