/*
 * Runs the yearly and monthly business of managed aircraft against a SaveDbContext: it books
 * owners' monthly fees, bills the crew's salary share on owners' trips, puts agreements on notice
 * when owners or firms leave, and books owners' trip requests on their own aircraft. Notice
 * methods change the tracked agreement in place and return the message to show, or null when
 * nothing changed. The ledger entries are only added to the context, so the caller's save is what
 * keeps them. Managed agreements are read past the "Company" query filter, so every company's
 * agreements are seen.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The simulation half of managed aircraft: it renews or ends every agreement that is due, with notice,
/// bills a managed aircraft's crew-at-cost share, and books owners' trips on their own aircraft.
/// </summary>
public sealed partial class ManagementService : IManagementService
{
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly ManagementOptions _options;
    private readonly EconomyOptions _economy;
    private readonly Core.Fleet.FleetOptions _fleetOptions;
    private readonly FleetService _fleet;
    private readonly IWorldSecret _seeds;
    private readonly TimeProvider _time;
    private readonly ILogger<ManagementService> _log;
    /// <summary>The one-window-per-save queue; every write here takes it.</summary>
    private readonly GameLock _game;
    private readonly CompanyNewsLog? _news;
    private readonly Newswire? _newswire;
    private readonly FuelService? _fuel;
    private readonly ClientMoneyOptions? _clientMoney;
    /// <summary>The container, for the services and options only some passes need (resolved late).</summary>
    private readonly IServiceProvider? _services;
    /// <summary>The types the year check leaves out of the draw, worked out on first use.</summary>
    private IReadOnlySet<string>? _leftOut;

    /// <summary>
    /// The first eight arguments are required. Left null, the news log and newswire post nothing,
    /// and without a service provider the passes that need other services skip them.
    /// </summary>
    public ManagementService(IDbContextFactory<SaveDbContext> saves, ManagementOptions options,
        EconomyOptions economy, Core.Fleet.FleetOptions fleetOptions, FleetService fleet, IWorldSecret seeds,
        TimeProvider time, ILogger<ManagementService> log, GameLock? game = null, CompanyNewsLog? news = null,
        Newswire? newswire = null, FuelService? fuel = null, ClientMoneyOptions? clientMoney = null,
        IServiceProvider? services = null)
    {
        _saves = saves;
        _options = options;
        _economy = economy;
        _fleetOptions = fleetOptions;
        _fleet = fleet;
        _seeds = seeds;
        _time = time;
        _log = log;
        _game = game ?? new GameLock();
        _news = news;
        _newswire = newswire;
        _fuel = fuel;
        _clientMoney = clientMoney;
        _services = services;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// An owner's trip on a managed aircraft is crewed at cost: each company pilot's share of salary,
    /// for the days flown, is billed to the owner.
    /// </summary>
    internal static async Task MonthlySharesAsync(SaveDbContext db, Trip trip, string route, DateTime now,
        ManagementOptions o, CancellationToken ct)
    {
        // Only owner trips tied to both an agreement and a company are billed, and only when the
        // options bill crew at cost.
        if (!o.CrewBilledAtCost || !trip.IsOwnerTrip || trip.ManagementId is not { } id || trip.CompanyId is not { } companyId) return;

        // Positioning legs are left out, so a trip made only of positioning legs bills nothing.
        var flown = trip.Legs.Where(l => l.IsOccupied).ToList();
        if (flown.Count == 0) return;

        // The owner's name comes only from an Active or Ending agreement; an ended or missing one
        // bills nothing.
        var owner = await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => a.Id == id && (a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice))
            .Select(a => a.OwnerName)
            .FirstOrDefaultAsync(ct);
        if (owner is null) return;

        // The days run from the first flown departure to the last flown arrival, as
        // CrewRules.DaysToPay counts them.
        var days = CrewRules.DaysToPay(flown.Min(l => l.BlockOutUtc ?? now), flown.Max(l => l.CompletedUtc ?? now), null);
        // Unset seats are dropped and one pilot in both seats is billed once.
        var pilots = new[] { trip.CaptainId, trip.CopilotId }.OfType<Guid>().Distinct().ToList();
        // Only company-contract pilots are billed; other contracts add no entry.
        var crew = await db.Crew.AsNoTracking().Where(c => pilots.Contains(c.Id) && c.Contract == CrewContract.Monthly).ToListAsync(ct);
        foreach (var c in crew)
        {
            var share = Core.Management.Management.MonthlyPilotShare(c.MonthlySalary, days, o);
            // A share of zero or less adds no entry.
            if (share <= 0m) continue;
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = companyId,
                OccurredUtc = now,
                Category = LedgerCategory.CrewPay,
                Amount = share,
                Description = $"Billed to {owner}: {c.Name}'s salary, {days} day{(days == 1 ? "" : "s")} of {o.CrewMonthlyShareDays}, {route}",
                TripId = trip.Id
            });
        }
    }

    /// <summary>
    /// The aircraft types the year check leaves out of the managed-aircraft draw, worked out once;
    /// none when the options the check needs are missing.
    /// </summary>
    private IReadOnlySet<string> LeftOut(IReadOnlyList<AircraftType> types)
    {
        // The first call's set is returned on every later call, whatever types are passed then.
        if (_leftOut is not null) return _leftOut;
        var rep = Resolve<Core.Reputation.ReputationOptions>();
        var fac = Resolve<Core.Facilities.FacilityOptions>();
        var chr = Resolve<Core.Charters.CharterOptions>();
        var cab = Resolve<Core.Cabin.CabinOptions>();
        var crew = Resolve<Core.Crew.CrewOptions>();
        // The empty set is cached too, so the warning is logged only once.
        if (rep is null || fac is null || chr is null || cab is null || crew is null)
        {
            _log.LogWarning("Managed aircraft: the year check's options aren't all here, so no type is left out of the draw");
            return _leftOut = new HashSet<string>();
        }
        var checkTypes = ManagedYears.All(types, _economy, _fleetOptions, rep, fac, chr, cab, crew, _options);
        _leftOut = ManagedYears.LeftOut(checkTypes);
        _log.LogInformation(
            "Managed aircraft: {Count} types left out of the draw by the year check ({Types})",
            _leftOut.Count, string.Join(", ", _leftOut));
        return _leftOut;
    }

    /// <summary>
    /// Null when _services is null or has no AccountsOptions service.
    /// </summary>
    private AccountsOptions Accounts => _services?.GetService(typeof(AccountsOptions)) as AccountsOptions;

    /// <summary>Whether the named firms' side of the game is on: the options on, and the firms' book next the company's.</summary>
    private bool FirmsOn => _options.Firms.Enabled && Accounts is { Enabled: true };

    /// <summary>A firm's active agreement goes on notice once the firm no longer names this operator its preferred one.</summary>
    private async Task<string> FirmLeavesAsync(SaveDbContext db, ManagementAgreement a, DateTime now, CancellationToken ct)
    {
        // Only an Active firm agreement can go on notice here; an owner's own agreement or one
        // already Ending returns null.
        if (a.FirmId is not { } firmId || a.Status != ManagementStatus.Active) return null;
        var preferred = await db.Firms.AsNoTracking()
            .Where(f => f.Id == firmId)
            .Select(f => f.PreferredCompanyId)
            .FirstOrDefaultAsync(ct);
        if (preferred == a.CompanyId) return null;          // still preferred: nothing to say

        a.Status = ManagementStatus.Notice;
        a.NoticeBy = NoticeBy.Owner;
        a.NoticeUtc = now;
        // Uses the firms' own notice days rather than the notice days Notice uses, and unlike
        // Notice it writes no log line.
        a.EndsUtc = now.AddDays(_options.Firms.NoticeDays);
        a.End = ManagementEnd.PreferredLost;
        a.UpdatedUtc = now;
        return $"{a.OwnerName} no longer names you its preferred operator: its {a.TypeName} {a.Registration} leaves the fleet {a.EndsUtc:dd MMM yyyy}.";
    }

    /// <summary>
    /// Books the owner's management fee for every month now due, up to a year at once,
    /// and none from the agreement's end on.
    /// </summary>
    private static void Fees(SaveDbContext db, ManagementAgreement a, DateTime now)
    {
        // The cap keeps a long-unbilled agreement to twelve fees per call, so a larger gap catches
        // up over later calls.
        for (var n = 0; n < 12; n++)
        {
            // Each fee is dated on its due day, not on now: with NextFeeUtc 15 Jan and now 20 Mar,
            // fees for Jan, Feb and Mar are booked and NextFeeUtc becomes 15 Apr.
            if (a.NextFeeUtc is not { } due || due > now) break;
            // With EndsUtc 1 Mar in that example, only Jan and Feb are booked, since the 15 Mar
            // due date falls on or after the end.
            if (a.EndsUtc is { } ends && due >= ends) break;
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = a.CompanyId,
                OccurredUtc = due,
                Category = LedgerCategory.ManagementIncome,
                Amount = a.FeePerMonth,
                Description = $"Management fee: {a.OwnerName}'s {a.TypeName} {a.Registration}, {due:MMM yyyy}"
            });
            a.NextFeeUtc = due.AddMonths(1);
        }
    }

    /// <summary>Whether an owner gives notice: on missed dates or low loyalty, or, after the first month, to sell the aircraft.</summary>
    private async Task<string> OwnerLeavesAsync(SaveDbContext db, ManagementAgreement a, DateTime now, long seed, CancellationToken ct)
    {
        // Missed dates are kept as a JSON list on the agreement.
        var misses = JsonSerializer.Deserialize<List<DateTime>>(a.MissesJson) ?? [];
        var loyalty = await db.ClientRelations.AsNoTracking()
            .Where(r => r.ClientId == a.ClientId).Select(r => r.Loyalty).FirstOrDefaultAsync(ct);

        // The misses and loyalty reasons are checked before selling, so a notice for either never
        // becomes a sale.
        var why = Core.Management.Management.OwnerNotice(misses, loyalty, now, _options);
        if (why == ManagementEnd.OwnerMisses) return Notice(a, NoticeBy.Owner, why, now, ManagementLines.Misses(misses.Count));
        if (why == ManagementEnd.OwnerLoyalty) return Notice(a, NoticeBy.Owner, why, now, "their loyalty fell under the mark.");

        // Selling is tried only once a month has passed since the start, and never when StartedUtc
        // is unset.
        if (a.StartedUtc is { } started && now >= started.AddMonths(1)
            && Core.Management.Management.Sells(a.Id, now, seed, _options, 1.0))
            return Notice(a, NoticeBy.Owner, ManagementEnd.OwnerSells, now, ManagementLines.Sells(now.AddDays(_options.FirstRefusalDays)));

        return null;
    }

    /// <summary>
    /// Puts the agreement on Ending with the notice days from now, logs it, and builds the owner's
    /// message from the given reason text.
    /// </summary>
    private string Notice(ManagementAgreement a, NoticeBy by, ManagementEnd why, DateTime now, string words)
    {
        a.Status = ManagementStatus.Notice;
        a.NoticeBy = by;
        a.NoticeUtc = now;
        a.EndsUtc = now.AddDays(_options.NoticeDays);
        a.End = why;
        a.UpdatedUtc = now;
        _log.LogInformation("Management {Id}: {Owner} gave notice ({Why}), ending {Ends:yyyy-MM-dd}",
            a.Id, a.OwnerName, why, a.EndsUtc);
        return $"{a.OwnerName} gave notice on their {a.TypeName} {a.Registration}: {words} It leaves the fleet {a.EndsUtc:dd MMM yyyy}.";
    }

    /// <summary>Whether the aircraft is booked on a trip, as the trip's aircraft or on one of its legs.</summary>
    private static Task<bool> InHandAsync(SaveDbContext db, Guid aircraftId, CancellationToken ct)
        => db.Trips.AnyAsync(t => t.Status == TripStatus.Booked
            && (t.BookedAircraftId == aircraftId || t.Legs.Any(l => l.AircraftId == aircraftId)), ct);

    /// <summary>
    /// Null when _services is null or gives no TripService.
    /// </summary>
    private TripService Trips => _services?.GetService(typeof(TripService)) is TripService m ? m : null;

    /// <summary>The live managed aircraft with their agreements, for matching owners' trip requests.</summary>
    internal async Task<ManagedOwners> OwnersAsync(SaveDbContext db, CancellationToken ct)
    {
        // The managed-aircraft options being off only returns None when no agreement exists at
        // all, so existing agreements still get their owners' trips.
        if (!_options.Enabled && !await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AnyAsync(ct))
            return ManagedOwners.None;

        var live = await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => (a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice) && a.AircraftId != null)
            .ToListAsync(ct);
        // Only Active or Ending agreements with an aircraft count as live.
        if (live.Count == 0) return ManagedOwners.None;

        var ids = live.Select(a => a.AircraftId.Value).ToList();
        var aircraft = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking().Include(v => v.Type)
            .Where(v => ids.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, ct);
        // An agreement whose aircraft row isn't found is dropped rather than failing the lookup.
        return new ManagedOwners(live.Where(a => aircraft.ContainsKey(a.AircraftId.Value))
            .Select(a => new ManagedOwner(a, aircraft[a.AircraftId.Value]))
            .ToList());
    }

    /// <summary>
    /// Books an owner's trip request on the owner's own managed aircraft, moving its departure out to the minimum
    /// notice when the request allows it. Returns false when the request isn't an owner's plain request, the owner's
    /// aircraft can't take it, or the notice is too short.
    /// </summary>
    internal async Task<bool> TryOwnerTripAsync(SaveDbContext db, Trip job, ManagedOwners owners, CancellationToken ct, Guid? onlyCompanyId = null, Guid? firmId = null)
    {
        // Jet-card calls, owner, contract, tender and freelance trips, and trips for another
        // operator are never turned into owner trips; a passed firmId is used before the client's
        // own firm.
        if (job.ClientId is not { } clientId || job.Status != TripStatus.Open || job.IsJetCardCall
            || job.IsOwnerTrip || job.IsContract || job.IsTender || job.IsFreelance
            || job.ForOperatorId is not null
            || owners.For(clientId, firmId ?? job.Client?.FirmId, job.Type == TripType.Executive) is not { } a
            || onlyCompanyId is not null && a.Agreement.CompanyId != onlyCompanyId
            || OwnerTripBlocker(job, a) is not null) return false;

        // Too short a notice: a request dated by its request time moves out to the notice; any other is refused.
        var now = Now;
        // For example, with a 24-hour minimum and a departure 10 hours away, a request dated by
        // request time moves its slot to now plus 24 hours; any other request is refused.
        if ((TripRules.DepartsUtc(job) - now).TotalHours < _options.OwnerMinNoticeHours)
        {
            if (job.DatedBy != DateTie.None) return false;
            TripRules.MoveSlot(job, 1, now.AddHours(_options.OwnerMinNoticeHours), _economy.Penalties);
        }

        // Booking happens only after every check has passed, so a false return leaves the request
        // untouched.
        await BookOwnerTripAsync(db, job, a, now, ct);
        return true;
    }

    /// <summary>
    /// The company's monthly business on its managed aircraft: agreements whose notice has run
    /// out end, the rest book their due fees, firms and owners may give notice, and each aircraft
    /// is reviewed once its review is due. Returns the lines for the company's news.
    /// </summary>
    public async Task<IReadOnlyList<string>> StepAsync(CancellationToken ct = default)
    {
        var lines = new List<string>();
        if (!_options.Enabled) return lines;
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var now = Now;
        var company = await db.Companies.SingleAsync(ct);
        var seed = await _seeds.SeedAsync(ct);
        var running = await db.ManagementAgreements
            .Where(a => a.CompanyId == company.Id && (a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice))
            .OrderBy(a => a.Id).ToListAsync(ct);
        foreach (var a in running)
        {
            var aircraft = a.AircraftId is { } id ? await db.Aircraft.FirstOrDefaultAsync(x => x.Id == id, ct) : null;
            if (a.Status == ManagementStatus.Notice && a.EndsUtc is { } ends && ends <= now)
            {
                lines.Add(await EndAsync(db, company, a, aircraft, a.End, now, ct));
                continue;
            }
            Fees(db, a, now);
            if (a.Status == ManagementStatus.Active
                && (FirmsOn ? await FirmLeavesAsync(db, a, now, ct) : null) is { } firmLeaves)
                lines.Add(firmLeaves);
            else if (a.Status == ManagementStatus.Active && a.ClientId is not null
                     && await OwnerLeavesAsync(db, a, now, seed, ct) is { } ownerLeaves)
                lines.Add(ownerLeaves);
            if (aircraft is not null && (a.LastReviewUtc ?? a.StartedUtc) is { } last && now >= last.AddMonths(1))
                lines.AddRange(await ReviewAsync(a, now, aircraft, db, ct));
        }
        await db.SaveChangesAsync(ct);
        return lines;
    }

    public async Task<ManagementView> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var rows = await db.ManagementAgreements.AsNoTracking()
            .Where(a => a.CompanyId == company.Id && a.Status != ManagementStatus.Declined && a.Status != ManagementStatus.Lapsed)
            .OrderBy(a => a.Status).ThenBy(a => a.OwnerName).ToListAsync(ct);
        return new ManagementView(rows.Select(a => new ManagementRow(a.Id, a.Status, a.ClientId ?? Guid.Empty,
            a.OwnerName, a.TypeName, a.Registration, a.YearBuilt, a.AirframeHours, a.ConditionPercent, a.BaseIcao,
            a.AircraftId, a.FeePerMonth, (decimal)a.SharePercent, a.AllowanceHours, a.AllowanceUsedHours,
            a.MaxDaysAway, a.NoPets, a.OfferExpiresUtc, a.StartedUtc, a.NextFeeUtc, a.NoticeBy, a.EndsUtc, a.End,
            a.EndedUtc)).ToList());
    }

    /// <summary>Turns an open offer down; an unknown or closed one is left as it is.</summary>
    public async Task ReleaseOfferAsync(Guid offerId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var offer = await db.ManagementAgreements.FirstOrDefaultAsync(a => a.Id == offerId, ct);
        if (offer is not { Status: ManagementStatus.Offered }) return;
        offer.Status = ManagementStatus.Declined;
        offer.UpdatedUtc = Now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>The company ends an agreement itself: the aircraft leaves the fleet now.</summary>
    public async Task<IReadOnlyList<string>> EndAsync(Guid agreementId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var a = await db.ManagementAgreements.FirstOrDefaultAsync(x => x.Id == agreementId && x.CompanyId == company.Id, ct);
        if (a is null || a.Status is not (ManagementStatus.Active or ManagementStatus.Notice))
            return ["That agreement isn't running."];
        var aircraft = a.AircraftId is { } id ? await db.Aircraft.FirstOrDefaultAsync(x => x.Id == id, ct) : null;
        if (aircraft is not null && await InHandAsync(db, aircraft.Id, ct) && aircraft.InFlightSinceUtc is not null)
            return [$"{a.Registration} is flying: end the agreement once it's on the ground."];
        var line = await EndAsync(db, company, a, aircraft, ManagementEnd.ByCompany, Now, ct);
        await db.SaveChangesAsync(ct);
        return [line];
    }
}
