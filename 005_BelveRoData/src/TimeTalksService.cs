/*
 * Quotes a proposed time for a trip and settles clients' asks to move booked trips, each call
 * working through its own short-lived SaveDbContext from the context factory. QuoteAsync reads the
 * trip and the company untracked and checks the proposal. It prices a planned trip on its jet,
 * then hands the trip, the client and the options to TimeTalks for the quote and its zones.
 * AskAsync draws and stores one client ask per trip. The player's DecideClientMoveAsync and the
 * daily ReconcileAsync both enter the game lock and then go through AnswerClientMoveAsync, which
 * moves or keeps the trip and saves once near the end. Optional services left null skip their
 * billing, room holds or news steps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Talks times, inside the game (<see cref="TimeTalks"/>): quoting a proposal, and holding the agreed time to
/// the trip.</summary>
public sealed partial class TimeTalksService : ITimeTalksService
{
    private const int MostAPass = 200;
    private readonly TripService _trips;
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly TimeTalkOptions _options;
    private readonly EconomyOptions _economy;
    private readonly CharterOptions _charters;
    private readonly TimeProvider _time;
    private readonly ILogger<TimeTalksService> _logger;
    /// <summary>
    /// Null when no pricing service was given; QuoteAsync then leaves a planned trip's price as it
    /// stands.
    /// </summary>
    private readonly AircraftPricingService? _pricing;
    /// <summary>
    /// Its Enabled flag, together with a planner and a positive amount, gates billing of change
    /// amounts in AnswerAsync.
    /// </summary>
    private readonly ClientMoneyOptions _clientMoney;
    private readonly ClientLivesOptions _lives;
    /// <summary>
    /// Null turns off billing of change amounts and decline payments.
    /// </summary>
    private readonly PlannerService? _planner;
    /// <summary>
    /// Null turns off dropping, re-holding and cancelling event room for moved or cancelled trips.
    /// </summary>
    private readonly EventSlotService? _slots;
    /// <summary>
    /// Null turns off every company news line; the answers themselves still apply.
    /// </summary>
    private readonly CompanyNewsLog? _news;
    /// <summary>
    /// When Enabled, answers are scored through ReputationService; with it off, an accepted move
    /// adds AcceptLoyalty points straight to the company instead.
    /// </summary>
    private readonly ReputationOptions _reputation;
    /// <summary>
    /// One lock shared by player answers and the daily tick, so the two never change the same trip
    /// at once.
    /// </summary>
    private readonly GameLock _game;

    private ClientMoveOptions Moves => _options.ClientMoves;
    /// <summary>
    /// Current UTC time read through the injected TimeProvider, which lets the clock be replaced.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;
    private TimeTalkOptions O => _options;
    private PenaltyOptions Penalties => _economy.Penalties;
    /// <summary>
    /// Longest wait between legs, passed to TimingTalk when a move for a fee is worked out.
    /// </summary>
    private double MaxWaitHours => _charters.Itineraries.MaxWaitHours;

    /// <summary>
    /// Only the first seven arguments are required; the rest default to null and turn their steps
    /// off. A missing GameLock becomes a new one owned by this instance, which then orders only
    /// this instance's own callers.
    /// </summary>
    public TimeTalksService(

        TripService trips, IDbContextFactory<SaveDbContext> saves, TimeTalkOptions options,
        EconomyOptions economy, CharterOptions charters, TimeProvider time, ILogger<TimeTalksService> logger,
        AircraftPricingService? aircraftPricing = null,
        ClientMoneyOptions? clientMoney = null, ClientLivesOptions? clientLives = null,
        PlannerService? planner = null, GameLock? game = null,
        EventSlotService? slots = null, CompanyNewsLog? news = null,
        ReputationOptions? reputation = null)
    {
        _trips = trips;
        _saves = saves;
        _options = options;
        _economy = economy;
        _charters = charters;
        _time = time;
        _logger = logger;
        _pricing = aircraftPricing;
        _clientMoney = clientMoney!;
        _lives = clientLives!;
        _planner = planner;
        _slots = slots;
        _news = news;
        _reputation = reputation!;
        // A player's edit of the trip's sheet and this game's own of the same trip's duties wait for each other
        // (GameLock).
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Never throws for a vanished trip or a bad proposal: those come back as refusal quotes.
    /// Otherwise it returns the talked quote with zones worked from the same proposal.
    /// </summary>
    public async Task<TimeQuote> QuoteAsync(Guid tripId, TimeProposal proposal, CancellationToken ct = default)
    {
        // Read once, so every step of the quote judges against the same instant.
        var now = Now;
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Untracked and never saved here, so any change made to this copy for the quote stays in
        // memory only.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // The first company row is taken as the player's company.
        var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(ct);
        if (trip is null || company is null) return Refusal(tripId, "This job is no longer on the board.");

        // Trip state is checked before the proposal's scope; the first problem found becomes the
        // refusal text.
        var problem = Problem(trip, company.Id, now) ?? ScopeProblem(proposal);
				if (problem is not null) return Refusal(tripId, problem);

				// Booked picks the path: a booked trip is re-dated with its agreement history and
				// first rows, a planned one is priced and may get booking bounds.
				var booked = trip.Status == TripStatus.Booked;
				// Pricing applies to planned trips only; a booked trip is re-dated, never re-priced. Without a proposed
				// aircraft, a planned trip is priced on the company's active aircraft.
				// The charter's own pricing needs the jet's card name, which lives on the type rather than the aircraft.
				var proposed = proposal.AircraftId is { } pinned
					? await db.Aircraft.AsNoTracking().Include(a => a.Type)
						.FirstOrDefaultAsync(a => a.Id == pinned, ct)
					: booked ? null : await FleetQueries.ActiveAircraftAsync(db, ct);
        // Priced only when the trip is planned, a pricing service exists, the jet and its type
        // loaded, and AircraftPricing says the type applies; the factor is looked up by the type's
        // card name.
        if (!booked && _pricing is not null && proposed?.Type is { } ofJet && AircraftPricing.AppliesTo(trip, ofJet))
        {
            var factor = await _pricing.FactorAsync(ofJet.JetCardName, ct);
            CharterPricing.ForAircraft(trip, factor);
        }
        var client = await ForTripAsync(company.Id, trip, db, ct, now);
        // For a booked trip, its earlier time agreements go through Since, whose result also feeds
        // the rebook credit; a planned trip starts with none.
        var since = booked
            ? Since(await db.TimeAgreements.AsNoTracking().Where(a => a.TripId == trip.Id).ToListAsync(ct))
            : [];

        // Only booked trips get first rows; null is passed for a planned trip.
        var firstRows = booked ? await FirstBookedRowsAsync(db, trip.Id, since, now, ct) : null;
        // The bounds depend on whether this proposal books a trip that is not yet booked.
        var bounds = Bounds(now, proposal.Book && !booked);
        // The talk works on the trip as priced above, not the stored one.
        var talk = TimeTalks.Apply(
            trip, Asks(proposal), client, _options, _economy.Penalties, _charters.Itineraries.MaxWaitHours, now, booked,
            bounds, firstRows);
        // Span and the zones read a fresh copy of the trip, not the one priced and talked above.
        var trip2 = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // The trip can vanish between the two reads; that is refused with the same words as the
        // first miss.
        if (trip2 is null) return Refusal(tripId, "This job is no longer on the board.");
        var (earliestUtc, latestUtc) = Span(trip2, now);
        // Zones get the same asks, client, options, bounds and first rows as the talk, so only the
        // trip copy and its span differ.
        var zones = TimeTalks.ZonesAsProposed(
            trip2, Asks(proposal), client, _options, _economy.Penalties, _charters.Itineraries.MaxWaitHours, now, booked,
            earliestUtc, latestUtc, bounds, firstRows);
        // A rebook credit is worked only for booked trips; the zones are set on the finished view
        // with a with-expression.
        return View(trip, talk, client, booked, proposal.AsFavour,
            booked ? RebookCredit(trip, talk, since) : null) with { Zones = zones };
    }

    /// <summary>
    /// The talk as the sheet shows it: each stop's answer, the credit in per cent and dollars (a
    /// rebooking's terms when given, else the talk's own on the trip's price), the word the client
    /// gives and what locks it.
    /// </summary>
    private TimeQuote View(Trip trip, TalkQuote talk, TalkClient client, bool concedes, bool asFavour, RebookTerms? credit)
    {
        var locked = TimeTalks.Locked(trip, client);
        var percent = credit?.Percent ?? talk.CreditPercent;
        return new TimeQuote(trip.Id, talk.Yes, talk.Reason,
            [.. talk.Answers.Select(a => new TimeLegAnswer(a.Stop, a.StartUtc, a.Yes, a.BeyondLeeway.TotalHours,
                a.CreditPercent, a.FavourLoyalty, a.Reason, a.CounterUtc))],
            percent, credit?.Usd ?? TimeTalks.CreditUsd(trip.Price, percent), trip.Price,
            asFavour ? talk.FavourLoyalty : null,
            TimeTalks.GiveWord(TimeTalks.GiveHours(trip, client, _options, concedes), locked, _options), locked, talk.Moves);
    }

    /// <summary>One client ask for a move, as the Charter board shows it.</summary>
    private ClientMoveView View(TimeAgreement ask, Trip trip) => new(
        ask.Id, ask.TripId, trip.ClientName, trip.ClientId, Itinerary.Route(trip, " → "),
        ask.FromUtc, ask.ToUtc, ask.CreatedUtc.AddHours(_options.ClientMoves.AnswerHours),
        ClientMoves.ChangeFeePercent((ask.FromUtc - ask.CreatedUtc).TotalHours, _options.ClientMoves),
        ask.Amount, _options.ClientMoves.AcceptLoyalty, _options.ClientMoves.DeclineLoyalty,
        null);

    /// <summary>Answers a waiting ask, as the player chose. Game-locked.</summary>
    public async Task<ClientMoveAnswer> DecideClientMoveAsync(Guid askId, string answer, CancellationToken ct = default)
    {
        // Checked before the lock, so a wrong word never waits on it.
        if (answer is not ("accept" or "fee" or "decline"))
            return new(false, "Accept it, accept it with the change fee, or decline it.");
        // Held until the answer is saved and logged; AnswerClientMoveAsync expects its caller to hold it.
        using var _ = await _game.EnterAsync(ct);
        return await AnswerClientMoveAsync(askId, answer, byDefault: false, Now, ct);
    }

    /// <summary>After a move: drops the trip's event slots where it no longer lands, holds room again for the booked
    /// jet's class, rolls the client's plans again while a plans cancellation is pending and not yet due, and returns
    /// what the holds report.</summary>
    private async Task<IReadOnlyList<string>> RehomeAsync(SaveDbContext db, Trip trip, Guid companyId, DateTime now, CancellationToken ct)
    {
        // Each part lands at its destination on the day of its window start plus block hours; a
        // part starting 22:00 with 3 block hours lands the next day.
        var lands = Itinerary.Of(trip).Select(p => (Icao: p.ToIcao,
            Day: EventSlots.Day(p.WindowStartUtc.AddHours(p.BlockHours)))).ToHashSet();
        var stale = await db.EventSlots.Where(s => s.TripId == trip.Id).ToListAsync(ct);
        // Slots are dropped only where the trip no longer lands; matching ones stay, and removal
        // takes effect on the caller's save.
        db.EventSlots.RemoveRange(stale.Where(s => !lands.Contains((s.AirportIcao, s.Day))));

        var jetId = trip.BookedAircraftId;
        // The booked jet's class is read from its type.
        var klass = jetId is null ? null : await db.Aircraft.AsNoTracking()
            .Where(a => a.Id == jetId).Select(a => (AircraftClass?)a.Type.Class).FirstOrDefaultAsync(ct);
        // Holds are taken again for that class and the full airports returned; with no event slot
        // service the list is empty.
        var full = _slots is null ? [] : await _slots.HoldAsync(db, trip, companyId, ct, klass);
        // A null ClientCancelsAtUtc makes the comparison false, so a plans cancel with no time set
        // counts as not yet due and the plans are rolled.
        if (trip.ClientCancelDue == "plans" && !(trip.ClientCancelsAtUtc <= now))
            await _trips.RollPlansAsync(db, trip, ct);
        return full;
    }

    /// <summary>Draws one trip's next client move ask and records it, when it may have one: the trip fits a move and
    /// has no client ask yet, the draw is due, the trip need not go elsewhere, the move is not blocked, and
    /// <see cref="NotTheirsAloneAsync"/> finds nothing in the way. Returns the news line, or null when nothing was
    /// asked.</summary>
    private async Task<string?> AskAsync(Guid tripId, DateTime now, CancellationToken ct)
    {
        var options = _options.ClientMoves;
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null || !ClientMoves.Fits(trip))
            return null;
        // At most one client ask per trip, answered or not.
        if (await db.TimeAgreements.AnyAsync(a => a.TripId == tripId && a.Kind == "client", ct)) return null;
        // The draw is anchored on the acceptance time, or the posting time when not accepted, and
        // keeps the bookings' minimum lead.
        var ask = ClientMoves.Draw(trip, trip.AcceptedUtc ?? trip.PostedUtc, _options.ClientMoves, _charters.Bookings.MinLeadHours);
        // A draw whose ask time is still ahead waits for a later run, when the same draw is made
        // again.
        if (ask is null || ask.AskUtc > now) return null;
        // No ask when the trip must go elsewhere or its first stop cannot move to ToUtc within the
        // turn minutes.
        if (await TripService.MustGoAsync(db, trip, _lives, ct) || TripRules.MoveBlocker(
            trip, 1, ask.ToUtc, now, _options.TurnMinutes) is not null) return null;
        if (await NotTheirsAloneAsync(db, trip, ask.FromUtc, ask.ToUtc, now, ct) is not null)
            return null;
        // The credit is priced on the lead from now to FromUtc; since CreatedUtc is also now, this
        // matches the lead AnswerAsync works from creation.
        var credit = TimeTalks.CreditUsd(trip.Price, ClientMoves.ChangeFeePercent((ask.FromUtc - now).TotalHours, options));
        // Stored as asked at stop 1 with the credit as Amount; AnswerAsync and RunClientMovesAsync
        // read these fields back.
        db.TimeAgreements.Add(new TimeAgreement
        {
            CompanyId = trip.CompanyId!.Value, TripId = trip.Id, ClientId = trip.ClientId, Stop = 1,
            FromUtc = ask.FromUtc, ToUtc = ask.ToUtc, Kind = "client", Concession = "asked", Amount = credit,
            CreatedUtc = now, UpdatedUtc = now,
        });
        // Saved before the clash check, so the ask stands whatever the check finds.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("{Client} asks to move {Route} {Shift} to {To:yyyy-MM-dd HH:mm}Z", trip.ClientName, Itinerary.Route(trip, "->"), ClientMoves.Words(ask.Shift), ask.ToUtc);
        // The ask stands either way; a clash with the company's own flying is named with it.
        var blocker = await ClashIfTakenAsync(db, trip, ask.ToUtc, now, ct);
        return $"{trip.ClientName} asks to move {Itinerary.Route(trip, " → ")} {ClientMoves.Words(ask.Shift)}, to {Day(ask.ToUtc)}: answer on the Charter board's Booked tab " +
            $"by {Day(now.AddHours(options.AnswerHours))}, or it's taken." + (blocker is null ? "" : $" {blocker}");
    }

    /// <summary>Why the trip's jet is not free at the asked time, or null: another booking on the same aircraft, or a
    /// planned positioning flight.</summary>
    private async Task<string?> NotTheirsAloneAsync(SaveDbContext db, Trip trip, DateTime fromUtc, DateTime toUtc,
        DateTime now, CancellationToken ct)
    {
        // Precondition: the trip has a booked aircraft; reading Value on a null one throws.
        var jetId = trip.BookedAircraftId!.Value;
        var planned = await db.Trips.AsNoTracking().Where(t => t.Id != trip.Id && t.Status == TripStatus.Booked
            && t.BookedAircraftId == jetId).ToListAsync(ct);
        // Picks another booking on the same jet that clashes with the trip as it stands but not
        // with a copy accepted at fromUtc with the same legs.
        var other = planned.FirstOrDefault(o => TripTimings.Clash(trip, o, now, Penalties)
            && !TripTimings.Clash(new Trip { OriginIcao = trip.OriginIcao, DestinationIcao = trip.DestinationIcao, AcceptedUtc = fromUtc, Legs = trip.Legs }, o, now, Penalties));
        if (other is not null)
            return $" Taken, it would clash with your booking {Itinerary.Route(other)} on {Day(TripRules.DepartsUtc(other))}.";
        // A plan counts when it starts before the trip, moved to toUtc, would end, and its block
        // ends after fromUtc.
        var later = Itinerary.EndsUtc(trip) + (toUtc - fromUtc);
        var working = (await db.PositioningPlans.AsNoTracking()
            .Where(p => p.AircraftId == jetId && p.Status == "planned").ToListAsync(ct))
            .FirstOrDefault(p => p.PlannedUtc < later && p.PlannedUtc.AddHours(p.BlockHours) > fromUtc);
        return working is null ? null
            : $" Taken, it would run into the positioning {working.FromIcao} → {working.ToIcao} on {Day(working.PlannedUtc)}.";
    }

    /// <summary>What already holds the booked jet at the asked time, or null: another booking on the same aircraft
    /// that the moved trip would clash with and the trip as it stands does not, or a planned positioning flight inside
    /// the moved trip's span.</summary>
    private async Task<string?> ClashIfTakenAsync(SaveDbContext db, Trip trip, DateTime toUtc, DateTime now, CancellationToken ct)
    {
        // A fresh untracked copy is moved, so the tracked trip keeps its times.
        var moved = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstAsync(t => t.Id == trip.Id, ct);
        // Stop 1 moves to toUtc; an earliest departure, when set, follows it.
        TripRules.MoveSlot(moved, 1, toUtc, Penalties);
        if (moved.EarliestDepartureUtc is not null) moved.EarliestDepartureUtc = toUtc;
        if (moved.BookedAircraftId is not { } aircraftId) return null;
        // Finds clashes the moved copy has with another booking on the jet that the trip as it
        // stands does not.
        var other = (await db.Trips.AsNoTracking()
            .Where(t => t.Id != trip.Id && t.Status == TripStatus.Booked && t.BookedAircraftId == aircraftId)
            .ToListAsync(ct))
            .FirstOrDefault(o => TripTimings.Clash(moved, o, now, Penalties) && !TripTimings.Clash(trip, o, now, Penalties));
        if (other is not null)
            return $"Taken, it would clash with your booking {Itinerary.Route(other, " → ")} on {Day(TripRules.DepartsUtc(other))}.";
        // A plan overlaps when it starts before the moved trip ends and its block ends after the
        // moved trip departs.
        var start = TripRules.DepartsUtc(moved);
        var end = Itinerary.EndsUtc(moved);
        var positioning = (await db.PositioningPlans.AsNoTracking()
            .Where(p => p.AircraftId == aircraftId && p.Status == "planned").ToListAsync(ct))
            .FirstOrDefault(p => p.PlannedUtc < end && p.PlannedUtc.AddHours(p.BlockHours) > start);
        return positioning is null ? null
            : $"Taken, it would run into the positioning {positioning.FromIcao} → {positioning.ToIcao} on {Day(positioning.PlannedUtc)}.";
    }

    /// <summary>
    /// Weekday, day, short month and 24-hour time in invariant culture, marked Z for UTC.
    /// </summary>
    private static string Day(DateTime utc) => utc.ToString("ddd d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "Z";
}
