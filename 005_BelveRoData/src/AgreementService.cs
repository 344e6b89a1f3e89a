/*
 * Runs a company's side of standing travel agreements and the periodic sweep over them. Each
 * public action first resolves the single company, then takes the shared game lock and opens a
 * fresh save context. It changes agreement, bid, aircraft or loyalty rows, saves, and returns a
 * message that is null on success. News for a company is buffered in _told, by Tell or by block
 * issuing, and reaches the company news log only when Flush runs after the save. RefreshAsync runs
 * every sweep step in a fixed order on one context and saves once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// The agreement desk's string (docs/core-experience.md, "The agreement
/// desk"): a standing agreement signed is a retainer, a travel management
/// company's file is its army of travellers, and the rate is not Charter
/// Board stock (docs/charter-board.md, "The travel-agreement desk") —
/// though both read the same data: the location's airport and its host's
/// leisure graph, good reviews and good remarks behind it. This service is
/// indifferent to the board until it asks of it, and the operation knows
/// nothing of the room. Both layers run every sweep; they tell a company
/// only of news about a standing agreement or an open tender of its own.
/// </summary>
public sealed partial class AgreementService(
    IDbContextFactory<SaveDbContext> saveFactory,
    CharterBoardService board,
    CharterOptions charters,
    EconomyOptions economy,
    AgreementOptions options,
    ContractOptions contracts,
    AccountsOptions accounts,
    OperatorOptions operators,
    FleetOptions fleet,
    ReputationOptions reputation,
    IWorldSecret secret,
    TimeProvider time,
    ILogger<AgreementService> logger,
    GameLock? game = null,
    CompanyNewsLog? companyNews = null,
    Newswire? newswire = null,
    FinanceService? finance = null,
    BelveRo.Core.JetCards.JetCardOptions? jetCards = null) : IAgreementService
{
    public const string SignedKind = "account.agreement";

    // One at a time (docs/concurrency.md). It composes with the clocks and
    // the operation behind it — each holds its own lock — and keeps any
    // cross-table sweep atomic the way renewals run beside the operation's.
    private readonly GameLock _game = game ?? new GameLock();

    /// <summary>
    /// Read from the TimeProvider on every access, so methods copy it once into a local now and
    /// stamp a whole pass with one instant.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;
    private TenderOptions Tenders => charters.Tenders;

    /// <summary>Tell a company of news about one of its standing agreements
    /// or its open tenders — on the chrome, and into its own desk
    /// (docs/company-news.md), which doesn't wait for the chrome to be read
    /// before hearing what the room said.</summary>
    private readonly List<(Guid Company, string Line, DateTime At)> _told = [];

    /// <summary>
    /// Start appends each firm it starts an agreement for, paired with the operator holder's id, or
    /// null when a company holds it.
    /// </summary>
    private readonly List<(Guid Firm, Guid? Operator)> _npcUsual = [];

    private const int FirmSample = 30;

    /// <summary>
    /// The line always goes into the caller's news list, but into the company buffer only when a
    /// company id is given, so operator-held news never reaches a company desk.
    /// </summary>
    private void Tell(List<string> news, Guid? companyId, string line, DateTime now)
    {
        news.Add(line);
        if (companyId is { } id) _told.Add((id, line, now));
    }

    /// <summary>
    /// When no CompanyNewsLog is wired the buffered lines are dropped, yet still cleared, so they
    /// never leak into the next call.
    /// </summary>
    private void Flush()
    {
        foreach (var (company, line, at) in _told) companyNews?.Add(company, line, at);
        _told.Clear();
    }

    /// <summary>
    /// False when no card options are wired or cards are disabled; IssueBlockAsync then issues
    /// nothing.
    /// </summary>
    private bool CardsOn => jetCards is { Enabled: true };

    /// <summary>The room the web speaks — the cruise and trip rooms' word for
    /// it, so the charter tag means the same wherever it appears.</summary>
    private static string ClassTag(AircraftClass c)
        => BelveRo.Core.Charters.ClassProfiles.RateKey(c);

    /// <summary>
    /// The company id is looked up before the lock is taken, in its own short-lived context.
    /// </summary>
    public async Task<string?> AcceptAgreementAsync(Guid agreementId, Guid aircraftId,
        CancellationToken ct = default)
        => await AcceptAgreementAsync(agreementId, aircraftId, await CompanyIdAsync(ct), ct);

    /// <summary>
    /// Same shape as AcceptAgreementAsync; the percent is handed on to BidAsync as given.
    /// </summary>
    public async Task<IReadOnlyList<string>> BidAgreementAsync(Guid agreementId, Guid aircraftId,
        double percent, CancellationToken ct = default)
        => await PlaceBidAsync(agreementId, await CompanyIdAsync(ct), aircraftId, percent, ct);

    /// <summary>
    /// Withdraw the standing bid — the standing offer isn't the client's to
    /// retract. The firm's next call is set by the refreeze after, not by
    /// this: the room that would have backed the standing offer may be gone,
    /// and a fabricated or stale one is a failure.
    /// </summary>
    public async Task WithdrawAgreementBidAsync(Guid agreementId, CancellationToken ct = default)
    {
        // Every bid this company has on the agreement is soft-deleted by stamping DeletedUtc
        // rather than removed. With no bids the loop does nothing and the save writes nothing.
        var companyId = await CompanyIdAsync(ct);
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        foreach (var b in await db.AgreementBids.Where(
            b => b.AgreementId == agreementId && b.CompanyId == companyId).ToListAsync(ct))
            b.DeletedUtc = Now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Name which of the venture's aircraft this agreement's block rides on.
    /// Same class or larger, because the firm flies in and a cheaper one can't
    /// carry the brief. The offer names the day's dearest and a change takes
    /// until the trip is flown, so the minimum-for-tonight answer is here and
    /// on every block page that shows a picker.
    /// </summary>
    public async Task<string?> SetAgreementAircraftAsync(Guid agreementId, Guid aircraftId,
        CancellationToken ct = default)
    {
        // Returns null on success or a message for the player; only an active agreement held by
        // this company can be changed.
        var companyId = await CompanyIdAsync(ct);
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.TravelAgreements.FirstOrDefaultAsync(
            x => x.Id == agreementId && x.CompanyId == companyId && x.Status == AgreementStatus.Active, ct);
        if (a is null) return "The agreement isn't yours.";
        // The aircraft must belong to the same company, and Type is included because the class
        // check needs it. A missing type or a class that does not fit the agreement's class is
        // refused before anything is written.
        var ac = await db.Aircraft.Include(x => x.Type)
            .FirstOrDefaultAsync(x => x.Id == aircraftId && x.CompanyId == companyId, ct);
        if (ac?.Type is null || !BelveRo.Core.Clients.Agreements.Fits(ac.Type.Class, a.Class))
            return "Name an aircraft of the class or larger as the agreement's primary.";
        a.AircraftId = aircraftId;
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// A company ends a standing agreement before its time — no fee (that is
    /// the firm's growth engine, and it remains), but the travellers
    /// are told it was closed from below, loyalty drops at the travellers
    /// actually flown when the relationship was, and the
    /// contract economy runs on its trips at the flag carriers from its next
    /// call. Changing the plan is part of the venture's freedom; doing it too
    /// lightly costs what the travellers have learned to expect.
    /// </summary>
    public async Task<string?> EndAgreementAsync(Guid agreementId, CancellationToken ct = default)
    {
        // Only the holder's own active agreement can be ended; anything else returns a message and
        // changes nothing.
        var companyId = await CompanyIdAsync(ct);
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.TravelAgreements.FirstOrDefaultAsync(
            x => x.Id == agreementId && x.CompanyId == companyId
              && x.Status == AgreementStatus.Active, ct);
        if (a is null) return "The agreement isn't yours to end.";
        var now = Now;
        // Any text EndAsync returns is appended to the player's message at the end.
        var block = await EndAsync(db, a, now, "ended early by its holder", ct);
        // The firm's traveller ids are loaded first, then used as a set in the relation query.
        // Only relations with at least one trip flown lose loyalty.
        var travellers = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == a.FirmId).Select(c => c.Id).ToListAsync(ct);
        var flown = await db.ClientRelations.Where(r => r.CompanyId == companyId
            && travellers.Contains(r.ClientId) && r.TripsFlown > 0).ToListAsync(ct);
        // Each loyalty moves by options.EndLoyalty through ReputationRules.Move with the
        // reputation gain bands.
        foreach (var r in flown) r.Loyalty = BelveRo.Core.Reputation.ReputationRules.Move(
            r.Loyalty, options.EndLoyalty, reputation.GainBands);
        await db.SaveChangesAsync(ct);
        // Flush follows the save, so a failed save throws before any buffered line reaches the
        // news log.
        Flush();
        logger.LogInformation("Agreement {Key} ended early by company {Company}",
            a.AgreementKey, companyId);
        // With three flown relations the message reads "3 of its travellers you've flown took it
        // to heart". With none, only the no-fee sentence is returned, plus any block text.
        var line = flown.Count == 0
            ? "Ended. No fee is due."
            : $"Ended. No fee is due; {flown.Count} of its travellers you've flown took it to heart ({options.EndLoyalty:0} loyalty each).";
        return block is null ? line : $"{line} {block}";
    }

    /// <summary>
    /// The query runs under the context's query filters and must match exactly one company row;
    /// SingleAsync throws on none or several.
    /// </summary>
    private async Task<Guid> CompanyIdAsync(CancellationToken ct)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Companies.AsNoTracking().Select(c => c.Id).SingleAsync(ct);
    }

    /// <summary>
    /// Adds one history row per traveller, each carrying JSON with the agreement id, firm id and
    /// holder name. Nothing is saved here; the caller's save writes them.
    /// </summary>
    private static void History(SaveDbContext db,
        IReadOnlyList<Guid> travellers, ClientHistoryKind kind, string line,
        DateTime now, TravelAgreement a)
    {
        foreach (var client in travellers) db.ClientHistories.Add(new ClientHistory
        {
            ClientId = client, Kind = kind, AtUtc = now, Line = line,
            Data = JsonSerializer.Serialize(new { agreement = a.Id, firm = a.FirmId, holder = a.HolderName }),
        });
    }

    /// <summary>What the agreement's block of hours costs at a percent of the
    /// market rate; nothing when it carries no block.</summary>
    private static decimal BlockPrice(TravelAgreement a, double percent)
        => a.BlockHours > 0
            ? BelveRo.Core.Clients.Agreements.BlockPrice(a.BlockHours, a.MarketRate, percent)
            : 0m;

    /// <summary>A company's equity less its card balances; unbounded when no
    /// finance service is wired.</summary>
    private async Task<decimal> WorthAsync(Guid companyId, CancellationToken ct)
    {
        // MaxValue stands for "no limit". IssueBlockAsync checks for it before multiplying, so the
        // worth ceiling is never computed from it.
        if (finance is null) return decimal.MaxValue;
        // The balance sheet is read inside a company scope for the holder, which is disposed when
        // the method returns.
        using var _ = CompanyScope.For(companyId);
        var sheet = await finance.SheetAsync(ct);
        return sheet.Equity - sheet.CardBalances;
    }

    /// <summary>Issue a started agreement's block of hours as a card to its
    /// holder, unless the block is dearer than the holder is worth.</summary>
    private async Task IssueBlockAsync(SaveDbContext db, TravelAgreement a, DateTime now,
        bool checkWorth, CancellationToken ct)
    {
        // Returns without change when cards are off, there are no block hours, a card is already
        // linked, an operator holds the agreement, it has not started yet, or it has no end date.
        // Because of this, repeated sweeps issue a block at most once.
        if (!CardsOn || a.BlockHours <= 0 || a.JetCardId is not null
            || a.CompanyId is not { } holder || a.StartsUtc > now
            || a.EndsUtc is not { } ends) return;
        var price = BlockPrice(a, a.Percent);
        // The worth test runs only when the caller asks for it. For example, with worth 1,000,000
        // and BlockWorthPercent 20 the ceiling is 200,000, so a 250,000 block is refused.
        var over = checkWorth;
        if (over)
        {
            var worth = await WorthAsync(holder, ct);
            over = worth != decimal.MaxValue
                && price > worth * (decimal)options.BlockWorthPercent / 100m;
        }
        if (over)
        {
            // Zeroing the hours makes the guard above skip the agreement on later sweeps and makes
            // BlockPrice return zero. The notice goes only to the company buffer, not to the
            // sweep's news list.
            a.BlockHours = 0;
            _told.Add((holder, $"{a.FirmName}'s block of hours wasn't issued: your company isn't worth its {Usd.Text(price)} with its card balances. The agreement runs on its first calls.", now));
            return;
        }
        // The named "Company" filter is bypassed so the holder's row is found whatever scope is
        // active; FirstAsync throws if the row is absent.
        var company = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .FirstAsync(c => c.Id == holder, ct);
        // Class profiles are built from every aircraft type; a class with no profile gives zero
        // passengers.
        var maxPax = BelveRo.Core.Charters.ClassProfiles
            .Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct))
            .TryGetValue(a.Class, out var profile) ? profile.MaxPax : 0;
        // The hourly rate is the market rate at the agreed percent, the same percent BlockPrice
        // used above.
        var rate = BelveRo.Core.Clients.Agreements.AtPercent(a.MarketRate, a.Percent);
        var card = JetCardService.Issue(db, holder, a.FirmId, a.FirmName, a.Class, maxPax,
            a.BlockHours, rate,
            company.HomeBaseIcao.Length > 0 ? company.HomeBaseIcao : a.HqIcao,
            now, ends, a.Id);
        // Linking the card is what makes the earlier JetCardId guard stop any second issue.
        a.JetCardId = card.Id;
        _told.Add((holder, $"{a.FirmName} paid its block: {a.BlockHours:0.#} h at {Usd.Text(rate)} an hour, {Usd.Text(card.Price)} held as its card's balance "
            + $"until {ends:dd MMM yyyy}. Its business trips are calls on it while the hours last.", now));
        logger.LogInformation(
            "Agreement {Key}: block of {Hours} h issued as card {Card} to company {Company} at {Rate:N0} USD/h",
            a.AgreementKey, a.BlockHours, card.Id, holder, rate);
    }

    /// <summary>Start an agreement for its holder — a company or an operator —
    /// and make the holder the firm's preferred company.</summary>
    private void Start(TravelAgreement a, Firm? firm, Guid? companyId, string holderName,
        Guid? operatorId, Guid? aircraftId, double percent, DateTime starts, DateTime now)
    {
        // Starting clears the offer and introduction fields and derives the end and first review
        // from the start. The last review is set to the start.
        a.Status = AgreementStatus.Active;
        a.CompanyId = companyId;
        a.OperatorId = operatorId;
        a.HolderName = holderName;
        a.AircraftId = aircraftId;
        a.Percent = percent;
        a.StartsUtc = starts;
        a.EndsUtc = BelveRo.Core.Clients.Agreements.Ends(starts, options);
        a.NextReviewUtc = BelveRo.Core.Clients.Agreements.NextReview(starts, options);
        a.LastReviewUtc = starts;
        a.OfferedToCompanyId = null;
        a.OfferExpiresUtc = null;
        a.IntroductionDueUtc = null;
        // Without a firm only the agreement itself is changed.
        if (firm is null) return;
        _npcUsual.Add((firm.Id, operatorId));
        if (companyId is { } id)
        {
            // PreferredSinceUtc is stamped only when the preferred company actually changes, so
            // restarting with the same company keeps the earlier date.
            if (firm.PreferredCompanyId != id)
            {
                firm.PreferredCompanyId = id;
                firm.PreferredSinceUtc = now;
            }
        }
        else
        {
            // An operator holder clears any company preference on the firm.
            firm.PreferredCompanyId = null;
            firm.PreferredSinceUtc = null;
        }
    }

    public async Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var seed = await secret.SeedAsync(ct);
        var news = new List<string>();
        // Buffered lines left by an earlier call that failed before flushing are discarded, so
        // they are never reported twice.
        _told.Clear();
        await LapseDueOffersAsync(db, seed, now, news, ct);
        await CloseTendersAsync(db, now, news, ct);
        await ReviewAsync(db, now, news, ct);
        await LifecycleTickAsync(db, now, news, seed, ct);
        await BlocksAsync(db, now, news, ct);
        await AppointIntroducerAsync(db, now, ct);
        await FoldDueOperatorsAsync(db, seed, now, news, ct);
        // Posting runs only when Posts is true; every other step runs on each sweep.
        if (Posts) await PostAsync(db, seed, now, news, ct);
        await UsualOperatorsAsync(db, ct);
        // One save writes the changes the steps left on the shared context. Flush then hands the
        // company lines to the news log, and the full news list, including lines with no company,
        // is returned.
        await db.SaveChangesAsync(ct);
        Flush();
        return news;
    }
}
