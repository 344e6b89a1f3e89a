/*
 * Settles the ends of aircraft rentals and gates renting from other players. When an NPC day ends,
 * NpcDayEnded books that day's hours and wear onto the owner's plane. When a player rental ends,
 * HandBack charges the renter for fuel, damage and squawks and credits the owner. WriteBack
 * carries the copy's numbers back onto the owned plane, and ClearRentedOut always runs last so
 * the plane no longer reads as lent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    // It opens after enough delivered trips.
    private async Task<bool> MayRentFromPlayersAsync(SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        // A zero or negative trip threshold means the gate is off, so the database is not read.
        if (_options.RentFromPlayersAfterTrips <= 0) return true;
        // This counts legs, not trips, so one completed three-leg trip adds three towards the
        // threshold.
        return await db.TripLegs.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Trips.IgnoreQueryFilters().AsNoTracking(), l => l.TripId, t => t.Id, (l, t) => t)
            .CountAsync(t => t.CompanyId == companyId && t.Status == TripStatus.Completed
                && !t.IsFreelance, ct) >= _options.RentFromPlayersAfterTrips;
    }

    /// <summary>
    /// Uses the singular wording when the threshold is exactly one.
    /// </summary>
    private string RentFromPlayersClosed() => _options.RentFromPlayersAfterTrips == 1
        ? "Renting other players' aircraft opens after your first delivered trip."
        : $"Renting other players' aircraft opens after {_options.RentFromPlayersAfterTrips} delivered trips.";

    // What of the cabin goes with the plane, as the tail cabin has it.
    private static List<string> CabinGoingWith(Aircraft a, List<AircraftOption> fitted, Core.Cabin.CabinOptions o)
    {
        // The tail cabin decides what actually travels with the plane, and the fitted list is only
        // a fallback for Wi-Fi.
        var tail = Core.Cabin.CabinRules.Tail(a, fitted, o);
        var going = new List<string>();
        // A Wi-Fi item that is fitted but missing from the tail cabin is still listed, marked with
        // its plan paused.
        if (tail.Wifi is { } w) going.Add(Core.Cabin.CabinRules.Name(w));
        else if (fitted.FirstOrDefault(x => Core.Cabin.CabinRules.IsWifi(x.Item)) is { } wifi)
            going.Add(Core.Cabin.CabinRules.Name(wifi.Item) + ", its plan paused: no Wi-Fi");
        if (tail.Galley) going.Add(Core.Cabin.CabinRules.Name(Core.Cabin.CabinItem.Galley));
        // Seats are listed only on an executive layout that has a seat count.
        if (a.ExecutiveLayout && tail.Seats is { } n)
            going.Add($"{Core.Cabin.CabinRules.Name(Core.Cabin.CabinItem.ExecutiveLayout)}: {n} seats");
        return going;
    }

    private static async Task<HashSet<Guid>> BusyAircraftAsync(SaveDbContext db, List<Guid> ids, CancellationToken ct)
    {
        // Removing the named "Company" filter lets these queries see planes of every company, not
        // just the current one.
        var rented = await db.AircraftRentals.IgnoreQueryFilters(["Company"])
            .Where(r => r.OwnerAircraftId != null && ids.Contains(r.OwnerAircraftId.Value)
                && r.EndedUtc == null)
            .Select(r => r.OwnerAircraftId!.Value).ToListAsync(ct);
        // Legs are joined to booked or under-way, non-freelance trips, so a plane held by such a
        // trip counts as busy.
        var onTrips = await db.TripLegs.IgnoreQueryFilters(["Company"])
            .Where(l => l.AircraftId != null && ids.Contains(l.AircraftId.Value))
            .Join(db.Trips.IgnoreQueryFilters(["Company"]).Where(t => (t.Status == TripStatus.Booked
                    || t.Status == TripStatus.Accepted) && !t.IsFreelance),
                l => l.TripId, t => t.Id, (l, _) => l.AircraftId!.Value).ToListAsync(ct);
        // Freelance jobs hold the plane they booked.
        var freelance = await db.Trips.IgnoreQueryFilters(["Company"])
            .Where(t => t.Status == TripStatus.Booked && t.BookedAircraftId != null
                && ids.Contains(t.BookedAircraftId.Value))
            .Select(t => t.BookedAircraftId!.Value).ToListAsync(ct);
        // The set removes duplicates, so a plane found by two of the three queries appears once.
        var busy = new HashSet<Guid>();
        foreach (var id in rented) busy.Add(id);
        foreach (var id in onTrips) busy.Add(id);
        foreach (var id in freelance) busy.Add(id);
        return busy;
    }

    // Open squawks on the given planes, read-only.
    private static Task<List<Squawk>> OpenSquawksAsync(SaveDbContext db, List<Guid> ids,
        CancellationToken ct) => db.Squawks.IgnoreQueryFilters(["Company"]).AsNoTracking()
        .Where(s => ids.Contains(s.AircraftId) && s.FixedUtc == null).ToListAsync(ct);

    // The owner's plane takes back what the renter's copy did to it. Fuel short of what it left with, damage
    // beyond normal use and squawks raised on the lease are charged to the renter and credited to the owner.
    private void HandBack(SaveDbContext db, Company renter, AircraftRental rental, Aircraft copy,
        Aircraft owned, List<Squawk> defects, List<Squawk> repaired, DateTime when,
        (decimal Fee, double Leg, double Hours)? ferry, decimal cover)
    {
        var owner = owned.CompanyId;
        // Hours flown come from the copy's airframe minus the owner's, rounded to 0.1 and never
        // negative; for example, 1234.56 minus 1230.0 gives 4.6.
        var hours = Math.Max(0d, Math.Round(copy.AirframeHours - owned.AirframeHours, 1));
        decimal from = 0m;
        // The renter is charged in full; the owner is paid what the renter's cover still reaches.
        void Charge(decimal amount, string text) => db.LedgerEntries.Add(new LedgerEntry
            { CompanyId = renter.Id, OccurredUtc = when, Category = LedgerCategory.AircraftRental, Amount = -amount, AircraftId = copy.Id, Description = text });
        decimal Pay(decimal amount, string text)
        {
            var paid = amount > 0m ? Math.Min(amount, Math.Max(0m, cover)) : amount;
            cover -= paid;
            if (paid != 0m) db.LedgerEntries.Add(new LedgerEntry
                { CompanyId = owner, OccurredUtc = when, Category = LedgerCategory.RentalIncome, Amount = paid, AircraftId = owned.Id, Description = text });
            return paid;
        }
        // The charge needs both fuel levels known and at least one gallon missing; for example,
        // 100 out and 57.4 back rounds to 43 gallons, priced and rounded to whole dollars.
        if (owned.FuelOnBoardGal is { } got && copy.FuelOnBoardGal is { } back && got - back >= 1)
        {
            var litres = Math.Round(got - back);
            var refund = Math.Round((decimal)litres * _economy.Fuel.PricePerUsGallon,
                0, MidpointRounding.AwayFromZero);
            // Charge bills the renter, and the amount Pay returns is added to what the owner earns
            // on this rental.
            if (refund > 0m) { Charge(refund, string.Create(Inv, $"Fuel not put back: {owned.Registration}, {litres:N0} gal")); from += Pay(refund, string.Create(Inv, $"Fuel not put back by {renter.Name}: {owned.Registration}, {litres:N0} gal")); }
        }
        // Damage is billed only when the rental recorded damage points and the plane has a type to
        // value it by.
        if (rental.DamagePoints > 0d && owned.Type is { } type)
        {
            var charge = RentOutRules.DamageCharge(ValueOf(type, owned.YearBuilt, copy.AirframeHours,
                Math.Min(100, copy.ConditionPercent + rental.DamagePoints)), rental.DamagePoints, _options);
            if (charge > 0m) { Charge(charge, string.Create(Inv, $"Damage to {owned.Registration}: {rental.DamagePoints:0.##} condition points beyond normal use")); from += Pay(charge, string.Create(Inv, $"Damage paid by {renter.Name}: {owned.Registration}, {rental.DamagePoints:0.##} condition points")); }
        }
        if (_maintenance?.Squawks is { Enabled: true } && owned.Type is { } kind)
        {
            // With no cost card for the type the rate is zero, so each squawk is costed at a zero
            // rate.
            var rate = _economy.CostsFor(kind.JetCardName)?.NonFuelVariableCostPerBlockHour ?? 0m;
            // Squawks raised on the lease are the renter's to pay, and the owner's to fix.
            var caused = defects.Where(s => s.RaisedUtc >= rental.StartedUtc).ToList();
            // Only squawks raised at or after the rental start count against the renter.
            var owed = caused.Sum(s => PriceSquawk(s, rate, kind));
            if (owed > 0m)
            {
                Charge(owed, string.Create(Inv, $"Squawks your flying caused on {owned.Registration} ({caused.Count}), for its owner to fix"));
                from += Pay(owed, string.Create(Inv, $"Squawks paid by {renter.Name}: {owned.Registration} ({caused.Count})"));
            }
            // Older wear the renter fixed is paid back by the owner.
            var fixedCost = repaired.Where(s => s.RaisedUtc < rental.StartedUtc).Sum(s => s.RepairPaidUsd ?? 0m);
            if (fixedCost > 0m)
            {
                // The negative charge credits the renter, and the negative Pay takes the same sum
                // off the owner's earnings.
                Charge(-fixedCost, string.Create(Inv, $"Wear squawks fixed on {owned.Registration}, paid back by its owner"));
                from += Pay(-fixedCost, string.Create(Inv, $"Wear squawks {renter.Name} fixed on {owned.Registration}"));
            }
        }
        // The renter's defects move to the owner's plane; those raised on the lease lose their flight log.
        foreach (var s in defects) { s.CompanyId = owner; s.AircraftId = owned.Id;
            if (s.RaisedUtc >= rental.StartedUtc) s.FlightLogId = null; }
        // A ferried plane goes home; otherwise it stays where the renter left it.
        WriteBack(owned, copy, ferry == null ? copy.LocationIcao : rental.HomeIcao, when);
        if (ferry is (_, var leg, var h))
        {
            var arrived = when.AddHours(leg);
            // Drops the sub-second part, so 10:00:05.7 becomes 10:00:05.
            arrived = arrived.AddTicks(-(arrived.Ticks % TimeSpan.TicksPerSecond));
            // The ferry leg's hours go on the airframe after WriteBack has taken the larger hour
            // count, and a leg with any hours adds one cycle.
            owned.AirframeHours = Math.Round(owned.AirframeHours + h, 1);
            if (h > 0) owned.Cycles++;
            owned.DeliveryDueUtc = arrived;
            owned.WearCheckedUtc = arrived;
            // Fuel after the ferry is unknown, so it is cleared rather than left at the copy's
            // level.
            owned.FuelOnBoardGal = null;
        }
        // The rental's paid total and the plane's lifetime rental earnings both grow by the
        // handback total, refunds included.
        rental.Paid = rental.Paid + from;
        owned.RentalEarned = owned.RentalEarned + from;
        ClearRentedOut(owned);

        var damage = rental.DamagePoints > 0
            ? string.Create(Inv, $"; {rental.DamagePoints:0.##} condition points of damage paid for") : "";
        // Without a news sink the settlement still stands, and only the message is skipped.
        if (_news is null) return;
        _news.Add(owner, string.Create(Inv,
            $"{owned.Registration} is back from {renter.Name}{(ferry == null ? " at " + owned.LocationIcao : ", on its way to " + owned.LocationIcao)}: {hours:0.0} h flown, {Core.Economy.Usd.Text(rental.Paid)} earned{damage}."),
            when);
    }

    // What the plane carries forward: the numbers, and where it is now.
    private static void WriteBack(Aircraft owned, Aircraft copy, string at, DateTime when)
    {
        owned.FlightsSinceClean = copy.FlightsSinceClean;
        // Hours and cycles only ever move forward, while condition and flights since cleaning take
        // the copy's values as they are.
        owned.AirframeHours = Math.Max(owned.AirframeHours, copy.AirframeHours);
        owned.Cycles = Math.Max(owned.Cycles, copy.Cycles);
        owned.ConditionPercent = copy.ConditionPercent;
        owned.LocationIcao = at;
        // If the copy reports no fuel, the owner's last known fuel is kept.
        owned.FuelOnBoardGal = copy.FuelOnBoardGal ?? owned.FuelOnBoardGal;
        owned.WearCheckedUtc = when;
    }

    private static void ClearRentedOut(Aircraft owned)
    { owned.RentedOutTo = null; owned.RentedOutSinceUtc = null; owned.RentedOutUntilUtc = null; owned.RentedOutHours = 0; }

    // A day of NPC use: its hours and the cycles they bring go on the airframe, and the wear comes off its condition.
    private void NpcDayEnded(Company company, Aircraft a, DateTime now)
    {
        // The hours and the renter's name are read here, before ClearRentedOut wipes them at the
        // end.
        var hours = a.RentedOutHours;
        var cycles = RentOutRules.NpcCycles(hours, _options);
        // Airframe hours are rounded to two places, and condition is rounded to three places with
        // a floor of zero.
        a.AirframeHours = Math.Round(a.AirframeHours + hours, 2);
        a.Cycles += cycles;
        a.ConditionPercent = Math.Max(0, Math.Round(a.ConditionPercent - RentOutRules.NpcWear(hours, cycles, _options), 3));
        _news?.Add(company.Id, string.Create(Inv,
            $"{a.Registration} is back from {a.RentedOutTo} at {a.LocationIcao}: {hours:0.0} h flown."), now);
        _logger.LogInformation("{Registration} is back from {Renter}: {Hours:0.0} h, {Cycles} cycles",
            a.Registration, a.RentedOutTo, hours, cycles);
        ClearRentedOut(a);
        a.WearCheckedUtc = now;
    }
}
