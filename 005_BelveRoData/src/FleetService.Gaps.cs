/*
 * The fleet reads and ledger steps the other halves call by name: each aircraft's rent-out
 * overview for the Fleet page, the day-by-day settlement of open rentals against their daily
 * minimum, and a single charge to a company's ledger. The settlement and the charge only add to
 * the context; the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FleetService
{
    /// <summary>
    /// The rent-out overview of each aircraft with a type: the game's hourly rate and the band
    /// around it, the rate set and why it can't be offered, and for one rented out now, the open
    /// rental's renter, window, pickup field, hours, earnings and damage.
    /// </summary>
    private async Task<Dictionary<Guid, RentOutInfo>> RentOutInfoAsync(SaveDbContext db, IReadOnlyList<Aircraft> aircraft,
        HashSet<Guid> onTrip, CancellationToken ct)
    {
        var ids = aircraft.Select(a => a.Id).ToList();
        var open = await db.AircraftRentals.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.OwnerAircraftId != null && ids.Contains(r.OwnerAircraftId.Value) && r.EndedUtc == null)
            .ToListAsync(ct);
        var result = new Dictionary<Guid, RentOutInfo>();
        foreach (var a in aircraft.Where(a => a.Type is not null))
        {
            var game = GameRate(a);
            var (low, high) = game is { } g ? RentOutRules.RateBand(g, _options) : (0m, 0m);
            var r = open.FirstOrDefault(x => x.OwnerAircraftId == a.Id);
            result[a.Id] = new RentOutInfo(game ?? 0m, low, high, a.RentOutHourlyRate, CantOffer(a, game) ?? "",
                a.RentedOutTo, r is not null, a.RentedOutSinceUtc ?? r?.StartedUtc, a.RentedOutUntilUtc,
                r?.HomeIcao ?? (a.RentedOutTo is null ? null : a.LocationIcao), a.RentedOutHours,
                r?.Paid ?? 0m, a.RentalEarned, r?.RecalledUtc is not null, r?.DamagePoints ?? 0,
                a.RentedOutTo is not null && !onTrip.Contains(a.Id));
        }
        return result;
    }

    /// <summary>
    /// Settles every open rental's whole days up to <paramref name="now"/>, one day at a time:
    /// the part of the daily minimum the hours flown fell short of (DrainRentalMinimum).
    /// </summary>
    private async Task RentalDaysAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        var rentals = await db.AircraftRentals.Where(r => r.EndedUtc == null).ToListAsync(ct);
        foreach (var r in rentals)
        {
            var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == r.AircraftId, ct);
            var company = await db.Companies.IgnoreQueryFilters(["Company"]).SingleOrDefaultAsync(c => c.Id == r.CompanyId, ct);
            if (a is null || company is null) continue;
            // Capped like the other catch-ups, so a long gap settles at most MostDays days a pass.
            for (var days = 0; r.PaidThroughUtc.AddDays(1) <= now && days < MostDays; days++)
            {
                var to = r.PaidThroughUtc.AddDays(1);
                await DrainRentalMinimum(db, company, a, r, r.PaidThroughUtc, to, ct);
                r.PaidThroughUtc = to;
            }
        }
    }

    /// <summary>One line on the company's ledger, now: a charge when negative, a credit when positive.</summary>
    private void Charge(SaveDbContext db, Company company, LedgerCategory category, decimal amount, string text) =>
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id, OccurredUtc = Now, Category = category, Amount = amount, Description = text,
        });

    /// <summary>
    /// How many new listings a type needs today: the day's draw in ListingsPerType's range for the
    /// type, less the live listings it has; none when the range isn't two values.
    /// </summary>
    private static int TargetStock(AircraftType type, int[] perType, int live, DateOnly today) =>
        perType is [var least, var most]
            ? Math.Max(0, Seeded.Int($"{type.JetCardName}:{today:yyyyMMdd}", least, most) - live)
            : 0;

    /// <summary>
    /// One used aircraft put up for sale at the airport: built in the type's build-year window,
    /// flown a class year's hours a year, in the listing condition range, registered off the
    /// region's pattern, asked at its value moved by the type's asking shift, by a seller off the
    /// name list, for ListingDays days.
    /// </summary>
    private AircraftListing ListingFor(AircraftType type, Region region, Airport airport, DateTime now,
        (int First, int Last) years, HashSet<string> used, Random random, List<string> names, double drift)
    {
        var year = random.Next(years.First, years.Last + 1);
        var hours = Math.Round(Math.Max(0, now.Year - year) * _options.HoursPerYear(type.Class) * (0.7 + 0.6 * random.NextDouble()), 1);
        var condition = _options.ListingCondition is [var worst, var best]
            ? Math.Round(worst + (best - worst) * random.NextDouble(), 1) : 100;
        var days = _options.ListingDays is [var fewest, var longest] ? random.Next(fewest, longest + 1) : 30;
        return new AircraftListing
        {
            TypeName = type.JetCardName,
            Registration = FreeRegistration(region.RegistrationPattern, used, random),
            LocationIcao = airport.Icao,
            YearBuilt = year,
            AirframeHours = hours,
            Cycles = (int)(hours / 1.6),
            ConditionPercent = condition,
            AskingPrice = ListingPrice(ValueOf(type, year, hours, condition) * (decimal)(1 + drift / 100)),
            Seller = names.Count > 0 ? names[random.Next(names.Count)] : "",
            ListedUtc = now,
            ExpiresUtc = now.AddDays(days),
        };
    }

    /// <summary>
    /// Renting another player's aircraft: the renter flies a copy carrying the plane's own numbers,
    /// the rental names the plane and its owner and goes back to where it stood, and the plane reads
    /// as lent to the renter until the rental ends.
    /// </summary>
    private async Task RentFromPlayerAsync(SaveDbContext db, Company company, RentalOffer offer,
        Aircraft aircraft, AircraftRental rental, DateTime now, CancellationToken ct)
    {
        var owned = await db.Aircraft.IgnoreQueryFilters(["Company"]).SingleAsync(a => a.Id == offer.OperatorAircraftId, ct);
        (aircraft.YearBuilt, aircraft.AirframeHours, aircraft.Cycles, aircraft.ConditionPercent, aircraft.FuelOnBoardGal)
            = (owned.YearBuilt, owned.AirframeHours, owned.Cycles, owned.ConditionPercent, owned.FuelOnBoardGal);
        rental.OwnerAircraftId = owned.Id;
        rental.OwnerCompanyId = owned.CompanyId;
        rental.HomeIcao = owned.LocationIcao;
        owned.RentedOutTo = company.Name;
        owned.RentedOutSinceUtc = now;
        owned.RentedOutHours = 0;
    }
}
