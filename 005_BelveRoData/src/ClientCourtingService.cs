/*
 * Lists the rival offers still open against the company, and applies the player's answer to one of
 * them. ListAsync and DecideAsync share the same costing path: PeopleAsync settles who is in the
 * courted party, SpendAsync totals their trip revenue over the configured months, and
 * ClientCourting.Rebate turns that spend and a percent into the rebate. DecideAsync holds the game
 * lock for its whole run and checks the offer in a fixed order: existence, still open, expiry,
 * refusal, then cash. Only after those checks does it move loyalty, book the rebate and post the
 * news, all committed by one final save. CourtableClientInAsync answers a separate question:
 * whether any region holds a client a rival could court.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// Rivalry: a rival operator makes courting offers to clients the company has proven, and the
/// company answers them.
///
/// <para>An offer is a <see cref="RivalOffer"/> that stays open until the company answers it or
/// it runs out. Refusing lets the client go; matching or sweetening pays the client a rebate
/// (<see cref="ClientCourting.Rebate"/>) out of the company's cash.</para>
/// </summary>
public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>A rival offered a client a discount (<c>rival.courted</c>).</summary>
    public const string CourtedKind = "rival.courted";

    /// <summary>A rival's offer ran out and the client lapsed (<c>rival.letdown</c>).</summary>
    public const string LetDownKind = "rival.letdown";

    /// <summary>The rival offer the company noticed (<c>rival.seen</c>).</summary>
    public const string SeenKind = "rival.seen";

    /// <summary>How the company answered an offer (<c>rival.answered</c>).</summary>
    public const string AnsweredKind = "rival.answered";

    private IDbContextFactory<SaveDbContext> _saves;
    private Newswire _newswire;
    private ReputationOptions _reputation;
    private CharterBoardService _board;
    private TimeProvider _time;
    private ILogger<ClientCourtingService> _logger;
    private OperatorOptions? _operatorBooks;
    private UndercutOptions? _undercut;
    private AccountsOptions? _accounts;
    private SubcharterOptions? _subcharters;
    private OperatorRelationStore? _standings;
    private ClientStylesOptions? _styles;
    /// <summary>
    /// DecideAsync runs inside this lock for its whole body, so two answers to offers cannot
    /// interleave their cash checks and saves through it.
    /// </summary>
    private readonly GameLock _game;

    public ClientCourtingService(
        IDbContextFactory<SaveDbContext> saves,
        Newswire newswire,
        ReputationOptions reputation,
        CharterBoardService board,
        TimeProvider time,
        ILogger<ClientCourtingService> logger,
        GameLock? game = null,
        OperatorOptions? operatorBooks = null,
        UndercutOptions? undercut = null,
        AccountsOptions? accounts = null,
        SubcharterOptions? subcharters = null,
        OperatorRelationStore? standings = null,
        ClientStylesOptions? styles = null)
    {
        _saves = saves;
        _newswire = newswire;
        _reputation = reputation;
        _board = board;
        _time = time;
        _logger = logger;
        _operatorBooks = operatorBooks;
        _undercut = undercut;
        _accounts = accounts;
        _subcharters = subcharters;
        _standings = standings;
        _styles = styles;
        // When no lock is injected, the service falls back to a GameLock of its own.
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Each public method reads this once into a local, so every expiry and window check within one
    /// call uses the same instant.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// This is read through the newswire on every access rather than cached, so each call sees
    /// whatever options object the newswire holds at that moment.
    /// </summary>
    private CourtingOptions Options => _newswire.Options.Rivalry.Courting;

    /// <summary>Everything still waiting on an answer, with what each would cost.</summary>
    public async Task<IReadOnlyList<RivalOfferInfo>> ListAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        // SingleAsync expects exactly one company row in the save and throws if there are none or
        // several.
        Company company = await db.Companies.AsNoTracking().SingleAsync(ct);
        DateTime now = Now;
        // An offer past its expiry but still marked Open is hidden here; its status only changes
        // when DecideAsync meets it and lapses it. Offers expiring soonest come first.
        List<RivalOffer> offers = await db.RivalOffers.AsNoTracking()
            .Where(o => o.CompanyId == company.Id
                        && o.Status == RivalOfferStatus.Open
                        && o.ExpiresUtc > now)
            .OrderBy(o => o.ExpiresUtc)
            .ToListAsync(ct);

        CourtingPlayOptions play = Options.Play;
        List<RivalOfferInfo> result = [];
        foreach (RivalOffer offer in offers)
        {
            // Each offer costs several separate queries (party, spend, loyalty, client, firm), so
            // the work grows with the number of open offers.
            List<Guid> who = await PeopleAsync(db, offer, ct);
            decimal spend = await SpendAsync(db, company.Id, who, now, play.SpendMonths, ct);
            // A client with no relation row to the company is shown with loyalty 0.
            double loyalty = await db.ClientRelations.AsNoTracking()
                .Where(r => r.CompanyId == company.Id && r.ClientId == offer.ClientId)
                .Select(r => (double?)r.Loyalty)
                .FirstOrDefaultAsync(ct) ?? 0;
            string? clientCompany = await db.Clients.AsNoTracking()
                .Where(c => c.Id == offer.ClientId)
                .Select(c => c.Company)
                .FirstOrDefaultAsync(ct);
            string? firmName = offer.FirmId is { } firmId
                ? await db.Firms.AsNoTracking().Where(f => f.Id == firmId).Select(f => f.Name).FirstOrDefaultAsync(ct)
                : null;
            double sweetenPercent = offer.Percent + play.SweetenExtraPercent;
            // Party size is reported as 1 whenever the firm name did not resolve, even if
            // PeopleAsync returned a larger party for the offer's firm id.
            result.Add(new RivalOfferInfo(
                offer.Id,
                offer.ClientId,
                offer.ClientName,
                clientCompany,
                offer.OperatorName,
                offer.Percent,
                offer.ExpiresUtc,
                loyalty,
                ClientCourting.Rebate(spend, offer.Percent),
                sweetenPercent,
                ClientCourting.Rebate(spend, sweetenPercent),
                play.SweetenLoyalty,
                play.LetGoLoyalty,
                firmName,
                firmName is null ? 1 : who.Count));
        }

        return result;
    }

    /// <summary>
    /// How the company answered — and what it cost. Every refusal carries its reason.
    /// </summary>
    public async Task<RivalAnswerResult> DecideAsync(
        Guid offerId, RivalAnswer answer, CancellationToken ct = default)
    {
        using IDisposable game = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        // Unlike ListAsync, the company is tracked here because the answer changes this save.
        Company company = await db.Companies.SingleAsync(ct);
        DateTime now = Now;
        RivalOffer? offer = await db.RivalOffers
            .FirstOrDefaultAsync(o => o.Id == offerId && o.CompanyId == company.Id, ct);
        // The offer must belong to this company; an id from another company reads as "no such
        // offer".
        if (offer is null)
        {
            return new RivalAnswerResult(false, "There is no such offer.");
        }
        if (offer.Status != RivalOfferStatus.Open)
        {
            return new RivalAnswerResult(false, "That offer is already answered.");
        }

        CourtingPlayOptions play = Options.Play;

        // Time first — a stale offer lapses whatever the player now wishes, and the lapse
        // is reported as what it is, not as the player's refusal.
        if (offer.ExpiresUtc <= now)
        {
            // The lapse is saved and returned as a failure, whatever answer was asked for.
            string times = await SilenceAsync(db, offer, RivalOfferStatus.Lapsed, now, ct);
            await db.SaveChangesAsync(ct);
            return new RivalAnswerResult(false, "The time ran out. " + times);
        }

        if (answer == RivalAnswer.LetGo)
        {
            // A refusal is a success; no rebate is computed and no cash is checked.
            string line = await SilenceAsync(db, offer, RivalOfferStatus.LetGo, now, ct);
            await db.SaveChangesAsync(ct);
            return new RivalAnswerResult(true, line);
        }

        // Any answer other than Sweeten reaching this point is a match at the rival's own percent;
        // sweetening adds the configured extra, for example 10 + 5 = 15.
        double percent = answer == RivalAnswer.Sweeten
            ? offer.Percent + play.SweetenExtraPercent
            : offer.Percent;
        List<Guid> people = await PeopleAsync(db, offer, ct);
        // Spend is recomputed at answer time, so the rebate can differ from the figure ListAsync
        // showed if trips settled or aged out in between.
        decimal spend = await SpendAsync(db, company.Id, people, now, play.SpendMonths, ct);
        decimal rebate = ClientCourting.Rebate(spend, percent);

        decimal cash = await LedgerQueries.CashAsync(db, ct);
        // Nothing has been changed yet, so this rejection saves nothing and leaves the offer Open
        // to be answered again.
        if (rebate > cash)
        {
            return new RivalAnswerResult(false,
                $"The rebate is {Usd(rebate)} and the company holds {Usd(cash)}.");
        }

        ClientRelation relation = await ClientRelations.RelationAsync(db, offer.ClientId, company.Id, ct);
        // loyaltyDelta compares against this value on this same object, so it shows a change only
        // when the sweeten loop moved this very instance; a match always reports 0.
        double before = relation.Loyalty;

        // The sweetener is spent on the client and on the people he flies with.
        if (answer == RivalAnswer.Sweeten)
        {
            foreach (Guid who in people)
            {
                // Party members with no relation row to the company are skipped rather than
                // created.
                ClientRelation? r = await ClientRelations.RelationOrNullAsync(db, who, company.Id, ct);
                if (r is not null)
                {
                    r.Loyalty = ReputationRules.Move(
                        r.Loyalty, play.SweetenLoyalty, _reputation.GainBands);
                }
            }
        }

        // And the rebate itself, booked against the company so the ledger says what was bought with it.
        string named = await NamedAsync(db, offer, ct);
        // With no spend in the window the rebate is 0; no ledger row is written, but the offer is
        // still marked answered.
        if (rebate > 0)
        {
            // The rebate is booked as negative revenue, reducing earnings rather than appearing as
            // an expense.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = LedgerCategory.CharterRevenue,
                Amount = -rebate,
                Description = $"Retention rebate to {named} ({percent:0.#}% on {play.SpendMonths} months), against {offer.OperatorName}",
            });
        }

        // A match is recorded as Matched.
        RivalOfferStatus status = answer == RivalAnswer.Sweeten
            ? RivalOfferStatus.Sweetened
            : RivalOfferStatus.Matched;
        offer.Status = status;
        offer.AnsweredUtc = now;
        offer.Rebate = rebate;

        double loyaltyDelta = Math.Round(relation.Loyalty - before, 2);
        string words = ClientCourting.AnsweredLine(status, named, offer.OperatorName, rebate, loyaltyDelta);
        // The post is keyed by the answered kind and the offer id, and carries weight 40.
        await _newswire.PostAsync(db, NewsPost.Company(
            company.Id, AnsweredKind, words, $"{AnsweredKind}:{offer.Id:N}") with { Weight = 40 }, ct);
        // This single save commits the loyalty moves, the ledger row and the offer status
        // together.
        await db.SaveChangesAsync(ct);

        _logger.LogInformation("{Company} answered {Operator}'s offer to {Client}: {Answer}, {Rebate}",
            company.Name, offer.OperatorName, offer.ClientName, answer, rebate);
        return new RivalAnswerResult(true, words);
    }

    /// <summary>
    /// The client's party, for a travel firm's book: the client first, then the firm's other
    /// travellers who have flown with the company. A client with no firm is courted alone.
    /// </summary>
    private static async Task<List<Guid>> PeopleAsync(
        SaveDbContext db, RivalOffer offer, CancellationToken ct)
    {
        if (offer.FirmId is not { } firmId)
        {
            // A client with no firm is the whole party.
            return [offer.ClientId];
        }

        List<Guid> travellers = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firmId)
            .Select(c => c.Id)
            .ToListAsync(ct);
        // TripsFlown, not TripsBooked — only travellers who have actually flown with the
        // company count towards the party.
        List<Guid> shared = await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.CompanyId == offer.CompanyId && travellers.Contains(r.ClientId)
                        && r.TripsFlown > 0)
            .Select(r => r.ClientId)
            .ToListAsync(ct);
        // The courted client is always first, even with no flown trips, and is dropped from the
        // rest to avoid duplicates. The others are sorted by id, so the order is stable, for
        // example courted C, then A, then B.
        return [offer.ClientId, .. shared.Where(id => id != offer.ClientId).OrderBy(id => id)];
    }

    /// <summary>
    /// Picks the label for news and ledger text: the firm's name when the offer has a firm that
    /// still resolves, otherwise the client name stored on the offer.
    /// </summary>
    private static async Task<string> NamedAsync(
        SaveDbContext db, RivalOffer offer, CancellationToken ct)
    {
        if (offer.FirmId is { } firmId)
        {
            string? firm = await db.Firms.AsNoTracking().Where(f => f.Id == firmId)
                .Select(f => f.Name).FirstOrDefaultAsync(ct);
            if (firm is not null)
            {
                return firm;
            }
        }
        return offer.ClientName;
    }

    /// <summary>
    /// What the clients' trips with the company earned over the months weighed — the revenue
    /// ledger rows of every trip settled inside the window.
    /// </summary>
    private static async Task<decimal> SpendAsync(
        SaveDbContext db, Guid companyId, IReadOnlyCollection<Guid> clientIds,
        DateTime now, int months, CancellationToken ct)
    {
        // A months setting of 0 or less is treated as 1, so the window always reaches back at
        // least one month.
        DateTime since = now.AddMonths(-Math.Max(1, months));
        List<Guid> trips = await db.Trips.AsNoTracking()
            .Where(t => t.CompanyId == companyId && t.ClientId != null
                        && clientIds.Contains(t.ClientId.Value) && t.SettledUtc >= since)
            .Select(t => t.Id)
            .ToListAsync(ct);
        // With no settled trips in the window, the ledger query is skipped and spend is 0.
        if (trips.Count == 0)
        {
            return 0m;
        }
        // Only Revenue rows tied to one of those trips count, so rows without a trip id are left
        // out of the spend.
        var revenue = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.Category == LedgerCategory.CharterRevenue && e.TripId != null
                        && trips.Contains(e.TripId!.Value))
            .Select(e => e.Amount)
            .ToListAsync(ct);
        // The amounts are summed in memory after they have been loaded.
        return revenue.Sum();
    }

    /// <summary>A US dollar amount with no decimals.</summary>
    private static string Usd(decimal amount) =>
        amount.ToString("C0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Whether the company has, in any of the given regions, a recently flown, loyal enough and
    /// active client a rival could court.
    /// </summary>
    private async Task<bool> CourtableClientInAsync(
        SaveDbContext db, Guid companyId, IReadOnlyList<string> regions,
        DateTime now, CancellationToken ct)
    {
        CourtingPlayOptions play = Options.Play;
        // A RecentDays setting below one day is treated as one day.
        DateTime recent = now.AddDays(-Math.Max(1d, play.RecentDays));
        // This stays an unexecuted query and becomes a subquery inside the AnyAsync below, rather
        // than a loaded list.
        IQueryable<Guid> clients = db.Clients.AsNoTracking()
            .Where(c => regions.Contains(c.RegionId))
            .Select(c => c.Id);
        // When a client has never flown with a recorded LastTripUtc, recency falls back to the
        // relation's UpdatedUtc. Dormant clients, clients who have never flown and clients under
        // MinLoyalty never qualify.
        return await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .AnyAsync(r => r.CompanyId == companyId
                           && r.Loyalty >= play.MinLoyalty
                           && r.IsDormant == false
                           && r.TripsFlown > 0
                           && (r.LastTripUtc ?? r.UpdatedUtc) >= recent
                           && clients.Contains(r.ClientId), ct);
    }
}
