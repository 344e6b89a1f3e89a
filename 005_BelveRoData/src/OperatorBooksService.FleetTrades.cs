/*
 * Settles each region's operator fleets against their books, buys financed aircraft from the
 * market, and lists cut-back aircraft for sale with news items and log lines. Settle removes idle
 * aircraft until the region's count reaches the keep that OperatorBooks works out. MarketAsync
 * reads the open listings and airport coordinates once, and BuyAsync then works from that shared
 * snapshot. BuyAsync marks each listing it takes as sold, so a later operator on the same day
 * skips it. Sell and List move an aircraft from an operator's fleet onto the market, and every
 * change goes into the same SaveDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// The fleets off the board (<see cref="OperatorBooks"/>): every region's operators settle to
/// the size their books can carry, the surplus cut back quietly. A purchase is a financed
/// aircraft off the market (<see cref="AircraftListing"/>), and a cut-back aircraft goes to the
/// market.
/// </summary>
public sealed partial class OperatorBooksService
{
    /// <summary>
    /// One region fleet at one settling: the target count of <see cref="OperatorBooks"/>, then
    /// each of the fleet's idle aircraft cut off, largest operator first, until the books hold.
    /// Returns that count.
    /// </summary>
    private int Settle(
        SaveDbContext db, List<Operator> ops, int floor, Func<OperatorAircraft, bool> idle,
        IReadOnlyDictionary<string, AircraftType> types, DateTime now)
    {
        // The fleet is counted once, before any cut, so the loop below measures its progress with
        // fleet minus cut.
        var fleet = ops.Sum(o => o.Fleet.Count);
        // BooksFromUtc is read with .Value, so every operator passed in must have it set or this
        // throws. Types missing from the dictionary add no class.
        var usual = ops.Sum(o => OperatorBooks.TypicalHours(
            o.Fleet.Select(a => types.GetValueOrDefault(a.TypeName)?.Class).OfType<AircraftClass>(),
            fleetOptions, options, (now - o.BooksFromUtc!.Value).TotalDays));
        var keep = OperatorBooks.SettleKeep(
            fleet, OperatorBooks.UtilizationPercent(ops.Sum(o => o.WindowBlockHours), usual), floor,
            options);

        var cut = 0;
        // Each pass cuts one aircraft. With fleets of 4 and 3 and a keep of 5, the first cut comes
        // from the 4, and the second breaks the 3-and-3 tie by the lower operator Id.
        while (fleet - cut > keep)
        {
            // Only operators holding more than one aircraft and at least one idle one are
            // eligible, so this loop never empties a fleet. Once none qualify, the region can stay
            // above keep.
            var op = ops
                .Where(o => o.Fleet.Count > 1 && o.Fleet.Any(idle))
                .OrderByDescending(o => o.Fleet.Count)
                .ThenBy(o => o.Id).FirstOrDefault();
            if (op is null)
                break;
            // The idle aircraft with the lowest Id goes first, so a given fleet always loses the
            // same aircraft first.
            var craft = op.Fleet.Where(idle).OrderBy(a => a.Id).First();
            // Removing from the in-memory fleet changes the ordering on the next pass, and
            // removing from the context marks the row as deleted.
            op.Fleet.Remove(craft);
            db.OperatorAircraft.Remove(craft);
            cut++;
        }
        // ops[0] is reached only after a cut, which needs at least one operator.
        if (cut > 0)
            logger.LogInformation(
                "Region {Region} settled: {Cut} of its operators' {Fleet} aircraft cut, quietly, to fly its work",
                ops[0].RegionId, cut, fleet);
        return cut;
    }

    /// <summary>Every listing still to be had, with the coordinates of the operators' homes and
    /// the market regions' airports.</summary>
    private async Task<(List<AircraftListing>, Dictionary<string, (double, double)>)> MarketAsync(
        SaveDbContext db, List<Operator> operators, DateTime now, CancellationToken ct)
    {
        /* Listings sit at a handful of airports however many operators there are, so each
           coordinate is fetched once, not once per operator per trade day. */
        var listings = await db.AircraftListings.AsNoTracking()
            .Where(l => l.SoldToOperatorUtc == null && (l.ExpiresUtc == null || l.ExpiresUtc > now)
                        && l.AirframeHours < fleetOptions.WornOutHours)
            .OrderBy(l => l.Id)
            .ToListAsync(ct);
        // Coordinates are fetched only for the distinct home airports, so operators that share a
        // home cost a single row.
        var homes = operators.Select(o => o.HomeIcao).Distinct().ToList();
        await using var world = await worldFactory.CreateDbContextAsync(ct);
        var places = new Dictionary<string, (double, double)>(
            (await world.Airports.AsNoTracking().Where(a => homes.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                .ToListAsync(ct))
            .Select(a => KeyValuePair.Create(a.Icao, (a.Latitude, a.Longitude))));
        // Airports of the market regions are added one query at a time when homes did not already
        // cover them. An airport with no row is left out, and listings there can then never be
        // bought.
        var marketRegions = Regions();
        foreach (var region in marketRegions)
            foreach (var icao in region.Airports.Distinct())
                if (!places.ContainsKey(icao))
                {
                    var airport = await world.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == icao, ct);
                    if (airport is not null)
                        places[icao] = (airport.Latitude, airport.Longitude);
                }
        return (listings, places);
    }

    /// <summary>A financed purchase off the <see cref="MarketAsync"/> book: the operator's main
    /// class, nearest home within reach, the cheapest at a tie. Sold on the spot, an aircraft is
    /// held out of the rest of today's books.</summary>
    private Task<bool> BuyAsync(
        SaveDbContext db, Operator op, IReadOnlyDictionary<string, AircraftType> types,
        (List<AircraftListing> Listings, Dictionary<string, (double, double)> Places) market, DateTime now)
    {
        // The main class is the most common class in the fleet, with the higher enum value winning
        // a tie. The nullable cast makes an empty or all-unknown fleet give null rather than the
        // enum's default.
        var main = op.Fleet.Select(a => types.GetValueOrDefault(a.TypeName)?.Class).OfType<AircraftClass>()
            .GroupBy(c => c).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key)
            .Select(g => (AircraftClass?)g.Key).FirstOrDefault();
        // With no main class, or no coordinates for the home airport, there is no distance to
        // measure, so nothing is bought.
        if (main is null || !market.Places.TryGetValue(op.HomeIcao, out var home))
            return Task.FromResult(false);

        // The SoldToOperatorUtc check matters because this list is shared across operators for the
        // day. Listings were read in Id order and OrderBy is stable, so when distance and price
        // tie, the lower Id wins.
        var pick = market.Listings
            .Where(l => l.SoldToOperatorUtc is null && types.TryGetValue(l.TypeName, out var t)
                        && t.Class == main && Flyable(t) && market.Places.ContainsKey(l.LocationIcao))
            .Select(l => (Listing: l, Nm: GeoMath.DistanceNm(home.Item1, home.Item2,
                market.Places[l.LocationIcao].Item1, market.Places[l.LocationIcao].Item2)))
            .Where(x => x.Nm <= options.BuyWithinNm)
            .OrderBy(x => x.Nm).ThenBy(x => x.Listing.AskingPrice).Select(x => x.Listing)
            .FirstOrDefault();
        if (pick is null)
            return Task.FromResult(false);

        // Setting this on the shared listing object keeps it away from every later BuyAsync call
        // that uses the same market.
        db.AircraftListings.Attach(pick);
        pick.SoldToOperatorUtc = now;
        // The monthly charge is a percentage of the asking price, rounded to whole units. For
        // example, 1,250,000 at 1.2 percent gives 15,000.
        var craft = new OperatorAircraft
        {
            OperatorId = op.Id, TypeName = pick.TypeName, Registration = pick.Registration,
            LocationIcao = op.HomeIcao, YearBuilt = pick.YearBuilt, AirframeHours = pick.AirframeHours,
            MonthlyCharge = decimal.Round(
                pick.AskingPrice * (decimal)options.MonthlyChargePercentOfPrice / 100m, 0, MidpointRounding.AwayFromZero),
        };
        db.OperatorAircraft.Add(craft);
        // EF Core's relationship fix-up may already have put the new aircraft into op.Fleet when
        // it was added with this OperatorId, and this guard keeps it from being listed twice.
        if (!op.Fleet.Contains(craft))
            op.Fleet.Add(craft);
        // Only the down payment leaves cash now, rounded the same way as the monthly charge.
        op.Cash -= decimal.Round(pick.AskingPrice * (decimal)options.DownPaymentPercent / 100m,
            0, MidpointRounding.AwayFromZero);
        op.LastTradeUtc = now;
        Moved(pick.TypeName, +1);
        // The count includes the aircraft just added. A fleet that already held two of this type
        // gives 3, so the headline reads "a third".
        var count = op.Fleet.Count(a => a.TypeName == pick.TypeName);
        var named = Named(types, pick.TypeName);
        var ordinal = count switch { 1 => NewsText.WithArticle(named), 2 => "a second " + named, 3 => "a third " + named, _ => "another " + named };
        // The news key carries the aircraft's Id, so each purchase makes its own item.
        _lines.Add(Line(op, "operator.grew",
            $"{op.Name} adds {ordinal} at {op.HomeIcao}", $"operator.grew:{craft.Id:N}", 35, "Good"));
        logger.LogInformation(
            "{Operator} ({Region}) bought {Registration}, a {Type}, for {Price:N0} USD",
            op.Name, op.RegionId, pick.Registration, pick.TypeName, pick.AskingPrice);
        return Task.FromResult(true);
    }

    /// <summary>The books let an aircraft go: it leaves the fleet onto the market, for cash only
    /// if it carried no monthly charge. Every cut makes the news.</summary>
    private void Sell(SaveDbContext db, Operator op, OperatorAircraft craft, AircraftType type, DateTime now)
    {
        // The news line is built before List runs, while the aircraft is still in the fleet for At
        // to read.
        _lines.Add(Line(op, "operator.cut",
            $"{op.Name} sells {NewsText.WithArticle(type.DisplayName)} at {At(op, craft)}, cutting back",
            $"operator.cut:{craft.Id:N}", 30, "Info", At(op, craft)));
        // Cash comes back only for an aircraft with no monthly charge, because a financed one
        // yields no sale proceeds here.
        List(db, op, craft, type, now, options.SaleAskingPercent, op.Name + ", cutting back",
            craft.MonthlyCharge == 0);
    }

    /// <summary>A type's display name, falling back to the type name.</summary>
    private static string Named(IReadOnlyDictionary<string, AircraftType> types, string typeName)
        => types.TryGetValue(typeName, out var type) ? type.DisplayName : typeName;

    /// <summary>Lists an operator's aircraft on the market at a share of its value and takes it
    /// out of the fleet.</summary>
    private void List(
        SaveDbContext db, Operator op, OperatorAircraft craft, AircraftType type, DateTime now,
        double[]? askingPercent, string seller, bool paid)
    {
        // The value uses the fixed condition from fleetOptions, not the aircraft's own.
        var value = FleetService.ValueOf(
            type, craft.YearBuilt, craft.AirframeHours, fleetOptions.RentalAircraftCondition,
            economy, fleetOptions, now);
        // With exactly two bounds, the percent is drawn uniformly between them; otherwise it is
        // 90. For example, [80, 95] with a draw of 0.4 gives 86.
        var percent = askingPercent is { Length: 2 }
            ? askingPercent[0] + _random.NextDouble() * (askingPercent[1] - askingPercent[0])
            : 90;
        // An empty location falls back to the operator's home. Cycles are estimated as hours over
        // 1.6 and truncated, so 8,000 hours gives 5,000.
        db.AircraftListings.Add(new AircraftListing
        {
            TypeName = craft.TypeName, Registration = craft.Registration,
            LocationIcao = craft.LocationIcao.Length > 0 ? craft.LocationIcao : op.HomeIcao,
            Seller = seller,
            YearBuilt = craft.YearBuilt, AirframeHours = craft.AirframeHours,
            Cycles = (int)(craft.AirframeHours / 1.6),
            ConditionPercent = fleetOptions.RentalAircraftCondition,
            AskingPrice = AircraftMarket.RoundTo(value * (decimal)percent / 100m, 10000m),
            ListedUtc = now,
            ExpiresUtc = now.AddDays(fleetOptions.ListingDays is { Length: 2 } days
                ? _random.Next(days[0], days[1] + 1)
                : 60),
        });
        // Proceeds use SalePercentOfValue on the full value, not the randomised asking price.
        if (paid)
            op.Cash += decimal.Round(value * (decimal)fleetOptions.SalePercentOfValue / 100m,
                0, MidpointRounding.AwayFromZero);
        // The aircraft leaves both the fleet list and the context, just as a cut does in Settle.
        Moved(craft.TypeName, -1);
        op.Fleet.Remove(craft);
        db.OperatorAircraft.Remove(craft);
        logger.LogInformation(
            "{Operator} ({Region}) listed {Registration}, a {Type}, at {Percent:0}% of its value: {Seller}",
            op.Name, op.RegionId, craft.Registration, craft.TypeName, percent, seller);
    }
    /// <summary>What is working or under maintenance now, on either side.</summary>
    private static async Task<HashSet<Guid>> BusyAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Busy means an aircraft is either in the operator's own use or held through a subcharter,
        // and the union covers both.
        var busy = await FleetQueries.BusyOperatorAircraftAsync(db, ct);
        busy.UnionWith(await SubcharterService.HeldAircraftAsync(db, now, ct));
        return busy;
    }


    /// <summary>Region sizes by id, read once — the same <c>regions.csv</c> the rest of the game sizes by.</summary>
    private IReadOnlyDictionary<string, RegionSize> RegionSizes()
    {
        // The result is cached for the service's lifetime, including an empty result.
        if (_sizes is not null)
            return _sizes;
        var csv = files.RegionsCsv;
        // A missing path or file gives an empty map, and because that is cached too, a file that
        // appears later is never read.
        if (csv is null || !File.Exists(csv))
            return _sizes = new Dictionary<string, RegionSize>();
        using var reader = new StreamReader(csv);
        _sizes = AirportTierRules.ParseRegions(reader).ToDictionary(x => x.Id, x => x.Size);
        return _sizes;
    }

    /// <summary>Whether an operator has folded and stays so: not merged away, and not acquired at
    /// or before the fold.</summary>
    internal static bool Folded(Operator o)
        => o.FoldedUtc is { } folded && o.MergedUtc is null && (o.AcquiredUtc is not { } acquired || acquired > folded);

    /// <summary>An aircraft's daily fixed cost, read off its type's jet-card profile.</summary>
    private decimal Daily(AircraftType t)
        => OperatorBooks.FixedCostPerDay(economy.TypeCosts.GetValueOrDefault(t.JetCardName));
}
