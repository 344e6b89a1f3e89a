/*
 * Charges for and reports on a charter trip's operations. When the fuel aboard leaves too little
 * lift for a party's bags, it books one courier fee per journey, moves the client's loyalty and
 * returns a message. It moves a leg to another aircraft, reassigning crew and re-pricing the
 * courier. It estimates block hours. Courier entries are matched back through a marker at the end
 * of each ledger description, so repeated calls charge once. Moving keeps only the failing lines of
 * WhereCheck and MaintenanceChecks.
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

public sealed partial class TripService : ITripService
{

    /// <summary>
    /// Groups legs that share a Stop number into one journey. For example, occupied legs with
    /// Sequence 2 and 3 and Stop 7, given leg 3, yield [2, 3]; a leg with no Stop is a journey on
    /// its own.
    /// </summary>
    private static IReadOnlyList<TripLeg> Journey(Trip trip, TripLeg leg)
    {
        if (leg.Stop is not int stop) return new[] { leg };

        var legs = new List<TripLeg>();
        // Append keeps the given leg even when it is unoccupied, and DistinctBy drops it again
        // when the filter already matched it.
        legs.AddRange(trip.Legs.Where(l => l.IsOccupied && l.Stop == stop)
            .Append(leg).DistinctBy(l => l.Id).OrderBy(l => l.Sequence));
        return legs;
    }

    /// <summary>
    /// Returns the message to show when bags are left behind, or null when nothing is charged:
    /// luggage rules off, a freelance trip, an empty leg, a fee already booked for the journey, or
    /// bags that fit.
    /// </summary>
    internal async Task<string?> CourierAsync(SaveDbContext db, Trip trip, TripLeg leg, AircraftType type,
        int pilots, double? takeoffFuelLb, Guid companyId, DateTime at, CancellationToken ct, int extraPax = 0)
    {
        var o = LuggageOn;
        if (o is null || trip.IsFreelance || !leg.IsOccupied) return null;
        // Checks every leg of the journey, so a fee booked against any of them stops a second one.
        if (await CourierChargedAsync(db, trip, leg, ct)) return null;

        var journey = Journey(trip, leg);
        // A null result means the bags fit with this fuel, so no entry is written.
        var left = await BagsLeftAsync(db, trip, leg, type, pilots, takeoffFuelLb, ct, extraPax);
        if (left is null) return null;
        // The bags are sent to where the journey ends, which is the last leg's destination and not
        // necessarily this leg's.
        var to = journey[^1].ToIcao;
        var usd = Luggage.CourierUsd(left.LeftKg, o);
        var line = Luggage.CourierLine(left);
        // The amount is negative because the fee is a cost. The description must keep ending with
        // CourierMarker(leg), because CourierChargedAsync finds earlier fees by that ending.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = companyId, OccurredUtc = at,
            Category = LedgerCategory.TripServiceCost, Amount = -usd, TripId = trip.Id,
            Description = $"Courier: {line} to {to}, the {type.DisplayName} over what it lifts with the fuel {CourierMarker(leg)}"
        });
        // Loyalty moves only when the trip has a client and the configured loyalty step is not
        // zero.
        if (trip.ClientId is Guid client && o.BagsLeftLoyalty != 0)
        {
            var relation = await db.RelationAsync(client, companyId, ct);
            relation.Loyalty = ReputationRules.Move(relation.Loyalty, o.BagsLeftLoyalty, _reputation?.GainBands);
        }
        _log.LogInformation("Leg {From}->{To} of {Route}: {Line} to {To2}, {Usd} USD, {Over} kg over what the {Type} lifts with {Fuel} lb of fuel",
            leg.FromIcao, leg.ToIcao, Itinerary.Route(trip), line, to, usd, left.ShortKg, type.DisplayName, takeoffFuelLb);
            // The format +0;−0 shows the sign on either side, so a step of -2 prints as "−2" and 3
            // as "+3".
            return $"{line} to {to}: with the fuel aboard the {type.DisplayName} can't lift the party and their bags " +
            $"({Luggage.Kg(left.ShortKg)} over). {Usd.Text(usd)} at your cost, and {trip.ClientName}'s loyalty {o.BagsLeftLoyalty:+0;−0}.";
    }

    /// <summary>
    /// Runs at block-out. When the tanks hold clearly more than the plan, it re-runs the courier
    /// check with the heavier takeoff fuel and posts any resulting message.
    /// </summary>
    private async Task CourierAtStartAsync(SaveDbContext db, Trip trip, TripLeg leg,
        Aircraft jet, DateTime blockOutUtc, CancellationToken ct)
    {
        // Stops early unless luggage rules are on, the trip is an occupied non-freelance leg with
        // a company, the plan has a positive ramp fuel and the aircraft reports gallons. The type
        // is read from the database when the navigation is not loaded.
        if (LuggageOn is null || trip.IsFreelance || !leg.IsOccupied
            || trip.CompanyId is not Guid companyId
            || leg.OfpPlannedRampFuelLb is not > 0 or null || jet.FuelOnBoardGal is not double gallons
            || (jet.Type ?? await db.AircraftTypes.FirstOrDefaultAsync(t => t.Id == jet.AircraftTypeId, ct))
                is not AircraftType type) return;
        var grade = FuelGrades.For(type, _money.Fuel);
        // Converts gallons to pounds with the density of the type's fuel grade.
        var takeoffFuelLb = gallons * (double)FuelGrades.DensityLbPerGal(grade, _money.Fuel);
        var check = _money.FlightChecks;
        // The excess must beat the larger of an absolute and a percentage tolerance. With 2000 lb
        // planned, 100 lb and 10%, the limit is 200 lb: 2150 lb aboard returns here, and 2250 lb
        // goes on.
        if (takeoffFuelLb - leg.OfpPlannedRampFuelLb.Value
            <= Math.Max(check.FuelRiseToleranceLb, leg.OfpPlannedRampFuelLb.Value * check.FuelRiseTolerancePercent / 100)) return;
        var plan = OfpDetails.FromJson(leg.OfpDetailsJson)?.PlannedTakeoffFuelLb;
        // Adds the excess to the planned takeoff fuel, or to the ramp figure when no takeoff
        // figure is saved. With 1800 lb planned takeoff, 2000 ramp and 2250 aboard, this gives
        // 2050 lb.
        var takeoffLb = (plan ?? leg.OfpPlannedRampFuelLb.Value) + takeoffFuelLb - leg.OfpPlannedRampFuelLb.Value;
        var after = await CourierAsync(db, trip, leg, type, PilotsOn(trip, leg, type), takeoffLb, companyId, blockOutUtc, ct,
            await ExtraPaxOpenAsync(db, leg, ct));
        if (after is not null) _news?.Add(companyId, $"As {jet.Registration} left {leg.FromIcao} with more fuel than its plan: {after}", Now);
    }

    /// <summary>
    /// Reads descriptions from saved rows and from entries still only in the context's Local set,
    /// so a fee added earlier in the same unit of work also counts. Returns true when any of them
    /// ends with the marker of a leg in the journey.
    /// </summary>
    private static async Task<bool> CourierChargedAsync(SaveDbContext db, Trip trip, TripLeg leg, CancellationToken ct)
    {
        var markers = Journey(trip, leg).Select(CourierMarker).ToList();
        var saved = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.TripId == trip.Id && e.Category == LedgerCategory.TripServiceCost && e.Description.StartsWith("Courier:"))
            .Select(e => e.Description).ToListAsync(ct);
        saved.AddRange(db.LedgerEntries.Local.Where(e => e.TripId == trip.Id && e.Category == LedgerCategory.TripServiceCost).Select(e => e.Description));
        return saved.Any(d => markers.Any(m => d.EndsWith(m, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Uses the first eight hex digits of the leg Id, giving text such as "(leg 1a2b3c4d)".
    /// </summary>
    private static string CourierMarker(TripLeg leg) => "(leg " + leg.Id.ToString("N")[..8] + ")";

    /// <summary>
    /// Counts the extra passengers still asked for on the leg (open ExtraPassenger happenings),
    /// capped at 9.
    /// </summary>
    private static async Task<int> ExtraPaxOpenAsync(SaveDbContext db, TripLeg leg, CancellationToken ct)
    {
        var booked = await db.TripHappenings.CountAsync(h => h.LegId == leg.Id && h.Kind == HappeningKind.ExtraPassenger && h.Choice == null, ct);
        return Math.Min(booked, 9);
    }

    /// <summary>
    /// Returns null when LegPartyAsync finds no party for the leg.
    /// </summary>
    private async Task<double?> SimBriefBagsKgAsync(SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, CancellationToken ct)
        => (await LegPartyAsync(db, trip, leg, type, ct))?.BagsKg;

    /// <summary>
    /// Builds one note per routed leg whose bag verdict is one of the three over outcomes. It
    /// returns an empty list when luggage rules or the party source are missing, when there are no
    /// passengers, for a freelance trip, or when no party is found.
    /// </summary>
    internal async Task<IReadOnlyList<string>> CrewBagsNotesAsync(SaveDbContext db, Trip trip, AircraftType type,
        IEnumerable<(string From, string To, double Nm, double FuelLb, bool ByRoute)> legs, int pilots, CancellationToken ct)
    {
        if (LuggageOn is null || _boardTime is null || trip.Pax <= 0 || trip.IsFreelance) return Array.Empty<string>();
        var party = await _boardTime.LuggagePartyAsync(trip, type, await ClientOfAsync(db, trip, ct), ct);
        if (party is null) return Array.Empty<string>();
        var density = FuelGrades.DensityLbPerGal(FuelGrades.For(type, _money.Fuel), _money.Fuel);
        var notes = new List<string>();
        // Only legs marked ByRoute are judged, and any other fit value adds nothing.
        foreach (var l in legs.Where(l => l.ByRoute))
        {
            var v = _boardTime.LegVerdict(party, type, pilots, l.Nm, l.FuelLb * (double)density, l.From + " → " + l.To, LuggageOn);
            if (v.Fit is LuggageFit.Over)
                notes.Add($"Bags on {l.From} → {l.To}: {v.Line}.");
        }
        return notes;
    }

    /// <summary>
    /// Returns no lines when the memory feature is off, when there is no client, or when
    /// ClientMemories.Takes rejects the trip; otherwise it recalls the memory and renders it
    /// against this aircraft.
    /// </summary>
    private async Task<IReadOnlyList<string>> RememberedAsync(SaveDbContext db, Trip job, Aircraft jet, Guid companyId,
        CancellationToken ct)
    {
        if (_memoryRules is not { Enabled: true } || job.ClientId is not Guid client || !ClientMemories.Takes(job)) return Array.Empty<string>();
        var memory = await ClientMemoryReader.RecallAsync(db, client, companyId, job.Id, _memoryRules, ct, _lifeRules, Now, _contacts?.LateNotice);
        return memory.IsEmpty ? Array.Empty<string>() : ClientMemoryReader.Lines(memory, job.ClientName, await ClientMemoryReader.TripAsync(db, job, jet, ct), _memoryRules);
    }

    /// <summary>
    /// After a delivered trip, scores how well the client's remembered asks were met, posts the
    /// score lines and adds the score's loyalty to the request effects. For example, 2 plus 1.5
    /// gives 3.5 with reputation kept, and a null input gives the score with reputation 0.
    /// </summary>
    private async Task<RequestEffects> WithMemoryAsync(SaveDbContext db, Trip trip, TripOutcome outcome,
        RequestEffects? requests, CancellationToken ct)
    {
        if (_memoryRules is not { Enabled: true } || !ClientMemories.Delivered(outcome) || !ClientMemories.Takes(trip)
            || trip.ClientId is not Guid client || trip.CompanyId is not Guid companyId) return requests;
        var memory = await ClientMemoryReader.RecallAsync(db, client, companyId, trip.Id, _memoryRules, ct);
        // With no asks the effects pass through unchanged.
        if (memory.Asks.Count == 0) return requests;

        var score = ClientMemories.Score(trip.ClientName, memory, await ClientMemoryReader.TripAsync(db, trip, null, ct), _memoryRules);
        foreach (var line in score.Lines)
            _news?.Add(companyId, line, Now);
        // Lines are posted even when the score adds no loyalty.
        if (score.Loyalty == 0) return requests;

        _log.LogInformation("Trip {Route}: {Client}'s asks honoured, {Loyalty:+0.#;-0.#} loyalty",
            Itinerary.Route(trip), trip.ClientName, score.Loyalty);
        return new RequestEffects((requests?.Loyalty ?? 0) + score.Loyalty, requests?.Reputation ?? 0);
    }

    /// <summary>
    /// Checks in this order: a pending delivery first, then flight, then position. Only being on
    /// the ground at the leg's departure field, or flying this very leg, passes.
    /// </summary>
    private static ReadinessCheck WhereCheck(Aircraft jet, TripLeg leg, DateTime now)
    {
        if (jet.DeliveryDueUtc is DateTime due && due > now)
            return new ReadinessCheck("Where",
                $"{jet.Registration} lands at {jet.LocationIcao} {due:dd MMM HH:mm}Z from a delivery or ferry.", false, true);
        // Being airborne counts as a pass only when this leg has already blocked out.
        if (jet.InFlightSinceUtc is DateTime since)
            return leg.BlockOutUtc is null
                ? new ReadinessCheck("Where", $"{jet.Registration} is flying (since {since:HH:mm}Z): land and park it first.", false, true)
                : new ReadinessCheck("Where", $"Flying this leg since {since:HH:mm}Z.", true, false);
        return jet.LocationIcao == leg.FromIcao
            ? new ReadinessCheck("Where", "At " + leg.FromIcao + ", where the leg leaves.", true, false)
            : new ReadinessCheck("Where", $"{jet.Registration} is at {jet.LocationIcao}; this leg leaves from {leg.FromIcao}.", false, true);
    }

    /// <summary>
    /// Lists fly blockers as failures, then open every-flight squawks deferred to a future time,
    /// then inspections due soon. When none apply, one passing check is returned, and callers that
    /// keep only failures show nothing for it.
    /// </summary>
    internal static List<ReadinessCheck> MaintenanceChecks(Aircraft jet, IReadOnlyList<Squawk> squawks,
        DateTime now, MaintenanceOptions o)
    {
        var checks = MaintenanceRules.FlyBlockers(jet, squawks, now, o)
            .Select(b => new ReadinessCheck("Maintenance", b, false, true)).ToList();

        foreach (var s in squawks.Where(q => q.FixedUtc is null && q.Severity == SquawkSeverity.Deferrable
            && q.DeferUntilUtc is { } d && d > now))
            checks.Add(new ReadinessCheck("Deferred",
                $"\"{s.Title}\" is deferred until {s.DeferUntilUtc:ddd dd MMM HH:mm}Z, when it grounds {jet.Registration}. " +
                $"Repair it on the Maintenance page.", false, false));

        foreach (var status in MaintenanceRules.Inspections(jet, now, o).Where(s => s.IsDueSoon))
            checks.Add(new ReadinessCheck("Maintenance", $"The {MaintenanceRules.Name(status.Kind)} is due " +
                $"{(status.ByDate && status.DueUtc is { } due ? $"by {due:MMM d}" : $"in {Math.Max(0, status.HoursLeft):N1} flight hours")}: " +
                $"book it on the Maintenance page before it grounds {jet.Registration}.", false, false));

        if (checks.Count == 0)
            checks.Add(new ReadinessCheck("Maintenance", "Nothing grounds it: no open squawk, and no inspection due.", true, false));
        return checks;
    }

    /// <summary>
    /// Runs the general crew-line check under the "First officer" label.
    /// </summary>
    private Task<ReadinessCheck> FirstOfficerCheckAsync(CrewMember fo, string atIcao, DateTime now, CancellationToken ct)
        => CrewReadinessAsync(fo, atIcao, now, "First officer", ct);

    /// <summary>
    /// Prefers the OFP's planned block minutes converted to hours. Otherwise it estimates from
    /// distance and cruise speed, and returns null when neither speed nor distance is known.
    /// </summary>
    internal async Task<double?> LegFlightHoursAsync(TripLeg leg, AircraftType type, CancellationToken ct)
    {
        if (leg.OfpPlannedBlockMinutes is > 0)
            return leg.OfpPlannedBlockMinutes.Value / 60;

        // Uses the maximum cruise speed, falling back to the jet-card cruise speed, and treats a
        // missing speed as 0.
        var cruise = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
        if (cruise <= 0 || await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct) is not { } nm)
            return null;
        return CharterPricing.EstimateBlockHours(nm, cruise, _money.BlockTime);
    }
}
