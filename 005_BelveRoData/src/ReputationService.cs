/*
 * Keeps the operator's standing with each client group, a separate freelance pilot standing, and
 * each client's loyalty. StateAsync first runs DriftAsync so that the figures it reports already
 * include idle time, then reads untracked copies to build the report. DriftAsync holds the game
 * lock while it drifts every standing by the time elapsed since the last drift, fades quiet
 * clients' loyalty and saves once. Apply is static and never saves: it changes the entities it is
 * given and adds event and contact rows to the given context. It calls TripComfort and
 * UpgradedLately as helpers.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Standings: State reports them, drift drains them over the time nobody flew,
/// and Apply moves them for a finished trip.
/// </summary>
public sealed class ReputationService : IReputationService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly ReputationOptions _options;
    private readonly TimeProvider _time;
    /// <summary>
    /// Null or disabled turns off the loyalty fade inside DriftAsync.
    /// </summary>
    private readonly LoyaltyFadeOptions? _loyaltyFade;
    private readonly ClientStylesOptions? _styles;

    /// <summary>
    /// When no lock is passed in, the constructor creates its own instance.
    /// </summary>
    private readonly GameLock _game;

    public ReputationService(IDbContextFactory<SaveDbContext> saveFactory, ReputationOptions options, TimeProvider time,
                             GameLock? game = null, LoyaltyFadeOptions? loyaltyFade = null,
                             ClientStylesOptions? styles = null) =>
        (_saveFactory, _options, _time, _loyaltyFade, _styles, _game) = (saveFactory, options, time, loyaltyFade, styles, game ?? new GameLock());

    /// <summary>
    /// Every timestamp written here comes from the injected TimeProvider, in UTC.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    public async Task<ReputationState> StateAsync(CancellationToken ct = default)
    {
        // DriftAsync opens and saves its own context before this method reads anything, so the
        // standings read below are already drifted.
        await DriftAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // SingleAsync throws unless there is exactly one company, whereas DriftAsync simply
        // returns when there is none.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct); // must not evict the scope's tracked copy
        var events = await db.ReputationEvents.AsNoTracking()
            .OrderByDescending(e => e.OccurredUtc).Take(30).ToListAsync(ct);
        // Only clients flown at least once are included, at most 20, in order of highest loyalty.
        var relations = await db.ClientRelations.AsNoTracking().Where(r => r.CompanyId == company.Id && r.TripsFlown > 0)
            .OrderByDescending(r => r.Loyalty).Take(20).ToListAsync(ct);
        var ids = relations.Select(r => r.ClientId).ToList();
        var clients = await db.Clients.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // A relation whose client row is missing is dropped, so the list can be shorter than 20.
        var loyal = relations.Where(r => clients.ContainsKey(r.ClientId)).Select(r => new LoyalClient(clients[r.ClientId], r)).ToList();

        // The method group company.Reputation is the value selector, so every ClientGroup value
        // gets an entry, including groups never flown.
        var bygroup = Enum.GetValues<ClientGroup>().ToDictionary(g => g, company.Reputation);
        return new ReputationState(bygroup, company.PilotReputation, company.AverageReputation,
                                    ReputationRules.LoanRateAdjust(company.AverageReputation, _options), events, loyal);
    }

    // Walks a company forward to now, so skipping a month costs the same as playing it -
    // we never miss a tick because we weren't here.
    public async Task DriftAsync(CancellationToken ct = default)
    {
        // The lock is held until the save at the end, so drift, the timestamp and the fades are
        // written together.
        using var scope = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // No company means nothing to drift, and no timestamp is written.
        var c = await db.Companies.SingleOrDefaultAsync(ct);
        if (c == null) return;
        var now = Now;
        // With no earlier timestamp the gap is zero, so the first call only stamps the time. A gap
        // of 10 days is passed whole to Drift for each group and for the pilot standing. A
        // negative gap is skipped, but the stamp is still reset to now.
        var gap = c.ReputationDriftedUtc is { } last ? now - last : TimeSpan.Zero;
        if (gap > TimeSpan.Zero)
        {
            foreach (var g in Enum.GetValues<ClientGroup>())
                c.SetReputation(g, ReputationRules.Drift(c.Reputation(g), gap, _options));
            c.PilotReputation = ReputationRules.Drift(c.PilotReputation, gap, _options);
        }
        // The stamp is written even when nothing drifted, so the next gap is measured from this
        // call.
        c.ReputationDriftedUtc = now;

        // Quiet clients drift away from liking you. Only those above the floor whose last
        // trip is past the grace period, and at most once a day.
        var fade = _loyaltyFade;
        if (fade?.Enabled == true)
        {
            // For example, with GraceDays 30, only relations whose last trip was more than 30 days
            // ago qualify. The dayAgo edge limits each relation to one fade per 24 hours.
            var graceEdge = now.AddDays(-fade.GraceDays);
            var dayAgo = now.AddDays(-1);
            // The relations are loaded as tracked entities so that the changes LoyaltyFade.Apply
            // makes are saved below.
            var due = await db.ClientRelations
                .Where(r => r.CompanyId == c.Id && r.Loyalty > fade.Floor
                    && r.LastTripUtc != null && r.LastTripUtc < graceEdge
                    && (r.LoyaltyFadedUtc == null || r.LoyaltyFadedUtc < dayAgo))
                .ToListAsync(ct);
            // Each client takes the quiet according to their own temperament.
            var relax = _styles;
            // Clients are read only when styles are enabled and at least one relation is due.
            // Otherwise the empty dictionary gives every fade a factor of 1.
            var byClient = relax is { Enabled: true } && due.Count > 0
                ? await db.Clients.AsNoTracking().Where(x => due.Select(r => r.ClientId).Contains(x.Id))
                           .ToDictionaryAsync(x => x.Id, ct)
                : [];
            foreach (var r in due)
                LoyaltyFade.Apply(r, now, fade, byClient.TryGetValue(r.ClientId, out var cl)
                    ? ClientStyles.Effect(cl, "Trust", "Fade", _styles, 1, now) : 1);
        }
        // A single save writes the drifted standings, the new stamp and every fade.
        await db.SaveChangesAsync(ct);
    }

    // Everything a finished trip does to standings and to the client's loyalty, with the
    // event line that explains it. Returns the card words when the trip first makes the
    // client loyal.
    public static string? Apply(SaveDbContext db, Company company, Trip trip, TripOutcome outcome, decimal penalty, FlightLog? lastFlight,
                                ClientRelation? relation, ReputationOptions o, DateTime now,
                                AircraftType? flownType = null, CrewMember? copilot = null, CrewOptions? crew = null,
                                IReadOnlyList<FlightLog>? flights = null, MotiveTemplates? templates = null,
                                RequestEffects? requests = null, ContractStanding? contract = null,
                                DateTime? clientLookingUntilUtc = null, OperatorOptions? operatorBooks = null, ComfortWeights? weights = null,
                                double timingFactor = 1, LateSoftening? late = null, Func<double, double>? loyaltyScale = null,
                                Client? client = null, ClientStylesOptions? styles = null)
    {
        // A delivery past the deadline with no reason on file counts as late.
        var lateWithoutReason = outcome == TripOutcome.Delivered && TripRules.LateWithoutReason(trip);
        // The outcome itself is rewritten, so the reputation delta and the loyalty lookup by
        // outcome name below both treat the trip as late.
        if (lateWithoutReason) outcome = TripOutcome.DeliveredLate;
        // The log keeps its own wording for a delivery that was reclassified as late.
        var verdict = lateWithoutReason ? "Delivered after the deadline" : outcome.ToString();
        // A waiver applies only when the trip carries the weather flag and the outcome is
        // diverted, late or stranded by weather. An on-time delivery is never waived.
        var waived = trip.WeatherDiversionWaived && outcome is TripOutcome.Diverted or TripOutcome.DeliveredLate or TripOutcome.Stranded;

        // Waived gives 0. Otherwise a contract's own reputation figure wins, and a contract
        // without one falls back to the ordinary trip delta.
        var delta = waived ? 0 : contract?.Reputation ?? ReputationRules.TripDelta(outcome, penalty, lastFlight, o);

        // Telling them ahead takes a share off what being late costs. Zero for contracts,
        // for anything but a late delivery, and when nothing was said.
        var softened = !waived && contract == null && outcome == TripOutcome.DeliveredLate && late is { SharePercent: > 0 }
            ? late.SharePercent : 0;
        // How patient this client is about your notice.
        if (softened > 0 && client != null)
            softened = Math.Min(100, softened * ClientStyles.Effect(client, "Patience", "Remedy", styles, 1, now));
        // The amount taken off is worked from the configured DeliveredLate outcome delta, not from
        // the delta built so far.
        if (softened > 0)
            delta += LateNotices.TakeOff(o.OutcomeDelta.GetValueOrDefault("DeliveredLate"), softened);

        var route = Itinerary.Route(trip);
        // Text is added only when both touchdown speed and landing time exist. Math.Abs makes a
        // descent of -640 read as "640 fpm".
        var descent = lastFlight?.TouchdownVerticalSpeedFpm is { } fpm && lastFlight?.LandingUtc is not null
            ? $", landed at {Math.Abs(fpm):N0} fpm" : "";

        // The service factor stays 1 unless both a copilot and crew options are supplied.
        var service = copilot != null && crew != null ? CrewRules.ComfortFactor(copilot.Service, crew) : 1;
        // A trip without passengers gets no comfort rating, so its reward and its loyalty boost
        // are both zero.
        var ctx = trip.Pax > 0
            ? TripComfort(trip, lastFlight, flights, o.Comfort, flownType, service, copilot?.Name, weights)
            : null;
        var comfort = ctx?.Rating;
        // raised is kept apart from reward and later feeds loyalty instead of standing.
        var (reward, raised) = comfort is null ? ((double)0, (double)0) : PassengerComfort.Reward(comfort, o.Comfort);
        delta += reward;
        // The number of legs is shown only when the average covers more than one leg.
        if (comfort is not null)
            descent += $", passengers found it {comfort.Words} ({comfort.Shown:0.0} of 5{(ctx.Value.Legs > 1 ? $" over {ctx.Value.Legs} legs" : "")})";

        // What the legs did, rated per flight and combined once for the whole trip.
        IReadOnlyList<FlightLog> flown = flights ?? (lastFlight is { } solo ? [solo] : []);
        // OfType drops flights for which Rate gives no rating. When none remain, flight quality
        // adds nothing.
        var ratings = flown.Select(f => FlightQuality.Rate(f, flownType, o.FlightQuality)).OfType<FlightQualityRating>().ToList();
        if (ratings.Count > 0)
        {
            // All legs are combined into a single rating, so the delta and the reason are applied
            // once per trip.
            var quality = FlightQuality.Combine(ratings);
            delta += quality.Delta;
            var said = FlightQuality.Reason(quality);
            if (!string.IsNullOrEmpty(said)) descent += ", " + said;
        }

        delta += requests?.Reputation ?? 0;

        double after;
        ReputationEvent e;
        // Freelance trips move only the pilot standing, and their event row carries no client
        // group.
        if (trip.IsFreelance)
        {
            company.PilotReputation = ReputationRules.Move(company.PilotReputation, delta, o.GainBands);
            e = db.ReputationEvents.Add(new ReputationEvent
            {
                CompanyId = company.Id, OccurredUtc = now, Delta = Math.Round(delta, 2), After = company.PilotReputation,
                TripId = trip.Id, Reason = $"Freelance {route} for {trip.OperatorName}: {verdict}{descent}",
            }).Entity;
        }
        else
        {
            // The standing moves through the gain bands, and the value after the move is what the
            // event records.
            after = ReputationRules.Move(company.Reputation(trip.ClientGroup), delta, o.GainBands);
            company.SetReputation(trip.ClientGroup, after);

            e = db.ReputationEvents.Add(new ReputationEvent
            {
                CompanyId = company.Id, Group = trip.ClientGroup, OccurredUtc = now, Delta = Math.Round(delta, 2), After = after,
                TripId = trip.Id, Reason = $"{route} for {trip.ClientName}: {verdict}{(waived ? " (weather, waived)" : "")}{(softened > 0 ? $", told ahead: {softened:0}% of the late's cost taken off" : "")}{descent}",
            }).Entity;
        }

        // A client relation always shows on the event, even when nothing moves.
        if (relation is not null)
        {
            // These values record the relation as unchanged, which is what remains on the event
            // when the trip was waived.
            e.LoyaltyDelta = 0;
            e.LoyaltyAfter = relation.Loyalty;
        }

        // The card words to hand back when this trip first makes the client loyal.
        string? carried = null;
        var manner = "";
        var notice = "";

        if (relation is not null && !waived)
        {
            // The earlier state is captured before any change, so the card logic below can tell
            // whether this trip crossed the loyalty threshold.
            var wasLoyal = relation.Loyalty >= o.LoyalAt;
            // A contract's loyalty figure overrides the table, and an outcome missing from the
            // table gives 0.
            var loyaltyChange = contract?.Loyalty ?? o.LoyaltyDelta.GetValueOrDefault(outcome.ToString());
            // Timing scales what an on-time or late delivery earns.
            if (contract?.Loyalty is null && timingFactor != 1 && (outcome == TripOutcome.Delivered || outcome == TripOutcome.DeliveredLate))
            {
                // For example, a factor of 2 reads "double" and 1.5 reads "1.5 times".
                loyaltyChange *= timingFactor;
                e.Reason += $", timing counted {(timingFactor == 2 ? "double" : timingFactor.ToString("0.#") + " times")} after a missed date";
            }
            // Telling ahead softens the loyalty cost by the same share.
            if (softened > 0)
                loyaltyChange += LateNotices.TakeOff(loyaltyChange, softened);

            // The client's temperament scales what they feel; a style they have shown
            // you is named on the event line.
            var said = new List<string>();
            // Only styles the client has already shown by this trip count are named on the line,
            // but unnamed styles still scale the values.
            var learned = client == null ? [] : ClientStyles.Learned(client, relation.TripsFlown, styles).Select(x => x.Style).ToHashSet();
            // Realised multiplies a value by the client's style effect and returns zero or
            // client-less values unchanged. It names a learned style once, and only when the
            // effect is not 1.
            double Realised(double value, string style, string effect)
            {
                if (client == null || value == 0) return value;
                var adjusted = ClientStyles.Effect(client, style, effect, styles, 1, now);
                if (adjusted != 1 && learned.Contains(style))
                {
                    var words = ClientStyle.Words(style, ClientStyles.Step(client, style, styles));
                    if (words is not null && !said.Contains(words)) said.Add(words);
                }
                return value * adjusted;
            }

            // Patience scales only a loyalty loss on a late delivery without a contract.
            if (contract == null && outcome == TripOutcome.DeliveredLate && loyaltyChange < 0)
                loyaltyChange = Realised(loyaltyChange, "Patience", "Late");
            raised = Realised(raised, "Value", "Comfort");

            // Flying them in something better than they booked earns extra loyalty,
            // capped, and not again too soon.
            var upgrade = UpgradeLoyalty.Of(trip, outcome, flownType?.Class, comfort?.Shown,
                trip.ClientId is { } held && UpgradedLately(db, company.Id, held, now, o.Upgrade.EveryDays), o.Upgrade);
            // A Max of 0 or less means no cap. With Max 5, an upgrade worth 8 after style scaling
            // becomes 5.
            upgrade = Math.Min(Realised(upgrade, "Value", "Upgrade"), o.Upgrade.Max > 0 ? o.Upgrade.Max : double.MaxValue);
            if (upgrade > 0)
            {
                // The contact row is what makes UpgradedLately hold back a repeat, even before it
                // is saved.
                if (trip.ClientId is { } upgraded)
                {
                    e.Reason = UpgradeLoyalty.WithUpgrade(e.Reason, $", upgraded to the {flownType!.DisplayName}: +{upgrade:0.#} loyalty", 200);
                    db.ClientContacts.Add(new ClientContact
                    {
                        CompanyId = company.Id, ClientId = upgraded, TripId = trip.Id, Kind = "upgrade",
                        ToName = TextFit.Cut(trip.ClientName, 128), SentUtc = now, Loyalty = upgrade, Result = "earned", JudgedUtc = now,
                        CreatedUtc = now, UpdatedUtc = now,
                    });
                }
            }

            // The late-notice loyalty is added only without a contract.
            var core = loyaltyChange + raised + upgrade + (requests?.Loyalty ?? 0)
                     + (contract == null ? late?.Loyalty ?? 0 : 0);

            // Longer trips add a little on top of what the outcome and comfort earned;
            // never for a contract.
            var length = contract == null ? LengthLoyalty.Extra(loyaltyChange + raised, trip.EstimatedBlockHours, o.Length) : 0;
            // The length extra is computed from the outcome and comfort share before requests and
            // upgrade are added, and it is then added on top of the full sum.
            if (length > 0)
            {
                notice = LengthLoyalty.Words(trip.EstimatedBlockHours, length);
                loyaltyChange = core + length;
            }
            else loyaltyChange = core;

            // Trust scales only a net gain. Losses pass through unchanged here.
            if (loyaltyChange > 0)
                loyaltyChange = Realised(loyaltyChange, "Trust", "Gain");

            // Style words are joined and lower-cased into a note that is appended at the end of
            // the reason.
            if (said.Count > 0) manner = " (" + string.Join(", ", said).ToLowerInvariant() + ")";

            // Operator books trading adjusts what the trip earns against the client's next looking.
            if (operatorBooks is { Enabled: true, Trade: true })
                loyaltyChange = OperatorBooks.LoyaltyFactor(loyaltyChange, clientLookingUntilUtc, now, operatorBooks);
            // The caller's scale is applied last, after every other adjustment.
            if (loyaltyScale != null) loyaltyChange = loyaltyScale(loyaltyChange);

            relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyaltyChange, o.GainBands);
            // The recorded delta is the amount loyalty actually moved after Move, which can differ
            // from loyaltyChange. LoyaltyAfter still holds the value set before the trip.
            e.LoyaltyDelta = Math.Round(relation.Loyalty - (e.LoyaltyAfter ?? 0), 2);
            e.LoyaltyAfter = relation.Loyalty;

            // Repeated bad trips at low loyalty put the client to sleep.
            relation.BadTripsInARow = loyaltyChange < 0 ? relation.BadTripsInARow + 1 : 0;
            // A client goes dormant only on a loss, at or below the threshold, after a streak of
            // at least max(1, setting) losses, so a setting of 0 still needs one bad trip.
            if (loyaltyChange < 0 && relation.Loyalty <= o.DormantAtLoyalty
                && relation.BadTripsInARow >= Math.Max(1, o.DormantAfterBadTrips))
                relation.IsDormant = true;
            // A dormant client never receives a card, however high their loyalty.
            if (relation.Loyalty >= o.LoyalAt && !relation.IsDormant)
            {
                // This branch also fills in a missing card date for a client who was already
                // loyal, but in that case no words are handed back.
                if (!wasLoyal || relation.CardCollectedUtc is null)
                {
                    // An existing collection date is kept, and only a missing one takes the
                    // current time.
                    var when = relation.CardCollectedUtc ?? now;
                    relation.CardCollectedUtc ??= when;
                    // The words that ride with the card, chosen once.
                    relation.CardWords ??= LoyalWords.Say(templates, relation.ClientId, trip.ClientGroup);
                    // Handed back only on the trip that makes them loyal.
                    if (!wasLoyal)
                        carried = relation.CardWords;
                }
            }
        }

        // The notes go at the end; the reason is cut to fit, keeping the upgrade line whole.
        var suffix = notice + manner;
        // When the combined notes reach 100 characters, the style note is kept if it fits,
        // otherwise the length note. If that note is also too long, the check below adds nothing.
        if (suffix.Length >= 100)
            suffix = manner.Length < 100 ? manner : notice;
        if (suffix.Length > 0 && suffix.Length < 100)
        {
            var at = e.Reason.IndexOf(", upgraded to ", StringComparison.Ordinal);
            var upgradeLine = at >= 0 ? e.Reason.Substring(at) : "";
            var head = at >= 0 ? e.Reason.Substring(0, at) : e.Reason;
            // The head is cut to leave room for the upgrade line and the notes. For example, a
            // 30-character suffix and a 50-character upgrade line leave 120 characters for the
            // head.
            e.Reason = TextFit.Cut(head, Math.Max(0, 200 - suffix.Length - upgradeLine.Length)) + upgradeLine + suffix;
        }
        // Every reason ends at 200 characters at most, including reasons with no notes.
        e.Reason = TextFit.Cut(e.Reason, 200);
        return carried;
    }

    internal static bool UpgradedLately(SaveDbContext db, Guid companyId, Guid? clientId, DateTime now, int days)
    {
        // Without a client, or with a period of 0 days or less, no upgrade counts as recent.
        if (clientId is not { } client || days <= 0) return false;
        var since = now.AddDays(-days);
        // Added but not yet saved counts the same.
        if (db.ClientContacts.Local.Any(c => c.CompanyId == companyId && c.ClientId == client && c.Kind == "upgrade" && c.SentUtc >= since)) return true;
        // Saved rows are checked with a database query over the same window.
        return db.ClientContacts.Any(c => c.CompanyId == companyId && c.ClientId == client && c.Kind == "upgrade" && c.SentUtc >= since);
    }

    /// <summary>
    /// How a charter's passengers found it: the average over the flights flown on the
    /// trip's legs. Null when nothing of theirs was flown; falls back to the single
    /// flight when no leg's flight was handed in.
    /// </summary>
    internal static (ComfortRating? Rating, int Legs)? TripComfort(Trip trip, FlightLog? lastFlight, IReadOnlyList<FlightLog>? flights, ComfortOptions o, AircraftType? type, double service, string? copilot, ComfortWeights? weights = null)
    {
        // Only legs that record a flight count, and only flights in the supplied list whose id
        // matches one of those legs are rated.
        var occupied = trip.Legs.Where(l => l.FlightLogId is not null).Select(l => l.FlightLogId!.Value).ToHashSet();
        var made = (flights ?? []).Where(f => occupied.Contains(f.Id)).Select(f => PassengerComfort.Rate(f, o, trip, type, service, copilot, weights))
            .OfType<ComfortRating>().ToList();
        // A null average gives a null result. Legs counts only finite ratings, so three rated
        // flights with one non-finite rating report 2 legs.
        if (made.Count > 0) { var average = PassengerComfort.Average(made); return average is null ? null : (average, made.Count(l => double.IsFinite(l.Rating))); }
        // The single last flight is used only when no supplied flight matched a leg, and it counts
        // as one leg.
        var solo = lastFlight is not null ? PassengerComfort.Rate(lastFlight, o, trip, type, service, copilot, weights) : null;
        return solo is null ? null : (solo, 1);
    }
}
