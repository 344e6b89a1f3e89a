/*
 * Handles a charter trip's client side: late-stop notices, judging them after landing, client
 * timing and referral trust, rescue history, and luggage fit checks. CrewNoticeAsync builds a
 * "late" ClientContact and only adds it to the context. JudgeLandedNoticesAsync later loads the
 * trip's unjudged notices and JudgeNotice sets each one's Result, Loyalty and Line once.
 * EarlyNoticeKept and LateUntold read those notices to decide whether lateness went untold. The
 * referral pair works in order: ReferrerAsync finds the active referrer relation, then
 * MoveReferrerAsync shifts its loyalty. All luggage members return null unless LuggageOn and _boardTime
 * are both set.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // Tells the booked client, through the crew's dispatch, that a stop is forecast to land late: the airport,
    // the time to expect it and the client's reply are noted. Returns the line for the log.
    private async Task<string?> CrewNoticeAsync(SaveDbContext db, Trip trip,
                                                StopForecast late, CancellationToken ct)
    {
        var o = LateOptions;
        var now = Now;
        // Uses the loaded navigation first, else looks the client up by id; with no ClientId the
        // client stays null.
        var client = trip.Client ?? (trip.ClientId is { } cid ? await db.Clients.FindAsync([cid], ct) : null);
        var (tell, assistant) = await TellAsync(db, client, trip.ClientName, ct);
        // Only the rapport delta is kept; it feeds SharePercent below. CompanyId must be set, or
        // the Value read throws.
        var (_, delta) = await RapportAsync(db, client, tell, assistant, trip.CompanyId!.Value, ct);
        // The lead is taken from now to the stop's due time; it is stored as LeadMinutes and
        // decides whether the notice counts as early.
        var lead = LateNotices.Lead(now, late.DueUtc);
        var at = LateNotices.DefaultTime(late, o);
        var notice = new ClientContact
        {
            CompanyId = trip.CompanyId!.Value,
            ClientId = trip.ClientId!.Value,
            TripId = trip.Id,
            Stop = late.Stop,
            LegId = LegForStop(trip, late.Stop)?.Id,
            Kind = "late",
            ToName = tell,
            ToAssistant = assistant,
            Channel = "crew",
            SentUtc = now,
            AnnouncedUtc = at,
            DeadlineUtc = late.DueUtc,
            ForecastMinutes = late.MinutesLate,
            LeadMinutes = lead,
            SharePercent = LateNotices.Share(lead, null, false, delta, o),
            AirportIcao = late.ToIcao,
            CreatedUtc = now,
            UpdatedUtc = now
        };
        // The reply is set after the object exists because it takes the notice's own Id.
        notice.Reply = LateNotices.Reply(notice.Id, tell, Impatient(client),
                                         LateNotices.IsEarly(lead, o), at);
        // The reply is recorded at the same instant the notice is sent.
        notice.ReplyUtc = now;
        // Only added to the context; saving is left to the caller, and until then the notice is
        // visible through Local.
        db.ClientContacts.Add(notice);

        // The time is formatted as 24-hour UTC, so an expected time of 14:05 reads "by 14:05Z".
        return $"Your crew's dispatch told {tell} that {trip.ClientName} lands at {late.ToIcao} " +
               $"by {at.ToString("HH:mm", Inv)}Z, {late.MinutesLate} min late. {notice.Reply}";
    }

    // True when a notice given early was kept and no stop landed late without a kept notice.
    private static bool EarlyNoticeKept(SaveDbContext db, Trip trip, LateNoticeOptions o)
    {
        // Local sees only tracked notices, including ones added but not yet saved; notices never
        // loaded into this context are not counted.
        var calls = db.ClientContacts.Local.Where(c => c.TripId == trip.Id && c.Kind == "late").ToList();
        return calls.Any(c => c.Result == "kept" && LateNotices.IsEarly(c.LeadMinutes, o))
               && !LateUntold(trip, calls);
    }

    // Judges each of the trip's open late notices once the trip is forecast or completed.
    private async Task JudgeLandedNoticesAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Notices stay open until the trip is forecast or completed.
        if (!LateForecast.Forecasts(trip) && trip.Status != TripStatus.Completed) return;
        // Only notices with no Result are loaded, so a judged notice is never judged again.
        var notices = await db.ClientContacts
            .Where(c => c.TripId == trip.Id && c.Kind == "late" && c.Result == null).ToListAsync(ct);
        foreach (var notice in notices) JudgeNotice(notice, trip, LateOptions, Now);
    }

    /// <summary>
    /// Judges one notice against the last arrived leg for its stop. With no such leg it either sets
    /// the notice aside for good or leaves it open for a later pass.
    /// </summary>
    private void JudgeNotice(ClientContact notice, Trip trip, LateNoticeOptions o, DateTime now)
    {
        if (notice.Result is not null) return;
        // A leg counts only if it landed where the booked itinerary says the stop goes. Stops are
        // 1-based and a null stop means 1, so stop 2 checks the itinerary's element 1. A stop past
        // the itinerary's end matches nothing. If a stop was flown more than once, the highest
        // Sequence wins.
        var booked = Itinerary.Of(trip);
        var leg = trip.Legs
            .Where(l => l.IsOccupied && l.Status == LegStatus.Flown
                        && l.Stop == notice.Stop && l.CompletedUtc is not null
                        && booked.ElementAtOrDefault(Math.Max(1, notice.Stop) - 1)?.ToIcao == l.ArrivalIcao)
            .OrderByDescending(l => l.Sequence).FirstOrDefault();
        if (leg is null)
        {
            // This relies on the enum order: every status from Completed through Cancelled, or a
            // settled trip, means the stop will never be flown.
            if (trip.Status is >= TripStatus.Completed and <= TripStatus.Cancelled
                || trip.SettledUtc is not null)
            {
                notice.Result = "set-aside";     // the stop never came: nothing was owed
                notice.JudgedUtc = now;
            }
            return;
        }
        // A weather delay or a waived diversion is passed to Judge as an excuse for landing late.
        var excused = trip.WeatherDelayUntilUtc is not null || trip.WeatherDiversionWaived;
        var (result, shift) = LateNotices.Judge(notice, leg.CompletedUtc!.Value, o,
                                                Itinerary.ArriveByUtc(trip, Math.Max(1, notice.Stop)), excused);
        // A set-aside result always carries zero loyalty; otherwise the judged shift is added to
        // the notice's own move, so a shift of 2 with MoveLoyalty 1 gives 3.
        notice.Loyalty = result == "set-aside" ? 0 : shift + notice.MoveLoyalty;
        notice.Result = result;
        notice.JudgedUtc = now;
        notice.UpdatedUtc = now;
        // The line is built last, from the final result.
        notice.Line = LateNotices.Line(notice, result, o);
    }

    /// <summary>
    /// True when an occupied leg landed after its stop's arrive-by time with no kept late notice
    /// for that stop, and no weather excuse applies.
    /// </summary>
    private static bool LateUntold(Trip trip, IEnumerable<ClientContact> notices)
    {
        // Kept stops are keyed like JudgeNotice keys them, with a null stop counted as stop 1.
        var kept = notices.Where(n => n.Kind == "late" && n.Result == "kept")
                          .Select(n => Math.Max(1, n.Stop)).ToHashSet();
        return trip.WeatherDelayUntilUtc is null && !trip.WeatherDiversionWaived
            && trip.Legs.Any(l => l.IsOccupied && l.Status == LegStatus.Flown
                                  && l.Stop is { } n && l.CompletedUtc is { } at
                                  && at > Itinerary.ArriveByUtc(trip, n) && !kept.Contains(n));
    }

    // The client's timing factor at this company, from their last settled flight there.
    private async Task<double> TimingFactorAsync(SaveDbContext db, Client client,
                                                 Guid companyId, CancellationToken ct)
    {
        var lives = _lifeRules;
        // A factor of 1 leaves the client's timing unchanged whenever _lifeRules is missing or its life
        // events are off.
        if (lives is null || !lives.LifeEventsOn) return 1;
        var clientId = client.Id;
        // A client who missed a stretched deadline here gets the missed factor; one still holding
        // the stretch here is not measured.
        if (ClientStates.Handles("Stretched", _charter.Clients.Styles.States))
        {
            // The missed factor is floored at 1, so a configured 0.8 becomes 1 and a 1.5 stays
            // 1.5.
            if (ClientStates.MissedBy(client, companyId, _charter.Clients.Styles.States, Now))
                return Math.Max(1d, lives.LifeEvents.MissedTimingFactor);
            // A null States list is read as empty.
            if ((client.Profile.States ?? []).Any(s => s.Key == "Stretched" && s.CompanyId == companyId))
                return 1;
        }
        // The cast to a nullable DateTime makes MaxAsync return null, rather than throw, for a
        // client with no settled flight here; that null goes on to TimingFactor.
        var last = await db.ClientHistories.AsNoTracking()
            .Where(h => h.ClientId == clientId && h.CompanyId == companyId
                        && h.Kind == ClientHistoryKind.Move)
            .MaxAsync(h => (DateTime?)h.AtUtc, ct);
        return ClientLifeEvents.TimingFactor(last, Now, lives.LifeEvents);
    }

    // The client's referrer at this company, for passing trust onward: only while lifelong trust is on,
    // only for a referral made for this company, and only while the referrer's relation is active.
    private async Task<ClientRelation?> ReferrerAsync(SaveDbContext db, Client client,
                                                      ClientRelation? relation, Guid companyId,
                                                      CancellationToken ct)
    {
        var life = _clientLife;
        if (life is null || !ClientLife.TrustOn(life) || client is null
            || client.ReferredById is not { } referrer || client.ReferredForCompanyId != companyId
            || relation is null || referrer == client.Id) return null;
        // The referrer needs a non-dormant relation at this same company; one that doesn't exist
        // also ends the lookup.
        var held = await ClientRelations.RelationOrNullAsync(db, referrer, companyId, ct);
        if (held is null || held.IsDormant) return null;

        // On the referred client's first flight, their loyalty starts no lower than the trust the
        // referral carries.
        if (relation.TripsFlown == 0 && relation.LastTripUtc is null)
            relation.Loyalty = Math.Max(relation.Loyalty,
                                        ClientLife.StartLoyalty(held.Loyalty, life.Referrals.Trust));
        // The returned relation is the referrer's. The referred client's relation passed in may
        // already have had its loyalty raised in place.
        return held;
    }

    // Moves the referrer's loyalty by their share of the referred client's rating move, on the gain bands,
    // and tells the company.
    private async Task MoveReferrerAsync(SaveDbContext db, ClientRelation referrer,
                                         Client referred, double referredDelta,
                                         Guid companyId, CancellationToken ct)
    {
        // Nothing moves unless both _clientLife and _reputation are set.
        if (_clientLife is null || _reputation is null) return;
        var move = ClientLife.ReferrerMove(referredDelta, _clientLife.Referrals.Trust);
        // A zero move skips both the loyalty change and the company line.
        if (move == 0) return;
        referrer.Loyalty = ReputationRules.Move(referrer.Loyalty, move,
                                                _reputation.GainBands);

        // A referrer whose name is not found reads as "Your client".
        var referrerName = await db.Clients.AsNoTracking()
            .Where(c => c.Id == referrer.ClientId).Select(c => c.Name).FirstOrDefaultAsync(ct) ?? "Your client";
        // When _news is null no line is posted, but the loyalty change still stands.
        _news?.Add(companyId, ClientLife.ReferrerLine(referrerName, referred.Name, move), Now);
    }

    // Notes a rescue on the client's file, from the trip's origin, while life events are on.
    private void RecordRescue(SaveDbContext db, Trip trip, Guid companyId)
    {
        // A rescue is noted only for a trip with a client while _lifeRules has life events on. Data holds
        // the trip id as JSON under "trip", and the entry is added but not saved here.
        if (_lifeRules is not null && _lifeRules.LifeEventsOn && trip.ClientId is { } clientId)
            db.ClientHistories.Add(new ClientHistory
            {
                ClientId = clientId,
                CompanyId = companyId,
                Kind = ClientHistoryKind.Rescue,
                AtUtc = Now,
                Line = ClientLifeEvents.RescueLine(trip.OriginIcao),
                Data = System.Text.Json.JsonSerializer.Serialize(new { trip = trip.Id })
            });
    }

    // Null when luggage is off or the board has no luggage source.
    private LuggageOptions? LuggageOn => _luggageRules is { Enabled: true } o && _boardTime?.LuggageOn is not null
        ? o : null;

    // The trip's client, loaded untracked when the trip doesn't carry it.
    private static async Task<Client?> ClientOfAsync(SaveDbContext db, Trip trip, CancellationToken ct)
        => trip.Client ?? (trip.ClientId is { } id
            ? await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct)
            : null);

    // Those the dispatch counts aboard besides the booked party.
    private static int PilotsOn(Trip trip, TripLeg leg, AircraftType type)
        => SimBriefDispatchLink.Passengers(trip, leg, type, 0) - (leg.IsOccupied ? trip.Pax : 0);

    // What keeps the party's luggage from ever fitting the type, or null.
    private async Task<string?> NeverFitsAsync(SaveDbContext db, Trip trip, AircraftType type,
                                               CancellationToken ct)
        => LuggageOn is null || _boardTime is null || trip.Pax <= 0
            ? null
            : Luggage.NeverFitsBlocker(
                  await _boardTime.LuggageAsync(trip, type, await ClientOfAsync(db, trip, ct),
                                         Math.Max(1, type.MinCrew ?? 1), ct), type);

    // The luggage verdict for a booked trip on a given jet, with the client taken from those already loaded.
    private async Task<LuggageVerdict?> BookingLuggageAsync(Trip booking, Aircraft? jet,
                                                            IReadOnlyDictionary<Guid, Client> clients,
                                                            CancellationToken ct)
    {
        // Freelance bookings and jets with no known type get no verdict.
        if (LuggageOn is null || _boardTime is null || jet?.Type is not { } type || booking.IsFreelance) return null;
        // The client comes from the preloaded dictionary, with no database call; an id missing
        // from it gives a null client.
        var client = booking.ClientId is { } id ? clients.GetValueOrDefault(id) : null;
        // The crew count is at least 1: MinCrew null or 0 gives 1, and 2 stays 2.
        return await _boardTime.LuggageAsync(booking, type, client, Math.Max(1, type.MinCrew ?? 1), ct);
    }

    // The Bags readiness check for a leg: whether the party's bags ride with the plan's fuel; what
    // doesn't goes on ahead by courier.
    private async Task<ReadinessCheck?> BagsCheckAsync(SaveDbContext db, Trip trip, TripLeg leg,
                                                       AircraftType type, double? rampFuelLb,
                                                       CancellationToken ct)
    {
        // Only occupied legs of booked, non-freelance trips are checked.
        if (LuggageOn is not { } o || _boardTime is null || !leg.IsOccupied || trip.IsFreelance) return null;
        var party = await _boardTime.LuggagePartyAsync(trip, type, await ClientOfAsync(db, trip, ct), ct);
        if (party is null) return null;
        // Explicit ramp fuel wins; otherwise the leg's planned ramp fuel is used only once the leg
        // is Ready, else no fuel figure is passed.
        var plan = rampFuelLb ?? (leg.Status == LegStatus.Dispatched ? leg.OfpPlannedRampFuelLb : null);
        // An unknown distance is treated as 0 nm.
        var nm = await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct) ?? 0;
        // PilotsOn is the dispatch headcount minus the booked party on an occupied leg.
        var v = _boardTime.LegVerdict(party, type, PilotsOn(trip, leg, type), nm, plan,
                               leg.FromIcao + " → " + leg.ToIcao, o);
        // The verdict line gets a capital first letter and a closing period, so "fits with room"
        // becomes "Fits with room.".
        var line = char.ToUpperInvariant(v.Line[0]) + v.Line[1..] + ".";
        // This relies on the enum order: any fit at or better than Comfortable passes, and
        // anything worse fails with the courier note.
        return v.Fit <= LuggageFit.Fits
            ? new ReadinessCheck("Bags", line, true)
            : new ReadinessCheck("Bags", line + " What the aircraft can't lift with the plan's fuel " +
                                 "goes on ahead by courier, at your cost.", false);
    }

    // The leg's payload party, for an occupied leg of a booked trip while luggage is on.
    private async Task<LuggageParty?> LegPartyAsync(SaveDbContext db, Trip trip, TripLeg leg,
                                                    AircraftType type, CancellationToken ct,
                                                    int extraPax = 0)
        => LuggageOn is null || _boardTime is null || !leg.IsOccupied || trip.IsFreelance ? null
            : await _boardTime.LuggagePartyAsync(trip, type, await ClientOfAsync(db, trip, ct), ct, extraPax);

    /// <summary>
    /// Works out which of the party's bags stay behind on this leg for the given pilots and takeoff
    /// fuel, or null when luggage is off or the leg has no party.
    /// </summary>
    private async Task<LuggageShortfall?> BagsLeftAsync(SaveDbContext db, Trip trip, TripLeg leg,
                                                        AircraftType type, int pilots,
                                                        double? takeoffFuelLb, CancellationToken ct,
                                                        int extraPax = 0)
    {
        // LegPartyAsync applies the occupied and non-freelance gates and passes extraPax on to the
        // party.
        if (LuggageOn is not { } o || _boardTime is null || await LegPartyAsync(db, trip, leg, type, ct, extraPax)
                                     is not { } party) return null;
        var nm = await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct) ?? 0;
        // At least one pilot is always counted.
        var (v, called) = _boardTime.LegCheck(party, type, Math.Max(1, pilots), nm, takeoffFuelLb,
                                       leg.FromIcao + " → " + leg.ToIcao, o);
        // The shortfall is built from the party, the leg verdict and the called result together.
        return Luggage.Shortfall(party, v, called, o);
    }

    /// <remarks>The plan's takeoff fuel when it's on hand, otherwise its ramp fuel when that is positive.</remarks>
    private static double? OfpTakeoffFuelLb(OfpSummary ofp)
        => ofp.Details?.PlannedTakeoffFuelLb ?? (ofp.PlannedRampFuelLb > 0 ? ofp.PlannedRampFuelLb : null);
}
