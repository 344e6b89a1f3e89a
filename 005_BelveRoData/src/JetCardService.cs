/*
 * Keeps a jet card programme's books in the save database: cards are offered after trips, sold
 * against a company-worth check, drawn down by calls, refunded when they end, and rolled into
 * renewals. Public entry points each open their own context, take the game lock for writes, and
 * save once. The internal and static helpers work on a context the caller owns and leave the save
 * to that caller. Settling, calling off, remedying and booking a call all find the card from the
 * trip's JetCardId and price hours from the card class's cruise speed. Every ended card goes
 * through End, which posts the refund ledger lines and zeroes the hours left.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.JetCards;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

/// <summary>
/// The books of the jet card programme. It covers offers after a trip, the
/// sale of an offer, and calls booked, settled, called off and remedied
/// against the hours a card has left. It runs the guarantee that hands calls
/// to sub-charter operators at the commit point. It ends cards and refunds
/// their balances. Writes turn under the game-time lock.
/// </summary>
public sealed class JetCardService : IJetCardService
{
    /// <summary>
    /// Each operation opens and disposes its own context from this factory; the static helpers take
    /// the caller's context instead.
    /// </summary>
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly JetCardOptions _options;
    private readonly EconomyOptions _economy;
    private readonly IWorldSecret _secret;
    private readonly FinanceService _finance;
    private readonly TimeProvider _time;
    private readonly ILogger<JetCardService> _logger;
    /// <summary>
    /// The four optional dependencies below may be null. Without news no inbox lines are written; a
    /// null sub-charter switch blocks sales but leaves the guarantee running; without money there
    /// is no budget check; without services a call books on the plain rules.
    /// </summary>
    private readonly CompanyNewsLog? _companyNews;
    private readonly SubcharterOptions? _subcharters;
    private readonly ClientMoneyOptions? _money;
    private readonly IServiceProvider? _services;

    // The game-time lock the world calls also turn under: one pass of the
    // books at a time.
    private readonly GameLock _game;

    // How long an ended card stays on the list
    internal const int KeepEndedDays = 90;
    /// <summary>
    /// Counts HoldersAsync reads; it is bumped with Interlocked so concurrent sweeps count exactly.
    /// </summary>
    private int _holderReads;

    /// <summary>Ends the used card of a travel agreement's block, returning the
    /// line for the company's news, or null when it has none.</summary>
    internal static async Task<string?> EndBlockAsync(SaveDbContext db, Guid agreementId, JetCardEnd why, DateTime now,
        CancellationToken ct)
    {
        // Looks across every company, because the agreement id alone picks the card, and takes the
        // first used card of that agreement.
        var card = await db.JetCards.IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(c => c.AgreementId == agreementId && c.Status == JetCardStatus.Active, ct);
        // Returns End's news line; the card is only ended and refunded here, and the caller's save
        // commits it.
        return card is { Status: JetCardStatus.Active } ? End(db, card, why, now) : null;
    }

    // A call on a block's card is counted on its travel agreement.
    private static async Task BlockCallAsync(SaveDbContext db, Trip job, JetCard card, CancellationToken ct)
    {
        // A card with no agreement is not a block. A job that already carries an agreement id has
        // been counted, so a second pass does not count it twice.
        if (card.AgreementId is not { } agreementId || job.AgreementId is not null) return;
        job.AgreementId = agreementId;
        var agreement = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(a => a.Id == agreementId, ct);
        // A missing agreement leaves the job stamped with the id but adds no count.
        if (agreement is not null) agreement.CallsOffered++;
    }

    /// <summary>Ends the blocks' cards with no hours left, a news line for each
    /// card's company.</summary>
    internal static async Task<IReadOnlyList<(Guid CompanyId, string Text)>> EndUsedBlocksAsync(SaveDbContext db,
        DateTime now, CancellationToken ct) =>
        (await db.JetCards.IgnoreQueryFilters(["Company"])
            .Where(c => c.AgreementId != null && c.Status == JetCardStatus.Active && c.HoursLeft <= 0)
            .ToListAsync(ct))
        .Select(c => (c.CompanyId, End(db, c, JetCardEnd.Used, now))).ToList();

    /// <param name="time">The game-time boundary: each operation reads
    /// <see cref="TimeProvider.GetUtcNow"/> once.</param>
    /// <param name="game">The lock the books turn under.</param>
    /// <param name="companyNews">The Company tab's inbox of company events, for
    /// cards sold, offers, lapses and calls.</param>
    /// <param name="subcharters">The sub-charter switch: jet cards need it on
    /// for their guarantee.</param>
    /// <param name="money">The client money switch; without it an offer has no
    /// budget to check.</param>
    /// <param name="services">Resolves the <see cref="TripService"/> for the
    /// booking steps a call shares; without it a call books on the plain rules.</param>
    public JetCardService(IDbContextFactory<SaveDbContext> saveFactory, JetCardOptions options, EconomyOptions economy,
        IWorldSecret secret, FinanceService finance, TimeProvider time, ILogger<JetCardService> logger,
        GameLock? game = null, CompanyNewsLog? companyNews = null, SubcharterOptions? subcharters = null,
        ClientMoneyOptions? money = null, IServiceProvider? services = null)
    {
        _saveFactory = saveFactory;
        _options = options;
        _economy = economy;
        _secret = secret;
        _finance = finance;
        _time = time;
        _logger = logger;
        _companyNews = companyNews;
        _subcharters = subcharters;
        _money = money;
        _services = services;
        // Without a shared lock a private one is made, which only serialises this service's own
        // calls.
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Resolved on every access; null when there is no provider or it has no TripService.
    /// </summary>
    private TripService? Trips => _services?.GetService(typeof(TripService)) as TripService;

    /// <summary>
    /// Reads the clock on each access, so methods copy it into a local once to give every stamp of
    /// one operation the same time.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <inheritdoc />
    public async Task<JetCardsView> ListAsync(CancellationToken ct = default)
    {
        // A read only: no lock.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Ended cards are kept for KeepEndedDays: with now on day 100, keepFrom is day 10, so a
        // card ended on day 9 drops off the list.
        var now = Now;
        var keepFrom = now.AddDays(-KeepEndedDays);
        // Open offers, used cards, and anything ended in the window; lapsed offers carry EndedUtc,
        // so they show up here too.
        var cards = await db.JetCards.AsNoTracking()
            .Where(c => (c.Status == JetCardStatus.Offered && c.OfferExpiresUtc > now)
                        || c.Status == JetCardStatus.Active
                        || (c.EndedUtc != null && c.EndedUtc >= keepFrom))
            .ToListAsync(ct);
        // The balance entries are summed in memory, and the total is clamped at zero when shown.
        var balance = (await db.LedgerEntries.AsNoTracking()
            .Where(e => e.Category == LedgerCategory.JetCardBalance)
            .Select(e => e.Amount).ToListAsync(ct)).Sum();
        // Rows group by status in enum order, with the newest sale, or the newest offer for unsold
        // cards, first.
        return new JetCardsView(cards.OrderBy(c => c.Status)
            .ThenByDescending(c => c.SoldUtc ?? c.OfferedUtc).Select(Row).ToList(),
            Math.Max(0, balance), JetCardTerms.Of(_options));
    }

    private static JetCardRow Row(JetCard c) => new(c.Id, c.Status, c.ClientId, c.HolderName, c.CardClass, c.Seats,
        c.Hours, c.HoursLeft, c.RatePerHour, c.Price, c.HomeIcao, c.OfferExpiresUtc, c.SoldUtc, c.ExpiresUtc,
        c.CallsFlown, c.CallsMissed, c.End, c.EndedUtc, c.Refunded);

    /// <summary>Buys an open offer: its price is held as the card's balance and
    /// the card runs from today. A renewal ends the card it renews and rolls
    /// that card's hours left in.</summary>
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid cardId, CancellationToken ct = default)
    {
        // The balance sheet is read before the lock is taken, and its equity is what the worth
        // check below compares against.
        var sheet = (await _finance.StateAsync(ct)).Sheet;
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var company = await db.Companies.SingleAsync(ct);
        var card = await db.JetCards.SingleOrDefaultAsync(c => c.Id == cardId, ct);
        // A closed offer is reported before the feature switches. An offer with no expiry counts
        // as open.
        if (card is null || card.Status != JetCardStatus.Offered || (card.OfferExpiresUtc is { } ex && ex <= now))
            return new[] { "This offer is no longer open." };
        // An empty list means success; each returned string is a reason the sale was refused.
        if (!_options.Enabled) return new[] { "Jet cards are off." };
        // A null switch refuses too, because the pattern needs options that are present and
        // enabled.
        if (_subcharters is not { Enabled: true })
            return new[] { "Jet cards need sub-charters: they are the guarantee." };
        // One used card per client, except the card this offer renews, which RollRenewedAsync ends
        // below. Firm cards with no ClientId skip this check.
        if (card.ClientId is { } holderId && await db.JetCards.AnyAsync(c => c.ClientId == holderId
                && c.Status == JetCardStatus.Active && c.Id != card.RenewsCardId, ct))
            return new[] { $"{card.HolderName} holds a card with the company already." };
        var held = BalanceSheet.CardBalancesHeld((await db.LedgerEntries.AsNoTracking()
            .Where(e => e.Category == LedgerCategory.JetCardBalance).Select(e => e.Amount)
            .ToListAsync(ct)).Select(a => (LedgerCategory.JetCardBalance, a)));
        // Equity must cover a set percent of all balances held with this price added. For example,
        // 400,000 held plus a 200,000 price at 50% needs equity of at least 300,000.
        if (sheet.Equity < (held + card.Price) * (decimal)(_options.MinWorthPercentOfBalances / 100))
            return new[] { "The company isn't worth its card balances with this one in." };
        // The card runs from now: its sale date and expiry are both taken from this one clock
        // read.
        card.Status = JetCardStatus.Active;
        card.SoldUtc = now;
        card.ExpiresUtc = JetCards.ExpiresUtc(now, _options);
        card.UpdatedUtc = now;
        // The renewal roll must come before the save so that the old card's end, the new hours and
        // the sale ledger lines commit together.
        await RollRenewedAsync(db, card, now, ct);
        // The sale lines book the price as the card's held balance under this company.
        foreach (var line in JetCardBooks.Sale(card.HolderName, card.Hours, card.CardClass, card.Price))
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = company.Id, OccurredUtc = now,
                Category = line.Category, Amount = line.Amount, Description = line.Description });
        await db.SaveChangesAsync(ct);
        _companyNews?.Add(company.Id, $"{card.HolderName} bought a jet card: {card.Hours:0.#} h of {ClassProfiles.DisplayName(card.CardClass)}" +
            $" at {Usd.Text(card.RatePerHour)} an hour, {Usd.Text(card.Price)} held as its balance until {card.ExpiresUtc:dd MMM yyyy}.", now);
        _logger.LogInformation("Jet card {Id}: {Holder} bought {Hours} h of {Class} from {Company} at {Rate:N0} USD/h",
            card.Id, card.HolderName, card.Hours, card.CardClass, company.Name, card.RatePerHour);
        return Array.Empty<string>();
    }

    /// <inheritdoc />
    public async Task ReleaseOfferAsync(Guid cardId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Only an open offer lapses; any other status or an unknown id is a silent no-op.
        if (await db.JetCards.SingleOrDefaultAsync(c => c.Id == cardId, ct) is { Status: JetCardStatus.Offered } card)
        {
            Lapse(card, Now);
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Jet card {Id}: the company passed on {Holder}'s offer", card.Id, card.HolderName);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> CommitCallAsync(Guid tripId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // Only booked trips qualify, so flown or cancelled calls get the same refusal as trips
        // that aren't calls.
        var t = await db.Trips.SingleOrDefaultAsync(x => x.Id == tripId && x.Status == TripStatus.Booked, ct);
        if (t is null || t.JetCardId is null) return new[] { "That isn't a jet card's call on your schedule." };
        if (t.SubcharterId is not null) return new[] { "An operator is flying it already." };
        // Once departure less the commit lead has passed, CommitCallsAsync owns the call and the
        // company can no longer change it.
        if (now >= JetCards.CommitUtc(TripRules.DepartsUtc(t), _options))
            return new[] { "It's past the commit point: the guarantee has acted on it." };
        // A toggle: the first press stamps the call as kept by the company, which CommitCallsAsync
        // skips, and a second press clears it again.
        t.CallKeptUtc = t.CallKeptUtc is not null ? null : now;
        t.UpdatedUtc = now;
        await db.SaveChangesAsync(ct);
        return Array.Empty<string>();
    }

    /// <summary>Hands every booked call past its commit point to the guarantee.
    /// This skips calls already with an operator and calls the company keeps.
    /// An operator takes a call through sub-charters, with retries. When none
    /// will, or sub-charters are off, the company is told once that the call
    /// is its own to fly or miss.</summary>
    internal async Task<IReadOnlyList<string>> CommitCallsAsync(SubcharterService subcharters, CancellationToken ct = default)
    {
        // With the feature off the sweep returns before taking the lock or opening a context.
        if (!_options.Enabled) return Array.Empty<string>();
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // The status and link filters run in the database; the commit-point test runs in memory
        // because departure is worked out from the legs, which is why they are included.
        var due = (await db.Trips.Include(t => t.Legs)
                .Where(t => t.Status == TripStatus.Booked && t.JetCardId != null && t.SubcharterId == null
                            && t.CallKeptUtc == null)
                .ToListAsync(ct))
            .Where(t => JetCards.HandsOver(now, TripRules.DepartsUtc(t), false, t.IsCrewTrip, false, false, _options))
            .ToList();
        var notes = new List<string>();
        foreach (var trip in due)
        {
            // The result starts as not done. When the guarantee is off it carries the reason that
            // goes into the company's note.
            var result = new SubcharterResult(false, GuaranteeOff ? "sub-charters are off on this server" : "");
            if (!GuaranteeOff)
                for (var attempt = 0; attempt <= Math.Max(0, _options.HandOverRetries) && !result.Done; attempt++)
                    result = await subcharters.GuaranteeAsync(db, trip, _options.SubCharterLoyalty, attempt, ct);
            if (result.Done)
            {
                // A success clears any earlier failure stamp on the trip.
                trip.CallFailToldUtc = null;
                notes.Add("The jet card's guarantee: " + result.Message);
            }
            else
            {
                // The failure is told only once per trip: later sweeps skip both the note and the
                // log line while the stamp stands.
                if (trip.CallFailToldUtc is not null) continue;
                trip.CallFailToldUtc = now;
                notes.Add($"No operator could take {trip.ClientName}'s jet card call {Itinerary.Route(trip, " → ")}" +
                          $" ({result.Message}): it's yours to fly, or it's missed.");
            }
            _logger.LogInformation("Jet card {Card}: call {Route} at the commit point, {Result}",
                trip.JetCardId, Itinerary.Route(trip, " → "),
                result.Done ? "handed to an operator" : "no operator: " + result.Message);
        }
        // Guarantee work and stamps are all saved here in one pass; an empty sweep writes nothing.
        if (due.Count > 0) await db.SaveChangesAsync(ct);
        return notes;
    }

    /// <summary>
    /// True only when the options are present and switched off; with no options the guarantee is
    /// still tried.
    /// </summary>
    private bool GuaranteeOff => _subcharters is { Enabled: false };

    /// <summary>Lapses every offer past its window and tells the company.</summary>
    public async Task<IReadOnlyList<string>> LapseAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // Sweeps offers across all companies. The only news is the inbox line per offer, so the
        // returned list is always empty.
        var offers = await db.JetCards.IgnoreQueryFilters(["Company"])
            .Where(c => c.Status == JetCardStatus.Offered && c.OfferExpiresUtc <= now).ToListAsync(ct);
        foreach (var offer in offers)
        {
            Lapse(offer, now);
            _companyNews?.Add(offer.CompanyId, $"{offer.HolderName}'s jet card offer lapsed.", now);
        }
        if (offers.Count > 0) await db.SaveChangesAsync(ct);
        return Array.Empty<string>();
    }

    // How many times the used cards have been read.
    internal int HolderReads => _holderReads;

    /// Every used card's, for a sweep's own reads without one per call.
    internal async Task<JetCardHolders> HoldersAsync(SaveDbContext db, CancellationToken ct)
    {
        // With the feature off this returns the empty holder set without counting a read.
        if (!_options.Enabled) return JetCardHolders.None;
        Interlocked.Increment(ref _holderReads);
        // One untracked read of every used card in every company, for the sweep to look up in
        // memory.
        return new JetCardHolders(await db.JetCards.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => c.Status == JetCardStatus.Active).ToListAsync(ct));
    }

    // Books a call as a booked trip under the lock a caller holds. The slot
    // moves out where the cover asks, it is priced at the card's debit, and it
    // is counted on its agreement.
    private async Task BookCallAsync(SaveDbContext db, Trip job, JetCard card, JetCardCover cover,
        JetCardCallSource source, DateTime now, CancellationToken ct)
    {
        // The slot is moved before pricing, so the hours and the no-show limit work from the moved
        // departure.
        if (cover.MoveOutHours > 0)
            TripRules.MoveSlot(job, 1, TripRules.DepartsUtc(job).AddHours(cover.MoveOutHours), _economy.Penalties);
        var ask = await CallHoursAsync(db, job, card, ct);
        // The debit weighs the asked hours against the hours left at the card's rate, and the job
        // is priced at its total.
        var debit = JetCards.Debit(ask!.Value, card.HoursLeft, card.RatePerHour, job.PeakSurcharge > 0, _options);
        CharterPricing.PriceAt(job, debit.Total);
        job.Status = TripStatus.Booked;
        job.CompanyId = card.CompanyId;
        job.JetCardId = card.Id;
        job.UpdatedUtc = now;
        // With TripService, the shared booking steps run and the claim is made on save. Otherwise
        // only the accepted time and the no-show limit are set.
        if (Trips is { } trips)
        {
            await trips.BookedStepsAsync(db, job, card.CompanyId, card.CardClass, job.RegionId is not null, ct);
            trips.ClaimedOnSave(db, job);
        }
        else { job.AcceptedUtc = now; job.ExpiresUtc = TripRules.NoShowLimitUtc(job, _economy.Penalties); }
        // A block's call counts on its agreement.
        await BlockCallAsync(db, job, card, ct);
        _companyNews?.Add(card.CompanyId, $"{card.HolderName} called on their jet card: {Itinerary.Route(job, " → ")}, " +
            $"{job.DepartureWindowStartUtc:ddd dd MMM HH:mm}Z. It's on the Booked tab.", now);
        _logger.LogInformation("Jet card {Card}: {Holder}'s {Source} job {Route} booked as a call for company {Company}",
            card.Id, card.HolderName, source, Itinerary.Route(job, " → "), card.CompanyId);
        // The caller's trip save commits the booking.
    }

    /// <summary>Offers a job to its client's used jet cards (the firm's first, on business), in
    /// card order; the first card that covers it books it as a call. Given a company, only that
    /// company's cards are asked. True when a holder takes it.</summary>
    internal async Task<bool> TryCallAsync(SaveDbContext db, Trip job, JetCardHolders holders, JetCardCallSource source,
        bool executive, Func<IEnumerable<string>, CancellationToken, Task<IReadOnlyDictionary<string, (double Lat, double Lon)>>> positions,
        Guid? firmId, CancellationToken ct, Guid? companyId = null)
    {
        if (!_options.Enabled || !holders.Any || job.ClientId is not { } clientId) return false;
        var cards = holders.CardsFor(clientId, firmId, executive)
            .Where(c => companyId is not { } only || c.CompanyId == only).ToList();
        if (cards.Count == 0) return false;
        var now = Now;
        var stops = Itinerary.Of(job).SelectMany(l => new[] { l.FromIcao, l.ToIcao }).Distinct().ToList();
        var at = await positions(stops.Concat(cards.Select(c => c.HomeIcao)).Distinct(), ct);
        foreach (var card in cards)
        {
            // A stop or home with no position counts as inside the service area.
            var distances = at.TryGetValue(card.HomeIcao, out var home)
                ? stops.Where(at.ContainsKey).Select(s => GeoMath.DistanceNm(home.Lat, home.Lon, at[s].Lat, at[s].Lon)).ToList()
                : [];
            var cover = JetCards.Covers(new JetCardCoverInput(card.CardClass, card.Seats, job.MinClass, job.Pax, distances,
                (TripRules.DepartsUtc(job) - now).TotalHours, job.PeakSurcharge > 0, job.IsFlexible, job.DatedBy,
                IsContract: job.IsContract, IsFreelance: job.IsFreelance), _options);
            if (!cover.Covered || await CallHoursAsync(db, job, card, ct) is null) continue;
            await BookCallAsync(db, job, card, cover, source, now, ct);
            return true;
        }
        return false;
    }

    /// <summary>Ends every used card whose time is up (expired, missed out, its holder retired or
    /// gone quiet), refunding the hours left, and offers a renewal where a holder who has flown
    /// runs low. The company's headlines come back.</summary>
    public async Task<IReadOnlyList<string>> EndsAsync(CancellationToken ct = default)
    {
        if (!_options.Enabled) return Array.Empty<string>();
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var cards = await db.JetCards.IgnoreQueryFilters(["Company"])
            .Where(c => c.Status == JetCardStatus.Active).ToListAsync(ct);
        var ids = cards.Select(c => c.ClientId).OfType<Guid>().Distinct().ToList();
        var retired = (await db.Clients.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => ids.Contains(c.Id) && c.RetiredUtc != null).Select(c => c.Id).ToListAsync(ct)).ToHashSet();
        var dormant = (await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => ids.Contains(r.ClientId) && r.IsDormant).Select(r => new { r.CompanyId, r.ClientId }).ToListAsync(ct))
            .Select(r => (r.CompanyId, r.ClientId)).ToHashSet();
        var renewing = (await db.JetCards.IgnoreQueryFilters(["Company"])
            .Where(c => c.Status == JetCardStatus.Offered && c.RenewsCardId != null)
            .Select(c => c.RenewsCardId!.Value).ToListAsync(ct)).ToHashSet();
        var lines = new List<string>();
        foreach (var card in cards)
        {
            // A block card has no client, and ends with its agreement instead.
            var why = JetCards.EndOf(now, card.ExpiresUtc ?? DateTime.MaxValue, card.CallsMissed,
                card.ClientId is { } c && dormant.Contains((card.CompanyId, c)),
                card.ClientId is { } r && retired.Contains(r), _options);
            string? line = why != JetCardEnd.None ? End(db, card, why, now)
                : card.AgreementId is null && !renewing.Contains(card.Id)
                    && JetCards.OffersRenewal(card.HoursLeft, card.CallsFlown, card.CallsMissed, _options)
                    ? OfferRenewal(db, card, now) : null;
            if (line is not null) lines.Add(line);
        }
        await db.SaveChangesAsync(ct);
        return lines;
    }

    // An offer that lapses without a sale.
    private static void Lapse(JetCard card, DateTime now)
    {
        // A lapse posts no ledger lines: an offer never held a balance.
        card.Status = JetCardStatus.Lapsed;
        card.EndedUtc = now;
        card.UpdatedUtc = now;
    }

    /// <summary>Settles a flown call: the paid share of its hours comes off the
    /// card, the rest in cash. Null where the trip has no card or no price.</summary>
    internal async Task<IReadOnlyList<JetCardLine>?> SettleCallAsync(SaveDbContext db, Trip trip, string route,
        double paidShare, CancellationToken ct)
    {
        // Null means the trip is not a card call or can't be priced; an empty list is reserved for
        // no charge at all.
        if (await CardOfAsync(db, trip, ct) is not { } card
            || await CallHoursAsync(db, trip, card, ct) is not { } full) return null;
        // The paid share is clamped to between 0 and 1 and rounded to two places: 3.4 h at a share
        // of 0.5 gives 1.7 h.
        var hours = Math.Round(full * Math.Clamp(paidShare, 0d, 1d), 2);
        var debit = JetCards.Debit(hours, card.HoursLeft, card.RatePerHour, trip.PeakSurcharge > 0, _options);
        // Only the part the card covers comes off its hours; Debit returns the rest as cash plus
        // any peak surcharge, and the log shows those two together.
        card.HoursLeft = Math.Round(card.HoursLeft - debit.CardHours, 2);
        card.CallsFlown++;
        card.UpdatedUtc = Now;
        _logger.LogInformation("Jet card {Card}: {Route} settled as a call, {Hours} h ({CardHours} off the card, {Cash:N0} USD in cash), {Left} h left",
            card.Id, route, hours, debit.CardHours, debit.Cash + debit.PeakSurcharge, card.HoursLeft);
        return JetCardBooks.Call(debit, card.HolderName, route);
    }

    /// <summary>A call the holder called off: its fee's share of the hours comes
    /// off the card. Null where the trip has no card or no price.</summary>
    internal async Task<IReadOnlyList<JetCardLine>?> CallOffAsync(SaveDbContext db, Trip trip, double feePercent,
        string route, CancellationToken ct)
    {
        if (await CardOfAsync(db, trip, ct) is not { } card
            || await CallHoursAsync(db, trip, card, ct) is not { } full) return null;
        // Call-off hours come from the full call hours and the fee percent. A zero result returns
        // an empty list, which tells a free call-off from a trip with no card.
        var hours = JetCards.CallOffHours(full, feePercent);
        if (hours <= 0) return Array.Empty<JetCardLine>();
        // Peak surcharge is never charged on a call-off.
        var debit = JetCards.Debit(hours, card.HoursLeft, card.RatePerHour, false, _options);
        card.HoursLeft = Math.Round(card.HoursLeft - debit.CardHours, 2);
        card.UpdatedUtc = Now;
        _logger.LogInformation("Jet card {Card}: {Route} called off by the holder, {Hours} h of its fee ({Percent}%), {Left} h left",
            card.Id, route, hours, feePercent, card.HoursLeft);
        return JetCardBooks.Call(debit, card.HolderName, route + ", called off");
    }

    /// <summary>A remedy paid on a call goes back onto the card as hours.</summary>
    internal async Task<IReadOnlyList<JetCardLine>> RemedyAsync(SaveDbContext db, Trip trip, decimal money,
        CancellationToken ct)
    {
        // A zero or negative remedy, or a trip with no card, adds nothing. The ledger lines and
        // the added hours both use the card's own rate.
        if (money <= 0 || await CardOfAsync(db, trip, ct) is not { } card) return Array.Empty<JetCardLine>();
        var lines = JetCardBooks.RemedyBack(card.HolderName, money, card.RatePerHour);
        card.HoursLeft = Math.Round(card.HoursLeft + JetCards.RemedyHours(money, card.RatePerHour), 2);
        card.UpdatedUtc = Now;
        return lines;
    }

    // The card a call is on, if any.
    private static async Task<JetCard?> CardOfAsync(SaveDbContext db, Trip trip, CancellationToken ct) =>
        trip.JetCardId is { } cardId
            ? await db.JetCards.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(c => c.Id == cardId, ct)
            : null;

    // The call's chargeable hours at the card class's cruise; null where no
    // aircraft type of the class gives one.
    private async Task<double?> CallHoursAsync(SaveDbContext db, Trip trip, JetCard card, CancellationToken ct)
    {
        // The class profiles are built from every aircraft type on each call. A class with no
        // type, or no positive cruise, yields null, and callers then skip pricing.
        var types = ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct));
        if (!types.TryGetValue(card.CardClass, out var profile) || profile.CruiseKtas <= 0)
        {
            _logger.LogWarning("Jet card {Card}: no aircraft type of {Class} gives a cruise; the call {Trip} isn't priced or debited",
                card.Id, card.CardClass, trip.Id);
            return null;
        }
        // Each leg adds its window start and distance; CallHours turns those into chargeable
        // hours.
        var legs = Itinerary.Of(trip)
            .Select(l => new JetCardLeg(l.WindowStartUtc, l.DistanceNm)).ToList();
        return JetCards.CallHours(legs, card.CardClass, profile.CruiseKtas, _economy, _options);
    }

    /// <summary>When a trip has ended, the question to ask is whether the
    /// client would buy a card. Returns the line for the company's event log
    /// when one is offered. It is always null with the feature off, with any
    /// outcome but flown or no-show, and for freelance jobs and calls.</summary>
    internal async Task<string?> OfferAfterTripAsync(SaveDbContext db, Trip trip, Client client,
        ClientRelation relation, Company company, TripOutcome outcome, CancellationToken ct)
    {
        // Only a trip the client thinks happened counts: flown, or it went ahead
        // without them (no-show).
        if (!_options.Enabled || outcome is not (TripOutcome.Delivered or TripOutcome.NoShow)
            || trip.IsFreelance || trip.IsJetCardCall) return null;
        var now = Now;
        // The classes of the client's settled trips with the company, this one included.
        var tallies = await db.Trips.AsNoTracking().Where(t => t.ClientId == client.Id
                && t.CompanyId == company.Id && t.Id != trip.Id && t.SettledUtc != null
                && (t.Outcome == TripOutcome.Delivered || t.Outcome == TripOutcome.NoShow))
            .Select(t => t.MinClass).ToListAsync(ct);
        tallies.Add(trip.MinClass);
        // Counts are by class, for example two Light and one Midsize. ClassFor may find no class,
        // and then no offer is made.
        if (JetCards.ClassFor(tallies.GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count())) is not { } cardClass)
            return null;
        var rate = JetCards.Rate(cardClass, _economy);
        var price = JetCards.Price(rate, _options.Hours);
        // With client money on, the budget is what the client has left this year.
        var clock = _money is { Enabled: true } ? ClientMoney.Of(client, rate, null, _money) : null;
        // With client money on, the budget is the yearly budget less this year's spend. If the
        // client's trip year is another year, nothing is taken off: a budget of 1,000,000 with
        // 300,000 spent this year leaves 700,000.
        decimal? budget = clock is null ? null : clock.Budget
            - (client.TripYear == now.Year ? client.SpentThisYear : 0m);
        // holdsCard and offerOpen run under the default query filters, while the management check
        // looks across all companies. An open offer for any client blocks a new one.
        var holdsCard = await db.JetCards.AnyAsync(c => c.ClientId == client.Id
            && c.Status == JetCardStatus.Active, ct);
        var onAccount = await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AnyAsync(a =>
            a.ClientId == client.Id && (a.Status == ManagementStatus.Active
                || a.Status == ManagementStatus.Notice), ct);
        var offerOpen = await db.JetCards.AnyAsync(c => c.Status == JetCardStatus.Offered
            && c.OfferExpiresUtc > now, ct);
        // Any blocker reason from the check means no offer; the sub-charter switch counts as on
        // only when present and enabled.
        if (JetCards.OfferBlocker(new JetCardOfferCheck(relation.Loyalty, relation.TripsFlown,
            client.Group, price, budget, decimal.MaxValue, 0,
            _subcharters is { Enabled: true }, holdsCard, onAccount, offerOpen, false), _options) is not null) return null;
        // The world seed and the trip id together decide whether this eligible trip brings an
        // offer.
        var seed = await _secret.SeedAsync(ct);
        if (!JetCards.Offers(trip.Id, seed, _options)) return null;
        // The card's seats are its class's most passengers.
        var seats = ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct))
            .TryGetValue(cardClass, out var profile) ? profile.MaxPax : 0;
        var card = new JetCard
        {
            CompanyId = company.Id, Status = JetCardStatus.Offered, Source = JetCardSource.Offer,
            ClientId = client.Id, HolderName = client.Name, CardClass = cardClass, Seats = seats,
            Hours = _options.Hours, HoursLeft = _options.Hours, RatePerHour = rate, Price = price,
            HomeIcao = company.HomeBaseIcao ?? "", OfferedUtc = now,
            OfferExpiresUtc = now.AddHours(_options.OfferHours), OfferTripId = trip.Id,
            CreatedUtc = now, UpdatedUtc = now,
        };
        // Only added to the context; the caller's save commits the offer.
        db.JetCards.Add(card);
        var line = $"{client.Name} would buy a jet card: {_options.Hours:0.#} h of {ClassProfiles.DisplayName(cardClass)}" +
            $" at {Usd.Text(rate)} an hour, {Usd.Text(price)} paid now. It's yours to take until" +
            $" {card.OfferExpiresUtc:ddd dd MMM HH:mm}Z (Clients).";
        _companyNews?.Add(company.Id, line, now);
        _logger.LogInformation("Jet card offer {Id}: {Client} to {Company}, {Hours} h of {Class} at {Rate:N0} USD/h",
            card.Id, client.Name, company.Name, _options.Hours, cardClass, rate);
        return line;
    }

    /// <summary>The holder ids of the used cards.</summary>
    public static async Task<HashSet<Guid>> HolderIdsAsync(SaveDbContext db, CancellationToken ct) =>
        (await db.JetCards.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(c => c.Status == JetCardStatus.Active)
        .Select(c => c.FirmId ?? c.ClientId).ToListAsync(ct)).OfType<Guid>().ToHashSet();

    // A call nobody flew: a strike on its card, which ends it past the
    // programme's limit.
    internal async Task<string?> MissedCallAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        var badge = await CardOfAsync(db, trip, ct);
        // Only a used card takes a strike; a call on an ended card changes nothing.
        if (badge is null || badge.Status != JetCardStatus.Active) return null;
        badge.CallsMissed++;
        badge.UpdatedUtc = Now;
        // Once the miss count reaches the programme's limit, the card ends with its hours refunded
        // and the news line is returned.
        return JetCards.EndsAfterMiss(badge.CallsMissed, _options) ? End(db, badge, JetCardEnd.Misses, Now) : null;
    }

    /// <summary>The company is closing: its open offers lapse and its used
    /// cards end with their balances refunded.</summary>
    public static async Task EndAllForCloseAsync(SaveDbContext db, Guid companyId, DateTime now,
        CancellationToken ct)
    {
        // Runs under the default query filters and does not save. Offers lapse with no ledger
        // lines, and used cards go through End and are refunded.
        foreach (var card in await db.JetCards.Where(c => c.CompanyId == companyId
                     && (c.Status == JetCardStatus.Active || c.Status == JetCardStatus.Offered)).ToListAsync(ct))
            if (card.Status == JetCardStatus.Offered)
            {
                card.Status = JetCardStatus.Lapsed;
                card.EndedUtc = now;
                card.UpdatedUtc = now;
            }
            else
                End(db, card, JetCardEnd.Closed, now);
    }

    /// <summary>Issues a used card for a travel agreement's block. Its price is
    /// booked as the balance.</summary>
    public static JetCard Issue(SaveDbContext db, Guid companyId, Guid firmId, string holderName,
        AircraftClass cardClass, int seats, double hours, decimal rate, string homeIcao,
        DateTime startsUtc, DateTime expiresUtc, Guid agreementId)
    {
        // A block card is sold at once: no offer window and no client, only the firm. Its price
        // books as the held balance on the start date.
        var price = JetCards.Price(rate, hours);
        var card = new JetCard
        {
            CompanyId = companyId, Status = JetCardStatus.Active, Source = JetCardSource.Tender,
            FirmId = firmId, HolderName = holderName, CardClass = cardClass, Seats = seats,
            Hours = hours, HoursLeft = hours, RatePerHour = rate, Price = price,
            HomeIcao = homeIcao, OfferedUtc = startsUtc, SoldUtc = startsUtc, ExpiresUtc = expiresUtc,
            AgreementId = agreementId, CreatedUtc = startsUtc, UpdatedUtc = startsUtc,
        };
        db.JetCards.Add(card);
        foreach (var line in JetCardBooks.Sale(holderName, hours, cardClass, price))
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = companyId, OccurredUtc = startsUtc,
                Category = line.Category, Amount = line.Amount, Description = line.Description });
        // The card and its ledger lines are only added; the caller saves them.
        return card;
    }

    /// <summary>The firm folds: its used cards end with their balances
    /// refunded, with a news line for each card's company. It applies with the
    /// caller's SaveChanges.</summary>
    public async Task<IReadOnlyList<(Guid CompanyId, string Text)>> OnFirmFoldedAsync(
        SaveDbContext db, Guid firmId, CancellationToken ct)
    {
        // Every used card of the firm ends at one clock read, across all companies, and End's line
        // is paired with each card's company.
        var now = Now;
        var lines = new List<(Guid, string)>();
        foreach (var card in await db.JetCards.IgnoreQueryFilters(["Company"])
                     .Where(c => c.FirmId == firmId && c.Status == JetCardStatus.Active).ToListAsync(ct))
            lines.Add((card.CompanyId, End(db, card, JetCardEnd.Fold, now)));
        return lines;
    }

    // Ends a card, refunding the hours it has left, and returns the line for
    // the company's news.
    private static string End(SaveDbContext db, JetCard card, JetCardEnd why, DateTime now)
    {
        // The refund values the hours left at the card's own rate; Refunded is the negated sum of
        // those lines, so lines totalling -50,000 record a refund of 50,000.
        var lines = JetCardBooks.Refund(card.HolderName, card.HoursLeft, card.RatePerHour, why);
        foreach (var line in lines)
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = card.CompanyId, OccurredUtc = now,
                Category = line.Category, Amount = line.Amount, Description = line.Description });
        card.Status = JetCardStatus.Ended;
        card.End = why;
        card.EndedUtc = now;
        card.Refunded = -lines.Sum(l => l.Amount);
        // The hours are zeroed after the refund so a card can't be refunded twice from its
        // balance.
        card.HoursLeft = 0;
        card.UpdatedUtc = now;
        // The refund amount appears only when it is positive; otherwise the line ends after the
        // reason.
        return card.HolderName + "'s jet card ended (" + JetCardBooks.Words(why)
               + ")" + (card.Refunded > 0 ? ": " + Money(card.Refunded) + " refunded for the hours left." : ".");
    }

    // Offers a renewal of a card: its class at today's rate for the
    // programme's hours. The old card's hours left roll in when it is bought.
    private string OfferRenewal(SaveDbContext db, JetCard old, DateTime now)
    {
        // The renewal is priced at today's rate for the class and keeps the old card's source,
        // holder, seats and home. RenewsCardId links it so a sale can find the card to roll in.
        var rate = JetCards.Rate(old.CardClass, _economy);
        var offer = new JetCard
        {
            CompanyId = old.CompanyId, Status = JetCardStatus.Offered, Source = old.Source,
            ClientId = old.ClientId, FirmId = old.FirmId, HolderName = old.HolderName,
            CardClass = old.CardClass, Seats = old.Seats, Hours = _options.Hours, HoursLeft = _options.Hours,
            RatePerHour = rate, Price = JetCards.Price(rate, _options.Hours), HomeIcao = old.HomeIcao,
            OfferedUtc = now, OfferExpiresUtc = now.AddHours(_options.OfferHours), RenewsCardId = old.Id,
            CreatedUtc = now, UpdatedUtc = now,
        };
        db.JetCards.Add(offer);
        return $"{old.HolderName} would renew their jet card: {_options.Hours:0.#} h of {ClassProfiles.DisplayName(old.CardClass)} at {Money(rate)} an hour, " +
               $"their {old.HoursLeft:0.#} h left rolled in. It's yours to take until {offer.OfferExpiresUtc:ddd dd MMM HH:mm}Z (Clients).";
    }

    // A renewal ends the card it renews and rolls that card's hours left into it
    private async Task RollRenewedAsync(SaveDbContext db, JetCard card, DateTime now, CancellationToken ct)
    {
        // Nothing happens unless the renewed card is still in use; an old card already ended adds
        // no hours.
        if (card.RenewsCardId is not { } oldId
            || await db.JetCards.FirstOrDefaultAsync(c => c.Id == oldId && c.Status == JetCardStatus.Active, ct) is not { } old)
            return;
        // The old hours are converted from the old rate to the new one by RolledHours and rounded
        // to two places.
        card.HoursLeft = Math.Round(card.HoursLeft + JetCards.RolledHours(old.HoursLeft, old.RatePerHour, card.RatePerHour), 2);
        // The old card ends with no refund lines, because its hours move onto the new card rather
        // than back as money.
        old.Status = JetCardStatus.Ended;
        old.End = JetCardEnd.Renewed;
        old.EndedUtc = now;
        old.HoursLeft = 0;
        old.UpdatedUtc = now;
    }

    /// <summary>
    /// Dollar text for the news lines.
    /// </summary>
    private static string Money(decimal v) => Usd.Text(v);
}
