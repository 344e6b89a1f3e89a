/*
 * Serves the contracts desk over the save database. Each public method opens its own short-lived
 * context from dbFactory, and every method that changes state first enters the shared _game lock, so
 * desk actions run one at a time. ClashAsync says why a named aircraft can't fly a contract's
 * coming flights. Refusing a standing offer either lapses a project or sends the offer to tender.
 * RenewAsync drafts a follow-on term for a satisfied client, and WaiveAsync settles a contract
 * flight that hasn't left.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Companies;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>
/// The Contracts desk and the lifecycle of a contract agreement (design/10-contracts.md).
/// </summary>
public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Stores every dependency in its field. The trailing parameters may be null, except game:
    /// without one, a fresh GameLock is made, and only calls through this instance share it.
    /// </summary>
    public ContractService(
        IDbContextFactory<SaveDbContext> saveFactory,
        CharterBoardService board,
        EventStore events,
        CharterOptions charters,
        EconomyOptions economy,
        ContractOptions options,
        ReputationOptions reputation,
        CharterDataFiles files,
        TimeProvider time,
        ILogger<ContractService> logger,
        TripService? trips = null,
        GameLock? game = null,
        CompanyNewsLog? companyNews = null,
        CabinOptions? cabin = null,
        Newswire? newswire = null,
        AccountsOptions? accounts = null)
    {
        this.dbFactory = saveFactory;
        this.board = board;
        this.events = events;
        this.charter = charters;
        this.economy = economy;
        this.options = options;
        this.reputation = reputation;
        this.worldFiles = files;
        this.clock = time;
        this.log = logger;
        this.trips = trips;
        this.news = companyNews;
        this.cabin = cabin;
        this.wire = newswire;
        this.accounts = accounts;
        _game = game ?? new GameLock();
        _told = new List<(Guid, string, DateTime)>();
    }

    /// <summary>
    /// Read through the injected TimeProvider, so a test provider can set the clock; the value is
    /// always a UTC DateTime.
    /// </summary>
    private DateTime Now => clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Tender settings live under the charter options, not under the contract options held in options.
    /// </summary>
    private TenderOptions Tenders => charter.Tenders;

    /// <summary>
    /// The arguments are positional, so their order must match the ContractTerms constructor when
    /// an option is added or moved.
    /// </summary>
    private ContractTerms Terms() =>
        new(options.DiscountPercent, options.NoticeHours, options.NoticedCancelPenaltyPercent, options.MissedPenaltyPercent,
            options.EndAfterMissed, options.DirectOfferHours, options.BookDaysAhead, options.RenewalOnTimePercent,
            options.RenewalMaxComfort, options.MissedLoyalty, options.NoticedCancelLoyalty);

    /// <summary>Why the named aircraft can't fly the contract's coming flights, or null when it can.</summary>
    private async Task<string?> ClashAsync(SaveDbContext db, Core.Domain.Contract c, IReadOnlyList<ContractOccurrence> legs,
        Core.Domain.Aircraft? jet, DateTime now, CancellationToken ct)
    {
        // A leg counts as coming while it is scheduled or booked and its departure plus the
        // departure window is still ahead. For example, with a 2-hour window, a leg departing
        // 10:00 still counts at 11:30 but not at 12:00.
        var ahead = legs
            .Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked
                && o.DepartsUtc.AddHours(charter.DepartureWindowHours) > now)
            .OrderBy(o => o.DepartsUtc)
            .ToList();
        // With nothing ahead there is nothing to clash with, so even a missing aircraft passes.
        // The later checks run in a fixed order and return the first problem found.
        if (ahead.Count == 0)
            return null;
        if (jet is null)
            return "No aircraft is named for its flights: name one of your aircraft for it.";
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null)
            return rentStop;
        // Because ahead is sorted by departure, only the earliest leg departing before maintenance
        // ends is reported.
        if (jet.InMaintenanceUntilUtc is DateTime until
            && ahead.FirstOrDefault(o => o.DepartsUtc < until) is { } early)
            return $"{jet.Registration} is in maintenance until {Stamp(until)}, over the {Stamp(early.DepartsUtc)} flight.";

        // && binds tighter than ||, so this loads trips booked on this aircraft plus every
        // underway trip on any aircraft, always excluding this contract's own trips. Underway
        // trips are matched to this aircraft below through their legs, not through
        // BookedAircraftId.
        var others = await db.Trips.AsNoTracking()
            .Where(t => (t.Status == TripStatus.Booked && t.BookedAircraftId == jet.Id || t.Status == TripStatus.Accepted)
                && t.ContractId != c.Id)
            .ToListAsync(ct);
        if (others.Count > 0)
        {
            // Only the ids of airborne trips are needed to ask TripLegs which of them have a leg
            // on this aircraft. The query is skipped when no trip is underway.
            var flying = others.Where(t => t.Status == TripStatus.Accepted).Select(t => t.Id).ToList();
            var onJet = flying.Count == 0
                ? new List<Guid>()
                : await db.TripLegs.AsNoTracking()
                    .Where(l => flying.Contains(l.TripId) && l.AircraftId == jet.Id)
                    .Select(l => l.TripId)
                    .ToListAsync(ct);
            foreach (var other in others.Where(t => t.Status == TripStatus.Booked || onJet.Contains(t.Id)))
            {
                // A trip holds the aircraft from the start of its departure window to its
                // itinerary end. A coming leg clashes when the span ContractRules.Holds gives it
                // overlaps that.
                var busy = (other.DepartureWindowStartUtc, Itinerary.EndsUtc(other));
                var hit = ahead.FirstOrDefault(o => ContractRules.Overlap(ContractRules.Holds(o, charter), busy));
                if (hit is not null)
                    return $"{jet.Registration} is booked for {Itinerary.Route(other, " → ")} on {Stamp(other.DepartureWindowStartUtc)}, when this contract's {Stamp(hit.DepartsUtc)} flight needs it.";
            }
        }

        // The last check covers legs of other agreed contracts that name the same aircraft. In the
        // pair FirstClash returns, Item1 is this contract's leg and Item2 is the other contract's
        // leg.
        var otherContracts = await db.Contracts.AsNoTracking()
            .Where(x => x.Status == ContractStatus.Active && x.AircraftId == jet.Id && x.Id != c.Id)
            .Select(x => x.Id)
            .ToListAsync(ct);
        if (otherContracts.Count == 0)
            return null;
        var theirLegs = await db.ContractOccurrences.AsNoTracking()
            .Where(o => otherContracts.Contains(o.ContractId))
            .ToListAsync(ct);
        return ContractRules.FirstClash(ahead, theirLegs, charter) is { } clash
            ? $"{jet.Registration} flies another contract at {Stamp(clash.Item2.DepartsUtc)}, when this one's {Stamp(clash.Item1.DepartsUtc)} flight needs it."
            : null;
    }

    /// <summary>
    /// Gives the day name, two-digit day, month abbreviation and 24-hour time in the invariant
    /// culture, with seconds dropped and a trailing Z.
    /// </summary>
    internal static string Stamp(DateTime utc) =>
        utc.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture) + "Z";

    /// <summary>Refuse a customer's offer without naming a tail (design/10). A project's offer lapses and its
    /// dates go to the board; any other offer goes to tender.</summary>
    public async Task ReleaseOfferAsync(Guid contractId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // Does nothing unless the contract is still a draft offered to this company, so a repeat
        // call returns quietly.
        if (contract is null || contract.Status != ContractStatus.Offered || contract.OfferedToCompanyId != company.Id)
            return;
        var now = Now;
        if (contract.Kind == ContractKind.Project)
            await LapseProjectOfferAsync(db, contract, now, ct);
        else
            await ToTenderAsync(db, contract, now, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} passed on the offer; {Then}", contract.ContractKey, company.Name,
            contract.Kind == ContractKind.Project ? "its dates go to the board" : "tendered");
    }

    /// <summary>Offers the next term of a contract whose renewal is due, or notes why there is none.
    /// Returns the message for the player, if any.</summary>
    private async Task<string?> RenewAsync(SaveDbContext db, Core.Domain.Contract c, List<ContractOccurrence> legs,
        DrawWorld world, DateTime now, CancellationToken ct)
    {
        // Projects never renew.
        if (c.Kind == ContractKind.Project)
            return null;
        // Renewal timing keys off the last departure that isn't cancelled. It falls back to the
        // contract's end when every leg is cancelled or there are none.
        var lastDeparture = legs
            .Where(o => o.Status != OccurrenceStatus.Cancelled)
            .Select(o => o.DepartsUtc)
            .DefaultIfEmpty(c.EndsUtc)
            .Max();
        if (!ContractRules.RenewalDue(c, lastDeparture, now, options))
            return null;
        // Stamped as soon as renewal is due, before any of the refusals below. Every outcome after
        // this point leaves a RenewalNote.
        c.RenewalDecidedUtc = now;
        if (!options.Enabled)
        {
            c.RenewalNote = "No renewal: new contracts are paused.";
            return null;
        }
        if (c.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == c.CompanyId && r.IsDormant, ct))
        {
            c.RenewalNote = "No renewal: the client won't fly with you again.";
            return null;
        }
        // Only an unhappy client returns a message for the player; the paused, dormant and
        // unpriceable cases leave just a note.
        if (!ContractRules.ClientHappy(c, options))
        {
            var why = ContractRules.WhyNotRenewing(c, options) ?? "nothing flown yet";
            c.RenewalNote = "No renewal: " + why + ".";
            return $"{Who(c)} won't renew its {Kind(c)} {Route(c)}: {why}.";
        }

        ContractDraft? next = null;
        // Shuttles price their next term from the demand profile for their minimum class and the
        // origin country. Seasons draft from the client's data, passing this contract's end date.
        if (c.Kind == ContractKind.Shuttle && world.Profiles.TryGetValue(c.MinClass, out var profile))
        {
            var country = await board.CountryAsync(c.OriginIcao, ct);
            next = ContractOffers.NextShuttleTerm(c, legs, profile, now, options, economy, country, charter.LongHaul.AugmentedCrew);
        }
        else if (c.Kind == ContractKind.Season && c.ClientId is Guid seasonClientId
            && await db.Clients.FindAsync(new object[] { seasonClientId }, ct) is { } client)
        {
            next = await SeasonDraftAsync(db, client, world, now, ct, null, DateOnly.FromDateTime(c.EndsUtc));
        }

        // A draft whose contract key is already taken counts as no draft, so the same renewal key
        // isn't added twice.
        if (next is null || await KeyTakenAsync(db, next.Contract.ContractKey, ct))
        {
            c.RenewalNote = c.Kind == ContractKind.Season
                ? "No renewal: the team's next games aren't known yet."
                : "No renewal: its route can't be priced again.";
            return null;
        }

        // The floor is read before AsRenewal adjusts the draft. The note shows the raise only when
        // it is positive and the offer differs from that floor; otherwise it says "the same
        // price".
        var floor = ContractOffers.RenewalFloor(next, c);
        ContractOffers.AsRenewal(next, c, now, options);
        // Renewal legs are added with no company set.
        foreach (var leg in next.Occurrences)
            leg.CompanyId = null;
        Add(db, next);
        var raise = ContractRules.RenewalRaisePercent(c, options);
        c.RenewalNote = $"Renewal offered: {ContractRules.WeeksText(next.Contract.Weeks)} more at {Usd.Text(next.Contract.PricePerOccurrence)} a flight"
            + (raise > 0 && next.Contract.OfferPrice != floor ? $" (+{raise:0.#}%)." : ", the same price.");
        log.LogInformation("Contract {Key}: renewal {Next} offered at {Price:N0} USD", c.ContractKey, next.Contract.ContractKey, next.Contract.OfferPrice);
        // Relies on AsRenewal having set OfferExpiresUtc; the value is read with the
        // null-forgiving operator.
        return $"{Who(c)} is happy with its {Kind(c)} {Route(c)} and offers you {ContractRules.WeeksText(next.Contract.Weeks)} more at {Usd.Text(next.Contract.PricePerOccurrence)} a flight. It's yours until {Stamp(next.Contract.OfferExpiresUtc!.Value)} (Charter board, Contracts).";
    }

    /// <summary>Waive a contract flight that hasn't left yet; false when there is no such flight.</summary>
    public async Task<bool> WaiveAsync(Guid tripId, string why, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        // Only contract trips still waiting to leave qualify: booked, or underway with no
        // block-out time yet. Anything else returns false.
        var trip = await db.Trips.Include(t => t.Legs)
            .SingleOrDefaultAsync(t => t.Id == tripId && t.ContractId != null
                && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted && t.FirstBlockOutUtc == null), ct);
        if (trip is null)
            return false;
        // The trip is marked waived and settled, then the contract occurrence is marked Waived,
        // and all of it is saved in one SaveChanges.
        ContractRules.Waived(trip, why);
        trip.SettledUtc = Now;
        await ContractTrips.MarkAsync(db, trip, OccurrenceStatus.Waived, Now, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract flight {Route} waived: {Why}", Itinerary.Route(trip, " → "), why);
        return true;
    }
}
