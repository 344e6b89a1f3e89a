/*
 * Counts charter-market events in memory and writes them to the database in batches. Each event is
 * first recorded in a Batch, either as a Pending job mark or as a DayCount keyed by day, region,
 * class, source and outcome. Merge then adds the batch, under _lock, to the shared _pending list
 * and _days tally. That happens at once through Now, or through OnSaved only after the DbContext's
 * save succeeds. FlushAsync swaps both collections out under the lock and writes them, and if it
 * opened no transaction itself and the write fails, it puts them back for the next flush. The
 * upsert statements add to existing rows rather than overwriting them, and old rows are deleted at
 * most once per WorldFigures day.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// The market, counted as the jobs come and go. One tally per day per region / class / source /
/// outcome, plus the job marks that are written with the next flush.
/// </summary>
public sealed partial class MarketTotals
{
    /// <summary>
    /// Guards _pending and _days, which Merge, FlushAsync and PutBack all touch; _trimmedDay is
    /// read and set outside it.
    /// </summary>
    private readonly object _lock = new();

    // The tally, by day.
    private readonly Dictionary<(int Day, string Region, string Class, string Source, string Outcome), Sums> _days = new();

    // The job marks not yet written.
    private readonly List<Pending> _pending = new();

    // The last day old rows were deleted on, so that is done once a day rather than on
    // every flush.
    private int _trimmedDay;

    /// <summary>
    /// Bounds parameters per statement: a day row takes 9, so a full chunk has 1800; a take-up row
    /// takes 5, so 1000.
    /// </summary>
    private const int RowsPerStatement = 200;

    /// <summary>
    /// With no options, Counting is false and every marking path returns before recording anything.
    /// </summary>
    private WorldFiguresOptions? _options;
    private ClientMoneyOptions? _money;

    public MarketTotals(WorldFiguresOptions? options = null, ClientMoneyOptions? money = null)
    {
        _options = options;
        _money = money;
    }

    /// <summary>Whether the world figures are counting. Nothing is marked until this is on.</summary>
    public bool Counting => _options?.Enabled ?? false;

    /// <summary>
    /// Recomputed from the options on each read; Add reads it once per mark to band the payout
    /// percent.
    /// </summary>
    private double[] Edges => WorldFigures.Edges(_options);

    /// <summary>A tally of the work in hand, until it is merged.</summary>
    public Batch Begin() => new(this);

    /// <summary>Take a tally that has been counted.</summary>
    public void Merge(Batch batch)
    {
        // An empty batch returns without taking the lock.
        if (batch.IsEmpty) return;

        lock (_lock)
        {
            // Job marks are appended in order, while day marks are folded into running sums. For
            // example, flights of 100 and 250 where only the second is a repeat give Jobs 2, Usd
            // 350, RepeatJobs 1, RepeatUsd 250.
            _pending.AddRange(batch.Counts);
            foreach (var d in batch.DayCounts)
            {
                var s = SumsOf(d.Key);
                s.Jobs++;
                s.Usd += d.Usd;
                if (d.Repeat)
                {
                    s.RepeatJobs++;
                    s.RepeatUsd += d.Usd;
                }
            }
        }
    }

    /// <summary>
    /// Whatever is marked is taken with the write that saves it, and not before it: when the
    /// save fails, the marks made for it are dropped, or they would be taken again on the next
    /// pass and the market would drift upwards.
    /// </summary>
    public void OnSaved(DbContext db, Action<Batch> count)
    {
        // When not counting, the count callback is never invoked.
        if (!Counting) return;

        var batch = Begin();
        count(batch);
        if (batch.IsEmpty) return;

        // Both handlers are declared as null first so that each lambda can unsubscribe both of
        // them.
        EventHandler<SavedChangesEventArgs>? saved = null;
        EventHandler<SaveChangesFailedEventArgs>? failed = null;
        void drop()
        {
            db.SavedChanges -= saved;
            db.SaveChangesFailed -= failed;
        }
        // Whichever event fires first detaches both handlers, so the batch is merged at most once.
        // Later saves on the same context never merge it again, and a failed save simply discards
        // it.
        saved = (_, _) => { drop(); Merge(batch); };
        failed = (_, _) => drop();
        db.SavedChanges += saved;
        db.SaveChangesFailed += failed;
    }

    /// <summary>Taken at once, for a change that saves its own work.</summary>
    private void Now(Action<Batch> count)
    {
        // Used for changes that are saved on their own, so the marks are merged immediately rather
        // than waiting on a context's save.
        if (!Counting) return;
        var batch = Begin();
        count(batch);
        Merge(batch);
    }

    public void Posted(Trip job, DateTime now) =>
        Now(b => b.Posted(job, now));

    public void NpcTook(Trip job, DateTime now) =>
        Now(b => b.NpcTook(job, now));

    public void Lapsed(Trip job, DateTime now) =>
        Now(b => b.Lapsed(job, now));

    public void Claimed(Trip job, DateTime now) =>
        Now(b => b.Claimed(job, now));

    public void Flown(Trip trip, decimal revenue, bool repeat, DateTime now) =>
        Now(b => b.Flown(trip, revenue, repeat, now));

    public void Cancelled(Trip trip, DateTime now) =>
        Now(b => b.Cancelled(trip, now));

    // One entry per day, region, class, source and outcome, and not a row per event.
    private Sums SumsOf((int, string, string, string, string) key) =>
        _days.TryGetValue(key, out var s) ? s : _days[key] = new Sums();

    /// <summary>
    /// Rounds to whole dollars with midpoints away from zero: 12.5 becomes 13 and -12.5 becomes
    /// -13.
    /// </summary>
    private static long Usd(decimal amount) => (long)Math.Round(amount, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Writes whatever has been counted, and deletes the days older than the ones kept rather
    /// than letting the tables grow for ever.
    /// </summary>
    public async Task FlushAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        List<Pending> pending;
        Dictionary<(int, string, string, string, string), Sums> days;
        lock (_lock)
        {
            // Copying and clearing under the lock means marks merged while the write runs go into
            // fresh collections instead of being cleared unsaved.
            pending = _pending.ToList();
            days = new Dictionary<(int, string, string, string, string), Sums>(_days);
            _pending.Clear();
            _days.Clear();
        }

        // When the caller already has a transaction open, a failed write does not restore the
        // counts.
        var own = db.Database.CurrentTransaction is null;
        if (pending.Count > 0 || days.Count > 0)
        {
            try
            {
                await WriteAsync(db, pending, days, own, ct);
            }
            catch
            {
                // The counts are restored before rethrowing, so the next flush retries them.
                if (own) PutBack(pending, days);
                throw;
            }
        }

        // Old days are deleted once a day rather than on every flush.
        var today = WorldFigures.Day(now);
        // The check and set run outside _lock, so a trim is attempted once per WorldFigures day
        // even when nothing was pending.
        if (_trimmedDay == today) return;
        _trimmedDay = today;
        // KeepDays defaults to 180 and is raised to at least 1. With KeepDays 30, rows whose Day
        // is earlier than Day(now minus 30 days) are deleted from both tables.
        var before = WorldFigures.Day(now.AddDays(-Math.Max(1, _options?.KeepDays ?? 180)));
        await db.MarketDayTotals.Where(d => d.Day < before).ExecuteDeleteAsync(ct);
        await db.MarketTakeUpTotals.Where(d => d.Day < before).ExecuteDeleteAsync(ct);
    }

    private void PutBack(IReadOnlyList<Pending> pending,
        IReadOnlyDictionary<(int, string, string, string, string), Sums> days)
    {
        lock (_lock)
        {
            // Restored marks go ahead of any merged during the failed write, keeping the earlier
            // events first.
            _pending.InsertRange(0, pending);
            foreach (var ((d, r, c, s, o), v) in days)
            {
                var k = (d, r, c, s, o);
                // Sums are added rather than replaced, because Merge may already have created an
                // entry for the same key since the swap.
                var t = SumsOf(k);
                t.Jobs += v.Jobs;
                t.Usd += v.Usd;
                t.RepeatJobs += v.RepeatJobs;
                t.RepeatUsd += v.RepeatUsd;
            }
        }
    }

    /// <summary>
    /// Adds the job marks to a copy of the day tally, counts the take-up by the client's money band
    /// (0 without a client or with money off), and upserts both, in a transaction of its own when
    /// <paramref name="own"/>.
    /// </summary>
    private async Task WriteAsync(SaveDbContext db, List<Pending> pending,
        Dictionary<(int, string, string, string, string), Sums> days, bool own, CancellationToken ct)
    {
        var all = days.ToDictionary(d => d.Key, d => new Sums { Jobs = d.Value.Jobs, Usd = d.Value.Usd, RepeatJobs = d.Value.RepeatJobs, RepeatUsd = d.Value.RepeatUsd });
        foreach (var p in pending)
        {
            var s = all.TryGetValue((p.Day, p.Region, p.Class, p.Source, p.DayOutcome), out var t) ? t : all[(p.Day, p.Region, p.Class, p.Source, p.DayOutcome)] = new Sums();
            s.Jobs += p.Jobs;
            s.Usd += p.Usd;
        }
        var ids = pending.Where(p => p.TakeUpOutcome != null && p.ClientId != null).Select(p => p.ClientId!.Value).Distinct().ToList();
        var clients = await db.Clients.IgnoreQueryFilters().AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        var takeUp = new Dictionary<(int, int, int, string), int>();
        foreach (var p in pending.Where(p => p.TakeUpOutcome != null))
        {
            var band = p.ClientId is { } id && clients.TryGetValue(id, out var c) ? ClientMoney.Traits(c, _money)?.Band ?? 0 : 0;
            takeUp[(p.Day, band, p.PriceBand, p.TakeUpOutcome!)] = takeUp.GetValueOrDefault((p.Day, band, p.PriceBand, p.TakeUpOutcome!)) + p.Jobs;
        }
        await using var tx = own ? await db.Database.BeginTransactionAsync(ct) : null;
        await UpsertDaysAsync(db, all, ct);
        await UpsertTakeUpAsync(db, takeUp, ct);
        if (tx is not null) await tx.CommitAsync(ct);
    }

    // The day-level tallies, inserted or their numbers added, a number of rows to each
    // statement rather than one statement per row.
    private static async Task UpsertDaysAsync(SaveDbContext db,
        Dictionary<(int, string, string, string, string), Sums> days, CancellationToken ct)
    {
        // Dictionary keys are unique, so no key repeats within one statement. The last chunk may
        // hold fewer than 200 rows.
        foreach (var rows in days.Chunk(RowsPerStatement))
        {
            var sql = new System.Text.StringBuilder(
                """INSERT INTO "MarketDayTotals" ("Day", "RegionId", "Class", "Source", "Outcome", "Jobs", "RevenueUsd", "RepeatJobs", "RepeatRevenueUsd") VALUES """);
            var args = new List<object?>();
            foreach (var ((day, region, cls, source, outcome), v) in rows)
            {
                if (args.Count > 0) sql.Append(", ");
                var from = args.Count;
                // Placeholder numbers continue across rows, so the second row uses {9} to {17}.
                // ExecuteSqlRawAsync binds each one to the matching args entry as a parameter.
                sql.Append('(').Append(string.Join(", ", Enumerable.Range(from, 9).Select(i => $"{{{i}}}"))).Append(')');
                args.AddRange([day, region, cls, source, outcome, v.Jobs, v.Usd, v.RepeatJobs, v.RepeatUsd]);
            }
            // Under SQLite's upsert, excluded is the row proposed for insertion. Adding it to the
            // stored row lets repeated flushes for one day accumulate. The conflict target must
            // match a unique index on these five columns.
            sql.Append(""" ON CONFLICT ("Day", "RegionId", "Class", "Source", "Outcome") DO UPDATE SET """)
                .Append("\"Jobs\" = \"MarketDayTotals\".\"Jobs\" + excluded.\"Jobs\", ")
                .Append("\"RevenueUsd\" = \"MarketDayTotals\".\"RevenueUsd\" + excluded.\"RevenueUsd\", ")
                .Append("\"RepeatJobs\" = \"MarketDayTotals\".\"RepeatJobs\" + excluded.\"RepeatJobs\", ")
                .Append("\"RepeatRevenueUsd\" = \"MarketDayTotals\".\"RepeatRevenueUsd\" + excluded.\"RepeatRevenueUsd\"");
            await db.Database.ExecuteSqlRawAsync(sql.ToString(), args, ct);
        }
    }

    // Where the jobs went, by (day, money band, price band, outcome), inserted or added to.
    private static async Task UpsertTakeUpAsync(SaveDbContext db,
        Dictionary<(int, int, int, string), int> takeUp, CancellationToken ct)
    {
        foreach (var rows in takeUp.Chunk(RowsPerStatement))
        {
            var sql = new System.Text.StringBuilder(
                """INSERT INTO "MarketTakeUpTotals" ("Day", "MoneyBand", "PriceBand", "Outcome", "Jobs") VALUES """);
            var args = new List<object?>();
            foreach (var ((day, moneyBand, priceBand, outcome), n) in rows)
            {
                if (args.Count > 0) sql.Append(", ");
                var from = args.Count;
                // Same placeholder scheme as the day table, five per row: the second row uses {5}
                // to {9}.
                sql.Append('(').Append(string.Join(", ", Enumerable.Range(from, 5).Select(i => $"{{{i}}}"))).Append(')');
                args.AddRange([day, moneyBand, priceBand, outcome, n]);
            }
            sql.Append(""" ON CONFLICT ("Day", "MoneyBand", "PriceBand", "Outcome") DO UPDATE SET """)
                .Append("\"Jobs\" = \"MarketTakeUpTotals\".\"Jobs\" + excluded.\"Jobs\"");
            await db.Database.ExecuteSqlRawAsync(sql.ToString(), args, ct);
        }
    }

    /// <summary>
    /// Usd and RepeatUsd are whole dollars, from Usd(decimal).
    /// </summary>
    private sealed class Sums
    {
        public int Jobs;
        public long Usd;
        public int RepeatJobs;
        public long RepeatUsd;
    }

    // One job marked, with the outcome it counts under in the day tally and the one it counts
    // under in the take-up tally.
    internal sealed record Pending(
        int Day, string Region, string Class, string Source,
        string DayOutcome, string? TakeUpOutcome,
        Guid? ClientId, int PriceBand, long Usd, Guid? OperatorId,
        int Jobs = 1);

    // One day-level mark: a flight or a cancellation, with the pay it brought in.
    internal sealed record DayCount(
        (int Day, string Region, string Class, string Source, string Outcome) Key,
        long Usd, bool Repeat);

    /// <summary>
    /// The marks made for one piece of work, taken into the totals together by Merge.
    /// </summary>
    public sealed class Batch
    {
        private readonly MarketTotals _totals;
        /// <summary>
        /// Merge reads both lists directly; Counts feeds _pending and DayCounts feeds _days.
        /// </summary>
        internal readonly List<Pending> Counts = [];
        internal readonly List<DayCount> DayCounts = [];

        internal Batch(MarketTotals totals) => _totals = totals;

        /// <summary>
        /// Stays true when every mark was filtered out, which lets OnSaved and Merge return early.
        /// </summary>
        public bool IsEmpty => Counts.Count == 0 && DayCounts.Count == 0;

        /// <summary>
        /// Counted under "posted" in both tallies, carrying the listed price.
        /// </summary>
        public void Posted(Trip job, DateTime now) =>
            Add(job, now, "posted", "posted", Usd(job.Price));

        /// <summary>
        /// A job the NPCs have taken, put on the character's account (operatorId) as a gig.
        /// </summary>
        public void NpcTook(Trip job, DateTime now)
        {
            // A missing OperatorId is recorded as Guid.Empty. gig: true lets freelance jobs
            // through Add's filter.
            Add(job, now, "npc", "taken", Usd(job.Price), job.OperatorId ?? Guid.Empty, gig: true);
        }

        /// <summary>
        /// Lapsed and claimed marks carry no money.
        /// </summary>
        public void Lapsed(Trip job, DateTime now) =>
            Add(job, now, "lapsed", "lapsed", 0);

        /// <summary>
        /// Claims share the "taken" take-up outcome with NPC takes.
        /// </summary>
        public void Claimed(Trip job, DateTime now) =>
            Add(job, now, "claimed", "taken", 0);

        /// <summary>
        /// A booking won back from the NPCs: their take is reversed, and the claim is counted
        /// in its place.
        /// </summary>
        public void WonFromNpc(Trip booking, DateTime now)
        {
            // On the day it was taken, so that taking away a past day's count takes away that
            // day's count and leaves this one's.
            var taken = booking.TakenUtc ?? now;
            // Reverses the NPC mark and counts a claim on the same day with no take-up outcome.
            // For a price of 400, the npc entry gets -1 job and -400, and the claimed entry gets
            // +1 job and 0.
            Add(booking, taken, "npc", null, -Usd(booking.Price), booking.OperatorId ?? Guid.Empty, gig: true, jobs: -1);
            Add(booking, taken, "claimed", null, 0, gig: true, jobs: 1);
        }

        /// <summary>
        /// A booking the NPCs gave up: their take is reversed on the day it was taken.
        /// </summary>
        public void NpcCalledOff(Trip booking, DateTime now) =>
            Add(booking, booking.TakenUtc ?? now, "npc", null, -Usd(booking.Price), booking.OperatorId ?? Guid.Empty, gig: true, jobs: -1);

        /// <summary>
        /// A flight, counted on the day it was flown with the revenue it paid, and whether it
        /// was a repeat.
        /// </summary>
        public void Flown(Trip trip, decimal revenue, bool repeat, DateTime now) =>
            Day(trip, now, "flown", Usd(revenue), repeat: repeat);

        /// <summary>A booking cancelled, on the day it was cancelled.</summary>
        public void Cancelled(Trip trip, DateTime now) =>
            Day(trip, now, "cancelled", 0);

        /// <summary>
        /// Day marks have no price band or client; freelance and ferry trips are always skipped
        /// here.
        /// </summary>
        private void Day(Trip trip, DateTime now, string outcome, long usd, bool repeat = false)
        {
            // A null RegionId is recorded as an empty string, so all such trips share one key.
            if (!_totals.Counting || trip.IsFreelance || trip.IsFerry) return;
            DayCounts.Add(new DayCount(
                (WorldFigures.Day(now), trip.RegionId ?? "", trip.MinClass.ToString(),
                    JobSources.Of(trip), outcome),
                usd, repeat));
        }

        /// <summary>
        /// The jobs argument lets a reversal carry -1 so that totals net out.
        /// </summary>
        private void Add(Trip job, DateTime now, string dayOutcome, string? takeUpOutcome,
            long usd, Guid? operatorId = null, bool gig = false, int jobs = 1)
        {
            // A freelance job is marked only as a gig.
            if (!_totals.Counting || (job.IsFreelance && !gig) || job.IsFerry) return;
            // The band comes from the job's payout percent, not from its price.
            var band = WorldFigures.PriceBand(job.PayoutPercent, _totals.Edges);
            Counts.Add(new Pending(
                WorldFigures.Day(now), job.RegionId ?? "", job.MinClass.ToString(),
                JobSources.Of(job), dayOutcome, takeUpOutcome,
                job.ClientId, band, usd, operatorId, jobs));
        }
    }
}
