/*
 * Builds the sections and headline of the weekly world report from the shared record.
 * OperatorsSection compares each operator's current fleet with a snapshot taken a week earlier and
 * lists operators that started, closed or were bought in the last seven days; OperatorLifeLines
 * adds merger and new-base lines to it. Other methods read region demand, festivals, the coming
 * week's events and the fuel benchmark. Every list is capped at `top` and sorted with ordinal
 * tie-breaks, so the same record always gives the same lines in the same order. Headline then
 * reads the first line of each finished section to write a one-line summary.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Economy;
using BelveRo.Core.Market;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// Files the weekly world report out of the shared record: this week's operator fleets against last
/// week's, the jet-fuel benchmark, which regions dominated, and what the mailbag shows falling due.
/// Other services write news; this is the one that reads across everything and writes the summing-up,
/// so it lives knowing each of their facades. Deterministic by week: it looks back over the last week's
/// filings, the fuel benchmark since then, and the fleet as of the week's close, so running it twice
/// gives the same report.
/// </summary>
public sealed partial class NewsRoom
{
    /// <summary>
    /// When `before` is null there is no snapshot, so growth and shrinkage are skipped. The start,
    /// close and purchase lists still come from dates within seven days of `now`.
    /// </summary>
    private static ReportSection OperatorsSection(List<(Guid Id, string Name, int Fleet, DateTime? Closed, DateTime? Founded, DateTime? ClosedAt, string? Acquirer)> operators, Dictionary<Guid, int>? before, DateTime now, int top, List<string>? life = null)
    {
        var lines = new List<string>();
        var weekAgo = now.AddDays(-7);
        if (before is not null)
        {
            // Only open operators that appear in the snapshot and whose fleet count moved are
            // kept. An operator founded since the snapshot has no entry, so it is skipped. The
            // lookup `before[op.Id]` cannot miss here, because TryGetValue has already succeeded.
            var changed = operators
                .Where(op => op.Closed is null && before.TryGetValue(op.Id, out var was) && op.Fleet != was)
                .Select(op => (op.Name, Delta: op.Fleet - before[op.Id]))
                .ToList();
            var grew = changed.Where(m => m.Delta > 0)
                .OrderByDescending(m => m.Delta).ThenBy(m => m.Name, StringComparer.Ordinal)
                .Take(top).ToList();
            // Sorting ascending puts the largest losses first. A fleet of 12 that was 15 gives a
            // Delta of −3, which prints as "−3" because the negated Delta is written after a minus
            // sign.
            var shrank = changed.Where(m => m.Delta < 0)
                .OrderBy(m => m.Delta).ThenBy(m => m.Name, StringComparer.Ordinal)
                .Take(top).ToList();
            if (grew.Count > 0)
                lines.Add("Grew: " + string.Join(", ", grew.Select(m => $"{m.Name} +{m.Delta}")));
            if (shrank.Count > 0)
                lines.Add("Shrank: " + string.Join(", ", shrank.Select(m => $"{m.Name} −{-m.Delta}")));
        }
        // A null Founded date makes the comparison false, so operators with no founding date never
        // appear here.
        var started = operators
            .Where(op => op.Founded >= weekAgo && op.Closed is null)
            .Select(op => op.Name)
            .Order(StringComparer.Ordinal).Take(top).ToList();
        // Operators whose ClosedAt equals Closed are left out of this list; they show under
        // "Bought" when ClosedAt is within the week.
        var closed = operators
            .Where(op => op.Closed >= weekAgo && op.ClosedAt != op.Closed)
            .Select(op => op.Name)
            .Order(StringComparer.Ordinal).Take(top).ToList();
        // Rows are sorted and cut to `top` by name before the acquirer text is added. A missing
        // acquirer prints as "a company".
        var bought = operators
            .Where(op => op.ClosedAt >= weekAgo)
            .OrderBy(op => op.Name, StringComparer.Ordinal).Take(top)
            .Select(op => op.Name + " (by " + (op.Acquirer ?? "a company") + ")")
            .ToList();
        if (started.Count > 0) lines.Add("Started: " + string.Join(", ", started));
        if (closed.Count > 0) lines.Add("Closed: " + string.Join(", ", closed));
        if (bought.Count > 0) lines.Add("Bought: " + string.Join(", ", bought));
        // Merger and new-base lines from OperatorLifeLines follow the fleet lines. This keeps the
        // first line a fleet line whenever one exists, which Headline relies on.
        if (life is not null && life.Count > 0) lines.AddRange(life);
        // The placeholder line depends on whether a snapshot was given: with none, it says
        // counting starts with next week's report.
        if (lines.Count == 0)
            lines.Add(before is null ? "Fleet changes are counted from next week's report" : "No operator changed its fleet");
        return new ReportSection("Operators", lines);
    }

    /// <summary>Lines for mergers and for new bases opened by operators.</summary>
    private static List<string> OperatorLifeLines(List<(string Name, string By)> merged, List<(string Operator, string Airport)> opened, int top)
    {
        var lines = new List<string>();
        // Mergers are sorted by the acquiring operator, then by the operator taken over, and only
        // then cut to `top`.
        if (merged.Count > 0)
            lines.Add("Merged: " + string.Join(", ", merged.OrderBy(m => m.By, StringComparer.Ordinal).ThenBy(m => m.Name, StringComparer.Ordinal)
                .Take(top).Select(m => m.By + " took over " + m.Name)));
        if (opened.Count > 0)
            lines.Add("New bases: " + string.Join(", ", opened.OrderBy(x => x.Operator, StringComparer.Ordinal).ThenBy(x => x.Airport, StringComparer.Ordinal)
                .Take(top).Select(x => x.Operator + " at " + x.Airport)));
        return lines;
    }

    private ReportSection FestivalsSection(DateTime now, int top)
    {
        var cultures = board.Culture();
        // With no culture data, or with festivals switched off, the section has no lines.
        if (cultures is null || !board.CultureOptions.FestivalsOn)
            return new ReportSection("Festivals", []);
        var today = DateOnly.FromDateTime(now);
        // Within each zone, festivals are gathered from every country for the next seven days.
        // Only those starting today or later are kept, and they are grouped by name, keeping the
        // earliest start. A festival's places are its own countries, capped at three names, or the
        // zone name when it lists none.
        var fromToday = cultures.Zones
            .SelectMany(z => z.Countries
                .SelectMany(c => cultures.Festivals(c, today, today.AddDays(7)))
                .Where(s => s.Start >= today)
                .GroupBy(s => s.Name)
                .Select(g =>
                {
                    var first = g.Min(s => s.Start);
                    var places = g.First().Countries is { Count: > 0 } fes ? NewsText.List([.. fes.Select(CountryName)], 3) : z.Name;
                    return (g.Key, First: first, Places: places, Note: CultureZones.Pull(g.First(), true));
                }))
            .GroupBy(x => x.Key).OrderBy(g => g.Min(x => x.First)).Take(top)
            .Select(g => $"{g.Key} in {NewsText.List([.. g.Select(x => x.Places).Distinct()], 3)}" +
                $", from {g.Min(x => x.First).ToString("ddd d MMM", CultureInfo.InvariantCulture)}: {g.First().Note}")
            .ToList();
        return new ReportSection("Festivals", fromToday);
    }

    /// <summary>The events of the coming week at or above the minimum tier, most important first, then by day and name.</summary>
    private async Task<ReportSection> EventsSectionAsync(NewsWeeklyReportOptions o, DateTime now, int top, CancellationToken ct)
    {
        // If the configured minimum tier has no rank, tier "B" is used instead. Events are kept
        // when their rank is at or below that value and they start between today and seven days
        // ahead, inclusive. Events with no rank are dropped.
        var lowest = Rank(o.MinEventTier) ?? Rank("B")!.Value;
        var today = DateOnly.FromDateTime(now);
        var week = (await events.UpcomingAsync(ct)).Where(e => Rank(e.Tier) is { } r && r <= lowest && e.FirstDay >= today && e.FirstDay <= today.AddDays(7))
            .OrderByDescending(e => e.Importance).ThenBy(e => e.FirstDay).ThenBy(e => e.Name, StringComparer.Ordinal)
            .Take(top).ToList();
        return new ReportSection("Next week's events",
        [.. week.Select(e =>
            e.Name + (e.City is { Length: > 0 } ? $" in {e.City}" : e.AirportIcao is { Length: > 0 } ? $" at {e.AirportIcao}" : "") + $", {e.FirstDay.ToString("ddd d MMM", CultureInfo.InvariantCulture)}")]);
    }

    /// <summary>The fixed fuel price, or the jet fuel benchmark and its move on the week; carries nothing when no benchmark is on record.</summary>
    private async Task<ReportSection> FuelSectionAsync(DateTime now, CancellationToken ct)
    {
        if (fuelOptions.IsFixed)
            return new ReportSection("Fuel", ["Jet fuel is at its fixed price"]);
        // The benchmark series is read from fourteen days back, so a point a full week before the
        // latest one can still be found.
        var window = await fuel.SinceAsync(
            "EER_EPJK_PF4_RGC_DPG", DateOnly.FromDateTime(now).AddDays(-14), ct);
        if (window.Count == 0)
            return new ReportSection("Fuel", []);
        var latest = window.MaxBy(p => p.Date)!;
        // The prior point is the latest one dated at least seven days before the newest. Without
        // one, or with a price of zero or less, only the current price is reported.
        var prior = window.Where(p => p.Date <= latest.Date.AddDays(-7)).MaxBy(p => p.Date);
        if (prior is null || prior.PricePerUsGallon <= 0m)
            return new ReportSection("Fuel", [$"The jet fuel benchmark is ${latest.PricePerUsGallon:0.00} a gallon"]);
        // For example, 2.40 moving to 2.50 gives a change of 4.17, which prints as "up 4% on the
        // week". A move smaller than half a percent in either direction reads as steady.
        var change = (double)((latest.PricePerUsGallon - prior.PricePerUsGallon) / prior.PricePerUsGallon * 100m);
        var moved = Math.Abs(change) < 0.5 ? "steady on the week"
            : $"{(change > 0 ? "up" : "down")} {Math.Abs(change):0}% on the week";
        return new ReportSection("Fuel", [$"The jet fuel benchmark is ${latest.PricePerUsGallon:0.00} a gallon, {moved}"]);
    }

    /// <summary>
    /// Each section adds at most one phrase. The phrases that are not empty are joined with "; "
    /// after the title, and with none the title stands alone.
    /// </summary>
    internal static string Headline(string title, List<ReportSection> sections)
    {
        var parts = new List<string>();
        foreach (var section in sections)
        {
            var word = section.Title switch
            {
                "Operators" when section.Lines[0] is var l && (l.StartsWith("Grew") || l.StartsWith("Shrank")
                    || l.StartsWith("Started") || l.StartsWith("Closed") || l.StartsWith("Bought")) => "operators on the move",
                "Busiest board" => "busiest: " + section.Lines[0].Split(':')[0],
                "Fuel" when section.Lines[0].Contains("up ") => "fuel up",
                "Fuel" when section.Lines[0].Contains("down ") => "fuel down",
                "Next week's events" => NewsText.Count(section.Lines.Count, "big event") + " ahead",
                _ => ""
            };
            parts.Add(word);
        }
        var tail = string.Join("; ", parts.Where(p => p.Length > 0));
        return tail.Length > 0 ? title + ": " + tail : title;
    }
}
