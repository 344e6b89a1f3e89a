/*
 * Finds jobs posted before the scope's cutoff and either removes them or only reports them, in two
 * passes under one game lock. The market pass covers board jobs that have no company, and the
 * players' pass covers companies' pending and confirmed trips. Each candidate becomes an OldJobRow
 * in either the cleared list or the kept list, with a reason attached to kept rows, and both lists
 * feed the report text. In the market pass, removals, operator credit-backs and per-region market
 * events share one save, while each player trip is cleared in its own context after a read-only
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Clears jobs made under the old date rules: open and taken jobs on the market board, and players' own bookings and
/// trips in hand. Dated kinds are cleared only when the scope asks for them, jobs already under way are left alone,
/// and a dry run reports what would be cleared without changing anything.
/// </summary>
public sealed class OldJobsClearance
{
    /// <summary>The word asked for before a clear is applied.</summary>
    public const string ConfirmWord = "CLEAR";

    /// <summary>The one line written to every player's job cleared and to its company's news.</summary>
    public const string Note =
        "Cleared with the old job board: this job was made under the old date rules. It's cancelled at no charge, with "
      + "no loyalty or reputation lost. The board's new jobs are ready sooner.";

    /// <summary>Taken jobs from before this date are not backed out of their operator's books.</summary>
    public static readonly DateTime BooksSinceUtc = new(2026, 11, 5, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Used for all report formatting, so counts and the cutoff read the same on any machine
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly TripService _trips;
    private readonly EconomyOptions _economy;
    private readonly TimeProvider _time;
    private readonly ILogger<OldJobsClearance> _logger;
    /// <summary>
    /// These three may be null: with no market log no per-region events are written, with no news
    /// log players get no news line, and with no operator options no taken job is credited back.
    /// </summary>
    private readonly MarketEventLog? _marketEvents;
    private readonly CompanyNewsLog? _news;
    private readonly OperatorOptions? _operatorBooks;
    private readonly GameLock _game;

    public OldJobsClearance(
        IDbContextFactory<SaveDbContext> saveFactory,
        TripService trips,
        EconomyOptions economy,
        TimeProvider time,
        ILogger<OldJobsClearance> logger,
        GameLock? game = null,
        MarketEventLog? marketEvents = null,
        CompanyNewsLog? news = null,
        OperatorOptions? operatorBooks = null)
    {
        _saveFactory = saveFactory;
        _trips = trips;
        _economy = economy;
        _time = time;
        _logger = logger;
        _marketEvents = marketEvents;
        _news = news;
        _operatorBooks = operatorBooks;
        // Without a lock passed in, a fresh one is made that nothing outside this instance shares.
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Read once per run in RunAsync, so every departure check and news line in a run uses the same
    /// instant.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>One word for the kind of a job, as the report names it.</summary>
    public static string KindOf(Trip t) => t.IsContract
        ? "contract"
        : t.IsTender
            ? "tender"
            : t.EventId != null
                ? "event"
                : t.EmptyLegOfferId.HasValue
                    ? "empty leg"
                    : t.ReturnOfTripId.HasValue
                        ? "return"
                        : t.IsFreelance
                            ? "gig"
                            : t.DirectToPlayer
                                ? "direct offer"
                                : t.WeatherCause != null ? "weather" : "market";

    /// <summary>
    /// Whether a kind is one of the dated ones — contracts, tenders and events — which are cleared only when the scope
    /// asks for them.
    /// </summary>
    public static bool IsDated(string kind) => kind is "contract" or "tender" or "event";

    /// <summary>
    /// Clears the chosen scope, or with <paramref name="apply"/> false only reports what would be cleared. Returns what
    /// was cleared or would be, and what was left alone and why.
    /// </summary>
    public async Task<OldJobsReport> RunAsync(OldJobsScope scope, bool apply, CancellationToken ct = default)
    {
        // Checked before the lock is taken, so an empty scope fails at once.
        if (!scope.Any)
        {
            throw new ArgumentException("Say what to clear: open, taken or players' jobs.", nameof(scope));
        }

        // Held through both passes and the report, and released when the run returns or throws.
        using var gameLock = await _game.EnterAsync(ct);
        var now = Now;
        var cleared = new List<OldJobRow>();
        var kept = new List<OldJobRow>();

        // The market pass runs first; if it throws, the players' pass never starts and nothing
        // from the market pass is saved, since its one save comes last.
        if (scope.Open || scope.Taken)
        {
            await MarketAsync(scope, apply, now, cleared, kept, ct);
        }

        if (scope.Players)
        {
            await PlayersAsync(scope, apply, now, cleared, kept, ct);
        }

        var text = Describe(scope, apply, cleared, kept);
        // Only an applied clear is logged; a dry run just returns the text.
        if (apply)
        {
            _logger.LogWarning("Old jobs cleared: {Text}", text);
        }

        return new OldJobsReport(apply, cleared, kept, text);
    }

    private async Task MarketAsync(OldJobsScope scope, bool apply, DateTime now,
        List<OldJobRow> cleared, List<OldJobRow> kept, CancellationToken ct)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var before = scope.PostedBeforeUtc;
        // Board jobs only: no company, a region set, posted strictly before the cutoff, not lifted
        // for a company and not in a roadshow. Open status counts only under the open switch and
        // Subscribed only under the taken switch, and both come back in one query when both
        // switches are on.
        var rows = await db.Trips
            .Where(t => t.CompanyId == null && t.RegionId != null && t.PostedUtc < before
                && t.LiftForCompanyId == null && t.RoadshowId == null
                && (scope.Open && t.Status == TripStatus.Open || scope.Taken && t.Status == TripStatus.Taken))
            .ToListAsync(ct);

        var perRegion = new Dictionary<string, int>();
        foreach (var t in rows)
        {
            // KindOf takes the first flag that matches, so a contract that also has an event
            // reports as "contract". Only a job with none of the flags is "market". The query
            // guarantees a region.
            var row = new OldJobRow(t.Status == TripStatus.Open ? "open" : "taken", KindOf(t), t.RegionId!, t.Status.ToString());
            if (IsDated(row.Kind) && !scope.Dated)
            {
                kept.Add(row with { KeptBecause = "dated (the dated switch)" });
                continue;
            }
            // A taken job whose first leg departs, by LiveFlights.Times, at or before now is kept;
            // open jobs skip this check. With now at 14:00, a 13:30 departure is kept and a 14:30
            // one is cleared.
            if (t.Status == TripStatus.Taken && LiveFlights.Times(t, Itinerary.Of(t)[0], 0).DepartsUtc <= now)
            {
                kept.Add(row with { KeptBecause = "left already" });
                continue;
            }

            // Added before the dry-run exit, so a dry run lists exactly the rows an apply would
            // remove.
            cleared.Add(row);
            if (!apply)
            {
                continue;
            }

            // Only jobs held by an operator and with TenderKind at its default are considered:
            // every taken one, and open ones only when freelance. CreditBackAsync may still change
            // nothing.
            if (t.OperatorId != null && t.TenderKind == default
                && (t.Status == TripStatus.Taken || t.IsFreelance))
            {
                await CreditBackAsync(db, t, ct);
            }
            db.Trips.Remove(t);
            // Counts only removed jobs; three removed in one region give that region a count of 3.
            perRegion[t.RegionId!] = perRegion.GetValueOrDefault(t.RegionId!) + 1;
        }

        if (!apply)
        {
            return;
        }
        foreach (var (region, n) in perRegion)
        {
            _marketEvents?.Add(db, region, 0, 0, n, now);
        }

        // Removals, credit-backs and market events are saved together here, so they land all
        // together or not at all.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Backs a cleared taken job out of its operator's books: the price less the pilot's share, net of the estimated
    /// variable cost of the aircraft, comes off the cash, the window figures fade back by the same amounts, and the
    /// aircraft the job was flown on gets its airframe hours back.
    /// </summary>
    internal async Task CreditBackAsync(SaveDbContext db, Trip job, CancellationToken ct)
    {
        var books = _operatorBooks;
        // Books change only when options exist and are enabled and the job was taken at or after
        // BooksSinceUtc; an operator that isn't found leaves them alone too.
        if (books != null && books.Enabled && job.TakenUtc is { } at && at >= BooksSinceUtc)
        {
            var op = await db.Operators.Include(o => o.Fleet)
                .FirstOrDefaultAsync(o => o.Id == job.OperatorId, ct);
            if (op != null)
            {
                // Keyed by JetCardName, which each fleet aircraft's TypeName is looked up against;
                // ToDictionaryAsync throws if two types share a name.
                var types = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, ct);
                // The aircraft the job was flown on, else the smallest in the fleet that fits it.
                var mine = op.Fleet.FirstOrDefault(a => a.Id == job.OperatorAircraftId);
                // Aircraft whose type is missing from the table are skipped. The rest must reach
                // MinClass and seat Pax, and the lowest class wins, with ties going to the lowest
                // Id. If class 2 and class 3 both fit, class 2 is taken; if none fits, there is no
                // cost.
                mine ??= op.Fleet
                    .Where(a => types.TryGetValue(a.TypeName, out var t) && t.Class >= job.MinClass
                        && t.MaxPax >= job.Pax)
                    .OrderBy(a => types[a.TypeName].Class).ThenBy(a => a.Id)
                    .FirstOrDefault();
                var pct = job.IsFreelance ? job.PilotSharePercent : 0m;
                // The price less the pilot's share, rounded to whole units with halves away from
                // zero. A freelance job at 10000 with a 20 percent share gives 8000, and a
                // non-freelance job keeps the full 10000.
                var refusal = Math.Round(job.Price * (1m - pct / 100m), 0, MidpointRounding.AwayFromZero);
                // A negative estimate counts as zero hours, both for cost and for airframe hours.
                var hours = Math.Max(0d, job.EstimatedBlockHours);
                // Hours times the type's variable cost per block hour, rounded: 2.5 hours at 1200
                // gives 3000. It is zero when no aircraft was found.
                var jestHours = mine == null ? 0m : Math.Round(
                    (decimal)hours * OperatorBooks.VariableCostPerBlockHour(
                        _economy.TypeCosts.GetValueOrDefault(mine.TypeName), _economy.Fuel.PricePerUsGallon), 0,
                    MidpointRounding.AwayFromZero);
                // Cash drops by the net the job brought in: 8000 − 3000 takes 5000 off.
                op.Cash -= refusal - jestHours;
                var when = op.WindowUtc;
                // Days from taking the job to the window time, floored at zero, or zero with no
                // window; a window ten days after the job was taken gives 10.
                var ageDays = when is { } w ? Math.Max(0d, (w - at).TotalDays) : 0d;
                // Each window figure drops by its faded amount but is clamped so it never goes
                // below zero.
                op.WindowRevenue = Math.Max(0m, op.WindowRevenue - OperatorBooks.Fade(refusal, ageDays, books));
                op.WindowCosts = Math.Max(0m, op.WindowCosts - OperatorBooks.Fade(jestHours, ageDays, books));
                op.WindowJobs = Math.Max(0d, op.WindowJobs - OperatorBooks.Fade(1d, ageDays, books));
                op.WindowBlockHours = Math.Max(0d, op.WindowBlockHours - OperatorBooks.Fade(hours, ageDays, books));
                // Only the aircraft the job named gets its hours back; a fallback aircraft used
                // just for costing keeps its hours. The result is rounded to one decimal and kept
                // at zero or above.
                if (job.OperatorAircraftId is not null && mine is not null)
                {
                    mine.AirframeHours = Math.Max(0d, Math.Round(mine.AirframeHours - hours, 1));
                }
            }
        }
    }

    private async Task PlayersAsync(OldJobsScope scope, bool apply, DateTime now,
        List<OldJobRow> cleared, List<OldJobRow> kept, CancellationToken ct)
    {
        List<Trip> candidates;
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var before = scope.PostedBeforeUtc;
            // Read-only listing of company trips that are not ferries, posted before the cutoff
            // and Pending or Confirmed. Legs are included because UnderWayAsync reads them.
            candidates = await db.Trips.AsNoTracking().Include(t => t.Legs)
                .Where(t => t.CompanyId != null && !t.IsFerry && t.PostedUtc < before
                    && (t.Status == TripStatus.Open || t.Status == TripStatus.Booked))
                .ToListAsync(ct);

            // Iterates a copy so kept trips can be dropped from candidates; what remains matches
            // the cleared rows one for one.
            foreach (var t in candidates.ToList())
            {
                // Pending reads as "booking" and Confirmed as "trip in hand". A missing region
                // becomes empty and the report shows it as "(none)".
                var row = new OldJobRow(
                    t.Status == TripStatus.Open ? "booking" : "trip in hand",
                    KindOf(t), t.RegionId ?? "",
                    t.Status.ToString());
                if (IsDated(row.Kind) && !scope.Dated)
                {
                    kept.Add(row with { KeptBecause = "dated (the dated switch)" });
                    candidates.Remove(t);
                    continue;
                }
                // The first reason found is the one reported.
                if (await UnderWayAsync(db, t, ct) is { } why)
                {
                    kept.Add(row with { KeptBecause = why });
                    candidates.Remove(t);
                    continue;
                }

                cleared.Add(row);
            }
        }

        // The listing context is already disposed; a dry run stops here.
        if (!apply)
        {
            return;
        }

        // One at a time, each in its own save and under its company's scope.
        foreach (var candidate in candidates)
        {
            // The company scope lasts for this one trip's clear and is disposed at the end of the
            // iteration.
            using var gameLock = CompanyScope.For(candidate.CompanyId!.Value);
            await using var one = await _saveFactory.CreateDbContextAsync(ct);

            // Reloaded with tracking. SingleAsync throws if the trip has gone since the listing,
            // which stops the remaining clears while earlier ones stay saved.
            var trip = await one.Trips.Include(t => t.Legs).Include(t => t.Client).SingleAsync(t => t.Id == candidate.Id, ct);
            if (trip.IsCrewTrip)
            {
                // A crew trip's open crew flights are cancelled first, in the same context and
                // save.
                await CrewFlightService.CancelOpenAsync(one, trip.Id, ct);
            }

            if (trip.ContractId is not null)
            {
                foreach (var o in await one.ContractOccurrences.Where(o => o.TripId == trip.Id && o.Status == OccurrenceStatus.Booked).ToListAsync(ct))
                {
                    // Booked occurrences go back to Scheduled in the same save as the clear.
                    o.Status = OccurrenceStatus.Scheduled;
                }
            }

            await _trips.ClearAsync(one, trip, Note, ct);
            // News and the log line come only after this save succeeds.
            await one.SaveChangesAsync(ct);
            _news?.Add(trip.CompanyId!.Value, $"{Itinerary.Route(trip, " → ")} for {trip.ClientName}: {Note}", now);
            _logger.LogInformation("Old job cleared for company {Company}: {Route} ({Status})",
                trip.CompanyId, Itinerary.Route(trip, "->"), candidate.Status);
        }
    }

    /// <summary>
    /// Why a player's job is already under way and so left alone — a leg flown or under way, a diversion, an open flight,
    /// its crew on the move or its aircraft in the air — or null when nothing on it has begun.
    /// </summary>
    private static async Task<string?> UnderWayAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Cheap in-memory checks come first; the database is queried only when they find nothing.
        if (trip.FirstBlockOutUtc is not null || trip.Legs.Any(l => l.Status is LegStatus.Dispatched or LegStatus.Flown))
        {
            return "a leg flown";
        }

        if (trip.Legs.Any(l => l.Status == LegStatus.Pending))
        {
            return "a leg under way";
        }

        if (trip.DivertedAtIcao != null)
        {
            return "at a diversion";
        }

        if (await db.FlightSessions.AnyAsync(s => s.TripId == trip.Id && s.Status == FlightSessionStatus.Open, ct))
        {
            return "a flight open";
        }

        if (await db.CrewLegs.AnyAsync(l => l.TripId == trip.Id && (l.BlockOutUtc != null
            || l.Phase == CrewLegPhase.Taxiing || l.Phase == CrewLegPhase.Airborne || l.Phase == CrewLegPhase.Landed), ct))
        {
            return "its crew under way";
        }

        // Distinct non-null aircraft ids from the legs; the query is skipped when there are none.
        var aircraft = trip.Legs.Select(l => l.AircraftId).OfType<Guid>().Distinct().ToList();
        if (aircraft.Count > 0 && await db.Aircraft.AnyAsync(
                a => aircraft.Contains(a.Id) && a.InFlightSinceUtc != null, ct))
        {
            return "its aircraft in the air";
        }

        return null;
    }

    /// <summary>What a clear was and what was left alone, in the same words the report reads in.</summary>
    private static string Describe(OldJobsScope scope, bool applied, IReadOnlyList<OldJobRow> cleared,
        IReadOnlyList<OldJobRow> kept)
    {
        var s = new StringBuilder();
        // Only the switches that are on, in a fixed order: open plus dated gives "open, dated".
        var which = string.Join(", ", new[]
        {
            scope.Open ? "open" : null, scope.Taken ? "taken" : null, scope.Players ? "players" : null,
            scope.Dated ? "dated" : null,
        }.OfType<string>());

        // The cutoff is shown as UTC, marked with a Z.
        s.Append(Inv, $"Jobs posted before {scope.PostedBeforeUtc:yyyy-MM-dd HH:mm}Z ({which}): ");
        s.AppendLine(applied ? $"{cleared.Count:N0} cleared." : $"dry run, nothing changed: {cleared.Count:N0} would be cleared.");
        Breakdown("By switch and kind:", cleared.GroupBy(r => $"{r.Scope} / {r.Kind}"));
        Breakdown("By status:", cleared.GroupBy(r => r.Status));
        // Lists at most 20 regions; a player row with no region is grouped under "(none)".
        Breakdown("By region (the 20 most):", cleared.GroupBy(r => r.Region.Length > 0 ? r.Region : "(none)"), top: 20);
        // The kept section appears only when something was kept.
        if (kept.Count > 0)
        {
            s.AppendLine(string.Create(Inv, $"Left as they are: {kept.Count:N0}."));
            Breakdown("By why:", kept.GroupBy(r => $"{r.Scope} / {r.Kind}: {r.KeptBecause}"));
        }

        // TrimEnd drops the last line break.
        return s.ToString().TrimEnd();

        void Breakdown(string title, IEnumerable<IGrouping<string, OldJobRow>> groups, int top = int.MaxValue)
        {
            // Largest groups first, with equal counts ordered by key in ordinal order so the text
            // is stable.
            var list = groups.OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
            // An empty breakdown writes no title.
            if (list.Count == 0)
            {
                return;
            }

            s.AppendLine(title);
            foreach (var g in list.Take(top))
            {
                s.AppendLine(string.Create(Inv, $"  {g.Key}: {g.Count():N0}"));
            }

            // With 23 regions, 20 lines are written and then "and 3 more".
            if (list.Count > top)
            {
                s.AppendLine(string.Create(Inv, $"  and {list.Count - top:N0} more"));
            }
        }
    }
}
