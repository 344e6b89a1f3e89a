/*
 * Lets the player's company view and buy rival operators, and carries the side effects of those
 * purchases. SheetAsync builds the purchase screen from the operator, its fleet, the newest deal,
 * the gate results and cash. DealsAsync lists recent dealings. The static helpers are shared with
 * other passes: EndForCloseAsync ends a closing company's open deals, JoinLateAsync moves a bought
 * operator's idle aircraft into the buyer's fleet, AdoptLandedAsync lets a client follow the sale,
 * and TakeBackRentalAsync ends the buyer's own rental. None of the helpers calls SaveChanges, so
 * they only stage changes on the context they are given.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// Buying operators (M15), with the player as buyer.
/// </summary>
public sealed partial class AcquisitionService : IAcquisitionService
{
    /// <summary>
    /// Start of the news keys posted here; JoinLateAsync uses it for both the post's kind and its
    /// per-aircraft dedupe key.
    /// </summary>
    private const string Prefix = "acquisition.";

    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly Newswire _newswire;
    private readonly AcquisitionOptions _options;
    private readonly OperatorOptions _books;
    private readonly EconomyOptions _economy;
    private readonly BelveRo.Core.Fleet.FleetOptions _fleetOptions;
    private readonly TimeProvider _time;
    private readonly ILogger<AcquisitionService> _logger;
    private readonly CrewOptions? _crew;
    private readonly FinanceOptions? _finance;
    private readonly CharterBoardService? _board;
    private readonly CompanyNewsLog? _companyNews;
    /// <summary>The one-window-per-save queue (M16). The dealer's pass is a writer; the reads are not.</summary>
    private readonly GameLock _game;
    private readonly OutcomeRolls _rolls;
    private readonly OperatorRelationStore? _relations;
    private readonly FleetService? _fleetService;
    private readonly CrewService? _crewService;
    private readonly ContractService? _contractService;
    private readonly BelveRo.Core.Clients.ClientStylesOptions? _styles;

    /// <summary>Replies opening the close window, delivered as the deal closes.</summary>
    private readonly List<(Guid Client, string Line)> _toasts = [];

    /// <summary>
    /// Only the first eight arguments are required. Optional collaborators left null switch their
    /// feature off: without crew options there is no cap hint, and without a relation store every
    /// standing is neutral.
    /// </summary>
    public AcquisitionService(IDbContextFactory<SaveDbContext> saves, Newswire newswire,
        AcquisitionOptions options, OperatorOptions books, EconomyOptions economy,
        BelveRo.Core.Fleet.FleetOptions fleetOptions, TimeProvider time, ILogger<AcquisitionService> logger,
        GameLock? game = null, CrewOptions? crew = null, FinanceOptions? finance = null,
        CharterBoardService? board = null, CompanyNewsLog? companyNews = null, OutcomeRolls? rolls = null,
        OperatorRelationStore? relations = null, FleetService? fleetService = null,
        CrewService? crewService = null, ContractService? contractService = null,
        BelveRo.Core.Clients.ClientStylesOptions? styles = null)
    {
        _saves = saves;
        _newswire = newswire;
        _options = options;
        _books = books;
        _economy = economy;
        _fleetOptions = fleetOptions;
        _time = time;
        _logger = logger;
        _crew = crew;
        _finance = finance;
        _board = board;
        _companyNews = companyNews;
        // With no lock or roll source supplied, this service gets its own instance rather than one
        // shared with other services.
        _game = game ?? new GameLock();
        _rolls = rolls ?? new OutcomeRolls();
        _relations = relations;
        _fleetService = fleetService;
        _crewService = crewService;
        _contractService = contractService;
        _styles = styles;
    }

    /// <summary>
    /// All times come from the injected TimeProvider and are taken in UTC.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>Asking prices print whole dollars.</summary>
    private static decimal Dollars(decimal price) => Math.Round(price, 0, MidpointRounding.AwayFromZero);

    private static string Usd(decimal amount) => BelveRo.Core.Economy.Usd.Text(amount);

    /// <summary>
    /// Uses the invariant culture, so month abbreviations stay the same whatever the user's locale;
    /// the day is unpadded and the time is 24-hour.
    /// </summary>
    private static string Day(DateTime utc) => utc.ToString("MMM d HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Ends the buyer's own rental of a bought aircraft, refunds its deposit and returns the rented aircraft.</summary>
    private static async Task<Aircraft?> TakeBackRentalAsync(SaveDbContext db, Company company, OperatorAircraft craft,
        DateTime now, CancellationToken ct)
    {
        // Only an unended rental of this craft held by this company counts; rentals held by others
        // are left alone.
        var rental = await db.AircraftRentals.FirstOrDefaultAsync(
            r => r.OperatorAircraftId == craft.Id && r.EndedUtc == null && r.CompanyId == company.Id, ct);
        if (rental is null)
        {
            return null;
        }

        rental.EndedUtc = now;
        // A zero deposit books nothing. A positive deposit is booked as a positive amount under
        // RentalDeposit, which returns the money to the company.
        if (rental.Deposit > 0)
        {
            Book(db, company.Id, now, LedgerCategory.LeaseDeposit, rental.Deposit,
                "Rental deposit refunded: " + craft.Registration);
        }

        // Returns null both when there was no rental and when the rented aircraft row cannot be
        // found; the caller decides what to do with the aircraft.
        craft.RentedByCompanyId = null;
        return await db.Aircraft.FirstOrDefaultAsync(a => a.Id == rental.AircraftId, ct);
    }

    /// <summary>Aircraft of a bought operator that were busy at the close join the buyer's fleet once idle.</summary>
    internal static async Task<int> JoinLateAsync(SaveDbContext db, Newswire newswire, Operator op,
        Func<OperatorAircraft, bool> idle, DateTime now, CancellationToken ct,
        List<OperatorAircraft>? notTheBuyers = null)
    {
        // An operator that has not been bought moves nothing and reports zero.
        if (op.AcquiredByCompanyId is not { } buyer)
        {
            return 0;
        }

        var joined = 0;
        // The loop works on a snapshot because it removes craft from op.Fleet as it goes.
        foreach (var craft in op.Fleet.Where(idle).ToList())
        {
            // Matches by registration a live buyer aircraft that is still awaiting delivery. The
            // Company query filter is ignored so the match also works outside the buyer's own
            // scope.
            var aircraft = await db.Aircraft.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(a =>
                a.CompanyId == buyer && a.Registration == craft.Registration && a.DeletedUtc == null &&
                a.DeliveryDueUtc != null, ct);
            // Without such a record the craft stays with the operator; it is reported through
            // notTheBuyers when that list is supplied.
            if (aircraft is null)
            {
                notTheBuyers?.Add(craft);
                continue;
            }

            // An empty location falls back to the operator's home airport.
            aircraft.LocationIcao = craft.LocationIcao.Length > 0 ? craft.LocationIcao : op.HomeIcao;
            // Hours never go backwards. For example, a stored 1200.0 against the craft's 1234.56
            // becomes 1234.6.
            aircraft.AirframeHours = Math.Max(aircraft.AirframeHours, Math.Round(craft.AirframeHours, 1));
            // Clearing the due time marks the aircraft as delivered, and it also stops a later
            // pass from matching this aircraft again.
            aircraft.DeliveryDueUtc = null;
            // The payment time is only stamped when a price was recorded.
            if (aircraft.PaidUsd.HasValue)
            {
                aircraft.PaidUtc = now;
            }

            // The craft is removed from both the navigation collection and the set, so it is
            // deleted on save.
            op.Fleet.Remove(craft);
            db.OperatorAircraft.Remove(craft);
            // Posting is skipped when no newswire is passed in.
            if (newswire is not null)
            {
                await newswire.PostAsync(db,
                    NewsPost.Company(buyer, Prefix + "joined",
                        $"{aircraft.Registration} joins your fleet at {aircraft.LocationIcao}",
                        $"{Prefix}joined:{aircraft.Id:N}") with { Tone = "Good", OperatorId = op.Id }, ct);
            }

            joined++;
        }

        return joined;
    }

    /// <summary>A client of a bought operator may follow it to the buyer, with first call for a while.</summary>
    internal static async Task<bool> AdoptLandedAsync(SaveDbContext db, Client client, Guid operatorId, Guid buyerId,
        DateTime landedUtc, AcquisitionOptions o, CancellationToken ct)
    {
        // LookingPercent is the chance that the client does not follow. NextDouble times 100 falls
        // in [0, 100), so with a value of 30 roughly three clients in ten return false here.
        if (Random.Shared.NextDouble() * 100 < o.Clients.LookingPercent)
        {
            return false;
        }

        // The Local cache is checked first, so a relation added earlier on this unsaved context is
        // found and not added twice.
        var relation = db.ClientRelations.Local.FirstOrDefault(r => r.ClientId == client.Id && r.CompanyId == buyerId)
                       ?? await db.ClientRelations.IgnoreQueryFilters(["Company"])
                           .FirstOrDefaultAsync(r => r.ClientId == client.Id && r.CompanyId == buyerId, ct);
        // A dormant relation blocks adoption outright.
        if (relation is not null && relation.IsDormant)
        {
            return false;
        }

        var operatorName = await db.Operators.AsNoTracking().Where(x => x.Id == operatorId).Select(x => x.Name)
            .FirstOrDefaultAsync(ct) ?? "an operator";

        if (relation is null)
        {
            // A new relation inherits loyalty from nothing. An existing one below passes its
            // current loyalty in.
            relation = new ClientRelation
            {
                ClientId = client.Id,
                CompanyId = buyerId,
                Loyalty = Acquisitions.InheritedLoyalty(null, o)
            };
            db.ClientRelations.Add(relation);
        }
        else
        {
            relation.Loyalty = Acquisitions.InheritedLoyalty(relation.Loyalty, o);
        }

        // The first-call window runs from landing. For example, a FirstCallDays of 14 ends it
        // fourteen days after landedUtc.
        relation.FirstCallUntilUtc = landedUtc.AddDays(o.Clients.FirstCallDays);
        relation.CameWithOperatorId = operatorId;
        db.ClientHistories.Add(new ClientHistory
        {
            ClientId = client.Id,
            CompanyId = buyerId,
            Kind = ClientHistoryKind.CameWith,
            AtUtc = landedUtc,
            Line = "Came with " + operatorName
        });
        return true;
    }

    /// <summary>
    /// Stores the amount exactly as given, so the caller's sign decides whether money comes in or
    /// goes out.
    /// </summary>
    private static void Book(SaveDbContext db, Guid companyId, DateTime now, LedgerCategory category, decimal amount,
        string text)
    {
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = companyId,
            OccurredUtc = now,
            Category = category,
            Amount = amount,
            Description = text
        });
    }

    /// <summary>The operator's standing to the buyer, or neutral without a relation store (M16).</summary>
    private async Task<RelationStanding> StandingAsync(SaveDbContext db, Guid companyId, Guid operatorId,
        DateTime now, CancellationToken ct)
    {
        // With no relation store every operator reads as Neutral.
        if (_relations is null)
        {
            return RelationStanding.Neutral;
        }

        return (await _relations.OfAsync(db, companyId, operatorId, now, ct)).Standing;
    }

    /// <summary>The M16 numbers from the options this service reads.</summary>
    private RelationOptions Ties => _books.Relations;

    /// <summary>Deals still being worked: resting, quoted, accepted or exclusive negotiation.</summary>
    private static IQueryable<OperatorDeal> OpenDeals(IQueryable<OperatorDeal> deals) =>
        deals.Where(d => d.Status == OperatorDealStatus.Approached || d.Status == OperatorDealStatus.UnderOffer ||
                         d.Status == OperatorDealStatus.Closed || d.Status == OperatorDealStatus.UnderOffer);

    /// <summary>Operators mid-sale by anyone (M17). Nobody general-buys them.</summary>
    public static async Task<HashSet<Guid>> FrozenAsync(SaveDbContext db, CancellationToken ct) =>
        (await db.OperatorDeals.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(d => d.Status == OperatorDealStatus.UnderOffer || d.Status == OperatorDealStatus.Closed ||
                        d.Status == OperatorDealStatus.UnderOffer)
            .Select(d => d.OperatorId).Distinct().ToListAsync(ct)).ToHashSet();

    /// <summary>The company closed: end its deals and refund held deposits.</summary>
    public static async Task EndForCloseAsync(SaveDbContext db, Guid companyId, DateTime now, CancellationToken ct)
    {
        // Deals are tracked here, not read with AsNoTracking, so the status changes below are
        // saved with the caller's context.
        var deals = await OpenDeals(db.OperatorDeals.Where(d => d.CompanyId == companyId)).ToListAsync(ct);
        foreach (var deal in deals)
        {
            // Only an exclusive deal with a positive deposit refunds anything. The refund goes to
            // the operator's cash and no company ledger entry is booked.
            if (deal.Status == OperatorDealStatus.UnderOffer && deal.DepositUsd is > 0)
            {
                var operatorToRefund = await db.Operators.FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
                // If the operator row is gone nothing is refunded, but the deal still ends.
                if (operatorToRefund is not null)
                {
                    operatorToRefund.Cash += deal.DepositUsd.Value;
                }
            }

            // Every open status, Approached included, ends as withdrawn by the buyer.
            deal.Status = OperatorDealStatus.Withdrawn;
            deal.EndedUtc = now;
            deal.Note = "The company closed.";
        }
    }

    /// <summary>Everything the screen needs to offer.</summary>
    public async Task<AcquisitionSheet?> SheetAsync(Guid operatorId, CancellationToken ct = default)
    {
        // A read-only pass: each query here uses AsNoTracking and nothing is saved.
        await using var db = await _saves.CreateDbContextAsync(ct);
        var op = await db.Operators.AsNoTracking().Include(o => o.Fleet).FirstOrDefaultAsync(o => o.Id == operatorId, ct);
        if (op is null)
        {
            return null;
        }

        // SingleAsync assumes exactly one company per save and throws otherwise.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var now = Now;
        var facts = await FactsAsync(db, company, ct);
        var gates = Acquisitions.Gates(facts, _options);

        // Only the most recently approached deal with this operator is shown.
        var deal = await db.OperatorDeals.AsNoTracking().Where(d => d.CompanyId == company.Id && d.OperatorId == operatorId)
            .OrderByDescending(d => d.ApproachedUtc).FirstOrDefaultAsync(ct);
        var info = deal is null ? null : Info(deal, op);

        // While a deal is open no approach problem is worked out; otherwise the problem explains
        // why a new approach is or is not possible.
        var problem = deal is not null && OperatorDeal.Open.Contains(deal.Status)
            ? null
            : await BuyAsync(company, op, facts, gates, now, db, ct);

        // You can own more than your crews fly (AI crews, M13); the hint names the cap someone will hit.
        string? cap = null;
        // The hint needs crew options and a positive cap; a cap of zero shows no hint.
        if (_crew?.Ai is { MaxAircraftFlying: > 0 } ai)
        {
            var most = _crew!.Ai.MaxAircraftFlying;
            // Counts every live aircraft plus the operator's whole fleet. For example, with a cap
            // of 10, 8 owned aircraft and a fleet of 3, next is 11, which exceeds the cap and
            // produces the hint.
            var next = await db.Aircraft.AsNoTracking().CountAsync(a => a.DeletedUtc == null, ct) + op.Fleet.Count;
            if (next > most)
            {
                cap = $"Your crews fly at most {most} aircraft at once; with this purchase you'd have {next}.";
            }
        }

        // Cash is read fresh from the ledger at build time.
        return new AcquisitionSheet(
            op.Id,
            op.Name,
            _options.Enabled,
            gates,
            problem,
            info,
            await LedgerQueries.CashAsync(db, ct),
            cap);
    }

    /// <summary>The company's dealings, newest-first — the tab's history and the dealer's desk (M15b).</summary>
    public async Task<IReadOnlyList<AcquisitionDealInfo>> DealsAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Every open deal, plus the closed ones a year back — history, not a museum.
        var since = Now.AddDays(-365);
        // Open deals are included however old, and closed ones only from the last 365 days. The
        // newest 50 overall are kept, so very old open deals can fall outside the cap.
        var deals = await db.OperatorDeals.AsNoTracking()
            .Where(d => d.CompanyId == company.Id &&
                        (d.Status == OperatorDealStatus.Approached || d.Status == OperatorDealStatus.UnderOffer ||
                         d.Status == OperatorDealStatus.Closed || d.Status == OperatorDealStatus.UnderOffer ||
                         d.ApproachedUtc >= since))
            .OrderByDescending(d => d.ApproachedUtc).Take(50).ToListAsync(ct);
        var ids = deals.Select(d => d.OperatorId).Distinct().ToList();
        // Operators are loaded in one batched query rather than one lookup per deal.
        var ops = await db.Operators.AsNoTracking().Where(o => ids.Contains(o.Id)).ToDictionaryAsync(o => o.Id, ct);

        // A deal whose operator no longer exists passes null to Info.
        return deals.Select(d => Info(d, ops.GetValueOrDefault(d.OperatorId))).ToList();
    }
}
