/*
 * Files world headlines on a schedule. Every RunAsync call first runs the operators' positioning
 * plans. Then, at most once an hour unless forced, it runs each optional service's pass and this
 * class's own storylines in a fixed order and adds up how many lines were posted. Every storyline
 * goes through a local wrapper that logs a failure, counts that storyline as zero and marks the
 * run failed, so the hour gate is not moved on and the next call retries the whole run. Each story
 * carries a dedup key built from an FBO id and a day, or from an ISO year and week, so reruns file
 * nothing twice. Database reads use short-lived contexts from the optional factory, and passes
 * that need one do nothing without it.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Rankings;

namespace BelveRo.Data;

/// <summary>
/// The weekly newswire: everything in the world that's worth a headline. Runs on its own
/// timer and posts through <see cref="Newswire"/> (dedup on a key each story names), so
/// every running process can pass by all week while exactly one of them files each story:
/// the plan in the deck, a client moving by, the event weeks turning, a rival winning a
/// court, the fuel week, an FBO's record week, a rank position. Each story states its own
/// numbers; none telegraph what to do about it.
/// </summary>
public sealed partial class NewsRoom(
    Newswire newswire, EventService events, CharterBoardService board, FuelBenchmarkStore fuel,
    FuelOptions fuelOptions, TimeProvider time, ILogger<NewsRoom> logger,
    IDbContextFactory<SaveDbContext>? saves = null, RankingService? rankings = null,
    BelveRo.Core.Operators.OperatorOptions? operatorBooks = null,
    ClientCourtingService? courting = null, UndercutService? undercut = null,
    ClientCancelService? cancels = null, PlannerService? planner = null,
    TimeTalksService? talks = null, AcquisitionService? acquisitions = null,
    PassOnService? passOn = null)
{
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call always gets past the hour gate, and it is
    /// only moved on when no storyline failed.
    /// </summary>
    private DateTime _lastRun;
    private readonly Dictionary<string, DateTime> _passDone = new(StringComparer.Ordinal);
    private const string Tiers = "SABCDEF";
    public const string ReportKind = "world.report";
    private readonly Dictionary<(Guid Company, RankingMeasure Measure), (string Phrase, HashSet<Guid> Rivals)>
        _ahead = [];

    public async Task RunAsync(bool force = false, CancellationToken ct = default)
    {
        // The clock is read once here and every pass gets this same instant, so all storylines
        // agree on which day and week it is.
        var now = time.GetUtcNow().UtcDateTime;

        // The operators' plans land in the deck first, so a plan that starts (or drops)
        // this pass files its own headline below, in the same week.
        if (planner is not null)
        {
            // Planning sits before the hour gate, so it runs on every call, even a gated one, and
            // its failure is only logged; it never marks the run failed.
            try
            {
                var planned = await planner.SweepAsync(now, ct);
                if (planned > 0)
                    logger.LogInformation("News room: {Count} positioning plans started or dropped", planned);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                logger.LogError(ex, "News room: positioning plans failed");
            }
        }

        // Example: after a clean run at 10:00, a call at 10:40 returns here, while a call at 11:00
        // is exactly an hour later, not less, so it goes ahead.
        if (!force && now - _lastRun < TimeSpan.FromHours(1)) return;

        // A pass any storyline fails all the way through is not done; the next pass retries
        // the whole thing, and whatever already landed is skipped by its dedup key.
        var failed = false;
        // Holds only lines actually posted; a story the newswire rejects as already filed adds
        // nothing.
        var written = 0;
        if (undercut is not null) written += await PassAsync("the undercut plays",
            () => undercut.RunAsync(now, ct));
        if (acquisitions is not null) written += await PassAsync("the operators' sales",
            () => acquisitions.TickAsync(now, ct));
        if (passOn is not null) written += await PassAsync("operators' overflow",
            async () => (await passOn.RunAsync(now, ct)).Hired.Count);
        if (courting is not null) written += await PassAsync("rivals' courting",
            () => courting.TickCourtingAsync(now, ct));
        if (cancels is not null) written += await PassAsync("clients' cancellations",
            () => cancels.RunAsync(now, ct));
        if (talks is not null) written += await PassAsync("clients' asks to move",
            () => talks.ReconcileAsync(now, ct));
        // The class's own storylines run after the services' passes, so headlines the services
        // post reach the newswire first.
        written += await PassAsync("event weeks", () => PostEventWeekAsync(now, ct));
        written += await PassAsync("the fuel week", () => FuelWeekAsync(now, ct));
        written += await PassAsync("FBO records", () => FboRecordsAsync(now, ct));
        written += await PassAsync("rivalry", () => RunRivalryAsync(now, ct));
        written += await PassAsync("the weekly report", () => ReportAsync(now, ct));

        // After a failure the next call, even minutes later, runs every pass again, and whatever
        // already landed is turned away by its key.
        if (!failed) _lastRun = now;
        if (written > 0) logger.LogInformation("News room: {Count} lines posted", written);

        // One storyline's pass: a failure is logged and leaves the whole run to be retried.
        async Task<int> PassAsync(string what, Func<Task<int>> pass)
        {
            try
            {
                // Cancellation is rethrown only when the caller's token asked for it; any other
                // exception, including a cancellation from elsewhere, is caught and counted as a
                // failure.
                return await pass();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                failed = true;
                logger.LogError(ex, "News room: {What} failed", what);
                return 0;
            }
        }
    }

    /// The tier letters ranked best first, in S–F order.
    private static int? Rank(string? tier)
        => tier is { Length: 1 } && Tiers.IndexOf(char.ToUpperInvariant(tier[0])) is >= 0 and var i ? i : null;

    /// The keys among these that the newswire has already filed.
    private async Task<HashSet<string>> SaidAsync(List<string> keys, CancellationToken ct)
    {
        // With no save database the set is empty, so every key counts as not yet filed.
        if (saves is null) return [];
        await using var db = await saves.CreateDbContextAsync(ct);
        // Turning off the "Company" filter finds keys filed under any company.
        var found = await db.NewsItems.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(n => keys.Contains(n.Key)).Select(n => n.Key).ToListAsync(ct);
        return found.ToHashSet(StringComparer.Ordinal);
    }

    /// An FBO's record day: yesterday's arrivals beat every earlier day's. One story per FBO
    /// per day.
    private async Task<int> FboRecordsAsync(DateTime now, CancellationToken ct)
    {
        var options = newswire.Options.FboRecords;
        if (!options.Enabled || saves is null) return 0;

        // Yesterday is taken from the UTC date of now.
        var yesterday = DateOnly.FromDateTime(now).AddDays(-1);
        await using var db = await saves.CreateDbContextAsync(ct);

        // Only days whose players plus NPC arrivals reach MinArrivals can be records.
        var yesterdays = await db.FboArrivalDays.AsNoTracking()
            .Where(d => d.Day == yesterday && d.Players + d.Npc >= options.MinArrivals)
            .ToListAsync(ct);

        var posted = 0;
        foreach (var day in yesterdays)
        {
            var total = day.Players + day.Npc;
            // The cast to int? makes MaxAsync return null when the FBO has no earlier days at all.
            var previous = await db.FboArrivalDays.AsNoTracking()
                .Where(d => d.FboId == day.FboId && d.Day < yesterday)
                .MaxAsync(d => (int?)(d.Players + d.Npc), ct);
            // Example: an earlier best of 40 and 41 yesterday posts, but 40 yesterday is a tie and
            // is skipped; no history, or a best of 0, also skips, so a first recorded day is never
            // a record.
            if (previous is not > 0 || total <= previous.Value) continue;

            // Only an FBO the company still owns is named.
            var name = await db.OwnedFbos.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(f => f.FboId == day.FboId && f.SoldUtc == null).Select(f => f.Name).FirstOrDefaultAsync(ct);
            // A null name means no unsold ownership row, so the record goes unreported.
            if (name is null) continue;

            var text = $"{name} at {day.AirportIcao} had its busiest day yet: {NewsText.Count(total, "arrival")}";
            // The key pairs the FBO id with yesterday's date, so a second run on the same day
            // files nothing new.
            var item = NewsPost.Airport(day.AirportIcao, null, "fbo.record", text, $"fbo.record:{day.FboId}:{yesterday:yyyy-MM-dd}")
                with { Tone = "Good", Weight = options.Weight };
            if (await newswire.PostAsync(item, ct)) posted++;
        }
        return posted;
    }

    /// <summary>The jet fuel benchmark moving the whole roster's overheads: the latest price
    /// against the one a week before it, one story a week at most.</summary>
    private async Task<int> FuelWeekAsync(DateTime now, CancellationToken ct)
    {
        var options = newswire.Options.Fuel;
        // With a fixed fuel price there is no weekly move to report.
        if (!options.Enabled || fuelOptions.IsFixed) return 0;

        // A fourteen-day window is enough to hold the latest point and a point at least seven days
        // before it.
        var since = DateOnly.FromDateTime(now).AddDays(-14);
        var points = await fuel.SinceAsync("EER_EPJK_PF4_RGC_DPG", since, ct);
        if (points.Count == 0) return 0;

        var latest = points.MaxBy(p => p.Date)!;
        // Takes the newest point on or before seven days earlier, not one exactly a week back, so
        // gaps in the series still give a comparison; a zero or negative base price is rejected,
        // which avoids dividing by zero.
        var week = points.Where(p => p.Date <= latest.Date.AddDays(-7)).MaxBy(p => p.Date);
        if (week is null || week.PricePerUsGallon <= 0m) return 0;

        // Example: 2.50 a gallon a week earlier and 2.75 now gives 0.25 / 2.50 × 100 = 10 percent,
        // worked in decimal and then converted to double.
        var change = (double)((latest.PricePerUsGallon - week.PricePerUsGallon) / week.PricePerUsGallon * 100m);
        // The absolute value lets a fall of the same size qualify as well as a rise.
        if (Math.Abs(change) < options.MinWeeklyChangePercent) return 0;

        var monday = latest.Date.ToDateTime(TimeOnly.MinValue);
        // The percentage is rounded to a whole number, so 9.6 reads as 10, and a rise is toned as
        // a warning while a fall is good news.
        var text = $"Jet fuel {(change > 0 ? "up" : "down")} {Math.Abs(change):0}% this week: the benchmark at "
            + $"${latest.PricePerUsGallon:0.00} a gallon, and FBO prices follow";
        // The key uses the ISO year and week of the latest price's date, so there is at most one
        // fuel story per week; the ISO year keeps early-January dates in the week they belong to.
        var item = NewsPost.World("fuel.week", text, $"fuel.week:{ISOWeek.GetYear(monday)}-W{ISOWeek.GetWeekOfYear(monday):00}")
            with { Tone = change > 0 ? "Warn" : "Good", Weight = options.Weight };
        return await newswire.PostAsync(item, ct) ? 1 : 0;
    }

    /// <summary>The ISO week a moment falls in, as year and week number.</summary>
    public static string WeekKey(DateTime t) => $"{ISOWeek.GetYear(t)}-W{ISOWeek.GetWeekOfYear(t):00}";
}
