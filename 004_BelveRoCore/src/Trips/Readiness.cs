/*
 * Builds the crew and fuel lines of a leg's Ready checklist as ReadinessCheck records, and any
 * blocking line makes an aircraft unavailable. The fuel line turns the planned ramp pounds into
 * gallons of the grade by its density. It then compares on-board plus ordered fuel, capped at tank
 * capacity, within a tolerance, and words each outcome in invariant-culture text.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Trips;

/// <summary>One checklist line on a leg's Ready tab; Blocks marks a line that stops the leg from
/// starting.</summary>
public sealed record ReadinessCheck(string Label, string Text, bool Ok, bool Blocks = false);

/// <summary>One aircraft the crew could take, its readiness lines and its class; it is available
/// when none of its lines blocks.</summary>
public sealed record AircraftReadiness(System.Guid LegId, string Registration, string TypeName,
    string LocationIcao, bool Freelance, IReadOnlyList<ReadinessCheck> Checks,
    AircraftClass? Class = null)
{
    /// <summary>
    /// True for an empty check list, since All holds when there is nothing to test.
    /// </summary>
    public bool Available => Checks.All(c => !c.Blocks);
}

/// <summary>
/// What a leg's Ready tab tells the crew before they start: crew not yet aboard, and the fuel on
/// board and ordered against what the plan will burn.
/// </summary>
public static class Readiness
{
    /// <summary>The fuel line when no fuel is on record.</summary>
    public const string NoFuelOnRecord = "No fuel on record yet: what's aboard is bought when tracking starts.";

    /// <summary>The blocking checks for crew not yet aboard: the first officer and the relief pilot.</summary>
    public static IEnumerable<ReadinessCheck> CrewNotAboard(IEnumerable<ReadinessCheck> checks) =>
        checks.Where(c => c.Blocks && c.Label is "First officer" or "Relief pilot");

    /// <summary>
    /// The fuel line: what's on board plus what's ordered (capped at the tanks' capacity) against
    /// the plan's ramp fuel in gallons of the grade, within the match tolerance.
    /// </summary>
    public static ReadinessCheck Fuel(double? onBoardGal, double orderedGal, double? rampFuelLb,
        FuelGrade grade, double? capacityGal, FuelOptions o, bool dispatched)
    {
        var gradeName = FuelGrades.Name(grade);
        // A missing measurement passes as Ok whatever the order or plan.
        if (onBoardGal is not { } measured)
            return new ReadinessCheck("Fuel", NoFuelOnRecord, Ok: true);
        // A negative order counts as nothing.
        var loaded = Math.Max(0, orderedGal);
        // Capacity caps the sum: 80 gal measured plus 50 ordered in 120-gallon tanks counts as
        // 120.
        var onBoard = capacityGal is { } cap ? Math.Min(cap, measured + loaded) : measured + loaded;
        var have = loaded > 0 ? Text($"{measured:N0} gal on board and {loaded:N0} gal ordered")
            : Text($"{measured:N0} gal on board");

        // No ramp fuel or no usable density means no plan to be short for.
        var density = (double)FuelGrades.DensityLbPerGal(grade, o);
        if (rampFuelLb is not { } needed || needed <= 0 || density <= 0)
            return new ReadinessCheck("Fuel", $"{Capital(have)} ({gradeName}).", Ok: true);

        // Rounds up to whole gallons. The 1e-6 keeps a quotient that is whole but for floating
        // error, such as 100.0000000001, from becoming 101.
        var gal = Math.Ceiling(needed / density - 1e-6);
        // The tolerance is taken for the planned gallons and widens both the capacity test and the
        // shortfall test.
        var slack = o.MatchToleranceGal(gal);
        var need = Text($"the plan's {needed:N0} lb ramp fuel is {gal:N0} gal of {gradeName}");

        // A plan needing more than the tanks hold can't be met by ordering, so say as much.
        if (capacityGal is { } fits && gal > fits + slack)
            return new ReadinessCheck("Fuel", Text($"{Capital(need)}, more than the {fits:N0} gal the tanks hold: plan it again with less."), Ok: false);

        // For example, 300 gal needed with 5 gal of slack passes at 295 on board. At 280 it
        // reports 20 gal short, and the advice given depends on whether the leg is already
        // dispatched.
        return onBoard >= gal - slack
            ? new ReadinessCheck("Fuel", $"{Capital(have)}: {need}.", Ok: true)
            : new ReadinessCheck("Fuel", Text($"{Capital(have)}, {gal - onBoard:N0} gal short: {need}. ")
                + (dispatched ? "Order the rest on the Fuel page before you start."
                    : "Dispatching orders it, with its box ticked."), Ok: false);
    }

    /// <summary>Upper-cases the first letter.</summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Formats with the invariant culture.</summary>
    private static string Text(System.FormattableString s) => System.FormattableString.Invariant(s);
}
