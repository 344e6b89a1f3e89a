/*
 * Lists upkeep for each delivered aircraft, books maintenance jobs and raises defects after
 * flights. StatusAsync and BookAsync both build the offer through Jobs, so a booking recomputes
 * the quote from current rows and accepts it only if a job with the same key and squawk id is
 * still offered. BookAsync changes the aircraft and its open squawks, adds a MaintenanceWork row
 * and, when cash is needed, a ledger entry, all in one context saved once under the game lock.
 * RaiseAfterFlight is static and only returns new squawks for the caller to store; it either hands
 * over to the squawk rules or runs its own crash, heavy-landing, overspeed and random-defect
 * checks with the caller's Random.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

/// <summary>Keeps the fleet flying: inspections, squawk repairs and refurbishment.</summary>
/// <remarks>
/// A booking takes the game lock, loads the rows, checks the aircraft is parked,
/// delivered and not dispatched, pays from the maintenance reserve first and cash
/// for what it can't cover, records a <see cref="MaintenanceWork"/> and locks the
/// downtime window.
/// </remarks>
public sealed class MaintenanceService : IMaintenanceService
{
    /// <summary>
    /// Each public call creates and disposes its own context from this factory, so no tracked
    /// entities outlive a call.
    /// </summary>
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly TimeProvider _time;
    private readonly ILogger<MaintenanceService> _log;
    private readonly MaintenanceOptions _options;
    private readonly EconomyOptions _economy;
    private readonly FleetOptions _fleet;
    /// <summary>
    /// Used only by AtShopAsync to look up an airport's tier.
    /// </summary>
    private readonly FuelService _fuel;

    public MaintenanceService(
        IDbContextFactory<SaveDbContext> saveFactory,
        MaintenanceOptions options,
        EconomyOptions economy,
        FleetOptions fleet,
        FuelService fuel,
        TimeProvider time,
        ILogger<MaintenanceService> logger,
        GameLock? game = null)
    {
        _saves = saveFactory;
        _options = options;
        _economy = economy;
        _fleet = fleet;
        _fuel = fuel;
        _time = time;
        _log = logger;
        // Without an injected lock the service falls back to a GameLock of its own.
        _game = game ?? new GameLock();
    }

    /// <remarks>
    /// Booking writes airframe and ledger rows the engine also writes, so it runs
    /// under the game lock.
    /// </remarks>
    private readonly GameLock _game;

    /// <summary>
    /// Read afresh on every access; BookAsync copies it once so all timestamps in one booking
    /// agree.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    public async Task<IReadOnlyList<AircraftMaintenance>> StatusAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Aircraft still awaiting delivery are left out, and the list keeps the order the aircraft
        // were created in.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => a.DeliveryDueUtc == null).OrderBy(a => a.CreatedUtc).ToListAsync(ct);
        var squawks = await db.Squawks.AsNoTracking().Where(s => s.FixedUtc == null).ToListAsync(ct);
        // Work for the whole fleet is loaded and sorted newest first once; each aircraft then
        // takes its ten latest entries.
        var work = await db.MaintenanceWorks.AsNoTracking().ToListAsync(ct);
        var history = work.OrderByDescending(w => w.StartedUtc).ToList();
        var cash = await LedgerQueries.CashAsync(db, ct);
        var result = new List<AircraftMaintenance>();
        // Caches the shop lookup per airport, so aircraft parked at the same field query the tier
        // only once.
        var shops = new Dictionary<string, bool>();
        foreach (var a in aircraft)
        {
            if (!shops.TryGetValue(a.LocationIcao, out var atShop))
                shops[a.LocationIcao] = atShop = await AtShopAsync(a.LocationIcao, ct);
            // Grounding-level squawks come first by severity, and within a severity the oldest is
            // listed first.
            var own = squawks.Where(s => s.AircraftId == a.Id)
                .OrderByDescending(s => s.Severity).ThenBy(s => s.RaisedUtc).ToList();
            result.Add(new AircraftMaintenance(a, MaintenanceRules.Inspections(a, Now, _options),
                own, MaintenanceRules.FlyBlockers(a, own, Now, _options), Jobs(a, own, atShop, cash),
                history.Where(w => w.AircraftId == a.Id).Take(10).ToList(), atShop));
        }
        return result;
    }

    /// <summary>Take the work's quote and book it. Reasons refused jobs with a sentence.</summary>
    public async Task<IReadOnlyList<string>> BookAsync(
        Guid aircraftId, string key, Guid? squawkId = default, CancellationToken ct = default)
    {
        // The lock is taken before any row is read, so the checks and the writes below see the
        // same state.
        using var gameLock = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var a = await db.Aircraft.Include(x => x.Type).SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a is null)
            return ["That aircraft isn't in the fleet."];
        if (a.InFlightSinceUtc is not null)
            return ["It's flying: land and park first."];
        if (a.DeliveryDueUtc is not null)
            return [$"{a.Registration} hasn't been delivered yet."];
        if (FleetService.RentedOutProblem(a) is { } rented)
            return [rented];
        var squawks = await db.Squawks.Where(s => s.AircraftId == a.Id && s.FixedUtc == null).ToListAsync(ct);
        var atShop = await AtShopAsync(a.LocationIcao, ct);
        var cash = await LedgerQueries.CashAsync(db, ct);
        // Inspection and refurbishment jobs carry a null squawk id, so squawkId must be omitted
        // for them and given for a repair.
        var job = Jobs(a, squawks, atShop, cash).FirstOrDefault(j => j.Key == key && j.SquawkId == squawkId);
        if (job is null)
            return ["That job isn't available."];
        // A refused job returns its blocker sentences, for example the cash shortfall, instead of
        // booking.
        if (job.Blockers.Count > 0)
            return job.Blockers;
        // Checked only after the job itself is accepted.
        var dispatched = await db.TripLegs.AnyAsync(
            l => l.AircraftId == a.Id && l.Status == LegStatus.Dispatched, ct);
        if (dispatched)
            return ["It's dispatched for a trip leg: fly the leg first."];

        var now = Now;
        var conditionBefore = a.ConditionPercent;
        // Only keys naming a defined InspectionKind restore condition; Repair and Refurbish get
        // zero. The IsDefined check also rejects numeric keys that TryParse would accept.
        var restores = Enum.TryParse<InspectionKind>(key, out var kind) && Enum.IsDefined(kind)
            ? MaintenanceRules.Restores(kind, MaintenanceRules.HoursSince(kind, a), _options) : 0;
        // A second booking stacks on the remaining downtime rather than restarting it.
        var start = a.InMaintenanceUntilUtc is { } until && until > now ? until : now;
        // For example, with downtime running to noon on day 5 and now on day 3, a two-day job ends
        // at noon on day 7.
        a.InMaintenanceUntilUtc = start.AddDays(job.Days);
        // Only the reserve share is taken here; the cash share is charged through the ledger entry
        // below.
        a.MaintenanceReserve -= job.FromReserve;
        switch (key)
        {
            case "Minor": a.LastMinorHours = a.AirframeHours; a.LastMinorUtc = now; break;
            // A major inspection also counts as a minor one, so both sets of counters reset.
            case "Major":
                a.LastMajorHours = a.AirframeHours;
                a.LastMajorUtc = now;
                a.LastMinorHours = a.AirframeHours;
                a.LastMinorUtc = now;
                break;
            case "Engine":
                a.LastEngineHours = a.AirframeHours;
                a.LastEngineUtc = now;
                break;
            case "Refurbish":
                // Refurbishment never lowers condition that is already above the target.
                a.ConditionPercent = Math.Max(a.ConditionPercent, _options.RefurbishToCondition);
                // The purchase price grows by the refurbishment cost only while the resale guard
                // returns a cap for this aircraft.
                if (a.GuardFromUtc is { } joined && ResaleGuard.CapNow(a.PaidUsd, joined, now, _fleet) is not null)
                    a.PaidUsd += job.Cost;
                break;
            case "Repair":
                // Jobs offers a repair only for an open squawk of this aircraft, so a matched
                // repair job always finds its squawk here.
                var squawk = squawks.Single(s => s.Id == squawkId);
                squawk.FixedUtc = now;
                squawk.RepairPaidUsd = job.Cost;
                squawk.PaidByCompanyId = a.CompanyId;
                break;
        }
        if (_options.Squawks.Enabled && key is "Minor" or "Major" or "Engine")
        {
            // An inspection clears the squawks that are fixed along with it.
            foreach (var s in squawks.Where(SquawkRules.FixedWithCheck))
            {
                s.FixedUtc = now;
                // Each bundled squawk records its own price, the same amount Jobs folded into the
                // inspection's cash share.
                s.RepairPaidUsd = SquawkRules.Price(s, RateOf(a), a.Type?.Class, _options.Squawks);
                s.PaidByCompanyId = a.CompanyId;
            }
        }
        // Applied after the inspection counters are reset, capped at 100 and rounded to three
        // decimals: 97.5 plus 4 gives 100.
        if (restores > 0)
            a.ConditionPercent = Math.Min(100, Math.Round(a.ConditionPercent + restores, 3));
        // The record keeps the condition before and after, so a refurbishment or inspection shows
        // its gain in the history.
        db.MaintenanceWorks.Add(new MaintenanceWork
        {
            CompanyId = a.CompanyId, AircraftId = a.Id, Registration = a.Registration, Description = job.Title,
            AirportIcao = a.LocationIcao, AtShop = atShop,
            StartedUtc = start, DoneUtc = a.InMaintenanceUntilUtc!.Value,
            Cost = job.Cost, FromReserve = job.FromReserve, FromCash = job.FromCash,
            ConditionBefore = conditionBefore, ConditionAfter = a.ConditionPercent,
        });
        // No ledger entry is written when the reserve covers the whole cost; the amount is
        // negative because cash leaves the company.
        if (job.FromCash > 0)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = a.CompanyId, OccurredUtc = now,
                Category = LedgerCategory.MaintenanceWork,
                Amount = -job.FromCash, AircraftId = a.Id,
                Description = $"{job.Title}: {a.Registration} at {a.LocationIcao}" +
                    (job.FromReserve > 0 ? $" (reserve paid {job.FromReserve:N0})" : ""),
            });
        // One save writes the aircraft, squawks, work row and ledger entry together.
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Maintenance {Job} on {Registration} at {Icao}: {Cost:N0} USD ({Reserve:N0} reserve, {Cash:N0} cash), until {Until:u}",
            job.Title, a.Registration, a.LocationIcao, job.Cost, job.FromReserve, job.FromCash, a.InMaintenanceUntilUtc);
        // An empty list means the booking went through.
        return [];
    }

    /// <summary>The aircraft's non-fuel variable cost per block hour.</summary>
    private decimal RateOf(Aircraft a) => _economy.CostsFor(a.Type?.JetCardName ?? "")?.NonFuelVariableCostPerBlockHour ?? 0;

    /// <summary>
    /// Builds one job per inspection kind, one repair per open squawk, and a refurbishment when
    /// condition is more than half a point below the target. Each job carries its price split, its
    /// days and the reasons it can't be booked, checked against the cash passed in.
    /// </summary>
    private IReadOnlyList<MaintenanceJob> Jobs(Aircraft a, IReadOnlyList<Squawk> squawks, bool atShop, decimal cash)
    {
        var rate = RateOf(a);
        var aircraftClass = a.Type?.Class;
        var squawksEnabled = _options.Squawks.Enabled;
        var rented = a.Tenure == AircraftTenure.Rented;
        var jobs = new List<MaintenanceJob>();
        // With squawks enabled, the defects an inspection fixes are bundled into every inspection
        // job, and their total price is added as a cash-only extra.
        var repairs = squawksEnabled ? squawks.Where(SquawkRules.FixedWithCheck).ToList() : new List<Squawk>();
        var repairCost = repairs.Sum(s => SquawkRules.Price(s, rate, aircraftClass, _options.Squawks));
        foreach (var inspection in Enum.GetValues<InspectionKind>())
        {
            var rule = MaintenanceRules.For(inspection, _options);
            var label = MaintenanceRules.Name(inspection);
            // For example, two bundled squawks give ", with 2 squawks"; none adds nothing.
            var withSquawks = repairs.Count switch { 0 => "", 1 => ", with 1 squawk", var n => $", with {n} squawks" };
            // Capitalises the first letter of the rule's name, which must not be empty.
            var title = $"{char.ToUpperInvariant(label[0]) + label[1..]}{withSquawks}";
            jobs.Add(Job(inspection.ToString(), title, rule.CostHours, rule.Days, cashExtra: repairCost));
        }
        foreach (var squawk in squawks)
        {
            // With squawks disabled a repair is costed from its repair hours and may use the
            // reserve; with them enabled it has a fixed price plus a call-out away from a shop,
            // paid only in cash.
            jobs.Add(!squawksEnabled
                ? Job("Repair", "Repair: " + squawk.Title, squawk.RepairHours, squawk.RepairDays, squawk.Id)
                : Job("Repair", "Repair: " + squawk.Title, 0, squawk.RepairDays, squawk.Id, usesReserve: false,
                    fixedCost: SquawkRules.Price(squawk, rate, aircraftClass, _options.Squawks)
                        + (atShop ? 0 : MaintenanceRules.Callout(aircraftClass, _options))));
        }
        var type = a.Type;
        // The half-point margin stops a refurbishment being offered for a condition already just
        // under the target.
        if (type is not null && a.ConditionPercent < _options.RefurbishToCondition - 0.5)
        {
            var fromValue = FleetService.ValueOf(type, a.YearBuilt, a.AirframeHours, a.ConditionPercent,
                _economy, _fleet, Now, FleetService.JoinedUtc(a));
            var toValue = FleetService.ValueOf(type, a.YearBuilt, a.AirframeHours, _options.RefurbishToCondition,
                _economy, _fleet, Now, FleetService.JoinedUtc(a));
            // The refurbishment is priced from the value gained by lifting condition to the
            // target, plus the call-out when away from a shop.
            var cost = MaintenanceRules.RefurbishCost(fromValue, toValue, _options)
                + (atShop ? 0 : MaintenanceRules.Callout(aircraftClass, _options));
            jobs.Add(Job("Refurbish",
                $"Refurbishment (paint and interior) to {_options.RefurbishToCondition:0}%",
                0, _options.RefurbishDays, usesReserve: false, fixedCost: cost));
        }
        return jobs;

        // Captures rate, atShop, cash and the aircraft from Jobs, so every job is priced and
        // checked the same way.
        MaintenanceJob Job(string key, string title, double costHours, double days, Guid? squawk = null,
            bool usesReserve = true, decimal? fixedCost = null, decimal cashExtra = 0)
        {
            var cost = fixedCost ?? MaintenanceRules.Cost(costHours, rate, atShop, _options, aircraftClass);
            decimal fromReserve;
            decimal fromCash;
            if (!usesReserve)
            {
                fromReserve = 0;
                fromCash = cost;
            }
            else
            {
                (fromReserve, fromCash) = MaintenanceRules.Split(cost, a.MaintenanceReserve);
            }
            // The extra is added after the split, so bundled squawk repairs never draw on the
            // reserve.
            cost += cashExtra;
            fromCash += cashExtra;
            var blockers = new List<string>();
            // A rented aircraft can only have its squawks repaired; every other job is blocked.
            if (rented && squawk is null)
                blockers.Add($"{a.Registration} is rented: its owner keeps it maintained, so only its squawks are yours to repair.");
            // Each job is checked alone against the same cash balance, so two affordable jobs
            // together may exceed it.
            if (fromCash > 0 && cash < fromCash)
                blockers.Add($"Needs {Usd.Text(fromCash)} in cash beyond the reserve; you have {Usd.Text(cash)}.");
            // Days are adjusted by MaintenanceRules.Days, which is told whether the job is a
            // squawk repair.
            return new MaintenanceJob(key, title, cost, fromReserve, fromCash,
                MaintenanceRules.Days(days, atShop, _options, squawk is not null), atShop, blockers, squawk);
        }
    }

    /// <summary>Raise what a leg's flying earned.</summary>
    /// <remarks>
    /// With squawks enabled the squawk rules decide; otherwise a crash, a heavy
    /// landing or an overspeed raises an inspection, and the flying time may raise
    /// a random grounding or deferrable defect.
    /// </remarks>
    /// <param name="tail">The usage this leg flew under. Omit it to draw from the aircraft's type.</param>
    public static IReadOnlyList<Squawk> RaiseAfterFlight(
        Aircraft a, FlightLog log, MaintenanceOptions o, FleetOptions fleet, Random random,
        DateTime nowUtc, SquawkTail? tail = null, double crewFactor = 1)
    {
        // The tail defaults to the type's family, or Jet when the type is unknown.
        if (o.Squawks.Enabled)
            return SquawkRules.AfterFlight(a, log,
                tail ?? new SquawkTail(a.Type is { } t ? SquawkRules.Family(t, null) : AircraftFamily.Jet,
                    a.Type?.Class, false, false),
                crewFactor, o, fleet, random, nowUtc);
        var raised = new List<Squawk>();
        // Defects are dated at block-in, else touchdown, else the time passed in.
        var landedAt = log.BlockInUtc ?? log.LandingUtc ?? nowUtc;
        if (log.Crashed)
            raised.Add(new Squawk
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Title = "Crash damage: structural inspection and repair",
                Severity = SquawkSeverity.Grounding,
                RaisedUtc = landedAt,
                RepairHours = o.CrashRepairHours,
                RepairDays = o.MaxDays,
                FlightLogId = log.Id,
            });
        // The absolute value is tested, so the sign of the vertical speed doesn't matter; a log
        // with no landing time raises nothing here.
        if (log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } vs && Math.Abs(vs) > fleet.HeavyLandingFpm)
            raised.Add(new Squawk
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Title = $"Heavy landing inspection ({Math.Abs(vs):N0} fpm)",
                Severity = SquawkSeverity.Grounding,
                RaisedUtc = landedAt,
                RepairHours = o.EventInspectionHours,
                RepairDays = o.UnscheduledDays,
                FlightLogId = log.Id,
            });
        if (MaintenanceRules.NeedsOverspeedInspection(log, o))
            raised.Add(new Squawk
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Severity = SquawkSeverity.Grounding,
                RaisedUtc = landedAt,
                FlightLogId = log.Id,
                Title = $"Overspeed inspection ({Overspeeds(log)})",
                RepairHours = o.EventInspectionHours,
                RepairDays = o.UnscheduledDays,
            });
        // Airborne time is zero when takeoff or landing is missing, which skips the random defect.
        var hours = log.TakeoffUtc is { } takeoff && log.LandingUtc is { } landing
            ? (landing - takeoff).TotalHours : 0;
        // Up to three draws follow: whether a defect occurs, whether it grounds (a percentage
        // roll), and which title it gets.
        if (hours > 0 && random.NextDouble() < MaintenanceRules.SquawkChance(hours, a.ConditionPercent, o))
        {
            var grounding = random.NextDouble() * 100 < o.GroundingSquawkPercent;
            var piston = a.Type?.Class is AircraftClass.PistonSingle or AircraftClass.PistonTwin;
            var defects = grounding
                ? piston ? PistonGroundingDefects : GroundingDefects
                : piston ? PistonDeferrableDefects : DeferrableDefects;
            raised.Add(new Squawk
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Title = defects[random.Next(defects.Length)],
                RaisedUtc = landedAt,
                FlightLogId = log.Id,
                Severity = grounding ? SquawkSeverity.Grounding : SquawkSeverity.Deferrable,
                DeferUntilUtc = grounding ? null : landedAt.AddDays(o.DeferDays),
                RepairHours = grounding ? o.GroundingRepairHours : o.DeferrableRepairHours,
                RepairDays = o.UnscheduledDays,
            });
        }
        return raised;
    }

    /// <summary>
    /// Joins only the kinds that occurred: 12 s over VMO/MMO and 3 s with gear out give "VMO/MMO 12
    /// s, gear 3 s".
    /// </summary>
    private static string Overspeeds(FlightLog log) => string.Join(", ", new[]
    {
        log.OverspeedSeconds > 0 ? $"VMO/MMO {log.OverspeedSeconds:0} s" : null,
        log.FlapOverspeedSeconds > 0 ? $"flaps {log.FlapOverspeedSeconds:0} s" : null,
        log.GearOverspeedSeconds > 0 ? $"gear {log.GearOverspeedSeconds:0} s" : null,
    }.OfType<string>());

    /// <summary>Whether the airport has a maintenance shop; unknown airports have none.</summary>
    public async Task<bool> AtShopAsync(string icao, CancellationToken ct = default)
    {
        // Any failure in the tier lookup is logged at debug level and counts as no shop.
        try
        {
            // Every tier except a strip counts as having a shop.
            return await _fuel.TierAsync(icao, ct) != AirportTier.Remote;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "No airport data for {Icao}", icao);
            return false;
        }
    }

    /// <summary>
    /// Random defects are chosen uniformly from one of these four lists, picked by severity and by
    /// whether the aircraft is a piston single or twin.
    /// </summary>
    private static readonly string[] DeferrableDefects = new[]
    {
        "Cabin reading light inoperative", "Lavatory flush inoperative", "Weather radar intermittent",
        "Autothrottle disconnects", "Cabin Wi-Fi inoperative", "Galley oven inoperative",
        "Passenger door seal noisy", "Taxi light inoperative", "Cabin temperature controller erratic",
        "Co-pilot clock inoperative",
    };

    private static readonly string[] GroundingDefects =
    [
        "Hydraulic leak", "Generator failure", "Brake wear beyond limits", "Engine chip detector light",
        "Bleed air leak", "Pitot heat failure", "Nose wheel steering fault",
    ];

    // Defects an aircraft flies on, for piston airframes: no pressurisation or air-conditioning packs.
    private static readonly string[] PistonDeferrableDefects =
    [
        "Map light inoperative", "Taxi light inoperative", "Passenger door seal noisy",
        "Fuel quantity gauge erratic", "Cylinder head temperature probe erratic",
        "Intercom static", "Clock inoperative", "Cabin heat control stiff",
    ];

    /// <summary>
    /// Grounding defects for piston airframes.
    /// </summary>
    private static readonly string[] PistonGroundingDefects =
    [
        "Alternator failure", "Magneto check out of limits", "Brake wear beyond limits",
        "Cracked exhaust stack", "Low cylinder compression", "Vacuum pump failure",
        "Pitot heat failure",
    ];
}
