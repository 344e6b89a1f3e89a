/*
 * Pure maintenance rules over an Aircraft and MaintenanceOptions, with every time comparison made
 * against the nowUtc passed in. For picks the per-kind inspection settings that Restores and
 * Status read. Status turns the last inspection's hours and date into hours left, due and due-soon
 * flags, and a share of life left. FlyBlockers gathers open maintenance windows, due inspections
 * and grounding squawks into messages. The remaining functions price the work: defect chance per
 * leg, repair days with callout days, repair and refurbishment cost, and the split of a bill
 * between reserve and debt.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Maintenance;

public sealed record InspectionStatus(InspectionKind Kind, double HoursLeft, DateTime? DueUtc, bool IsDue, bool IsDueSoon,
    double ShareLeft = 1, bool ByDate = false);

/// <summary>
/// The maintenance rules as pure functions; nothing here calls the clock except through the arguments it is given.
/// </summary>
public static class MaintenanceRules
{
    /// <summary>
    /// Any kind other than Minor or Major falls through to the engine settings; HoursSince, Status
    /// and Name use the same fall-through.
    /// </summary>
    public static InspectionOptions For(InspectionKind kind, MaintenanceOptions o) => kind switch
    {
        InspectionKind.Minor => o.Minor,
        InspectionKind.Major => o.Major,
        _ => o.Engine,
    };

    /// <summary>
    /// Clamped at zero, so recorded last-inspection hours above the airframe hours read as 0 rather
    /// than a negative figure.
    /// </summary>
    public static double HoursSince(InspectionKind kind, Aircraft a) => Math.Max(0, a.AirframeHours - kind switch
    {
        InspectionKind.Minor => a.LastMinorHours,
        InspectionKind.Major => a.LastMajorHours,
        _ => a.LastEngineHours,
    });

    /// <summary>
    /// How much condition one visit restores: <c>RestoresCondition</c>, scaled down when the tail had not
    /// flown enough hours for the schedule to have called for the inspection yet, so it cannot be milked.
    /// </summary>
    public static double Restores(InspectionKind kind, double hoursSinceLast, MaintenanceOptions o)
    {
        var options = For(kind, o);
        // With a 100 h interval and 50 h flown since the last visit, the factor is 0.5 and half of
        // RestoresCondition comes back; 150 h clamps to 1. A zero interval, or RestoreByHoursFlown
        // off, gives the full amount.
        return o.RestoreByHoursFlown && options.IntervalHours > 0
            ? options.RestoresCondition * Math.Clamp(hoursSinceLast / options.IntervalHours, 0, 1)
            : options.RestoresCondition;
    }

    /// <summary>Whichever of the hours and the months come first.</summary>
    public static InspectionStatus Status(Aircraft a, InspectionKind kind, DateTime nowUtc, MaintenanceOptions o)
    {
        var options = For(kind, o);
        var (last, lastUtc) = kind switch
        {
            InspectionKind.Minor => (a.LastMinorHours, a.LastMinorUtc),
            InspectionKind.Major => (a.LastMajorHours, a.LastMajorUtc),
            _ => (a.LastEngineHours, a.LastEngineUtc),
        };
        // With no hour interval, hoursLeft is double.MaxValue, so the tail never falls due by
        // hours. For example, last 1000, interval 100 and airframe 1080 leave 20 h.
        var hoursLeft = options.IntervalHours > 0 ? last + options.IntervalHours - a.AirframeHours : double.MaxValue;
        // A date limit needs both a month interval and a recorded date; otherwise dueUtc stays
        // null and only hours count.
        var dueUtc = options.IntervalMonths > 0 && lastUtc is { } ? lastUtc.Value.AddMonths(options.IntervalMonths) : (DateTime?)null;
        var due = hoursLeft <= 0 || dueUtc is { } d && d <= nowUtc;
        // Due soon applies only when the inspection is not already due. It triggers within
        // DueSoonFraction of the interval by hours, or by days with a month taken as 30.4 days;
        // with a fraction of 0.1 and a 100 h interval, 10 h or fewer left counts.
        var soon = !due && (hoursLeft <= options.IntervalHours * o.DueSoonFraction
            || dueUtc is { } d2 && options.IntervalMonths > 0 && (d2 - nowUtc).TotalDays <= options.IntervalMonths * 30.4 * o.DueSoonFraction);
        // The share of life left on either schedule: the smaller share is the pressing one.
        var shareByHours = options.IntervalHours > 0 ? Math.Max(0, hoursLeft) / options.IntervalHours : double.MaxValue;
        // A missing date schedule gives MaxValue here, so the hours share decides.
        var shareByDate = dueUtc is { } d3 && options.IntervalMonths > 0 ? Math.Max(0, (d3 - nowUtc).TotalDays) / (options.IntervalMonths * 30.4) : double.MaxValue;
        // The share is capped at 1, and ByDate is true only when the date share is strictly
        // smaller. With neither schedule set, the result is share 1 and ByDate false. Hours left
        // are rounded to one decimal.
        return new InspectionStatus(kind, Math.Round(hoursLeft, 1), dueUtc, due, soon, Math.Min(1, Math.Min(shareByHours, shareByDate)), shareByDate < shareByHours);
    }

    /// <summary>
    /// Always three entries, in Minor, Major, Engine order.
    /// </summary>
    public static IReadOnlyList<InspectionStatus> Inspections(Aircraft a, DateTime nowUtc, MaintenanceOptions o) =>
        [Status(a, InspectionKind.Minor, nowUtc, o), Status(a, InspectionKind.Major, nowUtc, o), Status(a, InspectionKind.Engine, nowUtc, o)];

    /// <summary>An open grounding squawk holds the tail until fixed; any other open squawk holds it once its
    /// deferral has run out by the moment asked about.</summary>
    public static bool Grounds(Squawk s, DateTime nowUtc) => s is { FixedUtc: null, Severity: SquawkSeverity.Grounding }
        || s is { FixedUtc: null, DeferUntilUtc: { } d } && d <= nowUtc;

    /// <summary>
    /// Why a dispatch should not go: an open grounding squawk, a due inspection, an open maintenance window.
    /// </summary>
    public static IReadOnlyList<string> FlyBlockers(Aircraft a, IEnumerable<Squawk> squawks, DateTime nowUtc, MaintenanceOptions o)
    {
        var blockers = new List<string>();
        // A window that has ended by nowUtc no longer blocks.
        if (a.InMaintenanceUntilUtc is { } until && until > nowUtc)
            blockers.Add($"{a.Registration} is in maintenance until {until:MMM d, HH:mm}Z.");
        foreach (var s in Inspections(a, nowUtc, o).Where(s => s.IsDue))
            blockers.Add($"{a.Registration}: the {Name(s.Kind)} is due. Book it on the Maintenance page.");
        // Only squawks whose AircraftId matches this tail are considered, so the whole fleet's
        // squawks may be passed in.
        foreach (var s in squawks.Where(s => s.AircraftId == a.Id && Grounds(s, nowUtc)))
            blockers.Add($"{a.Registration} is grounded: {s.Title}. Repair it on the Maintenance page.");
        // An empty list means nothing stands in the way of dispatch.
        return blockers;
    }

    public static string Name(InspectionKind kind) => kind switch
    {
        InspectionKind.Minor => "minor inspection",
        InspectionKind.Major => "major inspection",
        _ => "engine overhaul",
    };

    /// <summary>True when a flight spent longer over a speed limit than the options allow.</summary>
    public static bool NeedsOverspeedInspection(FlightLog log, MaintenanceOptions o) =>
        log.OverspeedSeconds > o.OverspeedInspectionSeconds
        || log.FlapOverspeedSeconds > o.FlapOverspeedInspectionSeconds
        || log.GearOverspeedSeconds > o.GearOverspeedInspectionSeconds;

    /// <summary>
    /// The chance an engine discrepancy turns up during one leg. Driven by how worn the tail is: an engine
    /// above SquawksBelowCondition cannot have one, and below it the chance grows with every point lost.
    /// </summary>
    public static double SquawkChance(double hours, double conditionPercent, MaintenanceOptions o)
    {
        // With SquawksBelowCondition 80, condition 70 and 0.5 per hour per point, perHour is 10 ×
        // 0.5 / 100 = 0.05; a condition at or above the threshold gives 0.
        var perHour = Math.Max(0, o.SquawksBelowCondition - conditionPercent) * o.SquawkChancePerHourPerPoint / 100.0;
        // Each hour counts as an independent trial: a 2 h leg at 0.05 gives 1 − 0.95² ≈ 0.0975.
        // The hourly figure is capped at 1, and negative hours count as zero.
        return 1 - Math.Pow(1 - Math.Min(1, perHour), Math.Max(0, hours));
    }

    /// <summary>
    /// How many days a repair holds the aircraft: the work itself, plus the callout days when it is done
    /// away from the shop, capped at MaxDays. Unscheduled work adds no callout days.
    /// </summary>
    public static double Days(double days, bool atShop, MaintenanceOptions o, bool unscheduled = false) =>
        unscheduled ? Math.Min(o.MaxDays, days) : Math.Min(o.MaxDays, days + (atShop ? 0 : o.CalloutExtraDays));

    /// <summary>
    /// Work hours times rate, plus the class callout fee when away from the shop, rounded to whole
    /// units with halves away from zero. For example, 2.5 h at 120 away from the shop with a 300
    /// fee gives 600.
    /// </summary>
    public static decimal Cost(double costHours, decimal ratePerHour, bool atShop, MaintenanceOptions o, AircraftClass? aircraftClass = null) =>
        Math.Round((decimal)costHours * ratePerHour + (atShop ? 0 : Callout(aircraftClass, o)), 0, MidpointRounding.AwayFromZero);

    /// <summary>The callout fee for the aircraft's class, or the general callout fee when there is no class
    /// to go by or no fee set for it.</summary>
    public static decimal Callout(AircraftClass? aircraftClass, MaintenanceOptions o) =>
        o.Squawks.Enabled && aircraftClass is { } c && o.Squawks.CalloutUsdByClass.TryGetValue(ClassProfiles.RateKey(c), out var fee) && fee > 0
            ? fee
            : o.CalloutUsd;

    /// <summary>The refurbishment bill, a share of the value the work adds.</summary>
    public static decimal RefurbishCost(decimal valueNow, decimal valueAfter, MaintenanceOptions o) =>
        Math.Round(Math.Max(0, valueAfter - valueNow) * (decimal)o.RefurbishCostPercentOfValueGained / 100m,
            0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// How a bill splits between the money already on hand and what is still owed: the reserve pays first,
    /// the rest is debt.
    /// </summary>
    public static (decimal Paid, decimal Debt) Split(decimal cost, decimal reserve) =>
        (Math.Min(cost, Math.Max(0, reserve)), Math.Max(0, cost - Math.Max(0, reserve)));
}
