/*
 * Turns cabin option settings into the answers the game needs. It covers which Wi-Fi level, galley
 * and seat layout an aircraft type may be fitted with and at what price, and what a fitted tail
 * actually carries. It also covers what fitted items are worth later, how much of a leg Wi-Fi
 * reaches, and what catering, cars, customs, cleaning and Wi-Fi use cost. Every method is static
 * and keeps no state, reading only the passed options, so calls can come in any order. Tail, Offer
 * and Unasked build on small checks such as IsWifi, Level, GalleyIncluded and HasLayoutChoice, and
 * money results go through Whole to whole dollars.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Fleet;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Cabin;

/// <summary>
/// Cabin rules: the Wi-Fi, galley and seat layout options an aircraft can be fitted
/// with, their prices, and the cabin services a charter pays for.
/// </summary>
public static class CabinRules
{
    /// <summary>
    /// These are the three Wi-Fi tiers; Galley and the executive layout are the other items, and
    /// Level throws for anything this returns false for.
    /// </summary>
    public static bool IsWifi(CabinItem item) => item is CabinItem.WifiMessaging or CabinItem.WifiAirToGround or CabinItem.WifiSatellite;

    /// <summary>
    /// Builds one tail's cabin summary from its type, its executive layout flag and the items
    /// fitted to it.
    /// </summary>
    public static TailCabin Tail(Aircraft aircraft, IEnumerable<AircraftOption> fitted, CabinOptions o)
    {
        var type = aircraft.Type;
        // The fitted sequence is read into a list once, so it can be scanned twice below without
        // enumerating the caller's sequence again.
        var items = fitted.ToList();
        // Only an item whose plan is running counts, and of those the first in fitted order wins
        // rather than the highest tier; null means no running Wi-Fi.
        var wifi = items.Where(x => IsWifi(x.Item) && x.PlanRunning)
                        .Select(x => (CabinItem?)x.Item).FirstOrDefault();
        // A galley counts when the class includes one by rule, even if no Galley item was fitted.
        bool galley = GalleyIncluded(type.Class, o) || items.Any(x => x.Item == CabinItem.Galley);
        // This is null when the layout is not fitted and either seat count on the type is unknown.
        var exec = HasExecutiveCabin(type, aircraft.ExecutiveLayout);
        return new TailCabin(aircraft.Registration,
            Seats(type, aircraft.ExecutiveLayout), wifi, galley, exec, type.StandUpCabin);
    }

    /// <summary>
    /// What this airframe carries that the client never asked for - running Wi-Fi, a fitted
    /// galley, the executive cabin - and the comfort penalty for it, one step per item,
    /// capped at the maximum when one is set.
    /// </summary>
    public static (double Comfort, string What) Unasked(IEnumerable<AircraftOption> fitted, bool executiveLayout, IReadOnlyCollection<CabinRequest> requests, CabinOptions o)
    {
        // When options are disabled or the step is zero or negative, there is no penalty and the
        // description is empty.
        if (!o.Enabled || o.UnaskedComfort <= 0d) return (0d, "");

        var items = fitted.ToList();
        var unoffered = new List<string>();
        // Wi-Fi is counted as unasked only while a plan is running; a fitted unit with a stopped
        // plan is not counted.
        if (items.Any(x => IsWifi(x.Item) && x.PlanRunning) && !requests.Contains(CabinRequest.Wifi)) unoffered.Add("Wi-Fi");
        // Either galley request covers a fitted galley, and unlike Tail, a galley that comes with
        // the class alone is not counted, because only fitted items are checked.
        if (items.Any(x => x.Item == CabinItem.Galley))
            if (!requests.Any(r => r is CabinRequest.HotMeal or CabinRequest.FullCatering)) unoffered.Add("a galley");
        if (executiveLayout && !requests.Contains(CabinRequest.ExecutiveCabin)) unoffered.Add("an executive cabin");
        if (unoffered.Count == 0) return (0d, "");

        // A MaxUnaskedComfort of zero or less means no cap. For example, with a step of 2, a max
        // of 5 and all three items unasked, min(6, 5) gives 5.
        double penalty = Math.Min(unoffered.Count * o.UnaskedComfort,
                                  o.MaxUnaskedComfort > 0d ? o.MaxUnaskedComfort : double.MaxValue);
        // The list is joined as "Wi-Fi", "Wi-Fi and a galley", or "Wi-Fi, a galley and an
        // executive cabin".
        string what = unoffered.Count == 1
            ? unoffered[0]
            : string.Join(", ", unoffered.Take(unoffered.Count - 1)) + " and " + unoffered[^1];
        return (penalty, what);
    }

    /// <summary>
    /// Any item not matched above, the executive layout included, falls to the last arm.
    /// </summary>
    public static string Name(CabinItem item) => item switch
    {
        CabinItem.WifiMessaging => "Wi-Fi 1: messaging",
        CabinItem.WifiAirToGround => "Wi-Fi 2: air-to-ground",
        CabinItem.WifiSatellite => "Wi-Fi 3: global satellite",
        CabinItem.Galley => "Galley",
        _ => "Executive layout",
    };

    /// <summary>
    /// This throws for Galley or the layout, so callers check IsWifi first, as Offer does.
    /// </summary>
    public static WifiLevelOptions Level(CabinItem wifi, CabinOptions o) => wifi switch
    {
        CabinItem.WifiMessaging => o.Wifi.Messaging,
        CabinItem.WifiAirToGround => o.Wifi.AirToGround,
        CabinItem.WifiSatellite => o.Wifi.Satellite,
        _ => throw new ArgumentOutOfRangeException(nameof(wifi), wifi, "Not a Wi-Fi level."),
    };

    /// <summary>Whether a galley comes with the class: from the configured class up,
    /// otherwise it is offered as an option.</summary>
    public static bool GalleyIncluded(AircraftClass c, CabinOptions o)
        => o.Galley.IncludedFromClass.Length > 0
           && c >= ClassProfiles.FromRateKey(o.Galley.IncludedFromClass);

    /// <summary>
    /// A class can have a galley when one comes included or when the class's rate key has an
    /// install price.
    /// </summary>
    public static bool CanHaveGalley(AircraftClass c, CabinOptions o)
        => GalleyIncluded(c, o) || o.Galley.InstalledUsdByClass.ContainsKey(ClassProfiles.RateKey(c));

    /// <summary>Whether the type has an executive layout with fewer seats than its
    /// maximum, so that a layout can be chosen.</summary>
    public static bool HasLayoutChoice(AircraftType type)
        => type.ExecutiveSeats is { } exec && type.MaxPax is { } max && exec < max;

    /// <summary>
    /// Whether the airframe has an executive cabin: always when the layout is fitted;
    /// otherwise when the type's executive seat count reaches its maximum pax; null when
    /// either count is unknown.
    /// </summary>
    public static bool? HasExecutiveCabin(AircraftType type, bool layoutFitted)
        => layoutFitted
            ? true
            : type.ExecutiveSeats is { } exec && type.MaxPax is { } max
                ? exec >= max
                : (bool?)null;

    /// <summary>
    /// This checks only that the class has a change price; Offer also requires HasLayoutChoice on
    /// the type.
    /// </summary>
    public static bool CanHaveLayout(AircraftClass c, CabinOptions o)
        => o.SeatLayout.ChangeUsdByClass.ContainsKey(ClassProfiles.RateKey(c));

    /// <summary>
    /// For example, an InstallHours of 36 gives 1.5 days in the shop.
    /// </summary>
    public static double ShopDays(CabinOptions o) => o.InstallHours / 24d;

    /// <summary>What one item costs, how large its monthly service charge is, and how long
    /// the job is - or null when this airframe cannot have it.</summary>
    public static CabinOffer? Offer(CabinItem item, AircraftType type, CabinOptions o)
    {
        var rk = ClassProfiles.RateKey(type.Class);
        if (IsWifi(item))
        {
            var lv = Level(item, o);
            // An empty FromClass means the level is never offered; otherwise the type's class must
            // be at or above that class.
            if (lv.FromClass.Length == 0 || type.Class < ClassProfiles.FromRateKey(lv.FromClass)) return null;
            return new CabinOffer(item, lv.InstalledUsd, lv.MonthlyUsd, ShopDays(o));
        }
        if (item == CabinItem.Galley)
        {
            // There is no offer when the galley already comes with the class, or when the class
            // has no install price.
            if (GalleyIncluded(type.Class, o) || !o.Galley.InstalledUsdByClass.TryGetValue(rk, out var g)) return null;
            // Galley and layout carry no monthly charge; only Wi-Fi levels do.
            return new CabinOffer(item, g, 0m, ShopDays(o));
        }
        // Any item left at this point is treated as the executive layout: it needs a real seat
        // choice on the type and a change price for the class.
        if (!HasLayoutChoice(type) || !o.SeatLayout.ChangeUsdByClass.TryGetValue(rk, out var s)) return null;
        return new CabinOffer(item, s, 0m, ShopDays(o));
    }

    /// <summary>
    /// The number of seats actually configured for: the executive seats when that layout
    /// is fitted and known, otherwise <b>maximum pax</b>.
    /// </summary>
    public static int? Seats(AircraftType type, bool executiveLayout)
    {
        // This falls back to MaxPax when the executive seat count is unknown, even with the layout
        // fitted, and is null only when MaxPax is null too.
        return executiveLayout && type.ExecutiveSeats is { } ex ? ex : type.MaxPax;
    }

    /// <summary>
    /// The configured seat count for a fitted airframe; <see cref="Seats(AircraftType,bool)"/>
    /// for the type's default layout when the cabin options are off or none.
    /// </summary>
    public static int? Seats(Aircraft aircraft, CabinOptions? o)
        => Seats(aircraft.Type, o is { Enabled: true } && aircraft.ExecutiveLayout);

    /// <summary>
    /// Only owned and lease-to-buy aircraft take cabin work.
    /// </summary>
    public static bool CanBeFitted(AircraftTenure tenure)
        => tenure is AircraftTenure.Owned or AircraftTenure.LeaseToBuy;

    /// <summary>What a fitted item is still worth: the kept share of what was paid, decayed
    /// by <see cref="FleetOptions.YearlyValueLossPercent"/> for each year since it was installed.</summary>
    public static decimal FittedValue(decimal pricePaid, double yearsSinceInstalled, CabinOptions o, FleetOptions fleet)
        => Math.Round(pricePaid
            * (decimal)(o.ValueKeptPercent / 100d * Math.Pow(1d - fleet.YearlyValueLossPercent / 100d, Math.Max(0d, yearsSinceInstalled))),
            0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// What share of the leg the Wi-Fi coverage boxes reach, sampled along the great
    /// circle every <c>SampleEveryNm</c>.
    /// </summary>
    public static double CoveredPercent(double fromLat, double fromLon, double toLat, double toLon, WifiOptions o)
    {
        // The leg length comes from GeoMath.DistanceNm and is divided by the sample spacing, with
        // any spacing under 1 taken as 1.
        var km = GeoMath.DistanceNm(fromLat, fromLon, toLat, toLon);
        // There is at least one step, so a zero-length leg still samples both ends. For example,
        // 950 over a spacing of 100 gives 9 steps and 10 sample points.
        int steps = Math.Max(1, (int)(km / Math.Max(1d, o.SampleEveryNm)));

        int covered = 0;
        // The bound is inclusive, so both endpoints are sampled, giving steps + 1 points in all.
        for (int s = 0; s <= steps; s++)
        {
            var (lat, lon) = GeoMath.Along(fromLat, fromLon, toLat, toLon, s / (double)steps);
            // A point counts once, even when several boxes contain it.
            if (o.CoverageBoxes.Any(b => b.Contains(lat, lon))) covered++;
        }
        // For example, 7 of 10 points covered gives 70.0, rounded to one decimal.
        return Math.Round(100d * covered / (steps + 1), 1);
    }

    /// <summary>
    /// Whether a working flight's aircraft can actually serve it, or the reason it can't.
    /// <paramref name="wifi"/> is the best running service, or null for none;
    /// <paramref name="coveredPercent"/> is that service's footprint across this leg
    /// (<see cref="CoveredPercent"/>), or null when unknown, which counts as none.
    /// </summary>
    public static string? WorkingFlightBlocker(CabinItem? wifi, double? coveredPercent, string registration, CabinOptions o) => wifi switch
    {
        CabinItem.WifiSatellite => null,
        CabinItem.WifiAirToGround when coveredPercent.GetValueOrDefault() >= o.Wifi.MetCoveredPercent => null,
        CabinItem.WifiAirToGround =>
            $"{"Working flight: needs Wi-Fi along the route."} {registration}'s air-to-ground covers {coveredPercent.GetValueOrDefault():0}% of it.",
        CabinItem.WifiMessaging => $"{"Working flight: needs Wi-Fi along the route."} {registration}'s messaging service isn't enough.",
        _ => $"{"Working flight: needs Wi-Fi along the route."} {registration} has none running.",
    };

    // -- services -----------------------------------------------------

    /// <summary>What one catering order costs this charter: the level's per-person rate times
    /// the party and the departure field's tier, plus the bottle if one was asked for.</summary>
    public static decimal CateringUsd(CateringLevel level, int party, AirportTier tier, bool champagne, CabinOptions o)
    {
        var c = o.Services.Catering;
        // Any level other than Light or Hot is priced at the Full rate.
        var perPerson = level == CateringLevel.Light ? c.LightPerPersonUsd
            : level == CateringLevel.Hot ? c.HotPerPersonUsd : c.FullPerPersonUsd;
        // A party below 1 is billed as one person, and tiers missing from the factor map use 1.
        // The champagne charge is added per trip after rounding. For example, 4 people at 50 with
        // a factor of 1.25 gives 250.
        return Whole(perPerson * Math.Max(1, party) * TierFactor(c.TierFactor, tier)) + (champagne ? c.ChampagnePerTripUsd : 0m);
    }

    /// <summary>What a crew car costs: the first band the party fits under, times the tier factor;
    /// <c>null</c> when a tier doesn't lay one on at all.</summary>
    public static decimal? CarUsd(int party, AirportTier tier, CabinOptions o)
    {
        var car = o.Services.Car;
        // The result is null when the tier is excluded or no bands are configured.
        if (!CarOffered(tier, o) || car.ByParty.Count == 0) return null;
        // Bands are read in configured order, so they need to rise, and a party larger than every
        // band uses the last one. For example, with bands up to 4 and 8, a party of 6 takes the
        // second band.
        var band = car.ByParty.FirstOrDefault(b => party <= b.UpToParty) ?? car.ByParty[^1];
        return Whole(band.Usd * TierFactor(car.TierFactor, tier));
    }

    /// <summary>
    /// Tiers are matched by their enum name as a string.
    /// </summary>
    public static bool CarOffered(AirportTier tier, CabinOptions o) => !o.Services.Car.NotAtTiers.Contains(tier.ToString());

    /// <summary>What one country's processing costs, by the aircraft's maximum take-off weight
    /// (MTOW, in pounds): the first band it fits under, or the heaviest when none does or the
    /// weight is unknown.</summary>
    public static decimal CustomsUsd(double? mtowLb, CabinOptions o)
    {
        var bands = o.Services.Customs.ByMtow;
        // With no bands configured, customs costs nothing.
        if (bands.Count == 0) return 0m;
        // An unknown weight skips the search and falls to the last band, as does a weight above
        // every band.
        var band = mtowLb is { } lb ? bands.FirstOrDefault(b => lb <= b.UpToLb) : null;
        return band?.Usd ?? bands[^1].Usd;
    }

    /// <summary>Whether a leg crosses a border: two different countries that don't sit inside one
    /// <see cref="CustomsOptions.FreeGroups"/> group.</summary>
    public static bool CrossesBorder(string? fromCountry, string? toCountry, CabinOptions o)
        => !string.IsNullOrEmpty(fromCountry) && !string.IsNullOrEmpty(toCountry)
           && !string.Equals(fromCountry, toCountry, StringComparison.OrdinalIgnoreCase)
           && !o.Services.Customs.FreeGroups.Values.Any(g => g.Contains(fromCountry, StringComparer.OrdinalIgnoreCase)
                                                             && g.Contains(toCountry, StringComparer.OrdinalIgnoreCase));

    /// <summary>Whether a stop offers customs: the FBO lists it among its <see cref="Fbo.Services"/>,
    /// or the field's tier is one of <see cref="CustomsOptions.AnyFboAtTiers"/>.</summary>
    public static bool OffersCustoms(Fbo fbo, AirportTier tier, CabinOptions o)
        => fbo.Services.Contains("Customs") || o.Services.Customs.AnyFboAtTiers.Contains(tier.ToString());

    /// <summary>What a turn-clean costs for the class, or <c>null</c> when the class has no rate.</summary>
    public static decimal? CleanUsd(AircraftClass c, CabinOptions o)
        => o.Clean.TurnCleanUsdByClass.TryGetValue(ClassProfiles.RateKey(c), out var usd) ? usd : null;

    /// <summary>
    /// This uses the same enum-name matching as CarOffered, against the cleaning exclusion list.
    /// </summary>
    public static bool CleanOffered(AirportTier tier, CabinOptions o) => !o.Clean.NotAtTiers.Contains(tier.ToString());

    /// <summary>What the client pays for a service: the list price plus the client markup.</summary>
    public static decimal ClientPays(decimal listUsd, CabinOptions o)
        => Whole(listUsd * (1m + (decimal)o.Services.ClientMarkupPercent / 100m));

    /// <summary>The company's own cost for a service at its own shop: the book rate less the shop's cut
    /// (<c>ownFboDiscountPercent</c>); somewhere else, the book rate itself.</summary>
    public static decimal CompanyCost(decimal listUsd, bool atOwnFbo, CabinOptions o)
        => atOwnFbo ? Whole(listUsd * (1m - (decimal)o.Services.OwnFboDiscountPercent / 100m)) : listUsd;

    /// <summary>The Wi-Fi charge for the block: the level's per-flight-hour rate times the block
    /// hours; zero with no service running.</summary>
    public static decimal WifiCharge(CabinItem? wifi, double blockHours, CabinOptions o) =>
        wifi is { } w ? Whole(Level(w, o).PerFlightHourUsd * (decimal)Math.Max(0d, blockHours)) : 0m;

    /// <summary>Whether the cabin has racked up enough flights since its last turn-clean to need one -
    /// <c>dueAfterFlights</c>, or never with none set.</summary>
    public static bool CleanDue(int flightsSinceClean, CabinOptions o)
        => o.Clean.DueAfterFlights > 0 && flightsSinceClean >= o.Clean.DueAfterFlights;

    /// <summary>The comfort lost for flying on <paramref name="flightsSinceClean"/> flights since the
    /// last turn-clean: nothing until a clean is due, then <c>comfortPerFlight</c> for each flight
    /// from the due one on, capped at <c>comfortMax</c>.</summary>
    public static double UncleanPenalty(int flightsSinceClean, CabinOptions o)
        => CleanDue(flightsSinceClean, o)
            ? Math.Round(Math.Min(o.Clean.ComfortMax, o.Clean.ComfortPerFlight * (flightsSinceClean - o.Clean.DueAfterFlights + 1)), 2)
            : 0d;

    /// <summary>
    /// Tiers missing from the map use a factor of 1, leaving the price unchanged.
    /// </summary>
    private static decimal TierFactor(Dictionary<string, decimal> factors, AirportTier tier) => factors.GetValueOrDefault(tier.ToString(), 1m);

    // Rounds to whole dollars.
    private static decimal Whole(decimal v) => Math.Round(v, 0, MidpointRounding.AwayFromZero);
}
