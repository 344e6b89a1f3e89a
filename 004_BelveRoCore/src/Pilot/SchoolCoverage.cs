/*
 * Checks the seeded market against the rating rows, flight schools and economy options, and lists
 * every type whose licence a fresh career could not obtain. Offers are built from the starting
 * ratings, then each distinct jetcard name is walked once. Two cached per-rating questions are
 * asked: can the rating be booked at all, and does its checkride have a priced school aircraft.
 * Multi-engine family types are also checked for ME, which they need before their own rating. Each
 * finding becomes a SchoolGap that prints as one line.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Pilot;

/// <summary>
/// A rating the fleet needs that a career could not get, for one type (backlog 0030):
/// one line of the gap report.
/// </summary>
public sealed record SchoolGap(string TypeName, string Rating, string Problem)
{
    /// <summary>
    /// For example, a type lacking any school prints as "&lt;name&gt; (ME): no school teaches it".
    /// </summary>
    public override string ToString() => $"{TypeName} ({Rating}): {Problem}";
}

/// <summary>
/// Backlog 0030's content checker: what the jetcard list and the economy's seed leave a pilot
/// unable to close. DESIGN.md rule 5 (a boardable type has a checkride) and 6 (no flyable
/// checkride priced at nothing) applied to the seed: no type trains and is abandoned, no rating
/// flown by the fleet sits outside the flight schools, and no rating a career needs has no
/// course outside sandbox. The CLI prints the result; a test holds it empty on the shipped files,
/// so the next aircraft added without its rating rows fails the build.
/// </summary>
public static class SchoolCoverage
{
    /// <summary>
    /// Above this maximum takeoff weight (lb) an aircraft needs a type rating (14 CFR 61.31(a)).
    /// Jets need one regardless of weight.
    /// </summary>
    public const double LargeAircraftLb = 12500;

    /// <summary>Does this powerplant and gross weight call for a type rating (14 CFR 61.31(a)), on top of the table's own call?</summary>
    public static bool NeedsTypeRating(Powerplant powerplant, double? mtowLb) =>
        powerplant == Powerplant.Jet || mtowLb is > LargeAircraftLb;

    #region Queries

    /// <summary>
    /// The gaps in the seed, in <paramref name="market"/> order, each jetcard name checked once.
    /// <paramref name="value"/> gives a type's value, from which a school prices the aircraft it
    /// rents out for a checkride.
    /// </summary>
    public static IReadOnlyList<SchoolGap> Gaps(
        IEnumerable<AircraftType> market,
        IReadOnlyDictionary<string, AircraftType> catalog,
        IReadOnlyList<AircraftRatingInfo> infos,
        IReadOnlyList<FlightSchool> schools,
        RatingOptions options,
        Func<string, decimal> value)
    {
        // Where a name has several rows, the first one is used.
        var byName = infos.GroupBy(i => i.TypeName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Starting ratings are already held, so both cached checks answer null for them and they
        // never produce a gap.
        var initial = options.Initial.ToHashSet();
        // Offers are keyed by rating code so that Why can look up a rating's fee.
        var offers = RatingRules.Offers(initial, infos, catalog, options).ToDictionary(o => o.Code);
        // Cross-type caches by rating: the teachability and checkride-priced answers depend on the
        // rating, not the aircraft, so the per-aircraft pass asks each once (backlog 0042).
        var lacks = new Dictionary<string, string?>();
        // A null answer is cached too: TryGetValue finds the stored null, so a rating without
        // problems is not recomputed.
        string? Lacks(string rating) => lacks.TryGetValue(rating, out var cached)
            ? cached : lacks[rating] = initial.Contains(rating) ? null : Why(rating);
        var noCheckride = new Dictionary<string, string?>();
        string? NoCheckride(string rating) => noCheckride.TryGetValue(rating, out var cached)
            ? cached : noCheckride[rating] = initial.Contains(rating) ? null : PriceMissing(rating);

        string? Why(string rating)
        {
            // The order matters: with no school, the missing offer and the fee are never reported.
            if (!schools.Any(s => s.Teaches(rating))) return "no school teaches it";
            if (!offers.TryGetValue(rating, out var offer)) return "it isn't offered, as no type the world has needs it";
            // The fee comes from the family's lowest class, so one zero class rate can leave a
            // whole family unpriced.
            if (offer.FeeUsd <= 0) return "its course has no fee (economy.json Ratings, TypeRatingByClass, for its smallest type's class)";
            return null;
        }

        // The checkride's teaching aircraft: a covered type that flies in the sim, rented for more
        // than nothing (backlog 0040).
        string? PriceMissing(string rating)
        {
            // Only covered types present in the catalog can be rented. A type with no rating row
            // counts as SimModel.Unknown.
            var fleet = FlightSchools.SchoolAircraft(
                FlightSchools.Covered(rating, infos).Where(catalog.ContainsKey),
                value, t => byName.GetValueOrDefault(t)?.Sim ?? SimModel.Unknown);
            if (fleet is null) return "no type it covers flies in the sim with a value, so the school has no aircraft for the checkride";
            // The rental share comes from the aircraft's value, the daily percent and the number
            // of days, so a zero in any of them can produce this gap.
            if (FlightSchools.SchoolAircraftShare(fleet.Value.Value, options.Schools.SchoolAircraftDailyPercentOfValue,
                    options.Schools.SchoolAircraftDays) <= 0)
                return $"the school's {fleet.Value.Type} is priced at nothing for the checkride (economy.json Ratings, Schools)";
            return null;
        }

        var result = new List<SchoolGap>();
        // Each jetcard name is checked once.
        foreach (var type in market.DistinctBy(t => t.JetCardName, StringComparer.Ordinal))
        {
            // Without a row, the needed rating is unknown, so "?" is recorded and the other checks
            // are skipped for this type.
            if (!byName.TryGetValue(type.JetCardName, out var info))
            {
                result.Add(new SchoolGap(type.JetCardName, "?", "no row in data/aircraft-ratings.csv, so the licence it needs is unknown"));
                continue;
            }
            var needs = RatingRules.Required(info);
            // A jet, or a type over the large-aircraft weight, needs a type-rating family of its
            // own (14 CFR 61.31(a); backlog 0038).
            if (info.TypeRating is null && NeedsTypeRating(info.Powerplant, type.MtowLb))
            {
                // This is reported in addition to the checks below, so one type can yield several
                // gap lines.
                result.Add(new SchoolGap(type.JetCardName, needs, info.Powerplant == Powerplant.Jet
                    ? "a jet with no type-rating family (14 CFR 61.31(a))"
                    : $"over {LargeAircraftLb:N0} lb MTOW with no type-rating family (14 CFR 61.31(a))"));
            }
            // Only a flyable checkride is checked for a price: a type with no model yet trains
            // nowhere until it has one, so a priceless teaching aircraft behind it is not a gap
            // that closes that career step (backlog 0042).
            string? ratingWhy;
            // The price is only checked once the rating can be booked, and only for a type flyable
            // in the sim.
            if ((ratingWhy = Lacks(needs)) is not null) result.Add(new SchoolGap(type.JetCardName, needs, ratingWhy));
            else if (SimModels.IsFlyable(info.Sim) && NoCheckride(needs) is { } missing) result.Add(new SchoolGap(type.JetCardName, needs, missing));
            // ME is first tested for being bookable. Only if that passes does a flyable type also
            // get its checkride price checked.
            if (info.Engines > 1 && info.TypeRating != null
                && (Lacks("ME") ?? (SimModels.IsFlyable(info.Sim) ? NoCheckride("ME") : null)) is { } meWhy)
                result.Add(new SchoolGap(type.JetCardName, "ME", $"the multi-engine rating it needs first: {meWhy}"));
        }
        return result;
    }

    #endregion
}
