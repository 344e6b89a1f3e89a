/*
 * Turns each aircraft type's gate report into one management year, then judges it. All builds gate
 * assumptions with empty legs off, with and without cabin cleaning, prices each type, and hands
 * the bare report and the cleaning cost to Of. Of drops types it cannot compare and derives the
 * owner, charter and crew figures. Rules, EarnsLess, PaysOwner and Passes read those figures per
 * class, and LeftOut with Drawable turn the failures into a filter on the candidate list.
 */
namespace BelveRo.Core.Management;

using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Reputation;

/// <summary>One aircraft's year under management: the same wall-clock year as the gate, with the
/// type flown management's way — scheduled to empty legs, guests' only cleaning, the owner's
/// side priced from stated rules.</summary>
/// <param name="Owned">The same type, owned and flown for the gate's well-run hours: the comparison.</param>
/// <param name="Name">Short display name.</param>
/// <param name="OwnerHours">What the owner's year covers: the fleet's hours, less the charter's allowance.</param>
/// <param name="CharterHours">What the charter carries: the allowance.</param>
/// <param name="Fee">The administration fee across all twelve months.</param>
/// <param name="Share">The charter's cut of the revenue its hours earn.</param>
/// <param name="CharterCrew">What the hours the charter carries add to its two crews.</param>
/// <param name="Company">The charter's result for the year.</param>
/// <param name="OwnedSameHours">The comparison on the owner's own side: owned, at the fleet's hours.</param>
/// <param name="Owned400">The comparison on the bounded side: owned, at the well-run hours.</param>
/// <param name="OwnerCharterNet">What the owner's cut of the charter revenue leaves once the charter
/// hours' running costs and de-icing are paid.</param>
/// <param name="CompanyAiCrew">The charter's result less what a captain and night stays cost on the
/// charter hours.</param>
public sealed record ManagedYear(
    GateReport Owned,
    string Name,
    double OwnerHours,
    double CharterHours,
    decimal Fee,
    decimal Share,
    decimal CharterCrew,
    decimal Company,
    decimal OwnedSameHours,
    decimal Owned400,
    decimal OwnerCharterNet,
    decimal CompanyAiCrew) {
    /// <summary>Full de-icings counted into one year.</summary>
    public const int DeIcingsPerYear = 10;
}

/// <summary>The whole administration measured on the gate's model: each type once with its well-run
/// year, its incidental costs and its cleaning taken.</summary>
public static class ManagedYears {
    /// <summary>Every type the gate can see, administered for one year.</summary>
    public static IReadOnlyList<ManagedYear> All(
        IReadOnlyList<AircraftType> types,
        EconomyOptions e,
        FleetOptions fleet,
        ReputationOptions reputation,
        FacilityOptions facilities,
        CharterOptions charters,
        CabinOptions cabin,
        CrewOptions crew,
        ManagementOptions m) {
        // Both sets switch empty legs off. The one built with cabin is read only for its well-run
        // cleaning cost, while the report handed to Of comes from the one without it.
        var flownEmpty = GateAssumptions.AsBuilt(fleet, reputation, facilities, charters, sellsEmptyLegs: false);
        var cleaned = GateAssumptions.AsBuilt(fleet, reputation, facilities, charters, sellsEmptyLegs: false, cabin: cabin);
        // Pricing factors are computed once for all types, on assumptions with empty legs on, and
        // reused for every type's gate.
        var factors = AircraftPricing.Factors(types, e, GateAssumptions.AsBuilt(fleet, reputation, facilities, charters, true));
        var profiles = ClassProfiles.Build(types);
        var nights = NightPerPilotHour(e.Balancing, crew);
        return [.. types
            .OrderBy(t => t.Class).ThenBy(t => t.JetCardName)
            .Select(t => {
                var priced = AircraftPricing.GateFor(t, factors, profiles, e);
                // A type with no well-run year under the cabin assumptions gets zero cleaning
                // rather than being dropped.
                var cleaning = Gate.Check(t, e, cleaned, priced).WellRun?.Cleaning ?? 0m;
                // Of returns null for types it cannot compare, and the OfType filter removes them.
                // The list can therefore be shorter than types, and it keeps the class-then-name
                // order.
                return Of(Gate.Check(t, e, flownEmpty, priced), t, cleaning, e, fleet, facilities.DeIcing, nights, m);
            })
            .OfType<ManagedYear>()];
    }

