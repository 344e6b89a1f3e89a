/*
 * Decides whether the weekly world report is due and, if so, builds it from the save database.
 * ReportAsync checks the configured weekday and hour against the current ISO week and skips weeks
 * that already have a stored report. It then gathers operator, region, event, festival and fuel
 * sections and drops the empty ones. The remaining sections are stored as a WeeklyReport, along
 * with a fleet snapshot that next week's report compares against. They are also posted as a world
 * news item through the same context before saving.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class NewsRoom
{
    /// <summary>
    /// Once the configured weekday and hour of the ISO week have passed, print the world's weekly
    /// report (carriers, regions, events, festivals and fuel) as a world post and a stored report
    /// to compare weeks by. Returns 1 when a report was printed, otherwise 0.
    /// </summary>
    private async Task<int> ReportAsync(DateTime now, CancellationToken ct)
    {
        if (!newswire.Options.WeeklyReport.Enabled || saves is null)
        {
            return 0;
        }
        // An unrecognised weekday falls back to Monday, and parsing ignores case.
        DayOfWeek day = Enum.TryParse(newswire.Options.WeeklyReport.Weekday, true, out DayOfWeek parsed) ? parsed : DayOfWeek.Monday;
        // The due moment lies inside the current ISO week. With Wednesday and hour 9, a Tuesday
        // call returns 0 and a call on Wednesday at 10:00 proceeds. An hour of 30 clamps to 23.
        DateTime due = ISOWeek.ToDateTime(ISOWeek.GetYear(now), ISOWeek.GetWeekOfYear(now), day).AddHours(Math.Clamp(newswire.Options.WeeklyReport.Hour, 0, 23));
        if (now < due)
        {
            return 0;
        }
        string? week = WeekKey(now);
        await using SaveDbContext db = await saves.CreateDbContextAsync(ct);
        // Once a report for this week key exists, later calls that week return 0, so the report
        // prints at most once a week.
        if (await db.WeeklyReports.AnyAsync(r => r.Week == week, ct))
        {
            return 0;
        }
        // The newest stored report supplies last week's fleet counts for comparison, and is null
        // on the very first report.
        WeeklyReport? last = await db.WeeklyReports.AsNoTracking().OrderByDescending(r => r.AtUtc).FirstOrDefaultAsync(ct);
        int top = Math.Max(1, newswire.Options.WeeklyReport.Top);
        var operators = await db.Operators.AsNoTracking().Select(op => new { op.Id, op.Name, op.FoldedUtc, op.FoundedUtc, op.AcquiredUtc, op.AcquiredByCompanyId, op.MergedUtc, op.MergedIntoId, Fleet = op.Fleet.Count }).ToListAsync(ct);
        // Lists mergers from the last seven days. A merge target missing from the operators yields
        // an empty name.
        List<(string, string)> merged = operators.Where(op => op.MergedUtc >= now.AddDays(-7)).Select(op => (op.Name, operators.FirstOrDefault(o => o.Id == op.MergedIntoId)?.Name ?? "")).ToList();
        var opened = await db.OperatorStations.AsNoTracking().Where(x => x.OpenedUtc >= now.AddDays(-7) && x.ClosedUtc == null).Join(db.Operators, x => x.OperatorId, o => o.Id, (x, o) => new { o.Name, x.Icao }).ToListAsync(ct);
        List<string> lifeLines = OperatorLifeLines(merged, opened.Select(x => (x.Name, x.Icao)).ToList(), top);
        // Merged operators leave the report, while folded ones stay so their folding can still be
        // listed.
        var live = operators.Where(op => op.MergedUtc is null).ToList();
        List<Guid> buyerIds = live.Where(op => op.AcquiredUtc >= now.AddDays(-7)).Select(op => op.AcquiredByCompanyId).OfType<Guid>().Distinct().ToList();
        // A blinded buyer is named simply rather than as their company.
        Dictionary<Guid, string> buyers = buyerIds.Count == 0
            ? []
            : await db.Companies.IgnoreQueryFilters().AsNoTracking().Where(c => buyerIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.RankingsHidden ? "a company" : c.Name, ct);
        // Only operators still trading enter the stored fleet snapshot.
        var ctx = live.Where(op => op.FoldedUtc is null);
        var fleets = ctx.ToDictionary(op => op.Id, op => op.Fleet);
        var sections = new List<ReportSection>
        {
            OperatorsSection(live.Select(op => (op.Id, op.Name, op.Fleet, op.FoldedUtc, op.FoundedUtc, op.AcquiredUtc, buyers.TryGetValue(op.AcquiredByCompanyId ?? Guid.Empty, out string? who) ? who : null)).ToList(), last?.Fleets(), now, top, lifeLines),
            await TopRegionsAsync(db, top, ct),
            await EventsSectionAsync(newswire.Options.WeeklyReport, now, top, ct),
            FestivalsSection(now, top),
        };
        sections.Add(await FuelSectionAsync(now, ct));
        // If every section is empty, nothing is stored, so a later call the same week tries again.
        sections.RemoveAll(s => s.Lines.Count == 0);
        if (sections.Count == 0)
        {
            return 0;
        }
        // The title uses the part of the week key after its first dash.
        string title = "The world this week, " + week![(week.IndexOf('-') + 1)..];
        db.WeeklyReports.Add(new WeeklyReport
        {
            Week = week,
            AtUtc = now,
            Title = title,
            SectionsJson = JsonSerializer.Serialize(sections),
            FleetsJson = JsonSerializer.Serialize(fleets),
        });
        NewsPost post = NewsPost.World(ReportKind, Headline(title, sections), "world.report:" + week) with
        {
            Detail = Bullets(sections),
            Weight = newswire.Options.WeeklyReport.Weight,
            AtUtc = now,
        };
        await newswire.PostAsync(db, post, ct);
        // The report row is only written here, after posting. A failure earlier leaves the week
        // unreported, so it is retried.
        _ = await db.SaveChangesAsync(ct);
        return 1;
    }
}
