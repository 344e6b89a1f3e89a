/*
 * Drifts a client's life on the long dice: now and then a good or a hard year that moves their
 * budget and money band, the styles retirement shifts, and a clock for each child that moves them
 * from young to school to university by the years and the country's term. Every draw is made from
 * the roll the caller passes or from one keyed by the client, so a month asks the same question the
 * same way each time it is replayed.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The drift rules, used by <see cref="ClientLifeEvents"/> when drift is on.</summary>
public static class ClientDrift
{
    /// <summary>
    /// A good or hard year, at <see cref="ClientDriftOptions.FortunePerYearPercent"/> a year: the
    /// budget moves by <see cref="ClientDriftOptions.FortuneBudgetPercent"/> either way and, with
    /// money on, the money band by one within <see cref="ClientDriftOptions.MaxBandShift"/>. Null for
    /// a month with none.
    /// </summary>
    public static LifeChange? Fortune(Client c, DateTime month, DateTime at, Random roll, ClientDriftOptions o,
        ClientMoneyOptions? money)
    {
        if (roll.NextDouble() >= ClientLifeEvents.MonthChance(o.FortunePerYearPercent)) return null;
        var sign = roll.NextDouble() * 100 < o.GoodYearPercent ? 1 : -1;
        c.LifeBudgetPercent = Math.Round(ClientLifeEvents.Budget(c) * (1.0 + sign * o.FortuneBudgetPercent / 100.0), 2);
        if (money is { Enabled: true })
            c.BandShift = Math.Clamp(c.BandShift + sign, -Math.Max(0, o.MaxBandShift), Math.Max(0, o.MaxBandShift));
        var line = sign > 0
            ? $"{c.Name} has had a strong year"
            : $"{c.Name} has had a hard year and is watching costs";
        return new LifeChange(ClientHistoryKind.Fortune, at, line, Sign: sign);
    }

    /// <summary>A retiree's styles: each drawn step moved by <see cref="ClientDriftOptions.RetiredStyles"/>, kept within -2 to 2; null stays null.</summary>
    public static Dictionary<string, int>? Retired(Dictionary<string, int>? styles, ClientDriftOptions o)
    {
        if (styles is null) return null;
        var moved = new Dictionary<string, int>(styles);
        foreach (var (style, step) in o.RetiredStyles)
            moved[style] = Math.Clamp(moved.GetValueOrDefault(style) + step, -2, 2);
        return moved;
    }

    /// <summary>
    /// When a child's stage clock started: their stamp where they have one, else a day drawn for
    /// the child (keyed by the client and the child's place) somewhere in the stage's length before
    /// the month, so children already at a stage do not all move on together.
    /// </summary>
    public static DateTime StageFrom(Client c, HouseholdChild child, int index, DateTime month, ClientDriftOptions o)
    {
        if (child.StageFromUtc is { } stamped) return stamped;
        var years = child.Stage switch { "Young" => o.YoungYears, "School" => o.SchoolYears, _ => 0 };
        if (years <= 0) return month;
        var monthsIn = LivesRoll.Mixed(c.Id, $"drift:stage:{index}:{child.Stage}").Next(0, years * 12);
        return month.AddMonths(-monthsIn);
    }

    /// <summary>Whether a young child starts school this month: their clock has run <see cref="ClientDriftOptions.YoungYears"/>.</summary>
    public static bool SchoolDue(DateTime start, DateTime month, ClientDriftOptions o) =>
        month >= start.AddYears(Math.Max(0, o.YoungYears));

    /// <summary>
    /// Whether a school child starts university this month: their clock has run
    /// <see cref="ClientDriftOptions.SchoolYears"/> and it is the month terms start in their home
    /// country (or the default month where the country is unknown or not listed).
    /// </summary>
    public static bool UniversityDue(DateTime start, DateTime month, ClientDriftOptions o, string? country)
    {
        var term = country is not null && o.UniversityMonthByCountry.TryGetValue(country, out var m) ? m : o.UniversityMonth;
        return month >= start.AddYears(Math.Max(0, o.SchoolYears)) && month.Month == term;
    }
}
