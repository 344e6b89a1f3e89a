/*
 * Rents aircraft into the company's fleet, hands rentals back, closes leases and manages the
 * company's own aircraft offered for hire. Each public method runs inside the scope from
 * _game.EnterAsync, opens its own context, checks its inputs and saves once at the end. Problems
 * come back as a list of messages, and an empty list means success. EndLease and Remove only stage
 * changes on the caller's context, so the caller must save. Hire rates are held inside a band
 * around the game's own rate for the aircraft.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// Looks up the offer by id, checks that the cash covers the deposit, and builds a rented
    /// Aircraft and its AircraftRental. It fills in the details for the offer's source, which is a
    /// listing, a player or an operator, and records the deposit as a charge. All of these changes
    /// are saved together.
    /// </summary>
    public async Task<IReadOnlyList<string>> RentAsync(Guid operatorAircraftId, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
        var offers = await RentalOffersAsync(ct);
        var offer = offers.FirstOrDefault(o => o.OperatorAircraftId == operatorAircraftId);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        if (offer is null)
        {
            // A player's aircraft on offer that isn't in the list: renting from
            // players may be closed to this company.
            var own = await db.Aircraft.IgnoreQueryFilters(["Company"])
                .AnyAsync(a => a.Id == operatorAircraftId && a.RentOutHourlyRate != null, ct);
            // The "closed" message is chosen only when the id matches an aircraft that is on offer
            // and this company may not rent from players. Any other missing offer gets the generic
            // reply.
            return new[] { own && !await MayRentFromPlayersAsync(db, company.Id, ct) ? RentFromPlayersClosed() : "That aircraft isn't available to rent any more." };
        }

        // The deposit goes up front.
        var cash = (await CashAndCreditAsync(db, ct)).Cash;
        // Only cash counts here, not credit: with a 5,000 deposit and 4,000 cash, the rental is
        // refused.
        if (cash < offer.Deposit)
            return new[] { $"Renting needs the deposit up front: {Usd.Text(offer.Deposit)}; you have {Usd.Text(cash)}." };

        var type = await db.AircraftTypes.SingleAsync(t => t.JetCardName == offer.TypeName, ct);
        var now = Now;
        // These age and wear figures are defaults. For example, an age of 5 years at 400 hours a
        // year gives 2,000 airframe hours. A listing rental replaces them below.
        var aircraft = new Aircraft
        {
            CompanyId = company.Id,
            AircraftTypeId = type.Id,
            Registration = offer.Registration,
            LocationIcao = offer.LocationIcao,
            // Some years in use, and worn like an aircraft of that age.
            YearBuilt = now.Year - _options.RentalAircraftAgeYears,
            AirframeHours = _options.RentalAircraftAgeYears * _options.HoursPerYear(type.Class),
            ConditionPercent = _options.RentalAircraftCondition,
            Tenure = AircraftTenure.Rented,
            WearCheckedUtc = now,
        };

        var rental = new AircraftRental
        {
            CompanyId = company.Id,
            AircraftId = aircraft.Id,
            OperatorName = offer.OperatorName,
            HomeIcao = offer.LocationIcao,
            DailyRate = offer.DailyRate,
            HourlyRate = offer.HourlyRate,
            Deposit = offer.Deposit,
            StartedUtc = now,
            PaidThroughUtc = now,
        };
        // A listing carries its own age, hours, cycles and condition, so those replace the
        // defaults. The listing is marked as rented by this company so it can't be offered again.
        if (offer.IsListing)
        {
            var listing = await db.AircraftListings.SingleAsync(l => l.Id == offer.OperatorAircraftId, ct);
            aircraft.YearBuilt = listing.YearBuilt;
            aircraft.AirframeHours = listing.AirframeHours;
            aircraft.Cycles = listing.Cycles;
            aircraft.ConditionPercent = listing.ConditionPercent;
            listing.RentedByCompanyId = company.Id;
            rental.ListingId = listing.Id;
        }
        else if (offer.IsPlayer)
        {
            await RentFromPlayerAsync(db, company, offer, aircraft, rental, now, ct);
        }
        else
        {
            // For an operator's aircraft, the rental is linked to the operator and its aircraft.
            // The home airport becomes the operator's base rather than the offer's location. The
            // owner is read without tracking because it is never changed.
            var op = await db.OperatorAircraft.SingleAsync(a => a.Id == offer.OperatorAircraftId, ct);
            var source = op;
            var owner = await db.Operators.AsNoTracking().SingleAsync(o => o.Id == source.OperatorId, ct);
            source.RentedByCompanyId = company.Id;
            rental.OperatorId = owner.Id;
            rental.OperatorAircraftId = source.Id;
            rental.HomeIcao = owner.HomeIcao;
        }
        SetMaintenanceHistory(aircraft, false, now);
        db.Aircraft.Add(aircraft);
        db.AircraftRentals.Add(rental);
        // The negative amount takes the deposit out of cash at the moment of renting.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Category = LedgerCategory.LeaseDeposit,
            Amount = -offer.Deposit,
            Description = $"Rental deposit: {type.DisplayName} {offer.Registration} from {offer.OperatorName}",
        });
        // The new aircraft is only added, not yet saved, so the query sees just the saved fleet.
        // The rental becomes the active aircraft only when no aircraft is active and the saved
        // fleet is empty.
        if (company.ActiveAircraftId is null
            && !await db.Aircraft.AnyAsync(ct))
            company.ActiveAircraftId = aircraft.Id;
        // One save commits the aircraft, the rental, the ledger entry and the mark on the source
        // together. If it fails, none of them is stored.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Rented {Registration} ({Type}) from {Operator} at {Hourly:N0} a flight hour, at least {Minimum:N0} a day",
            offer.Registration, offer.TypeName, offer.OperatorName, offer.HourlyRate, offer.DailyRate);
        return [];
        }
    }

    /// <summary>
    /// Hands a rented aircraft back, unless it's out on a trip.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReturnRentalAsync(
        SaveDbContext db, Aircraft a, CancellationToken ct)
    {
        // The trip check comes first, so an aircraft that is flying is never handed back, even if
        // its rental is open.
        if ((await AircraftOnTripsAsync(db, ct)).Contains(a.Id))
            return ["It's on a trip."];
        // Only an open rental, with no end time, qualifies. SingleOrDefault throws if the aircraft
        // has more than one open rental.
        var rental = await db.AircraftRentals.SingleOrDefaultAsync(r => r.AircraftId == a.Id && r.EndedUtc == null, ct);
        if (rental is null)
            return ["That isn't a rented aircraft."];

        var company = await db.Companies.SingleAsync(ct);
        await EndRentalAsync(db, company, a, rental, Now, false, ct);
        await db.SaveChangesAsync(ct);
        return [];
    }

    /// <summary>
    /// How long the type can stay up, in hours: its fuel over its burn where
    /// both are known, else its range over its cruise speed.
    /// </summary>
    private double? Endurance(AircraftType type)
    {
        // Fuel over burn is preferred: 500 gal at 100 gal per block hour gives 5 h. Otherwise
        // range over cruise is used: 1,500 nm at 300 kt also gives 5 h. The type's own range and
        // cruise take precedence over the JetCard values.
        if (type is null)
            return null;
        if (type.FuelCapacityUsGal is { } fuel && fuel > 0d)
        {
            var costs = _economy.CostsFor(type.JetCardName);
            if (costs is not null && costs.FuelBurnGalPerBlockHour > 0d)
                return fuel / costs.FuelBurnGalPerBlockHour;
        }
        if ((type.RangeNm ?? type.JetCardRangeNm) is { } range && range > 0d
            && (type.MaxCruiseKtas ?? type.JetCardCruiseKtas) is { } cruise && cruise > 0d)
            return range / cruise;
        return null;
    }

    /// <summary>
    /// What the renter can cover: their cash, the deposit held, and the
    /// entries not yet saved.
    /// </summary>
    internal static async Task<decimal> RenterCoverAsync(SaveDbContext db, Guid renterId, AircraftRental r, CancellationToken ct)
    {
        // Entries added but not yet saved count too, so charges staged earlier in the same unit of
        // work reduce the cover. For example, 1,000 cash plus a 500 deposit plus -2,000 pending
        // gives -500, which is floored at 0.
        var cash = await LedgerQueries.CashOfAsync(db, renterId, ct);
        var pending = db.ChangeTracker.Entries<LedgerEntry>()
            .Where(e => e.State == EntityState.Added && e.Entity.CompanyId == renterId)
            .Sum(e => e.Entity.Amount);
        return Math.Max(0m, cash + r.Deposit + pending);
    }

    private static string DayLine(int day, string registration)
        => $"Rental day {day}: {registration},";

    /// <summary>
    /// Closes a lease: excess wear is charged, the deposit comes back, and the
    /// aircraft leaves the fleet.
    /// </summary>
    internal static void EndLease(SaveDbContext db, Company company, Loan lease, Aircraft a, DateTime when, FleetOptions options)
    {
        // Years are fractional on a 365.25-day year, so 730.5 days gives 2.0. When no starting
        // condition was recorded, the current condition stands in for it, so the start and end
        // conditions are equal.
        var years = (when - lease.StartedUtc).TotalDays / 365.25;
        var wear = AircraftMarket.LeaseWearCharge(lease.Principal,
            lease.ConditionAtStart ?? a.ConditionPercent, a.ConditionPercent, years, options);
        if (wear > 0m)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = when,
                Category = LedgerCategory.LeaseCharge,
                Amount = -wear,
                Description = "Excess wear on return: " + a.Registration,
            });
        // The refund is a positive entry that offsets the deposit taken when the lease began.
        if (lease.Deposit > 0m)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = when,
                Category = LedgerCategory.LeaseDeposit,
                Amount = lease.Deposit,
                Description = "Lease deposit refunded: " + a.Registration,
            });
        // The loan is closed before the aircraft is removed. Nothing here is saved, so the caller
        // must call SaveChangesAsync.
        lease.Status = LoanStatus.PaidOff;
        lease.ClosedUtc = when;
        Remove(db, company, a, when);
    }

    /// <summary>
    /// The aircraft is deleted softly by stamping DeletedUtc, not by removing the row. The active
    /// aircraft pointer and crew queues are cleared first so nothing still points at it.
    /// </summary>
    internal static void Remove(SaveDbContext db, Company company, Aircraft a, DateTime nowUtc)
    {
        if (company.ActiveAircraftId == a.Id)
            company.ActiveAircraftId = null;
        CrewQueues.ClearAircraft(db, a.Id);
        a.DeletedUtc = nowUtc;
    }

    /// <summary>
    /// Returns null when the aircraft isn't rented out. With a return time set, the message gives
    /// that time in UTC; without one, the hire is open-ended.
    /// </summary>
    public static string? RentedOutProblem(Aircraft a)
    {
        if (a.RentedOutTo is not { } renter)
            return null;
        return a.RentedOutUntilUtc is { } until
            ? $"{a.Registration} is rented out to {renter} for the day: it's back by {until:HH:mm}Z."
            : a.Registration + " is rented out to " + renter + ": it's theirs until it's back.";
    }

    /// <summary>
    /// The game's hourly rate is the first item of the pair from RentalRates, priced from the
    /// aircraft's value. It is null when the aircraft has no loaded type or the type can't be
    /// priced.
    /// </summary>
    private decimal? GameRate(Aircraft a)
    {
        if (a.Type is not { } type)
            return null;
        return RentalRates(type, this.ValueOf(a))?.Item1;
    }

    /// <summary>The asked hourly rate, kept within the band around the game's rate.</summary>
    private decimal InBand(Aircraft a)
    {
        // The caller must ensure a rate is set, since Value throws on null. With no game rate, the
        // asked rate passes unclamped. With a band of 900 to 1,100, an ask of 1,200 becomes 1,100.
        var asked = a.RentOutHourlyRate!.Value;
        if (GameRate(a) is not { } game)
            return asked;
        var (low, high) = RentOutRules.RateBand(game, _options);
        return Math.Clamp(asked, low, high);
    }

    private string? CantOffer(Aircraft a, decimal? gameRate)
    {
        // The checks run in order and the first failure wins. A null result means the aircraft may
        // be offered.
        if (!_options.RentOutEnabled)
            return "Renting aircraft out isn't open yet.";
        if (a.Tenure == AircraftTenure.Rented)
            return "A rented aircraft isn't yours to rent out.";
        if (a.Tenure == AircraftTenure.Managed)
            return "It's its owner's aircraft: the company can't rent it out.";
        if (!RentOutRules.CanOffer(a.Tenure, _options))
            return a.Tenure == AircraftTenure.Leased
                ? "A leased aircraft is the lessor's: it can't be rented out."
                : $"An aircraft held on a {a.Tenure} basis can't be rented out.";
        return gameRate is null ? "The game can't price this type, so it can't be rented out." : null;
    }

    public async Task<IReadOnlyList<string>> OfferForRentAsync(Guid aircraftId, decimal hourlyRate, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.Include(x => x.Type).SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a?.Type is null)
            return ["That aircraft isn't in the fleet."];

        var game = GameRate(a);
        if (CantOffer(a, game) is { } why)
            return [why];

        // The game rate has a value here because CantOffer rejects a null game rate.
        var (low, high) = RentOutRules.RateBand(game!.Value, _options);
        // The ask is rounded to a step of 10 before the band check, so the stored rate is the
        // rounded one.
        var rate = AircraftMarket.RoundTo(hourlyRate, 10m);
        if (rate < low || rate > high)
            return [$"Ask from {Usd.Text(low)} to {Usd.Text(high)} a flight hour for {a.Registration}; the game's rate for it is {Usd.Text(game.Value)}."];

        // The check time is stamped only when the aircraft first goes on offer. Re-pricing an
        // offered aircraft keeps the earlier stamp.
        if (a.RentOutHourlyRate is null)
            a.RentOutCheckedUtc = Now;
        a.RentOutHourlyRate = rate;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "{Registration} offered for rent at {Rate:N0} a flight hour (the game's rate {Game:N0})",
            a.Registration, rate, game);
        return [];
        }
    }

    public async Task<IReadOnlyList<string>> WithdrawOfferAsync(Guid aircraftId, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a is null)
            return ["That aircraft isn't in the fleet."];
        // Withdrawing twice is reported rather than ignored. RentOutCheckedUtc is left as it is
        // when the offer is withdrawn.
        if (a.RentOutHourlyRate is null)
            return [a.Registration + " isn't on offer."];

        a.RentOutHourlyRate = null;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("{Registration} taken off the rental market", a.Registration);
        return [];
        }
    }
}