    /// <summary>An AI pilot's night stay, carried per hour of a management year at WellRunHoursPerYear
    /// — zero when BalancingOptions.WellRunHoursPerYear is zero.</summary>
    public static decimal NightPerPilotHour(BalancingOptions b, CrewOptions crew)
        => b.WellRunHoursPerYear > 0 ? (decimal)(100.0 / b.WellRunHoursPerYear) * crew.Ai.NightAwayUsd : 0m;

    /// <summary>The type's owner-comparison on a flown-empty, no-assembly, bare-run well-run year,
    /// rescaled to the management charter's allowance range: OwnedSameHours/Owned400 are the same figure at the two
    /// bounds. Null when the class isn't managed, the fleet doesn't carry the row or the type works too
    /// few hours for the comparison to be given.</summary>
    public static ManagedYear? Of(
        GateReport r,
        AircraftType type,
        decimal cleaning,
        EconomyOptions e,
        FleetOptions fleet,
        DeIcingOptions deIcing,
        decimal nightPerPilotHour,
        ManagementOptions m) {
        // Both the well-run and the low year must exist, and the well-run one must log more hours,
        // because the owned slope below divides by the difference of their hours.
        if (r.WellRun is not { Hours: > 0 } a || r.Low is not { } b || a.Hours <= b.Hours) {
            return null;
        }

        // Only classes listed in OwnerClasses with a positive fleet hour rate go on. The positive
        // check also keeps the de-icing proration below from dividing by zero.
        var key = ClassProfiles.RateKey(r.Type.Class);
        if (Array.IndexOf(m.OwnerClasses, key) < 0 ||
            !fleet.HoursPerYearByClass.TryGetValue(key, out var flown) || flown <= 0) {
            return null;
        }

        // The charter's allowance is carved out of the fleet hours, and the owner keeps the rest.
        var charterHours = Management.Allowance(flown, m);
        var ownerHours = flown - charterHours;
        // The well-run revenue per hour is applied to the charter hours and rounded to whole
        // units. For example, 800,000 over 400 hours at 100 charter hours gives 200,000.
        // Math.Round without a mode rounds halves to even.
        var revenue = Math.Round(a.Revenue / (decimal)a.Hours * (decimal)charterHours, 0);
        // The class fee times twelve gives the year's administration fee.
        var fee = Management.Fee(r.Type.Class, m) * 12;
        // Split divides the charter revenue into the charter's share and the owner's part. Only
        // the owner's part feeds the owner's net below.
        var (share, owner) = Management.Split(revenue, m);
        // Ten full de-icings at the class price, or zero when the class has no price.
        var deice = deIcing.FullUsdByClass.GetValueOrDefault(key, 0m) * 10;
        // This is the owned net's slope per hour between the low and well-run years. For example,
        // nets of 300,000 at 200 h and 500,000 at 400 h give 1,000 per hour.
        var ownedStep = (a.Net - b.Net) / (decimal)(a.Hours - b.Hours);
        // Extends that straight line from the well-run hours to the fleet hours, then subtracts
        // de-icing. With the numbers above, 500 flown hours give 600,000 less de-icing.
        var ownedSameHours = Math.Round(a.Net + ownedStep * (decimal)(flown - a.Hours) - deice, 0);
        // The same figure taken at the well-run hours themselves, with no extrapolation.
        var owned400 = Math.Round(a.Net - deice, 0);
        // Fuel, maintenance, fees and cleaning are costed per well-run hour over the charter
        // hours. De-icing is charged by the charter's fraction of flown hours, e.g. 100 of 500 h
        // carries a fifth.
        var charterAiCrew = Math.Round((a.Fuel + a.Maintenance + a.Fees + cleaning) / (decimal)a.Hours * (decimal)charterHours
            + deice * (decimal)(charterHours / flown), 0);
        var charterNet = Math.Round(owner - charterAiCrew, 0);
        // Only aircraft needing two crew charge the charter a first officer. That cost is priced
        // per well-run hour with the night stay added, then multiplied by the charter hours.
        var crew = r.MinCrew >= 2
            ? Math.Round((r.FirstOfficerPerYear / (decimal)a.Hours + nightPerPilotHour) * (decimal)charterHours, 0)
            : 0m;
        // The captain's yearly cost is spread the same way. It is subtracted only in the figure
        // stored as CompanyAiCrew, not from the charter's main result.
        var ownerCrew = Math.Round(CrewRules.CaptainYearly(type, e.CostsFor(type.JetCardName)), 0);
        var ownerOwn = Math.Round((ownerCrew / (decimal)a.Hours + nightPerPilotHour) * (decimal)charterHours, 0);
        var company = Math.Round(share, 0);
        // The charter's result is the year's fee plus its rounded share, less the first-officer
        // cost. In the record this lands in Company, while the rounded share goes to Share and the
        // crew cost to CharterCrew.
        var result = fee + company - crew;
        return new(r, type.DisplayName, ownerHours, charterHours, fee, company, crew,
            result, ownedSameHours, owned400, charterNet, result - ownerOwn);
    }

