/*
 * Lets the player's company bid for client trips that rival operators already hold. The read paths
 * (CandidatesAsync, QuoteAsync, RegularAsync, PlaysAsync) each open a short-lived, no-tracking
 * context and work out listings, fees, floors and odds without writing anything. The write paths
 * (OfferAsync, OfferAgainAsync, WithdrawAsync) first enter the shared GameLock and then open a
 * context. They recheck the trip, aircraft and existing plays, price the offer, run the rival
 * contest where one applies and save once at the end. RunAsync is the scheduled side: it lists due
 * plays across all companies and settles each one under its own company scope and lock turn,
 * dispatching on status and logging a failed play without stopping the rest. Ordinary refusals
 * come back as a result with a success flag and a player-facing message rather than as exceptions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    // This service is not instantiated directly where the game state changes — real-time
    // decide calls, the offer endpoint, the undercut oracle — so the database factory,
    // the newswire, and the game lock must reach it by every path that starts it. The
    // optional parameters exist for the tests (CLAUDE.md rule 10).
    private readonly IDbContextFactory<SaveDbContext> _saves;
    /// <summary>
    /// Publishes the news item when a renewal on a pending play fails; it is called with the same
    /// context that is saved afterwards.
    /// </summary>
    private readonly Newswire _newswire;
    /// <summary>
    /// Tunable windows, fees, floors and odds inputs; nearly every time span and threshold in this
    /// class is read from here.
    /// </summary>
    private readonly UndercutOptions _options;
    /// <summary>
    /// Supplies the tracked trip row that writes go through (FindForUpdateAsync), and the economy
    /// view of a trip that flight eligibility is checked against.
    /// </summary>
    private readonly TripService _trips;
    /// <summary>
    /// Checks that an aircraft is owned and fit to fly, and provides the fuel price per gallon and
    /// the nearest-range and runway tables used by eligibility and nearest-airport reads.
    /// </summary>
    private readonly OldJobsClearance _clearance;
    /// <summary>
    /// Prices a client's board fare; QuoteAsync derives the displayed floor from the MarketPrice it
    /// returns.
    /// </summary>
    private readonly CharterBoardService _board;
    /// <summary>
    /// The request paths read the clock only through Now; RunAsync instead settles against the time
    /// passed in by its caller.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Records a play that throws while RunAsync settles it, so one failure does not stop the rest
    /// of the batch.
    /// </summary>
    private readonly ILogger<UndercutService> _logger;
    /// <summary>
    /// Entered at the start of every write path and once per play in RunAsync, so offers, renewals,
    /// withdrawals and settlement take turns instead of interleaving.
    /// </summary>
    private readonly GameLock _game;
    /// <summary>
    /// Optional. When null, operator bids, rival lists and per-seat rates for the incumbent fall
    /// back to the trip's own figures or to zero.
    /// </summary>
    private readonly OperatorOptions _operatorBooks;
    /// <summary>
    /// Optional client money tuning. When null, the tender price factor stays at 1 and the
    /// regular-economics calls receive null.
    /// </summary>
    private readonly ClientMoneyOptions _money;
    /// <summary>
    /// Used only as a gate here: client leanings are read when this is set, though the reads
    /// themselves take the money options.
    /// </summary>
    private readonly ClientTraitOptions _traits;
    private readonly CompanyNewsLog? _companyNews;
    /// <summary>
    /// Random source for the renewal decision; a default OutcomeRolls is created when none is
    /// passed.
    /// </summary>
    private readonly OutcomeRolls _rolls;
    /// <summary>
    /// Optional. When null, StandingAsync records nothing and the contest receives null in its
    /// place.
    /// </summary>
    private readonly OperatorRelationStore? _standings;
    /// <summary>
    /// Optional client-style tuning. When null, musical caps, retention pushes and the Steady
    /// auto-close are skipped, and the treatment reads Standard.
    /// </summary>
    private readonly ClientStylesOptions? _styles;
    public const string PublicKind = "operator.lost";
    /// <summary>
    /// Leading part of the standing kinds this service records, as in undercut.tried written by
    /// WithdrawAsync.
    /// </summary>
    private const string Prefix = "undercut.";
    /// <summary>
    /// Instance-wide list that RunAsync clears before each play, so entries gathered while settling
    /// one play never carry into the next.
    /// </summary>
    private readonly List<(Guid, string)> _toasts;

    /// <summary>
    /// The first eight services are required. Of the optional ones only the lock and the roll
    /// source get defaults, so omitting any other leaves its feature off rather than failing.
    /// </summary>
    public UndercutService(
        IDbContextFactory<SaveDbContext> saves,
        Newswire newswire,
        UndercutOptions options,
        TripService trips,
        OldJobsClearance clearance,
        CharterBoardService board,
        TimeProvider time,
        ILogger<UndercutService> logger,
        GameLock? game = null,
        OperatorOptions? operatorBooks = null,
        ClientMoneyOptions? money = null,
        ClientTraitOptions? traits = null,
        CompanyNewsLog? companyNews = null,
        OutcomeRolls? rolls = null,
        OperatorRelationStore? standings = null,
        ClientStylesOptions? styles = null)
    {
        _saves = saves;
        _newswire = newswire;
        _options = options;
        _trips = trips;
        _clearance = clearance;
        _board = board;
        _time = time;
        _logger = logger;
        _operatorBooks = operatorBooks;
        _money = money;
        _traits = traits;
        _companyNews = companyNews;
        _standings = standings;
        _styles = styles;
        // A null lock or roll source is replaced here, so the write paths and the renewal draw
        // never test for null; the other optional services stay null and are checked at each use.
        _game = game ?? new GameLock();
        _rolls = rolls ?? new OutcomeRolls();
        _toasts = new List<(Guid, string)>();
    }

    /// <summary>A client changed hands — the email the operator read, and the book's standing with them.</summary>
    private async Task StandingAsync(SaveDbContext db, Guid companyId, UndercutPlay play,
        string kind, DateTime now, CancellationToken ct)
    {
        // Without a relation store this is a no-op. Otherwise the play id is passed in the N
        // format (thirty-two hex digits with no hyphens), together with the play summary, the
        // given time and a false flag.
        if (_standings is not null)
            await _standings.RecordAsync(db, companyId, play.OperatorId,
                kind, play.Id.ToString("N"), play.Summary, now, false, ct);
    }

    /// <summary>
    /// Rounds to whole dollars with halves away from zero: 412.50 becomes 413, 412.49 becomes 412,
    /// and -2.50 becomes -3.
    /// </summary>
    private static decimal Dollars(decimal price) =>
        decimal.Round(price, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Read fresh on every access, so a method that reads Now several times can see slightly
    /// different instants; CandidatesAsync and RegularAsync copy it into a local once.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Lists at most twenty operator-held trips that depart after now and within the whole days of
    /// the Window option. The list can be narrowed to one origin airport and one operator name;
    /// both are exact string matches, and a null filter matches everything.
    /// </summary>
    public async Task<IReadOnlyList<UndercutCandidate>> CandidatesAsync(
        string? airport = null, string? operatorName = null, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // SingleAsync expects exactly one company visible to this context and throws otherwise;
        // every method here starts the same way.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var now = Now;
        // Only members of the operator's trend marks: the regular article under review at
        // Mesa was read from a jobs board that does not exist — anyone on the coast was
        // fair game — and the game's own rule is that a job is in the trend, and risked
        // alone, exactly when a player does it. The all-trips fallback is kept for existing
        // saves, whose trends predate the marks.
        bool Eligible(Trip t)
        {
            if (airport is not null && t.OriginIcao != airport)
                return false;
            if (operatorName is not null && t.TakenByOperatorName != operatorName)
                return false;
            // Once the optional filters pass, the undercut rules' Blocker decides.
            return Undercut.Blocker(t, now, _options) is null;
        }

        // Only the operator and date conditions run in the query. Eligible is applied to the
        // loaded list in memory, so the listing rule below can look at the whole pool.
        var pool = await db.Trips
            .AsNoTracking()
            .Where(t => t.CompanyId == null && t.TakenByOperatorName != null
                && t.DepartureWindowStartUtc > now && t.DepartureWindowStartUtc <= now.AddDays(_options.Window.Days))
            .ToListAsync(ct);
        // No marked, real work for the operator to lift: the jobs it has taken must have moved
        // under the opener, whether it pitched, won the account, or lost it — each leaves its
        // jobs under the trend with the operator named. A marked job counts whether it is open
        // or resting out its cooldown: the board holds a marked leg with a player taking the
        // rest of its party, and a marked leg being takeable is the rule, not an accident of
        // which endpoint returned.
        var marked = pool.Any(Eligible);
        // Example: with three trips in the window and one of them eligible, the strict branch lists
        // that one. If none were eligible, all three that pass the airport and operator filters
        // would be listed.
        var trips = marked
            ? pool.Where(Eligible).ToList()
            : pool.Where(t => (airport is null || t.OriginIcao == airport)
                && (operatorName is null || t.TakenByOperatorName == operatorName)).ToList();
        // Sorted by operator name, then soonest departure. The cut to twenty comes after sorting,
        // so a long list loses the later trips of the alphabetically last operators.
        return trips
            .OrderBy(t => t.TakenByOperatorName)
            .ThenBy(t => t.DepartureWindowStartUtc)
            .Take(20)
            .Select(t => Candidate(t, now))
            .ToList();
    }

    /// <summary>
    /// Builds one listing row. Departure is shown as now plus the hours out, and the hours are
    /// rounded to one decimal (5.26 shows as 5.3). The floor is taken from the asking price and the
    /// fee from the trip price and hours out.
    /// </summary>
    private UndercutCandidate Candidate(Trip t, DateTime now)
    {
        var hours = Undercut.HoursOut(t, now);
        var asking = t.MarketPrice > 0 ? t.MarketPrice : t.Price;   // older saves: no market figure yet
        return new UndercutCandidate(
            t.Id, Summary(t, null), t.TakenByOperatorName ?? "An operator",
            t.OriginIcao, t.DestinationIcao, now.AddHours(hours), Math.Round(hours, 1), t.Price,
            Undercut.Floor(asking, _options), Undercut.Fee(t.Price, hours, _options));
    }

    /// <summary>
    /// Player-facing one-line description: the story of the first leg, or a generic phrase when the
    /// itinerary has no legs, then the passenger count and the route joined with to. Every caller
    /// here passes a null archetype.
    /// </summary>
    private static string Summary(Trip t, string? archetype)
    {
        var legs = Itinerary.Of(t);
        var what = legs.Count > 0 ? FlightStories.Of(t, legs[0], icao => icao, archetype: archetype) : "A client's trip";
        return $"{what} · {t.Pax} aboard, {Itinerary.Route(t, " to ")}";
    }

    /// <summary>
    /// Lists up to fifty of the company's plays, newest first. Every Offered or Pending play is
    /// included whatever its age, plus any other play created in the last thirty days.
    /// </summary>
    public async Task<IReadOnlyList<UndercutPlayInfo>> PlaysAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Open plays stay; resolved ones for a month.
        var since = Now.AddDays(-30);
        var plays = await db.UndercutPlays.AsNoTracking()
            .Where(p => p.CompanyId == company.Id && (p.Status == UndercutStatus.Open || p.Status == UndercutStatus.Matched || p.CreatedUtc >= since))
            .OrderByDescending(p => p.CreatedUtc)
            .Take(50)
            .ToListAsync(ct);
        // Client names are looked up only for won plays. For every other status the name stays
        // null, as it does when a won play's client row is gone.
        var wonIds = plays.Where(p => p.Status == UndercutStatus.Won).Select(p => p.ClientId).ToList();
        var names = await db.Clients.AsNoTracking().Where(c => wonIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Odds reach the player as a band from the options, not as the stored percent.
        return plays.Select(p => new UndercutPlayInfo(
            p.Id, p.Kind, p.Summary, p.OperatorName,
            p.Status == UndercutStatus.Won ? names.GetValueOrDefault(p.ClientId) : null,
            p.OfferedPrice, p.Fee, Undercut.Band(p.OddsPercent, _options),
            p.Status, p.DecidesUtc, p.SweetenUntilUtc, p.DiscountPercent, p.HonourUntilUtc,
            p.TripId, p.AircraftId, p.OperatorId)).ToList();
    }

    /// <summary>
    /// Walks away from a pending undercut. Nothing is paid.
    /// </summary>
    public async Task<UndercutResult> WithdrawAsync(Guid playId, CancellationToken ct = default)
    {
        // Only Matched plays can be walked away from; an Open play gets the same refusal as a
        // missing one.
        using var turn = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var play = await db.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId && p.CompanyId == company.Id, ct);
        if (play is null || play.Status != UndercutStatus.Matched)
            return new UndercutResult(false, "There is nothing to walk away from.");
        play.Status = UndercutStatus.Walked;
        play.ResolvedUtc = Now;
        // The standing kind is the prefix plus tried, stamped with the withdrawal time, and goes
        // out in the same save as the status change.
        await StandingAsync(db, company.Id, play, Prefix + "tried", Now, ct);
        await db.SaveChangesAsync(ct);
        return new UndercutResult(true, $"You walked away from {play.OperatorName}'s client. Nothing was paid.");
    }

    #region Helpers

    /// <summary>
    /// Odds for a regular through the input-record form of Undercut.Odds. Stance comes from the
    /// money leaning's weight, preemption is fixed at 999, and looking is true while
    /// LookingUntilUtc is in the future; a null LookingUntilUtc makes that comparison false.
    /// </summary>
    private double RegularOdds(Client client, ClientRelation relation, Company company, double discount, Operator op, DateTime now, bool pushy)
    {
        IReadOnlyList<ClientTrait> traits = _traits is not null
            ? ClientTraits.Of(client.Id, _traits)
            : Array.Empty<ClientTrait>();
        var lean = _money is not null ? ClientMoney.Traits(client, _money) : null;
        var stance = lean is { } held && _money is not null
            ? ClientMoney.TenderPriceFactor(held.Item2, _money) : 1d;
        return Undercut.Odds(new UndercutOddsInput(discount, stance, 0, 1d,
            company.Reputation(client.Group), true, client.LookingUntilUtc > now, 999d,
            traits.Any(t => t.Key == "nervous"), false, pushy, false, false,
            Allegiance(client, now)), _options);
    }

    /// <summary>
    /// The Allegiance style effect on undercut points, with 0 passed as the default for the lookup.
    /// </summary>
    private double Allegiance(Client client, DateTime now) =>
        ClientStyles.Effect(client, "Allegiance", "UndercutPoints", _styles, 0d, now);

    /// <summary>
    /// True when this company had a play for the client rejected at or after now minus the whole
    /// days of the Pushy window; a rejection with no resolved time never matches.
    /// </summary>
    private async Task<bool> PushyAsync(SaveDbContext db, Guid companyId, Guid clientId, DateTime now, CancellationToken ct)
    {
        var since = now.AddDays(-_options.Pushy.Days);
        return await db.UndercutPlays.AsNoTracking()
            .AnyAsync(p => p.CompanyId == companyId && p.ClientId == clientId
                && p.Status == UndercutStatus.Declined && p.ResolvedUtc >= since, ct);
    }

    /// <summary>
    /// Returns the class of the operator's own aircraft when the trip names one and both the fleet
    /// entry and its type row are found; if any step misses, it falls back to the trip's minimum
    /// class.
    /// </summary>
    private async Task<AircraftClass> OperatorClassAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        if (trip.OperatorAircraftId is { } id)
        {
            var type = await db.Operators.AsNoTracking()
                .SelectMany(o => o.Fleet)
                .Where(a => a.Id == id)
                .Select(a => a.TypeName)
                .FirstOrDefaultAsync(ct);
            if (type is not null)
            {
                var cls = await db.AircraftTypes.AsNoTracking()
                    .Where(t => t.JetCardName == type)
                    .Select(t => (AircraftClass?)t.Class)
                    .FirstOrDefaultAsync(ct);
                if (cls is { } found)
                    return found;
            }
        }
        return trip.MinClass;
    }

    /// <summary>
    /// Settles due plays against the given time and returns how many were settled. Each play runs
    /// in its own scope, lock turn and context, so one play's failure or save does not touch
    /// another's.
    /// </summary>
    public async Task<int> RunAsync(DateTime now, CancellationToken ct = default)
    {
        List<UndercutPlay> due;
        await using (var db = await _saves.CreateDbContextAsync(ct))
        {
            // Due means an Offered play past its decision time, a Pending play past its sweeten
            // window, or a won regular play with no trip whose honour window is still open. The
            // Company query filter is lifted so every company's plays are found, at most 200 per
            // run, earliest decision first, and this context is disposed before any play is
            // settled.
            due = await db.UndercutPlays.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(p => p.Status == UndercutStatus.Open && p.DecidesUtc <= now
                    || p.Status == UndercutStatus.Matched && p.SweetenUntilUtc <= now
                    || p.Status == UndercutStatus.Won && p.Kind == UndercutKind.Regular && p.TripId == null && p.HonourUntilUtc > now)
                .OrderBy(p => p.DecidesUtc)
                .Take(200)
                .ToListAsync(ct);
        }
        var settled = 0;
        foreach (var p in due)
        {
            // The scope and the lock turn are taken per play and released at the end of each
            // iteration, so each play is settled as one turn inside its own company.
            using var scope = CompanyScope.For(p.CompanyId);
            using var turn = await _game.EnterAsync(ct);
            _toasts.Clear();
            try
            {
                // Each settle method re-reads the play by id in its own context; this no-tracking
                // copy only chooses the route.
                switch (p.Status)
                {
                    case UndercutStatus.Open:
                        settled += p.Kind == UndercutKind.Booking
                            ? await DecideBookingAsync(p.Id, now, ct)
                            : await ResolvePlayNowAsync(p.Id, now, ct);
                        break;
                    case UndercutStatus.Matched:
                        settled += await LapseAsync(p.Id, now, ct);
                        break;
                    // Given the due filter, only won regular plays reach the default branch.
                    default:
                        settled += await RunOrderForAsync(p.Id, now, ct);
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Settling undercut play {Play} failed", p.Id);
            }
        }
        // The count sums what each settle method reports, so a play skipped as no longer due adds
        // nothing.
        return settled;
    }

    /// <summary>
    /// Returns 0 when the play is gone or no longer Pending, so a play changed after it was listed
    /// is left alone; otherwise it marks the play Lapsed at the run's time, saves, and returns 1.
    /// </summary>
    private async Task<int> LapseAsync(Guid playId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var play = await db.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId, ct);
        if (play is null || play.Status != UndercutStatus.Matched)
            return 0;
        play.Status = UndercutStatus.Lapsed;
        play.ResolvedUtc = now;
        await db.SaveChangesAsync(ct);
        return 1;
    }

    #endregion
}
