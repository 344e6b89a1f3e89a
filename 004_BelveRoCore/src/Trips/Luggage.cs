/*
 * Estimates a party's body and bag weight and bag volume from the trip's facts and the configured
 * figures. It turns the aircraft sheet and fuel figures into a payload limit, then judges the
 * party against that limit. The verdict lines, courier shortfall and cost, and the SimBrief cargo
 * figure are built from that estimate. Party, then Limit, then Verdict, then Shortfall is the
 * order the results feed each other.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Trips;

/// <summary>Whether a trip's party and their bags fit the aircraft's payload, and what the
/// bags that do not fit cost to send on ahead.</summary>
public static class Luggage
{
    /// <summary>
    /// Formats numbers the same way on every machine, whatever its locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Pounds in a kilogram.</summary>
    public const double LbPerKg = 2.20462;

    /// <summary>Adult-weight band for a seat count: smallest band that covers it, else the
    /// largest. No bands: nothing.</summary>
    public static double AdultKg(int seats, LuggageOptions o)
    {
        if (o.AdultKg.Count == 0) return 0;
        // Sorting means the configured bands can be listed in any order.
        var bands = o.AdultKg.OrderBy(b => b.UpToSeats).ToList();
        if (seats <= 0) return bands[0].Kg;
        // With bands up to 4 seats at 90 kg and up to 8 seats at 85 kg, 6 seats gives 85 kg, and
        // 12 seats falls back to the last band, 85 kg.
        return (bands.FirstOrDefault(b => seats <= b.UpToSeats) ?? bands[^1]).Kg;
    }

    /// <summary>Weight of one regular bag by haul.</summary>
    public static double BagKg(LuggageHaul haul, LuggageOptions o) => haul switch
    {
        LuggageHaul.Regional          => o.BagKg.Regional,
        LuggageHaul.Intercontinental  => o.BagKg.Intercontinental,
        _                             => o.BagKg.Domestic,
    };

    /// <summary>Regular bags per person from the trip's own facts.</summary>
    public static int BagsEach(LuggageTrip t, LuggageOptions o)
    {
        var b = o.Bags;
        int each;
        // A team trip takes the team count whatever its type.
        if (t.Team) each = b.Team;
        else if (t.Type is TripType.Executive or TripType.Medical)
            each = t.NightsAway is < 0.5 ? b.ExecutiveSameDay : b.ExecutiveAway;
        else if (t.SecondHomeSeason || t.NightsAway is not null && t.NightsAway >= b.LongFromNights)
            each = b.LeisureLong;
        else each = b.LeisureShort;
        // The extra is added per person.
        return each + (t.ExtraBaggage ? b.ExtraBaggage : 0);
    }

    /// <summary>The party and what its bags weigh. Children are carved out of the passenger
    /// count and weigh less. The bag count is spread by <c>+/- SpreadBags</c>, seeded by the
    /// trip's id.</summary>
    public static LuggageParty Party(LuggageTrip t, int seats, LuggageOptions o)
    {
        var pax = Math.Max(0, t.Pax);
        // Children are clamped to between zero and the passenger count.
        var children = Math.Clamp(t.Children, 0, pax);
        var adults = pax - children;
        var adultKg = AdultKg(seats, o);
        var loadKg = adults * adultKg + children * o.ChildKg;
        // An empty party keeps the adult band weight but carries no load or bags.
        if (pax == 0)
            return new LuggageParty(0, 0, adultKg, 0, 0, 0, 0, 0, false, 0, 0);
        // Despite its name, this holds the whole party's bag count. For example, 3 people at 2
        // bags each gives 6.
        var bagsEach = BagsEach(t, o) * pax;
        if (o.SpreadBags > 0)
            bagsEach = Math.Max(0, bagsEach + Seeded.Int($"luggage:{t.TripId:N}", -o.SpreadBags, o.SpreadBags));
        var skis     = t.SkiSeason ? pax : 0;
        var golfPlace = t.GolfPlace && t.Type == TripType.Leisure;
        // At a golf place on a leisure trip, every adult carries clubs; otherwise only a golfer
        // carries one bag.
        var golf     = golfPlace ? adults : t.GolfPlace && t.Golfer ? 1 : 0;
        var kit      = t.Team ? pax : 0;
        // The pet adds weight but no hold volume. For example, 6 domestic bags at 20 kg give 120
        // kg.
        var bagsKg   = bagsEach * BagKg(t.Haul, o) + skis * o.SkiBagKg + golf * o.GolfBagKg
                       + kit * o.TeamKitKg + (t.Pet ? o.PetKg : 0);
        var bagsVol  = bagsEach * o.BagCuFt.Bag + skis * o.BagCuFt.SkiBag + golf * o.BagCuFt.GolfBag
                       + kit * o.BagCuFt.TeamKit;
        return new LuggageParty(adults, children, adultKg,
            Math.Round(loadKg, 1), bagsEach, skis, golf, kit, t.Pet, Math.Round(bagsKg, 1), Math.Round(bagsVol, 1));
    }

    /// <summary>How many of the party are children: only on a leisure trip, and no more than
    /// the passengers other than the client and a partner.</summary>
    public static int ChildrenAboard(TripType type, int pax, bool partner, int childrenAtHome) =>
        type != TripType.Leisure || childrenAtHome <= 0
            ? 0 : Math.Min(childrenAtHome, Math.Max(0, pax - 1 - (partner ? 1 : 0)));

    /// <summary>Days from the end of the first leg to the start of the last, or to the client's
    /// return on a single leg; <c>null</c> where neither is known.</summary>
    public static double? NightsAway(Trip trip)
    {
        var legs = Itinerary.Of(trip);
        if (legs.Count == 0)
            return null;
        // The first leg ends at its window start plus its block hours.
        var firstOut = legs[0].WindowStartUtc.AddHours(legs[0].BlockHours);
        if (legs.Count > 1)
            return Math.Max(0, (legs[^1].WindowStartUtc - firstOut).TotalDays);
        if (trip.ClientReturnUtc is not { } returned)
            return null;
        return Math.Max(0, (returned - firstOut).TotalDays);
    }

    /// <summary>Whether this trip's leisure is skiing: a client who skis, in the hemisphere's
    /// ski months and the destination's own season.</summary>
    public static bool SkiSeason(IReadOnlySet<string>? characters, IReadOnlySet<int>? seasonMonths,
        double latitude, int month, LuggageOptions o)
    {
        if (characters == null || !characters.Contains("ski"))
            return false;
        // Latitude zero counts as northern.
        var northern = latitude >= 0;
        return (northern ? o.SkiMonths.North : o.SkiMonths.South).Contains(month)
               && (seasonMonths == null || seasonMonths.Count == 0 || seasonMonths.Contains(month));
    }

    /// <summary>How far the bags travel: the same country is domestic, the same zone by the
    /// airports' first letter regional, anything else intercontinental.</summary>
    public static LuggageHaul Haul(string? fromIcao, string? fromCountry,
        string? toIcao, string? toCountry, LuggageOptions o)
    {
        // Country names are compared ignoring case, and both must be given.
        if (!string.IsNullOrEmpty(fromCountry) && !string.IsNullOrEmpty(toCountry)
            && string.Equals(fromCountry, toCountry, StringComparison.OrdinalIgnoreCase))
            return LuggageHaul.Domestic;
        var from = Zone(fromIcao, o);
        var to = Zone(toIcao, o);
        // An airport in no zone never counts as regional, so two unlisted airports are
        // intercontinental.
        return from is not null && from == to ? LuggageHaul.Regional : LuggageHaul.Intercontinental;
    }

    /// <summary>The zone an airport is in, by the first letter of its code; <c>null</c> where
    /// no zone lists it.</summary>
    public static string? Zone(string? icao, LuggageOptions o)
    {
        if (string.IsNullOrEmpty(icao))
            return null;
        var initial = char.ToUpperInvariant(icao[0]);
        foreach (var (zone, letters) in o.Zones)
            if (letters.Contains(initial, StringComparison.OrdinalIgnoreCase))
                return zone;
        return null;
    }

    /// <summary>The longest haul among a party's legs: the bag rides the whole way.</summary>
    public static LuggageHaul Longest(IEnumerable<LuggageHaul> hauls) =>
        hauls.DefaultIfEmpty(LuggageHaul.Domestic).Max();

    /// <summary>The aircraft's operating weight with the crew aboard counted: all of it when the
    /// sheet's weight is empty, otherwise those beyond the minimum crew. <c>null</c> where the
    /// sheet has no figure.</summary>
    public static double? OperatingWeightLb(AircraftType type, int crewAboard, LuggageOptions o)
    {
        if (type.BasicOperatingWeightLb is not { } owe) return null;
        var crewLb = o.CrewKg * LbPerKg;
        // With MinCrew 2 and 3 aboard on a non-empty sheet, one crew weight is added; an empty
        // sheet adds all three.
        return type.BasicOperatingWeightIsEmpty
            ? owe + Math.Max(0, crewAboard) * crewLb
            : owe + ExtraCrew(type, crewAboard) * crewLb;
    }

    /// <summary>The crew aboard beyond the minimum crew.</summary>
    private static int ExtraCrew(AircraftType type, int crewAboard) =>
        Math.Max(0, crewAboard - Math.Max(1, type.MinCrew ?? 1));

    /// <summary>The load the aircraft can lift, in kilograms: the lowest of the payload,
    /// zero-fuel and takeoff-weight ceilings, with the takeoff fuel aboard and with only the
    /// reserve. <c>null</c> where the sheet gives none of the numbers.</summary>
    public static PayloadLimit? Limit(AircraftType type, int crewAboard, double? takeoffFuelLb,
        double reserveFuelLb, LuggageOptions o)
    {
        if (OperatingWeightLb(type, crewAboard, o) is not { } owe) return null;
        var crewLb = o.CrewKg * LbPerKg;
        // Each ceiling carries two figures: what the party can weigh with the takeoff fuel, and
        // what it can weigh with only the reserve.
        var options = new List<(double Pax, double Fuel, string Binding)>();
        if (type.MaxPayloadLb is { } payload)
        {
            // A payload that includes crew loses every crew member aboard; otherwise it loses only
            // those beyond the minimum.
            var aloft = payload - (type.MaxPayloadIncludesCrew ? Math.Max(0, crewAboard) : ExtraCrew(type, crewAboard)) * crewLb;
            options.Add((aloft, aloft, "payload"));
        }
        if (type.MaxZeroFuelWeightLb is { } mzfw)
            options.Add((mzfw - owe, mzfw - owe, "zero fuel"));
        if (type.MtowLb is { } mtow)
            options.Add((mtow - owe - Math.Max(0.0, takeoffFuelLb ?? reserveFuelLb),
                mtow - owe - Math.Max(0.0, reserveFuelLb), "fuel"));
        if (options.Count == 0)
            return null;
        // Payload 2,000 lb, zero-fuel room 2,500 lb and takeoff room 1,800 lb (3,000 lb with
        // reserve only) make fuel the binding ceiling, giving about 816.5 kg. The reserve-only
        // figure is the lowest of 2,000, 2,500 and 3,000, about 907.2 kg.
        var binding = options.MinBy(l => l.Pax);
        return new PayloadLimit(
            Math.Max(0, binding.Pax / LbPerKg),
            Math.Max(0, options.Min(l => l.Fuel) / LbPerKg),
            binding.Binding);
    }

    /// <summary>The takeoff fuel for a leg of this distance and the reserve, in pounds, at the
    /// density of the aircraft's fuel grade. <c>null</c> where there are no cruise or burn
    /// figures.</summary>
    public static (double TripLb, double ReserveLb)? LegFuelLb(double distanceNm,
        AircraftType type, double burnGalPerHour, double alternateNm, double reserveMinutes,
        BlockTimeOptions bt, FuelOptions fuel)
    {
        // The first cruise figure present is used; with neither, the result is null.
        var cruiseKtas = type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0;
        if (cruiseKtas <= 0 || burnGalPerHour <= 0
            || bt.DistanceFactor <= 0) return null;
        var leg = CrewLegPlanner.Fuel(
            CharterPricing.EstimateBlockHours(Math.Max(0, distanceNm), cruiseKtas, bt), alternateNm,
            cruiseKtas, burnGalPerHour, FuelGrades.TankGallons(type, fuel),
            bt, new AiCrewOptions { ReserveMinutes = reserveMinutes });
        var lb = (double)FuelGrades.DensityLbPerGal(FuelGrades.For(type, fuel), fuel);
        // The reserve is burn over the reserve minutes: 45 minutes at 200 gal/h and 6.7 lb/gal
        // gives 1,005 lb.
        return (leg.loadGal * lb, reserveMinutes / 60.0 * burnGalPerHour * lb);
    }

    /// <summary>Judge a party against a limit; the lines read the same on every path. The
    /// route, when given, names the leg the fuel is figured over.</summary>
    public static LuggageVerdict Verdict(LuggageParty party, PayloadLimit? limit, AircraftType type,
        LuggageOptions o, string? route = null)
    {
        // Checks run from the hardest limit down: no one aboard, no limit, beyond the reserve-only
        // ceiling, beyond the fuel-laden limit, then tight, then hold.
        if (party.Adults + party.Children == 0)
            return new LuggageVerdict(LuggageFit.NotChecked, "no one aboard", party.Pieces, party.BagsKg, party.LoadKg, Route: route);
        var what = What(party);
        if (limit == null)
            return new LuggageVerdict(LuggageFit.NotChecked, $"{what} · no payload figure for the {type.DisplayName}",
                                      party.Pieces, party.BagsKg, party.LoadKg, Route: route);
        var load = party.LoadKg;
        var on = route == null ? "" : " on " + route;
        // The half-kilogram margin keeps a load that would print as the limit's whole kilograms
        // from being called over.
        if (load > limit.NeverKg + 0.5)
        {
            var over = load - limit.NeverKg;
            return new LuggageVerdict(LuggageFit.NeverFits,
                $"{what} · can't fit: the party and their bags come to {Kg(load)}. " +
                $"The {type.DisplayName} lifts at most {Kg(limit.NeverKg)}: it needs a larger aircraft",
                party.Pieces, party.BagsKg, load, limit.NeverKg, Math.Round(over), route);
        }
        if (load > limit.LimitKg + 0.5)
        {
            var over = load - limit.LimitKg;
            return new LuggageVerdict(LuggageFit.Over,
                $"{what} · over by {Kg(over)} with the fuel{on}: a fuel stop on the way would do, or a larger aircraft",
                party.Pieces, party.BagsKg, load, limit.LimitKg, Math.Round(over), route);
        }
        var hold = Hold(party, type);
        var spare = limit.LimitKg - load;
        // With a 1,000 kg limit and TightPercent 10, anything under 100 kg to spare is tight.
        if (spare < limit.LimitKg * o.TightPercent / 100)
            return new LuggageVerdict(LuggageFit.Tight,
                $"{what} · fits, {Kg(spare)} to spare{(limit.Binding == "fuel" ? " with the fuel" + on : "")}{hold}",
                party.Pieces, party.BagsKg, load, limit.LimitKg, Route: route);
        // A hold overflow alone still makes the verdict tight.
        if (hold.Length > 0)
            return new LuggageVerdict(LuggageFit.Tight,
                $"{what} · fits the payload{hold}", party.Pieces, party.BagsKg, load, limit.LimitKg, Route: route);
        return new LuggageVerdict(LuggageFit.Fits, $"{what} · fits", party.Pieces, party.BagsKg, load, limit.LimitKg, Route: route);
    }

    private static string What(LuggageParty party) =>
        party.Pieces == 0 && !party.Pet
            ? Pieces(party)
            : $"{Pieces(party)}, {Kg(party.BagsKg)}";

    /// <summary>The worst of a set of verdicts: by fit, with an unchecked one last, then by how much
    /// over, then by the least to spare; <c>null</c> where there are none.</summary>
    public static LuggageVerdict? Worst(IEnumerable<LuggageVerdict> verdicts) =>
        verdicts
            .OrderByDescending(v => v.Fit == LuggageFit.NotChecked ? -1 : (int)v.Fit)
            .ThenByDescending(v => v.OverKg ?? 0)
            .ThenBy(v => v.LimitKg is { } limit ? limit - v.LoadKg : double.MaxValue)
            .FirstOrDefault();

    /// <summary>Where the bags outgrow the hold by volume or weight: a note for the line, empty
    /// where they fit or the aircraft has no hold figures.</summary>
    private static string Hold(LuggageParty party, AircraftType type)
    {
        var lacking = new List<string>();
        // Volume and weight are checked separately, and either can add a note.
        if (type.BaggageVolumeCuFt is { } cuFt && party.BagsCuFt > cuFt)
            lacking.Add(string.Create(Inv, $"the hold takes about {cuFt:N0} cu ft and the bags need {party.BagsCuFt:N0}"));
        if (type.BaggageCapacityLb is { } lb && party.BagsKg * LbPerKg > lb)
            lacking.Add($"the hold takes {Kg(lb / LbPerKg)} and the bags weigh {Kg(party.BagsKg)}");
        return lacking.Count == 0 ? "" : "; " + string.Join(", and ", lacking) + ": some ride in the cabin";
    }

    /// <summary>The line that blocks a party that can never fit the aircraft. <c>null</c> where
    /// the verdict is not that, or has no limit.</summary>
    public static string? NeverFitsBlocker(LuggageVerdict? verdict, AircraftType type)
    {
        // The pattern also requires a limit, which on a never-fits verdict is the reserve-only
        // ceiling.
        if (verdict is not { Fit: LuggageFit.NeverFits, LimitKg: { } limit })
            return null;
        return $"The party and their bags come to {Kg(verdict.LoadKg)}; " +
               $"the {type.DisplayName} lifts at most {Kg(limit)}: it needs a larger aircraft.";
    }

    /// <summary>How much of the party's bags has to go on ahead for the rest to fit, and in
    /// how many whole bags. <c>null</c> where the party fits, there is no limit, or there are
    /// no bags to send.</summary>
    public static LuggageShortfall? Shortfall(LuggageParty party, LuggageVerdict verdict,
        PayloadLimit? limit, LuggageOptions o)
    {
        if (verdict.Fit is not (LuggageFit.Over or LuggageFit.NeverFits) || limit == null)
            return null;
        // The pet is taken out, since it cannot be sent by courier.
        var bagsKg = party.BagsKg - (party.Pet ? o.PetKg : 0);
        if (party.Pieces == 0 || bagsKg <= 0) return null;
        // The shortfall is measured against the fuel-laden limit, even when the verdict was
        // against the reserve-only ceiling.
        var overKg = Math.Max(party.LoadKg - limit.LimitKg, verdict.OverKg ?? 0);
        if (overKg <= 0) return null;
        // No more can go ahead than the bags weigh.
        var leftKg = Math.Min(bagsKg, overKg);
        var piecesKg = bagsKg / party.Pieces;
        // With 120 kg over 6 pieces (20 kg each) and 45 kg over, the ceiling of 2.25 sends 3 bags.
        // The tiny offset stops an exact multiple from rounding up through float error.
        var leftPieces = Math.Clamp((int)Math.Ceiling(leftKg / piecesKg - 1e-9), 1, party.Pieces);
        return new LuggageShortfall(Math.Round(overKg, 1), Math.Round(leftKg, 1), leftPieces);
    }

    /// <summary>What sending <paramref name="kg"/> by courier costs, in US dollars, rounded to
    /// the dollar.</summary>
    public static decimal CourierUsd(double kg, LuggageOptions o) =>
        Math.Round((decimal)Math.Max(0, kg) * o.CourierPerKgUsd, 0, MidpointRounding.AwayFromZero);

    /// <summary>The courier line as it reads on the card.</summary>
    public static string CourierLine(LuggageShortfall s) => s.LeftPieces == 1
        ? $"1 bag ({Kg(s.LeftKg)}) goes on ahead by courier"
        : $"{s.LeftPieces} bags ({Kg(s.LeftKg)}) go on ahead by courier";

    /// <summary>The bags as SimBrief's cargo box reads them: thousands of pounds, rounded up to
    /// the next hundred pounds.</summary>
    public static string SimBriefCargo(double bagsKg) =>
        (Math.Ceiling(Math.Round(Math.Max(0, bagsKg) * LbPerKg / 100, 6)) / 10).ToString("0.0", Inv);

    /// <summary>
    /// Describes the bags in words: hand baggage when there are no pieces, otherwise a count that
    /// is hedged with "about" above one, plus any special items in brackets.
    /// </summary>
    public static string Pieces(LuggageParty party)
    {
        if (party.Pieces == 0)
            return party.Pet ? "hand baggage and a pet" : "hand baggage only";
        var things = new List<string>();
        if (party.SkiBags > 0) things.Add(party.SkiBags == 1 ? "1 ski bag" : $"{party.SkiBags} ski bags");
        if (party.GolfBags > 0) things.Add(party.GolfBags == 1 ? "1 golf bag" : $"{party.GolfBags} golf bags");
        if (party.Kit > 0) things.Add("the kit");
        if (party.Pet) things.Add("a pet");
        var bags = party.Pieces == 1 ? "1 bag" : $"about {party.Pieces} bags";
        return things.Count == 0 ? bags : $"{bags} ({string.Join(", ", things)})";
    }

    /// <summary>Whole kilograms.</summary>
    public static string Kg(double kg) => string.Create(Inv, $"{Math.Round(Math.Max(0, kg)):N0} kg");
}
