/*
 * Builds views of the trips flown by the company's own crews and works out timing for queued
 * trips. TripsAsync and TripAsync each open a save context, load trips that have a captain
 * together with their legs, and pass them to ViewsAsync. The other helpers estimate where a queued
 * jet will be, how long its booked crew need to reach an airport by airline, and how long an empty
 * ferry flight takes. NamesAsync joins crew names into one line for alerts. The concurrent
 * dictionaries are keyed by Guid and live for the lifetime of the instance.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// The trips the company's own crews fly: their views, where a queued jet will be, and how long
/// crews and ferries take to get there.
/// </summary>
public sealed partial class CrewFlightService(
    IDbContextFactory<SaveDbContext> saveFactory,
    IDbContextFactory<WorldDbContext> worldFactory,
    EconomyOptions economy,
    CharterOptions charters,
    CrewOptions crew,
    TripService trips,
    CrewService crews,
    TimeProvider time,
    ILogger<CrewFlightService> logger,
    GameLock? game = null,
    PilotService? pilot = null,
    FuelService? fuel = null,
    CabinService? cabin = null,
    WeatherOptions? weather = null,
    WeatherWaiverOptions? waivers = null,
    RatingOptions? ratings = null,
    IMetarSource? metars = null,
    ITafSource? tafs = null,
    IMetarHistory? history = null,
    CompanyNewsLog? news = null,
    MaintenanceOptions? maintenance = null,
    CabinOptions? cabinOptions = null,
    SubcharterService? subcharters = null,
    IServiceProvider? services = null,
    AcquisitionOptions? acquisitions = null,
    ManagementOptions? management = null) : ICrewFlightService
{
    /// <summary>
    /// Stuck matches these two prefixes with an ordinal StartsWith, so rewording either one changes
    /// which queue problems count as stuck.
    /// </summary>
    internal const string CouldntTakeLine = "Crew couldn't take it: ";
    internal const string ClashLine = "Clash: ";

    /// <summary>
    /// When no GameLock is injected, this instance gets a lock of its own that no other instance
    /// shares.
    /// </summary>
    private readonly GameLock _game = game ?? new GameLock();
    private int _historyReads;
    private readonly Dictionary<AircraftClass, (DateTime At, double V, double L)> _rides = new();
    private readonly ConcurrentDictionary<Guid, (string, DateTime)> _queueTries = new();
    /// <summary>What crewing looked like when this trip last deserved an answer. Unlike
    /// the ground queue, the answer here shifts on its own as pilots finish their trips,
    /// so it is checked on a quiet hourly cadence when nothing has changed. In memory
    /// only, for the same reason the queue's check times are: a restart asking once is
    /// cheaper than another column on a widely deployed schema.</summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _queueChecked = new();
    private readonly ConcurrentDictionary<Guid, byte> _queueChanged = new();

    internal const string LateLine = "Won't make it: ";
    internal const string AiOffKind = "AI crews are off: ";
    /// <summary>
    /// This line starts with the AiOffKind text, so a prefix check against AiOffKind also matches
    /// it.
    /// </summary>
    internal const string AiOffLine = "AI crews are off: no crew takes it. Fly it yourself, or hand it to an operator.";
    private const int QueueLineMax = 400;
    private const int MostCaptainsQuoted = 3;

    /// <summary>From the earliest report (or ticket) to the last block-in of the prepared plan; null without legs.</summary>
    private static (DateTime, DateTime)? PlanSpan(Prepared prep)
    {
        // Returns null when the plan is null, when Legs is null, or when Legs is empty.
        if (prep.Plan is not { Legs: { Count: > 0 } legs }) return null;
        var start = legs.Min(l => l.Times.ReportUtc);
        // A ticket that starts before the earliest report moves the start back. For example, a
        // report at 08:00 and a ticket at 07:30 give a start of 07:30.
        if (prep.Tickets.Count > 0 && prep.Tickets.Min(t => t.StartUtc) < start)
            start = prep.Tickets.Min(t => t.StartUtc);
        // The end is the latest block-in across all legs, whatever their order in the list.
        return (start, legs.Max(l => l.Times.BlockInUtc));
    }

    /// <summary>Where the prepared plan's last leg blocks in; null without legs.</summary>
    private static string? PlanEnd(Prepared prep) =>
        prep.Plan is { Legs: { Count: > 0 } legs }
            ? legs.MaxBy(l => l.Times.BlockInUtc)!.Leg.ToIcao
            : null;

    /// <summary>
    /// Only problems that start with CouldntTakeLine or ClashLine count as stuck, so LateLine and
    /// AI-off problems return false.
    /// </summary>
    private static bool Stuck(Trip queued) =>
        queued.QueueProblem is { } problem
        && (problem.StartsWith(CouldntTakeLine, StringComparison.Ordinal) || problem.StartsWith(ClashLine, StringComparison.Ordinal));

    private bool QueuedBefore(Trip queued, Trip trip, DateTime own, DateTime now)
    {
        var start = SpanOf(queued, now).Item1;
        // Equal starts are settled by Guid order, so two trips with the same start are never both
        // "before" each other.
        return start < own || (start == own && queued.Id.CompareTo(trip.Id) < 0);
    }

    private async Task<double> FerryHoursAsync(string fromIcao, string toIcao, AircraftType? type, CancellationToken ct)
    {
        // MaxCruiseKtas is used first and JetCardCruiseKtas only when it is null. A null type
        // gives 0, which leads to a 0-hour result.
        var cruise = type?.MaxCruiseKtas ?? type?.JetCardCruiseKtas ?? 0d;
        if (string.Equals(fromIcao, toIcao, StringComparison.OrdinalIgnoreCase) || cruise <= 0d) return 0d;
        var points = await PointsAsync([fromIcao, toIcao], ct);
        // An airport missing from the points lookup yields 0 hours instead of an error.
        if (!points.TryGetValue(fromIcao, out var origin) || !points.TryGetValue(toIcao, out var destination)) return 0d;
        // With no known type there is no nonstop range, and FerryHours receives null.
        double? nonstopNm = type is null ? null : FuelStops.NonstopNm(type, charters.FuelStops);
        return CrewLegPlanner.FerryHours(Nm(origin, destination), cruise, nonstopNm, economy.BlockTime, Ai);
    }

    private async Task<double> QueuedCrewHoursAsync(SaveDbContext db, Trip queued, string toIcao, CancellationToken ct, IReadOnlySet<Guid>? there = null)
    {
        // Takes the booked captain and first officer, drops any unbooked (null) slot, and skips
        // ids already in the "there" set. A null set skips no one.
        var ids = new[] { queued.BookedCaptainId, queued.BookedFirstOfficerId }
            .OfType<Guid>()
            .Where(id => there?.Contains(id) != true)
            .ToList();
        // The result is the slowest crew member's travel time. A captain at 2 h and a first
        // officer at 3.5 h give 3.5. With no crew it stays 0.
        var most = 0d;
        var locations = await db.Crew.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => c.LocationIcao)
            .ToListAsync(ct);
        foreach (var location in locations)
            most = Math.Max(most, await AirlineHoursAsync(location, toIcao, ct));
        return most;
    }

    private async Task<string> WhereItWillBeAsync(SaveDbContext db, Trip queued, CancellationToken ct)
    {
        // With no booked jet, the trip's origin is taken as where the jet will be.
        if (queued.BookedAircraftId is not { } jetId) return queued.OriginIcao;
        // If BeforeItAsync finds an earlier trip for this jet, the second item of its result is
        // returned as the location.
        if (await BeforeItAsync(db, queued, jetId, ct) is { } before) return before.Item2;
        // Otherwise the jet's current location is used, falling back to the origin if the aircraft
        // row is missing.
        return await db.Aircraft.AsNoTracking()
            .Where(a => a.Id == jetId)
            .Select(a => a.LocationIcao)
            .FirstOrDefaultAsync(ct) ?? queued.OriginIcao;
    }

    private async Task<double> AirlineHoursAsync(string fromIcao, string toIcao, CancellationToken ct)
    {
        // Airline travel time uses the freelance settings from CharterOptions. Identical airports,
        // compared without regard to case, cost 0 hours.
        if (string.Equals(fromIcao, toIcao, StringComparison.OrdinalIgnoreCase)) return 0d;
        var points = await PointsAsync([fromIcao, toIcao], ct);
        return points.TryGetValue(fromIcao, out var origin) && points.TryGetValue(toIcao, out var destination)
            ? Travel.Hours(Nm(origin, destination), charters.Freelance, false)
            : 0d;
    }

    /// <summary>One line for several crews ("are" for more than one).</summary>
    private static async Task<string> NamesAsync(SaveDbContext db, IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        var names = await db.Crew.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .Select(c => c.Name)
            .ToListAsync(ct);
        // Two names give "A and B are" and one name gives "A is". The database query does not fix
        // the order of the names.
        return string.Join(" and ", names) + " " + (names.Count == 1 ? "is" : "are");
    }

    /// <summary>
    /// The clock comes from the injected TimeProvider, not directly from DateTime.UtcNow.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    private AiCrewOptions Ai => crew.Ai;

    public async Task<IReadOnlyList<CrewTripView>> TripsAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Only scheduled trips that have a captain are read, oldest acceptance first, and
        // ViewsAsync receives them in that order.
        var rows = await db.Trips.AsNoTracking()
            .Include(t => t.Legs)
            .Where(t => t.Status == TripStatus.Accepted && t.CaptainId != null)
            .OrderBy(t => t.AcceptedUtc)
            .ToListAsync(ct);
        return await ViewsAsync(db, rows, ct);
    }

    public async Task<CrewTripView?> TripAsync(Guid tripId, CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var trip = await db.Trips.AsNoTracking()
            .Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == tripId && t.CaptainId != null, ct);
        // Unlike TripsAsync, status is not filtered here. A trip that is missing or has no captain
        // gives null.
        return trip is null ? null : (await ViewsAsync(db, [trip], ct)).FirstOrDefault();
    }
}
