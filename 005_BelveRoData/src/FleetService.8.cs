/*
 * Keeps the used-aircraft market stocked, and turns a listing into a company aircraft.
 * RefreshListingsAsync touches up the condition of live listings. It then visits regions in random
 * order and adds a generated listing to each region whose centre has no listing within the
 * coverage distance, until the pool reaches its target. PurchaseListingAsync re-checks a listing
 * and takes the first quote. It then either pays and creates the aircraft where it stands, or
 * opens a weekly purchase commitment with an inbound aircraft and a frame ledger that point at
 * each other.
 */
using System.Diagnostics.CodeAnalysis;

using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// The EF implementation of <see cref="IFleetService"/>. Everything the fleet, hangar and marketplace
/// pages do goes through this one seam.
/// </summary>
public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// The seller market: a sprinkle of asking prices across the network, a few at a time, until there
    /// are enough to choose from. Asking prices are the value the used-market bands give an aircraft,
    /// walked around at random (a point above or below it, a small seller quirk on top). New ones only
    /// go to regions with no listing within the listing coverage distance, so the market spreads out.
    /// </summary>
    public async Task RefreshListingsAsync()
    {
        var db = this.db;
        var now = this.Now;
        // Keyed case-insensitively so listing and region ICAO codes match whatever their case; two
        // airports whose identifiers differ only by case would make ToDictionary throw.
        var airports = catalog.Airports.ToDictionary(a => a.Identifier, StringComparer.OrdinalIgnoreCase);
        var random = new Random();
        // Dynamic prices, both sides: a noisy day walks a tenth either way instead of the usual
        // five. New listings get the same wider band at the door.
        var drift = await DailyPrices.AskingDriftAsync(db, random,
            DailyPrices.AskingWalk * DailyPrices.VolatilityMultiplier(catalog.Market));

        // Every registration already owned or listed, with expired listings included because there
        // is no date filter; FreeRegistration draws new ones against this set.
        var used = await this.db.Aircraft.Select(a => a.Registration)
            .Concat(this.db.AircraftListings.Select(l => l.Registration))
            .ToHashSetAsync(StringComparer.OrdinalIgnoreCase);
        var names = MakebelieveCompanies.Shuffled(catalog.MarketplaceSellerNames);

        // Only unexpired listings count toward the pool target and the coverage check.
        var listed = await db.AircraftListings.Where(l => l.ExpiresUtc > now).ToListAsync();
        foreach (var l in listed)
        {
            // The touch-up is rounded to one decimal and capped at 100: for example, 99.6 plus 0.7
            // becomes 100.0.
            l.ConditionPercent = Math.Min(100.0, Math.Round(l.ConditionPercent + DailyPrices.ListingTouchUp(random), 1));
        }
        await this.db.SaveChangesAsync();

        // Grouped by type, but the coverage test below flattens every group, so a listing of any
        // type blocks a region.
        var spots = listed
            .GroupBy(l => l.TypeName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(l => (airports[l.LocationIcao].Latitude, airports[l.LocationIcao].Longitude)).ToList(),
                StringComparer.OrdinalIgnoreCase);
        var added = 0;

        void AddListing(AircraftType type, string icao, Region region)
        {
            // The draw is a build year within BuildYears' inclusive range, so year actually holds
            // the age; YearBuilt and ValueOf turn it back into the build year.
            var (first, last) = BuildYears(type, now.Year);
            var year = now.Year - random.Next(first, last + 1);
            // Age times the class's yearly hours times a factor from 0.5 to 1.5: a 10-year-old
            // type at 300 hours a year lands between 1500 and 4500 hours.
            var hours = Math.Round(year * _options.HoursPerYear(type.Class) * (0.5 + random.NextDouble()), 1);
            // Uniform across a two-value ListingCondition, or 80 when the knob isn't exactly two
            // values.
            var condition = _options.ListingCondition is [var cc0, var cc1]
                ? Math.Round(cc0 + random.NextDouble() * (cc1 - cc0), 1)
                : 80.0;
            var value = ValueOf(type, now.Year - year, hours, condition);
            // A uniform percent from AskingPercentOfValue as a fraction, plus the type's drift in
            // percentage points. For example, a draw of 100 with drift 3 gives 1.03, so a value of
            // 1,000,000 reaches ListingPrice as 1,030,000.
            var asking = (_options.AskingPercentOfValue is [var at0, var at1]
                ? (decimal)(at0 + random.NextDouble() * (at1 - at0)) / 100m
                : 1m) + ((decimal)(drift?.GetValueOrDefault(type.JetCardName) ?? 0) / 100m);
            // Cycles assume 1.6 hours each, truncated, so 3200 hours gives 2000 cycles. Expiry is
            // drawn in whole days from ListingDays inclusive, or 60.
            db.AircraftListings.Add(new AircraftListing
            {
                TypeName = type.JetCardName,
                Registration = FreeRegistration(region.RegistrationPattern, used, random),
                LocationIcao = icao,
                Seller = names[random.Next(names.Count)] + " Aircraft Sales",
                YearBuilt = now.Year - year,
                AirframeHours = hours,
                Cycles = (int)(hours / 1.6),
                ConditionPercent = condition,
                AskingPrice = ListingPrice(value * asking),
                ListedUtc = now,
                ExpiresUtc = now.AddDays(_options.ListingDays is [var ld0, var ld1]
                    ? random.Next(ld0, ld1 + 1)
                    : 60),
            });
            (spots.TryGetValue(type.JetCardName, out var list)
                ? list
                : spots[type.JetCardName] = []).Add((airports[icao].Latitude, airports[icao].Longitude));
            // Recording the position in spots makes later regions in this same pass respect the
            // new listing's coverage.
            added++;
        }

        // Regions with no catalogue airport are dropped. Each remaining region sits at the plain
        // average of its airports' coordinates, and the lazy random ordering is drawn when the
        // loop starts.
        var candidates = catalog.Regions
            .Select(r => (Region: r, Icaos: r.Airports.Where(airports.ContainsKey).ToList()))
            .Where(x => x.Icaos.Count > 0)
            .Select(x => (x.Region, x.Icaos,
                Latitude: x.Icaos.Average(icao => airports[icao].Latitude),
                Longitude: x.Icaos.Average(icao => airports[icao].Longitude)))
            .OrderBy(_ => random.Next());
        foreach (var spot in candidates)
        {
            // A pool already at ListingPoolTarget gets only the condition touch-ups.
            if (listed.Count + added >= _options.ListingPoolTarget)
                break;
            // Distance is in nautical miles from the region's centre to every live or new listing.
            if (spots.Values.SelectMany(s => s)
                .Any(s => Core.Tracking.GeoMath.DistanceNm(spot.Latitude, spot.Longitude, s.Latitude, s.Longitude) <= _options.ListingCoverageNm))
                continue;
            // At most one listing per region per run, placed at a random airport in that region;
            // if no type has a positive ListingWeight and a valid TypeId, nothing is added.
            if (catalog.Types.Where(t => t.ListingWeight > 0 && TypeId.IsValid(t.JetCardName)).ToList() is { Count: > 0 } seeds)
                AddListing(DailyPrices.Choose(random, seeds), spot.Icaos[random.Next(spot.Icaos.Count)], spot.Region);
        }
        await db.SaveChangesAsync();

        // Stamps TradesListingsUtc on the first Orders row only once; a later run leaves an
        // existing stamp alone.
        if ((await this.db.Orders.FirstOrDefaultAsync()) is { TradesListingsUtc: null } orders)
        {
            orders.TradesListingsUtc = now;
            await this.db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Buys an airworthy listing: paid in full when the company takes no aircraft payment weeks,
    /// otherwise financed through a purchase commitment, with the aircraft repositioned to the
    /// quote's destination and the listing taken off the market.
    /// </summary>
    public async Task<string?> PurchaseListingAsync(Guid id)
    {
        var db = this.db;
        // Only the company is used; the cash figure is discarded.
        var (company, cash, _) = CashBalance();
        var now = this.Now;
        var listing = company is null ? null : await db.AircraftListings.FindAsync(id);
        // Every refusal returns null: no company, no listing with that id, or a listing past its
        // expiry.
        if (company is null || listing is null || now > listing.ExpiresUtc)
            return null;
        if (!catalog.Types.Any(t => t.JetCardName == listing.TypeName))
            return null;
        var matches =
            await QuoteListingPurchaseAsync(id);
        // Only the first quote is used.
        var quote = matches.FirstOrDefault();
        if (quote is null)
            return null;

        // Queues a ledger entry, which is written by the next SaveChangesAsync.
        void Post(LedgerCategory c, decimal amount, string text) => db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Category = c,
            Amount = amount,
            Description = text,
        });

        string aircraftName = catalog.TypeByName(listing.TypeName) is { } t
            ? $"{t.MakeModel} {listing.Registration}"
            : listing.Registration;

        // On the cash path the aircraft stays at the listing's airport, with no delivery timers.
        if (company.AircraftPaymentWeeks <= 0)
        {
            // Cash in full.
            company.CashBalance -= quote.RepositionCost;
            Post(LedgerCategory.Airframe, -quote.RepositionCost, $"{aircraftName} purchased at {listing.LocationIcao}");

            var owned = new Core.Domain.Aircraft
            {
                CompanyId = company.Id,
                TypeName = listing.TypeName,
                Registration = listing.Registration,
                LocationIcao = listing.LocationIcao,
                YearBuilt = listing.YearBuilt,
                AirframeHours = listing.AirframeHours,
                Cycles = listing.Cycles,
                Condition = VisualCondition.FromPercent(listing.ConditionPercent),
            };
            db.Aircraft.Add(owned);
            // Saving here assigns the aircraft's Id, which opening the frame ledger needs.
            await this.db.SaveChangesAsync();
            await db.AircraftFrameLedger.Open(db, company.Id, owned.Id, now, FrameCondition.FromPercent(listing.ConditionPercent));
        }
        else
        {
            // Allows FerryDaysPerLeg days per leg counted in LegFees; with zero legs, the aircraft
            // is due at once.
            var arrives = now.AddDays(DayKind.FerryDaysPerLeg * quote.LegFees);
            var commitment = new Commitment
            {
                CompanyId = company.Id,
                Kind = CommitmentKind.PurchaseSchedule,
                Counterparty = "Purchase finance, " + listing.Seller,
                StartUtc = now,
                PeriodWeeks = 1,
                CreditCost = quote.RepositionCost,
                Notes = $"Buy {listing.Registration} ({listing.TypeName}), delivering to {quote.ToIcao}.",
            };
            db.Commitments.Add(commitment);
            // Saving settles the commitment's Id before the aircraft and the instalment reference
            // it.
            await this.db.SaveChangesAsync();
            // The aircraft exists at once, but it's still on its way and the bank owns it until it's
            // paid off: same timers a delivery to a home airport uses, so the hangar and the flying
            // screens treat it the same as any other inbound frame.
            var payoff = this.db.AircraftFrameLedger.Add(new Core.Domain.AircraftFrameLedger
            {
                CompanyId = company.Id,
                AircraftId = default,
                AcquiredUtc = now,
                AcquisitionCost = quote.Total,
                BookValue = quote.Total,
                OdometerNmAtAcquisition = listing.AirframeHours * _options.CruiseKnots,
            }).Entity;
            var owned = new Core.Domain.Aircraft
            {
                CompanyId = company.Id,
                TypeName = listing.TypeName,
                Registration = listing.Registration,
                LocationIcao = listing.LocationIcao,
                YearBuilt = listing.YearBuilt,
                AirframeHours = listing.AirframeHours,
                Cycles = listing.Cycles,
                DeliveredBy = "Bought: reposition to " + quote.ToIcao,
                InFlightSinceUtc = now,
                DeliveryDueUtc = arrives,
                InFlightTo = quote.ToIcao,
                InFlightNm = Math.Round(quote.DistanceNmTotal, 1),
                CommitmentId = commitment.Id,
                FrameLedgerId = payoff.Id,
                Condition = VisualCondition.FromPercent(listing.ConditionPercent),
            };
            db.Aircraft.Add(owned);
            // A single instalment for the full quote total, payable now and overdue after seven
            // days.
            db.CommitmentInstalments.Add(new CommitmentInstalment
            {
                CompanyId = company.Id,
                CommitmentId = commitment.Id,
                DueUtc = now,
                Amount = quote.Total,
                PayableFromUtc = now,
                OverdueAfterUtc = now.AddDays(7),
            });
            await this.db.SaveChangesAsync();
            // The ledger was added with a default AircraftId because the aircraft had no Id yet;
            // this second save stores the link between them.
            payoff.AircraftId = owned.Id;
            owned.FrameLedgerId = payoff.Id;
            await this.db.SaveChangesAsync();
        }

        // The report says "already home" when the quote has no counted legs.
        db.OperationsReports.Add(new OperationsReport
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Area = BelveRo.Core.Tracking.OperationsArea.Airframe,
            What = "Purchase, repositioned",
            Ticket = company.PilotLocationIcao,
            Aircraft = listing.Registration,
            Details = quote.LegFees > 0
                ? $"Bought {listing.Registration} ({listing.TypeName}) at {listing.LocationIcao}; {quote.DistanceNmTotal:0} nm to {quote.ToIcao}. Arriving in a few days."
                : $"Bought {listing.Registration} ({listing.TypeName}) at {listing.LocationIcao}, already home.",
        });
        // The removed listing object is still readable for the return message.
        db.AircraftListings.Remove(listing);
        this.db.MarkAircraftInFleetChanged();
        this.OnCashChanged();
        await db.SaveChangesAsync();

        // The wording depends on a case-sensitive comparison of the listing's airport with the
        // quote destination.
        return listing.LocationIcao == quote.ToIcao
            ? $"{listing.Registration} is yours, at {quote.ToIcao}, condition {listing.ConditionPercent:0}.{aircraftName}"
            : $"{listing.Registration} is yours, arriving at {quote.ToIcao} inside of a week, condition {listing.ConditionPercent:0}.{aircraftName}";
    }
}
