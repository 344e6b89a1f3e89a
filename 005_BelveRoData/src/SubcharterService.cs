/*
 * Prices a client's trip against rival operators' idle aircraft and hires one to fly it.
 * OffersAsync and GuaranteeAsync both go through TermsAsync in a save context, and GuaranteeAsync
 * passes the chosen offer and aircraft to HireCoreAsync. HireCoreAsync writes the Subcharter row
 * with its serialized plan, charges the ledger, credits the operator and tells the desk.
 * HeldAircraftAsync reports aircraft tied up by live sub-charters across every company, and
 * ReleaseForCloseAsync sweeps trips that have closed or been cancelled. ListAsync builds the
 * player's view, including recall fees, and optional collaborators fall back to empty results or
 * no-ops when they are absent.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The sub-charter desk: prices a trip against the operators' idle aircraft, hires one to fly
/// the player's client, and lists the player's sub-charters with what a recall would cost.
/// </summary>
public sealed partial class SubcharterService : ISubcharterService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly SubcharterOptions _options;
    private readonly OperatorOptions _operators;
    private readonly EconomyOptions _economy;
    private readonly CharterOptions _charters;
    private readonly TimeProvider _time;
    private readonly ILogger<SubcharterService> _logger;
    private readonly TripService _trips;
    private readonly Newswire? _newswire;
    /// <summary>
    /// The optional services below are null-checked wherever they are used. Without traits no
    /// client counts as nervous, without cabin every aircraft gets empty scores, and without
    /// standings nothing is recorded.
    /// </summary>
    private readonly ClientTraitOptions? _traits;
    private readonly CabinService? _cabin;
    private readonly OperatorRelationStore? _standings;

    /// <summary>
    /// The shared game lock; a private one when none is passed in.
    /// </summary>
    private readonly GameLock _game;

    /// <param name="game">
    /// The shared game lock. Nullable only because tests construct this service directly.
    /// </param>
    /// <param name="standings">
    /// The store of the operators' standing with the player. Nullable the same way.
    /// </param>
    public SubcharterService(
        IDbContextFactory<SaveDbContext> saveFactory, IDbContextFactory<WorldDbContext> worldFactory,
        SubcharterOptions options, OperatorOptions operators, EconomyOptions economy,
        CharterOptions charters, TimeProvider time, ILogger<SubcharterService> logger,
        TripService trips, GameLock? game = null, Newswire? newswire = null,
        ClientTraitOptions? traits = null, CabinService? cabin = null,
        OperatorRelationStore? standings = null)
    {
        this._saveFactory = saveFactory;
        this._worldFactory = worldFactory;
        this._options = options;
        this._operators = operators;
        this._economy = economy;
        this._charters = charters;
        this._time = time;
        this._logger = logger;
        this._trips = trips;
        this._newswire = newswire;
        this._traits = traits;
        this._cabin = cabin;
        this._standings = standings;
        // A lock created here is a separate instance, so it only orders work that goes through
        // this service.
        this._game = game ?? new GameLock();
    }

    /// <summary>
    /// Records one sub-charter event against the operator's standing, in the caller's context.
    /// No-op without the store.
    /// </summary>
    private async Task StandingAsync(
        SaveDbContext db, Subcharter sc, string kind, string route,
        DateTime now, CancellationToken ct) =>
        await (_standings?.RecordAsync(
            db, sc.CompanyId, sc.OperatorId, kind, sc.Id.ToString("N"), route, now, false, ct)
            ?? Task.CompletedTask);

    /// <summary>
    /// Each operation reads this once and reuses it, so every timestamp written in one hire agrees.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Formats a short weekday, a two-digit day, a short month name and 24-hour time with the Us
    /// provider, then appends Z to mark UTC.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", Us) + "Z";

    /// <summary>
    /// Offers to fly <paramref name="tripId"/>, or null when the trip is missing or belongs to no company.
    /// </summary>
    public async Task<SubcharterTerms?> OffersAsync(Guid tripId, CancellationToken ct = default)
    {
        await using var db = await this._saveFactory.CreateDbContextAsync(ct);
        // The trip is read untracked, so quoting offers can never change the saved trip.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs).SingleOrDefaultAsync(t => t.Id == tripId, ct);
        // Null covers both a missing trip and a trip with no company.
        if (trip?.CompanyId is null)
        {
            return null;
        }
        // Only the terms are returned; the priced walk of offers is used only when hiring.
        var (terms, _) = await FeelOutAsync(db, trip, Now, false, ct);
        return terms;
    }

    /// <summary>
    /// The trip's requests scored per named cabin, one entry per aircraft passed in; empty
    /// scores when no cabin service is registered.
    /// </summary>
    private async Task<IReadOnlyList<(IReadOnlyList<ScoredRequest> Requests, RequestEffects? Effects)>> CabinResultsAsync(
        SaveDbContext db, Trip trip, IReadOnlyList<(Guid OperatorId, AircraftType Type, string Label)> aircraft,
        CancellationToken ct)
    {
        // With no cabin service there is still one empty entry per aircraft, so results stay
        // aligned by index with the input list.
        if (this._cabin is null)
        {
            return [.. aircraft.Select(_ =>
                ((IReadOnlyList<ScoredRequest>)Array.Empty<ScoredRequest>(), (RequestEffects?)null))];
        }
        // Each aircraft's cabin comes from its operator's style, looked up among the configured
        // rivals.
        return await this._cabin.OperatedAsync(db, trip,
            [.. aircraft.Select(a => (a.Type, a.Label,
                Subcharters.CabinOf(Rivals.StyleOf(a.OperatorId, this._operators.Rivals), this._options)))],
            ct);
    }

    /// <summary>Whether the trip's client carries the nervous trait.</summary>
    private bool Nervous(Trip trip) => this._traits is { Enabled: true } traits && trip.ClientId is { } client
        && ClientTraits.Of(client, traits).Any(x => x.Key is "nervous");

    /// <summary>The display word for an operator style.</summary>
    private static string Style(OperatorStyle s) => s switch
    {
        OperatorStyle.Budget => "Budget",
        OperatorStyle.Premium => "Premium",
        _ => "Standard",
    };

    /// <summary>
    /// The operator aircraft held by a live sub-charter (pending, set off or completing) whose
    /// last hop lands later than a day ago. Only the company filter is ignored.
    /// </summary>
    internal static async Task<HashSet<Guid>> HeldAircraftAsync(
        SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // The one-day window lets stale rows drop out even when their status is still live. A
        // sub-charter whose last hop landed 20 hours ago still holds its aircraft, while one that
        // landed 30 hours ago does not.
        var since = now.AddDays(-1);
        // Only the named Company filter is lifted, so any other query filters still apply.
        // Building a set merges an aircraft that appears in more than one row.
        return (await db.Subcharters.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(s => (s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Positioning
                    || s.Status == SubcharterStatus.Flying) && s.LastLandsUtc > since)
            .Select(s => s.OperatorAircraftId)
            .ToListAsync(ct)).ToHashSet();
    }

    /// <summary>
    /// Releases the sub-charter of every trip that has closed or been cancelled.
    /// </summary>
    public static async Task ReleaseForCloseAsync(SaveDbContext db, DateTime now, PenaltyOptions penalties,
        OperatorOptions books, CancellationToken ct)
    {
        // The trips are loaded tracked, so changes made while releasing them stay in the caller's
        // context.
        var closed = await db.Trips.Where(t => t.SubcharterId != null
            && (t.Status == TripStatus.Completed || t.Status == TripStatus.Cancelled)).ToListAsync(ct);
        foreach (var trip in closed)
        {
            // Trips are released one after another, all in the same context.
            await ReleaseForCancelAsync(db, trip, null, now, penalties, books, false, ct);
        }
    }

    /// <summary>
    /// Hires the offer <paramref name="skip"/> places down the priced walk at the card's loyalty,
    /// or says why none can fly the trip.
    /// </summary>
    internal async Task<SubcharterResult> GuaranteeAsync(
        SaveDbContext db, Trip trip, double cardLoyalty, int skip, CancellationToken ct)
    {
        // The clock is read once, so pricing and the hire use the same instant.
        var now = Now;
        var company = await db.Companies.SingleAsync(c => c.Id == trip.CompanyId, ct);
        var (terms, walk) = await FeelOutAsync(db, trip, now, true, ct);
        // A blocker ends the hire before any aircraft is considered.
        if (terms.Blocker is { } blocker)
        {
            return new SubcharterResult(false, blocker);
        }
        // A skip of 0 takes the first priced offer and a skip of 2 takes the third. Skipping past
        // the end yields the default tuple with nulls, which the next check catches.
        var (offer, idle) = walk.Skip(skip).FirstOrDefault();
        if (offer is null || idle is null)
        {
            return new SubcharterResult(false,
                terms.Note ?? "No operator nearby has a free aircraft that fits and can be there in time.");
        }
        // Loyalty is always passed here, so HireCoreAsync does not save and the caller must.
        return await HireCoreAsync(db, company, trip, offer, idle, now, cardLoyalty, ct);
    }

    /// <summary>
    /// Puts the client on the operator's aircraft at the offer's quote: forfeits the trip's
    /// goodwill, sends back an existing booking, writes the planned <see cref="Subcharter"/> row
    /// and the ledger line, and tells the desk. Saves only when no loyalty was passed in.
    /// </summary>
    async Task<SubcharterResult> HireCoreAsync(
        SaveDbContext db, Company company, Trip trip, SubcharterOffer offer,
        IdleAircraft aircraft, DateTime now, double? noticeLoyalty, CancellationToken ct)
    {
        // This stays empty unless a cancelled trip's booking is sent back.
        IReadOnlyList<string> setAside = Array.Empty<string>();

        // Hours are measured before anything changes and clamped at zero. A departure 36 hours
        // away gives 36, and a departure already past gives 0.
        var hoursOut = Math.Max(0, (TripRules.DepartsUtc(trip) - now).TotalHours);
        // Goodwill is forfeited before the cancelled-trip check, so it happens on both paths.
        await ForfeitGoodwillAsync(db, trip.Id, ct);
        if (trip.Status == TripStatus.Cancelled)
        {
            // Only a cancelled trip sends its booking back. An error returns before the
            // sub-charter row or ledger line is added.
            var (error, aside) = await this._trips.SendTripBackAsync(db, trip, now, ct);
            if (error is not null)
            {
                return new SubcharterResult(false, error);
            }
            setAside = aside;
        }
        var sc = new Subcharter
        {
            CompanyId = company.Id,
            TripId = trip.Id,
            ClientId = trip.ClientId,
            OperatorId = aircraft.Operator.Id,
            OperatorName = aircraft.Operator.Name,
            OperatorAircraftId = aircraft.Aircraft.Id,
            Registration = aircraft.Aircraft.Registration,
            TypeName = aircraft.Type.JetCardName,
            Quote = offer.Quote,
            Status = SubcharterStatus.Confirmed,
            ConfirmedUtc = now,
            BookedAircraftId = trip.BookedAircraftId,
            NoticeLoyalty = noticeLoyalty ?? Subcharters.NoticeLoyalty(hoursOut, offer.ClassUp, this._options),
        };
        // The seed comes from the row's own id and must be set before Plan, which takes it as
        // input.
        sc.Seed = $"subcharter:{sc.Id:N}";
        var plan = Subcharters.Plan(trip, aircraft, now, sc.Seed, this._operators, this._options);
        sc.SetsOffUtc = plan.SetsOffUtc;
        sc.LastLandsUtc = plan.LastLandsUtc;
        // A notice time is kept only for plans that fail.
        sc.FailToldUtc = plan.Fails ? plan.FailToldUtc : null;
        // The plan is stored as JSON with the class's serializer options; ListAsync reads it back
        // through PlanOf.
        sc.PlanJson = JsonSerializer.Serialize(plan, Json);
        db.Subcharters.Add(sc);
        // The trip now points at the sub-charter and no longer at its own aircraft, and its crew
        // queues are cleared.
        trip.SubcharterId = sc.Id;
        trip.BookedAircraftId = null;
        await CrewQueues.ClearAsync(db, trip, ct);
        trip.ExpiresUtc = Subcharters.ExpiresUtc(plan, this._options);

        // The charge is the negated quote, so a quote of 42,000 posts as -42,000.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = now,
            Category = LedgerCategory.Subcharter,
            Amount = -offer.Quote,
            TripId = trip.Id,
            Description = $"Sub-charter: {aircraft.Operator.Name}, " +
                Itinerary.Route(trip, "→"),
        });
        // The operator is credited with the same quote the player is charged.
        Credit(db, aircraft.Operator.Id, offer.Quote, sc.LastLandsUtc, now,
            HoursOf(plan, sc.SetsOffUtc));
        var text = $"{aircraft.Operator.Name} flies {trip.ClientName ?? "your client"} " +
            $"{Itinerary.Route(trip, "→")} in {aircraft.Aircraft.Registration}, " +
            $"at {aircraft.Type.Icao} from {aircraft.Aircraft.LocationIcao}; your client is told. " +
            $"Paid {Usd.Text(offer.Quote)}.";
        await TellAsync(db, company.Id, "subcharter.confirmed", sc, text, ct);
        // Saving happens only on the path without loyalty; the guarantee path leaves saving to its
        // caller.
        if (!noticeLoyalty.HasValue)
        {
            await db.SaveChangesAsync(ct);
        }

        this._logger.LogInformation(
            "Sub-charter {Route} to {Operator} ({Registration}) for {Quote:N0} USD, {Fails}",
            Itinerary.Route(trip, "->"), aircraft.Operator.Name, aircraft.Aircraft.Registration,
            offer.Quote, plan.Fails ? "to fail" : "to fly");
        // Each set-aside note is appended to the message after a leading space.
        return new SubcharterResult(true,
            $"{aircraft.Operator.Name} will fly it, at {aircraft.Aircraft.LocationIcao} by " +
                $"{Stamp(aircraft.AtUtc)}. Your client is told; it's on the Booked tab as " +
                $"theirs." +
                string.Concat(setAside.Select(n => " " + n)));
    }

    /// <summary>The words shown once the operator's aircraft has set off.</summary>
    public static string SetOffWords(string operatorName) =>
        operatorName + "'s aircraft has set off: it's theirs to fly now, and the booking stands.";

    /// <summary>
    /// The player's latest fifty sub-charters, open or settled in the last thirty days, newest
    /// first, each with its route, state and what a recall would cost now.
    /// </summary>
    public async Task<IReadOnlyList<SubcharterInfo>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await this._saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var since = now.AddDays(-30);
        // Open rows, where SettledUtc is null, always pass the filter. Settled rows pass only
        // within the last 30 days, and the 50 newest by confirmation time are kept.
        var list = await db.Subcharters.AsNoTracking()
            .Where(s => s.SettledUtc == null || s.SettledUtc >= since)
            .OrderByDescending(s => s.ConfirmedUtc)
            .Take(50)
            .ToListAsync(ct);
        var ids = list.Select(s => s.TripId).ToList();
        // Trips for all listed rows are fetched in a single query and keyed by id.
        var routes = (await db.Trips.AsNoTracking().Where(t => ids.Contains(t.Id)).ToListAsync(ct))
            .ToDictionary(t => t.Id);
        return [.. list.Select(s =>
        {
            var plan = PlanOf(s);
            var trip = routes.GetValueOrDefault(s.TripId);
            // A missing trip gives an empty route and zero hours out.
            var hoursOut = trip is null ? 0d : Math.Max(0d, (TripRules.DepartsUtc(trip) - now).TotalHours);
            var (legs, landsUtc) = Seen(s, plan, now);
            // Recall is offered only while the row is pending and its aircraft has not yet set
            // off, though the fee is computed for every row.
            return new SubcharterInfo(
                s.Id, s.TripId, trip is null ? "" : Itinerary.Route(trip, " → "),
                s.OperatorId, s.OperatorName, s.Registration, s.TypeName, s.Quote, s.Refunded, s.Status,
                StateOf(s, plan, now), s.SetsOffUtc, landsUtc,
                s.Status == SubcharterStatus.Confirmed && now < s.SetsOffUtc,
                Subcharters.RecallFee(s.Quote, hoursOut, this._economy.Penalties), legs);
        })];
    }
}