    /// <summary>The checks on its own ledger, one set of verdicts per class, every type laid out —
    /// a failing type keeps its numbers, so the shortfall is legible rather than hidden.</summary>
    public static IReadOnlyList<RuleResult> Rules(IReadOnlyList<ManagedYear> years, double wellRunHours) {
        var rules = new List<RuleResult>();
        // Each class gets one block of three verdicts, in key order. A verdict holds when at least
        // one type in the class meets it, and the detail names those that don't.
        foreach (var group in years.GroupBy(m => m.Owned.Type.Class).OrderBy(x => x.Key)) {
            var cls = ClassProfiles.DisplayName(group.Key);
            var count = group.Count();
            var earns = group.Count(EarnsLess);
            rules.Add(new RuleResult(
                $"Managed {cls} earns less than the same type owned",
                earns > 0,
                $"{earns} of {count} types at {wellRunHours:0} h" + Failing(group.Where(m => !EarnsLess(m)))));
            var pays = group.Count(PaysOwner);
            rules.Add(new RuleResult(
                $"Charter pays the {cls} owner",
                pays > 0,
                $"{pays} of {count} types" + Failing(group.Where(m => !PaysOwner(m)))));
            var passes = group.Count(Passes);
            rules.Add(new RuleResult(
                $"Managed {cls} types in the draw",
                passes > 0,
                $"{passes} of {count}" + (passes < count
                    ? "; left out until tuned: " + string.Join(", ", group.Where(m => !Passes(m)).Select(m => m.Name))
                    : "")));
        }

        return rules;

        // When no type fails it returns an empty string, adding nothing to the detail.
        string Failing(IEnumerable<ManagedYear> failing) {
            var names = failing.Select(m => m.Name).ToList();
            return names is { Count: > 0 } ? "; fails it: " + string.Join(", ", names) : "";
        }
    }

    /// <summary>Whether the charter earns less than the type's owner at the well-run hours — the whole
    /// of what management has to be cheaper or better for, not what it pays its owner.</summary>
    public static bool EarnsLess(ManagedYear m)
        => m.Company < m.Owned400;

    /// <summary>Whether management leaves the owner any share once the charter is paid.</summary>
    public static bool PaysOwner(ManagedYear m) => m.OwnerCharterNet > 0;

    /// <summary>Whether a type passes both checks — the draw's own criterion, so the shortlist and
    /// the assertions share it rather than keeping duplicate lists.</summary>
    public static bool Passes(ManagedYear m) => EarnsLess(m) && PaysOwner(m);

    /// <summary>The type names the checks put aside, as measured rather than hardcoded.</summary>
    public static IReadOnlySet<string> LeftOut(IReadOnlyList<ManagedYear> years)
        => years.Where(m => !Passes(m)).Select(m => m.Owned.Type.Name).ToHashSet(StringComparer.Ordinal);

    /// <summary>The candidates the checks let through.</summary>
    public static IReadOnlyList<AircraftType> Drawable(IEnumerable<AircraftType> candidates, IReadOnlySet<string> leftOut)
        => [.. candidates.Where(t => !leftOut.Contains(t.JetCardName))];
}
