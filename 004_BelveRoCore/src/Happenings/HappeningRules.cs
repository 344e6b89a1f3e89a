/*
 * Decides which disruptions a booked charter leg can get and draws them from a generator seeded by
 * the leg id and a salt, so the same leg always rolls the same way. Takes and FitsBeforeDeparture
 * gate and weight the kinds, Pick chooses one, and Post or PostWeather turn it into a
 * TripHappening with minutes, an answer deadline and usually a hold on the leg. Card builds the
 * question with its answer buttons, and Apply, or SetAside when the trip returns to bookings,
 * closes it: shifting the schedule through Shift, settling a no-show or adding a passenger. A
 * promised earlier landing stays unjudged after Apply until Judge compares the leg's completion
 * with the time asked, and Loyalty sums what was judged. The trip, leg and happening passed in are
 * changed in place.
 */
using System.Globalization;
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Happenings;

/// <summary>
/// Things that come up on a booked trip: the client running late, an extra passenger, late
/// catering, a request to land sooner, a reroute or a weather closure. Rolls them, builds the
/// cards that ask about them, and applies the answers.
/// </summary>
public static partial class HappeningRules
{
    /// <summary>
    /// Invariant culture for every time and money string, so "HH:mm" and "N0" output never depends
    /// on the machine's locale.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;

    /// <summary>The happenings that can come up before departure, in roll order.</summary>
    public static readonly HappeningKind[] PreDeparture =
        [HappeningKind.ClientLate, HappeningKind.ExtraPassenger, HappeningKind.CateringLate];

    /// <summary>May this accepted trip be rolled a happening? One open at a time; ferry and freelance trips never.</summary>
    public static bool Takes(Trip trip, IReadOnlyCollection<TripHappening> existing, HappeningOptions o) =>
        o.Enabled && trip.Status == TripStatus.Accepted && !trip.IsFerry && !trip.IsFreelance
        && trip.Pax > 0 && existing.Count < Math.Max(0, o.MaxPerTrip) && existing.All(h => !h.IsOpen);

    /// <summary>One roll per leg: a percentage out of a generator seeded from the leg's own id, so re-seeding can't shuffle it.</summary>
    public static bool Rolls(Guid legId, string salt, double percent) =>
        percent > 0 && Seeded(legId, salt).NextDouble() * 100 < percent;

    /// <summary>A deterministic generator for one leg and one salt.</summary>
    public static Random Seeded(Guid legId, string salt)
    {
        // The hash is allowed to wrap: with many bytes and characters the running product
        // overflows int, and unchecked keeps that from throwing even in a checked build.
        unchecked
        {
            // A 31-multiplier hash over the 16 id bytes, then the salt's characters, so the same
            // leg and salt always give the same seed and the same sequence of draws, while a
            // different salt gives the same leg an independent roll.
            var seed = 17;
            foreach (var b in legId.ToByteArray()) seed = seed * 31 + b;
            foreach (var c in salt) seed = seed * 31 + c;
            // Rolls takes only the first NextDouble from this generator, so a leg's roll for one
            // salt never changes however often it is asked.
            return new Random(seed);
        }
    }

    /// <summary>
    /// Which happenings can come up on this leg before departure, each with its weight. None
    /// once the leg is empty or blocked out. The client can run late only on a non-crew,
    /// non-contract trip, at the first occupied leg before the trip has left or at a later
    /// leg of a quick-stop trip; an extra passenger needs a free seat; late catering needs
    /// catering booked; reroutes come only when offered.
    /// </summary>
    public static IReadOnlyList<(HappeningKind kind, double weight)> FitsBeforeDeparture(
        Trip trip, TripLeg leg, int? seats, bool cateringBooked, HappeningOptions o,
        IReadOnlyCollection<HappeningKind>? reroutes = null, double lateFactor = 1, double changes = 1)
    {
        // Each entry is a kind with its relative weight; Pick turns the list into one choice, and
        // an empty list means nothing can happen on this leg.
        var fits = new List<(HappeningKind, double)>();
        // A leg with no passengers, or one that has already blocked out, gets nothing before
        // departure; in-flight requests go through InFlightWindow instead.
        if (!leg.IsOccupied || leg.BlockOutUtc is not null) return fits;
        // Crew trips never get a late client or late catering, but can still get an extra
        // passenger or a reroute.
        var crew = trip.IsCrewTrip;
        // True only for the lowest-sequence occupied leg; the leg itself is occupied here, so
        // MinBy always finds at least one.
        var departure = trip.Legs.Where(l => l.IsOccupied).MinBy(l => l.Sequence) == leg;
        // Two cases for a late client: the trip's first occupied leg while nothing has blocked out
        // yet, or any later leg of a quick-stop trip, where the client returns from a stop. The
        // option weight is scaled by lateFactor, and a factor of zero rules it out.
        if (!crew && o.ClientLate.Weight > 0 && lateFactor > 0 && !trip.IsContract
            && ((trip.FirstBlockOutUtc is null && departure) || (trip.QuickStops && !departure)))
            fits.Add((HappeningKind.ClientLate, o.ClientLate.Weight * lateFactor));
        // No seat count means no extra passenger. With 5 aboard and 6 seats it fits (6 ≤ 6); with
        // 6 seats and 6 aboard it doesn't.
        if (o.ExtraPassenger.Weight > 0 && seats is { } s && trip.Pax + 1 <= s)
            fits.Add((HappeningKind.ExtraPassenger, o.ExtraPassenger.Weight));
        // Late catering needs catering booked on this leg and a non-crew trip.
        if (!crew && o.CateringLate.Weight > 0 && cateringBooked)
            fits.Add((HappeningKind.CateringLate, o.CateringLate.Weight));
        // Reroutes come only when the caller offers that kind in reroutes; both reroute weights
        // are scaled by the same changes factor.
        if (reroutes is not null && reroutes.Contains(HappeningKind.DestinationChange)
            && o.DestinationChange.Weight > 0)
            fits.Add((HappeningKind.DestinationChange, o.DestinationChange.Weight * changes));
        if (reroutes is not null && reroutes.Contains(HappeningKind.ExtraStop)
            && o.ExtraStop.Weight > 0)
            fits.Add((HappeningKind.ExtraStop, o.ExtraStop.Weight * changes));
        // Order follows the checks above, which is the order Pick walks the weights in.
        return fits;
    }

    /// <summary>A seeded weighted pick. Null when every weight is zero.</summary>
    public static HappeningKind? Pick(IReadOnlyList<(HappeningKind kind, double weight)> fits, Random roll)
    {
        // Zero total covers an empty list too, so the fits[^1] fallback below is never reached on
        // an empty list.
        var total = fits.Sum(f => f.weight);
        if (total <= 0) return null;
        // Lays the weights end to end and finds where a point in [0, total) falls. With weights 2
        // and 1 and a draw of 0.8, the point is 2.4: not below 2, so 0.4 remains, which is below
        // 1, and the second kind is picked.
        var point = roll.NextDouble() * total;
        foreach (var (kind, weight) in fits)
        {
            if (point < weight) return kind;
            point -= weight;
        }
        // Reached only when floating-point subtraction leaves the point at or past the last
        // weight; the last entry then takes it.
        return fits[^1].kind;
    }

    /// <summary>
    /// When an airborne leg may ask to land sooner: a share of its planned block counted from
    /// block-out. Null for crew trips, empty or flown legs, legs not yet out, blocks too short,
    /// or when the happening is switched off.
    /// </summary>
    public static (DateTime fromUtc, DateTime toUtc)? InFlightWindow(Trip trip, TripLeg leg, HappeningOptions o)
    {
        // Crew trips, empty legs and legs already flown never get an in-flight request.
        if (trip.IsCrewTrip || !leg.IsOccupied || leg.Status == LegStatus.Flown) return null;
        // Needs both a real block-out time and a planned block from PlannedBlock.JudgedMinutes;
        // either missing means no window.
        if (leg.BlockOutUtc is not { } outUtc || PlannedBlock.JudgedMinutes(trip, leg) is not { } block) return null;
        // Blocks shorter than MinBlockMinutes are too short to ask for a sooner landing, and a
        // zero weight switches the kind off.
        if (block < o.ArriveSooner.MinBlockMinutes || o.ArriveSooner.Weight <= 0) return null;
        // Both ends are shares of the planned block counted from block-out: a 120-minute block
        // with shares 40 and 70 opens the window 48 minutes after block-out and closes it 84
        // minutes after.
        return (outUtc.AddMinutes(block * o.ArriveSooner.FromSharePercent / 100),
            outUtc.AddMinutes(block * o.ArriveSooner.ToSharePercent / 100));
    }

    /// <summary>
    /// Posts a happening on a leg: its minutes drawn in five-minute steps, its answer deadline,
    /// and a hold on the leg while a late client, late catering or a reroute waits for the answer.
    /// </summary>
    public static TripHappening Post(
        Trip trip, TripLeg leg, HappeningKind kind, DateTime now, HappeningOptions o, Random roll, RerouteOffer? offer = null)
    {
        // Draws the delay for late kinds from a two-element [low, high] range in minutes, using
        // the shared roll so the draw stays deterministic with the caller's seed.
        int Between(int[] range)
        {
            // A range that isn't exactly two values, or has high not above low, returns its first
            // value as a fixed delay (0 when empty).
            if (range is not { Length: 2 } || range[1] <= range[0]) return range.FirstOrDefault();
            // Next(n) gives 0..n-1, so [10, 30] allows 20 / 5 + 1 = 5 steps: 10, 15, 20, 25 or 30.
            // A span that isn't a multiple of five stops below the top: [10, 32] never exceeds 30.
            return range[0] + roll.Next((range[1] - range[0]) / 5 + 1) * 5;  // In steps of five minutes.
        }
        // Only late kinds and in-flight requests carry minutes; extra passengers and reroutes get
        // 0.
        var minutes = kind switch
        {
            HappeningKind.ClientLate => Between(o.ClientLate.Minutes),
            HappeningKind.CateringLate => Between(o.CateringLate.Minutes),
            HappeningKind.ArriveSooner => Math.Max(o.ArriveSooner.MinEarlierMinutes,
                (int)Math.Round((PlannedBlock.JudgedMinutes(trip, leg) ?? 0) * o.ArriveSooner.EarlierPercent / 100 / 5) * 5),
            _ => 0,
        };
        // In-flight requests get their own answer window. Otherwise the answer is due by the ready
        // time at the latest: a 15-minute delay with a 20-minute answer window gives 15. Kinds
        // with no minutes use the full window.
        var answerMinutes = kind == HappeningKind.ArriveSooner ? o.InFlightAnswerMinutes
            : minutes > 0 ? Math.Min(o.AnswerMinutes, minutes) : o.AnswerMinutes;
        // A trip with no company id records Guid.Empty. The answer deadline is at least one minute
        // after posting, even if the configured window is zero or negative.
        var h = new TripHappening
        {
            CompanyId = trip.CompanyId ?? Guid.Empty,
            TripId = trip.Id,
            LegId = leg.Id,
            Kind = kind,
            PostedUtc = now,
            AnswerByUtc = now.AddMinutes(Math.Max(1, answerMinutes)),
            Minutes = minutes,
            ClientName = trip.ClientName,
            FromIcao = leg.FromIcao,
            ToIcao = leg.ToIcao,
        };
        // Late client and late catering hold the leg until the answer is due, so it can't leave
        // while the question is open; extra passengers and sooner-landing requests never hold it.
        var pauses = kind is HappeningKind.ClientLate or HappeningKind.CateringLate;
        if (pauses) leg.HoldUntilUtc = h.AnswerByUtc;
        // A reroute keeps the offered airport, price and legs on the happening itself so Card and
        // Apply can read them back later; without an offer nothing is copied and the leg isn't
        // held.
        if (RerouteRules.IsReroute(kind) && offer is not null)
        {
            h.OfferIcao = offer.Icao;
            h.OfferPrice = offer.Price;
            h.OfferLegsJson = RerouteRules.ToJson(offer.Legs);
            leg.HoldUntilUtc = h.AnswerByUtc;
        }
        // The returned happening isn't stored here; the leg's hold is already set, so the caller
        // must keep both.
        return h;
    }

    /// <summary>The answer taken for each kind when nobody answers in time.</summary>
    public static HappeningChoice Default(HappeningKind kind) => kind switch
    {
        HappeningKind.ClientLate or HappeningKind.CateringLate or HappeningKind.WeatherChoice => HappeningChoice.Wait,
        HappeningKind.ExtraPassenger => HappeningChoice.Accept,
        HappeningKind.DestinationChange or HappeningKind.ExtraStop => HappeningChoice.Decline,
        _ => HappeningChoice.KeepPlan,
    };

    /// <summary>The answer taken when the client doesn't come back: the one set at posting, else the kind's default.</summary>
    public static HappeningChoice Default(TripHappening h) => h.DefaultChoice ?? Default(h.Kind);

    /// <summary>The answers each kind offers.</summary>
    public static IReadOnlyList<HappeningChoice> Choices(HappeningKind kind) => kind switch
    {
        HappeningKind.ClientLate or HappeningKind.CateringLate => [HappeningChoice.Wait, HappeningChoice.Leave],
        HappeningKind.WeatherChoice => [HappeningChoice.Wait, HappeningChoice.Accept],
        HappeningKind.ExtraPassenger or HappeningKind.DestinationChange or HappeningKind.ExtraStop => [HappeningChoice.Accept, HappeningChoice.Decline],
        _ => [HappeningChoice.Promise, HappeningChoice.KeepPlan],
    };

    /// <summary>
    /// Posting time plus the happening's minutes: when the late client or catering is expected, or
    /// when a weather closure reopens. The same sum is the leg's hold under a Wait answer.
    /// </summary>
    public static DateTime ReadyUtc(TripHappening h) => h.PostedUtc.AddMinutes(h.Minutes);

    /// <summary>
    /// A late client coming back to the aircraft from a meeting at a stop of a quick-stop trip under
    /// way: the trip can't leave without them there.
    /// </summary>
    public static bool LateBackAtStop(Trip trip, TripHappening h)
        => h.Kind == HappeningKind.ClientLate && trip.QuickStops && trip.FirstBlockOutUtc is not null;

    /// <summary>
    /// The time the client asks to be on the stand: block-out plus the planned block (see
    /// <see cref="PlannedBlock.JudgedMinutes"/>), less the minutes asked. Null until the leg is out.
    /// </summary>
    public static DateTime? SoonerByUtc(TripHappening h, Trip trip, TripLeg leg) =>
        leg.BlockOutUtc is { } b && PlannedBlock.JudgedMinutes(trip, leg) is { } block
            ? b.AddMinutes(block - h.Minutes) : null;

    /// <summary>What a no-show costs the client: the configured share of the trip's price.</summary>
    public static decimal LeaveCharge(Trip trip, HappeningOptions o) =>
        Math.Round(trip.Price * (decimal)o.ClientLate.LeaveChargePercent / 100, 0);

    /// <summary>
    /// The card that asks the client. <paramref name="registration"/> and <paramref name="seats"/>
    /// describe the aircraft for the extra-passenger line; reroutes and weather have cards of their own.
    /// </summary>
    public static HappeningCard? Card(TripHappening h, Trip trip, TripLeg leg, HappeningOptions o, string? registration = null, int? seats = null,
        string? offerName = null, decimal? carClientPays = null)
    {
        // Reroutes and weather closures have cards of their own, built from their stored offer.
        if (RerouteRules.IsReroute(h.Kind)) return RerouteCard(h, trip, leg, o, offerName);
        if (h.Kind == HappeningKind.WeatherChoice) return WeatherCard(h, trip, leg, o, offerName, carClientPays);
        // A blank client name reads as "The client" in every text this class writes.
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        var ready = ReadyUtc(h).ToString("HH:mm", Us) + "Z";
        // A late client on a quick-stop trip that has already left is back from a meeting at a
        // stop; otherwise the client is on the road to departure. Every kind not listed, in
        // practice the sooner-landing request, takes the last line.
        var (title, said) = h.Kind switch
        {
            HappeningKind.ClientLate when trip.QuickStops && trip.FirstBlockOutUtc is not null =>
                ($"{who}'s meeting runs over", $"{who}'s meeting at {h.FromIcao} runs over: they'll be back at the aircraft {h.Minutes} minutes late, about {ready}."),
            HappeningKind.ClientLate =>
                ($"{who} is running late", $"{who} calls from the road: they'll reach {h.FromIcao} {h.Minutes} minutes late, about {ready}."),
            HappeningKind.ExtraPassenger => ($"{who} brings one more", $"{who} asks to bring one more passenger: {trip.Pax + 1} in all{(seats is { } s ? $", with {s} seats{(registration is null ? "" : " on " + registration)}" : "")}."),
            HappeningKind.CateringLate => ("The catering is late",
                $"The caterer at {h.FromIcao} is running late with {(h.ClientName.Length > 0 ? h.ClientName + "'s" : "the client's")} catering: {h.Minutes} minutes, about {ready}."),
            _ => ($"{who} asks to land sooner",
                $"{who}'s meeting moved up: they ask to be on the stand at {h.ToIcao} {h.Minutes} minutes sooner"
                + (SoonerByUtc(h, trip, leg) is { } by ? ", by " + by.ToString("HH:mm", Us) + "Z." : ".")),
        };
        // Leaving without a late client is dropped from the buttons when LateBackAtStop holds;
        // Apply rejects that same answer, so the card and Apply agree.
        var options = Choices(h.Kind)
            .Where(c => c != HappeningChoice.Leave || !LateBackAtStop(trip, h))
            .Select(c => new HappeningOption(c, Label(h.Kind, c), c switch
            {
                HappeningChoice.Wait when h.Kind is HappeningKind.ClientLate =>
                    $"You leave from {ready}, and the deadline moves {h.Minutes} minutes{LoyaltyTag(o.ClientLate.WaitLoyalty)}.",
                HappeningChoice.Wait =>
                    $"You leave from {ready} with it, and the deadline moves {h.Minutes} minutes.",
                HappeningChoice.Leave when h.Kind is HappeningKind.ClientLate =>
                    $"The trip ends as their no-show: they pay {o.ClientLate.LeaveChargePercent:0.#}% (${LeaveCharge(trip, o).ToString("N0", Us)}), "
                    + $"and nothing more is flown{LoyaltyTag(o.ClientLate.LeaveLoyalty)}. Your reputation doesn't move.",
                HappeningChoice.Leave =>
                    "Nobody pays for it, and a catering request the client made counts as missed when the trip settles.",
                HappeningChoice.Accept =>
                    $"{trip.Pax + 1} passengers: re-plan the OFP's payload if it's filed{LoyaltyTag(o.ExtraPassenger.AcceptLoyalty)}.",
                HappeningChoice.Decline =>
                    "They come another time" + LoyaltyTag(o.ExtraPassenger.DeclineLoyalty) + ".",
                HappeningChoice.Promise =>
                    (SoonerByUtc(h, trip, leg) is { } t ? "On the stand by " + t.ToString("HH:mm", Us) + "Z" : "Landing that much sooner")
                    + LoyaltyTag(o.ArriveSooner.KeptLoyalty) + "; later" + LoyaltyTag(o.ArriveSooner.BrokenLoyalty)
                    + ". The fuel to go faster is yours.",
                _ => "Nothing changes: you land as planned.",
            })).ToList();
        // Uses Default(h), so a default fixed at posting wins over the kind's usual one; the
        // footer repeats that button's label in lower case.
        var def = Default(h);
        return new HappeningCard(h.Id, h.TripId, h.Kind, title, said, options, h.AnswerByUtc, def,
            $"No answer by {h.AnswerByUtc.ToString("HH:mm", Us)}Z: {Label(h.Kind, def).ToLowerInvariant()}.");
    }

    /// <summary>The answer button for each kind and choice.</summary>
    public static string Label(HappeningKind kind, HappeningChoice c) => c switch
    {
        HappeningChoice.Wait when kind is HappeningKind.ClientLate => "Wait for them",
        HappeningChoice.Wait when kind is HappeningKind.WeatherChoice => "Postpone",
        HappeningChoice.Wait => "Wait for it",
        HappeningChoice.Leave when kind is HappeningKind.ClientLate => "Leave without them",
        HappeningChoice.Leave => "Leave without it",
        HappeningChoice.Accept when kind is HappeningKind.DestinationChange => "Fly them there",
        HappeningChoice.Accept when kind is HappeningKind.ExtraStop => "Add the stop",
        HappeningChoice.Accept when kind is HappeningKind.WeatherChoice => "Another airport",
        HappeningChoice.Accept => "Take them",
        HappeningChoice.Decline when RerouteRules.IsReroute(kind) => "Keep to the booking",
        HappeningChoice.Decline => "Say no",
        HappeningChoice.Promise => "Promise it",
        _ => "Keep to the plan",
    };

    /// <summary>
    /// Applies an answer: holds and shifts the leg for a wait, settles a no-show, adds the
    /// passenger, records a promise, or hands reroutes and weather to their own rules.
    /// Returns the settlement when the trip ends here.
    /// </summary>
    public static TripSettlement? Apply(Trip trip, TripLeg leg, TripHappening h, HappeningChoice choice, HappeningResolver by, DateTime now, HappeningOptions o)
    {
        // A happening already closed is left untouched and returns no settlement, so a second
        // answer or a late default does nothing.
        if (!h.IsOpen) return null;
        // Only the kind's own choices pass, with Leave also refused when LateBackAtStop holds;
        // anything else throws before the happening or trip is touched.
        if (!Choices(h.Kind).Contains(choice) || (choice == HappeningChoice.Leave && LateBackAtStop(trip, h)))
            throw new InvalidOperationException($"{choice} isn't an answer to this.");
        // Marked resolved and judged up front; only a promised sooner landing turns Judged back
        // off below.
        h.Choice = choice;
        h.ResolvedBy = by;
        h.ResolvedUtc = now;
        h.Judged = true;
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        // Suffix naming who decided, for the outcome text: nothing for the client's own answer.
        var how = by switch { HappeningResolver.Default => " (no answer in time)", HappeningResolver.Crew => " (the captain's call)", _ => "" };
        TripSettlement? settlement = null;
        switch (h.Kind)
        {
            // Waiting holds the leg until the ready time and moves the deadline and windows by the
            // same minutes. Only a late client earns loyalty; waiting for catering sets it to 0.
            case HappeningKind.ClientLate or HappeningKind.CateringLate when choice == HappeningChoice.Wait:
                leg.HoldUntilUtc = ReadyUtc(h);
                Shift(trip, leg, TimeSpan.FromMinutes(h.Minutes));
                h.Loyalty = h.Kind == HappeningKind.ClientLate ? o.ClientLate.WaitLoyalty : 0;
                h.Outcome = h.Kind == HappeningKind.ClientLate
                    ? $"{who} was {h.Minutes} minutes late at {h.FromIcao}: you waited{how}, and the deadline moved"
                    : $"The catering at {h.FromIcao} was {h.Minutes} minutes late: you waited for it{how}, and the deadline moved";
                break;
            // Leaving a late client releases the hold and ends the trip through TripRules.Settle,
            // with the charge from LeaveCharge; this is the only branch that returns a settlement.
            case HappeningKind.ClientLate when choice == HappeningChoice.Leave:
                leg.HoldUntilUtc = null;
                h.Loyalty = o.ClientLate.LeaveLoyalty;
                var charge = LeaveCharge(trip, o);
                h.Outcome = $"{who} was {h.Minutes} minutes late at {h.FromIcao}: you left without them{how}. They paid {o.ClientLate.LeaveChargePercent:0.#}% as a no-show";
                settlement = TripRules.Settle(trip, new TripSettlement(TripOutcome.Cancelled, charge, 0m,
                    $"{who} was running late, and you left without them: their no-show, {o.ClientLate.LeaveChargePercent:0.#}% of the price charged. Your reputation doesn't move."));
                break;
            // Leaving the catering just releases the hold: nothing is shifted and no charge is
            // made.
            case HappeningKind.CateringLate when choice == HappeningChoice.Leave:
                leg.HoldUntilUtc = null;
                h.Outcome = $"The catering at {h.FromIcao} was late: you left without it{how}, and nobody paid for it";
                break;
            // No seat check here: the free seat was required when the kind was fitted before
            // posting.
            case HappeningKind.ExtraPassenger when choice == HappeningChoice.Accept:
                trip.Pax++;
                h.Loyalty = o.ExtraPassenger.AcceptLoyalty;
                h.Outcome = $"{who} brought one more passenger, and you took them{how}: {trip.Pax} aboard";
                break;
            case HappeningKind.ExtraPassenger when choice == HappeningChoice.Decline:
                h.Loyalty = o.ExtraPassenger.DeclineLoyalty;
                h.Outcome = who + " asked to bring one more passenger, and you said no" + how;
                break;
            // A promise can't be judged until the leg lands, so Judged goes back to false and
            // Judge finishes it, adding the loyalty note then.
            case HappeningKind.ArriveSooner when choice == HappeningChoice.Promise:
                h.Judged = false;
                h.Outcome = $"{who} asked to land {h.Minutes} minutes sooner, and you promised it{how}";
                break;
            // Reroutes and weather set their own loyalty, hold, shift and outcome text in the
            // private methods below.
            case HappeningKind.DestinationChange or HappeningKind.ExtraStop:
                Reroute(trip, leg, h, choice, how, now, o);
                break;
            case HappeningKind.WeatherChoice:
                WeatherApply(trip, leg, h, choice, how, now, o);
                break;
            // The sooner-landing request answered KeepPlan: only the outcome text changes, since
            // no hold was set when it was posted.
            default:
                h.Outcome = $"{who} asked to land {h.Minutes} minutes sooner, and you kept to the plan{how}";
                break;
        }
        // Appends the loyalty note, or just a full stop, to every judged outcome. For a weather
        // alternate this is the loyalty stored at posting, as WeatherApply leaves it untouched.
        if (h.Judged) h.Outcome += LoyaltyNote(h.Loyalty);
        return settlement;
    }

    /// <summary>
    /// Closes an unanswered happening under <see cref="Default(TripHappening)"/> with no
    /// loyalty moved: the trip went back to bookings before the answer came.
    /// </summary>
    public static void SetAside(TripHappening h, DateTime now)
    {
        // Already closed happenings are left as they are.
        if (!h.IsOpen) return;
        // Records the default answer without applying it: this method takes no trip or leg, so no
        // hold, deadline, passenger or price changes here, and loyalty is 0 whatever the default
        // would have earned.
        h.Choice = Default(h);
        h.ResolvedBy = HappeningResolver.Default;
        h.ResolvedUtc = now;
        h.Judged = true;
        h.Loyalty = 0;
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        var asked = h.Kind switch
        {
            HappeningKind.ClientLate => $"{who} called to say they'd be {h.Minutes} minutes late at {h.FromIcao}",
            HappeningKind.ExtraPassenger => who + " asked to bring one more passenger",
            HappeningKind.CateringLate => $"The catering at {h.FromIcao} was running {h.Minutes} minutes late",
            HappeningKind.DestinationChange => $"{who} asked to land at {h.OfferIcao} instead of {h.ToIcao}",
            HappeningKind.ExtraStop => $"{who} asked to stop at {h.OfferIcao} on the way to {h.ToIcao}",
            HappeningKind.WeatherChoice => who + " asked what to do about " + ClosedIcao(h) + "'s closure",
            _ => $"{who} asked to land {h.Minutes} minutes sooner",
        };
        // Outcome is the request as asked plus a note that nothing came of it, for every kind.
        h.Outcome = asked + ". The trip went back to bookings first, and nothing came of it.";
    }

    /// <summary>The note for a message that closes unanswered.</summary>
    public static string SetAsideNote(HappeningKind kind, string title) => kind switch
    {
        HappeningKind.ExtraPassenger => title + ": that message closes unanswered. Nothing comes of it: no passenger added, no loyalty moved.",
        HappeningKind.CateringLate => title + ": that message closes unanswered. Nothing comes of it: no wait, the deadline where it was, the catering still booked.",
        HappeningKind.DestinationChange or HappeningKind.ExtraStop or HappeningKind.WeatherChoice => title + ": that message closes unanswered. Nothing comes of it: the trip keeps its booked route and price, no loyalty moved.",
        _ => title + ": that message closes unanswered. Nothing comes of it: no wait, the deadline where it was, no loyalty moved.",
    };

    /// <summary>
    /// Judges a promised earlier arrival once the leg is done: kept when it reached the stand by
    /// the time asked, broken otherwise. A voided leg is judged without loyalty. First call wins.
    /// </summary>
    public static bool Judge(TripHappening h, Trip trip, TripLeg leg, HappeningOptions o)
    {
        // Only an unjudged promise is judged; other answers were already judged in Apply, and a
        // second call on a promise returns false.
        if (h.Judged || h.Choice != HappeningChoice.Promise) return false;
        // Needs a completed, non-voided leg and a time asked, from block-out and the planned
        // block, to compare against.
        if (leg.Status != LegStatus.Voided && leg.CompletedUtc is { } done && SoonerByUtc(h, trip, leg) is { } due)
        {
            // On time counts as kept: due 14:20 and on the stand at 14:18 keeps it; 14:27 breaks
            // it, 7 minutes late.
            var kept = done <= due;
            h.Loyalty = kept ? o.ArriveSooner.KeptLoyalty : o.ArriveSooner.BrokenLoyalty;
            h.Judged = true;
            // Rounded whole minutes between the time asked and the arrival, used only in the
            // broken text.
            var off = (int)Math.Round(Math.Abs((due - done).TotalMinutes));
            h.Outcome += (kept
                ? "; on the stand at " + done.ToString("HH:mm", Us) + "Z, kept"
                : $"; on the stand {off} minutes after the time asked, broken")
                + LoyaltyNote(h.Loyalty);
            return true;
        }
        // A voided flight closes the promise with no loyalty set here.
        if (leg.Status == LegStatus.Voided)
        {
            h.Judged = true;
            h.Outcome += "; the flight didn't count";
        }
        // False while the leg is still out or unfinished, so the caller can ask again once it
        // completes; true for a voided leg.
        return h.Judged;
    }

    /// <summary>
    /// Applies either answer to a reroute offer: releases the hold, makes up for the time spent
    /// waiting, and sets loyalty and outcome text. The trip's legs and price are not changed by
    /// this method.
    /// </summary>
    private static void Reroute(Trip trip, TripLeg leg, TripHappening h, HappeningChoice choice, string how, DateTime now, HappeningOptions o)
    {
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        leg.HoldUntilUtc = null;
        // Time the leg stood waiting, from posting to the answer, capped at the deadline. A
        // default answer at or after the deadline counts the full answer window.
        var waited = (now < h.AnswerByUtc ? now : h.AnswerByUtc) - h.PostedUtc;
        // Rounded up to whole minutes and never negative, so an answer 7.2 minutes after posting
        // shifts the schedule 8 minutes, whichever answer was given.
        Shift(trip, leg, TimeSpan.FromMinutes(Math.Ceiling(Math.Max(0, waited.TotalMinutes))));
        var accepted = choice == HappeningChoice.Accept;
        var destination = h.Kind == HappeningKind.DestinationChange;
        // Four loyalty settings: one per kind and answer.
        h.Loyalty = destination
            ? (accepted ? o.DestinationChange.AcceptLoyalty : o.DestinationChange.DeclineLoyalty)
            : (accepted ? o.ExtraStop.AcceptLoyalty : o.ExtraStop.DeclineLoyalty);
        var asked = destination
            ? $"{who} asked to land at {h.OfferIcao} instead of {h.ToIcao}"
            : $"{who} asked to stop at {h.OfferIcao} on the way to {h.ToIcao}";
        // The accepted text quotes the offer price, falling back to the booked price when no offer
        // price was stored.
        h.Outcome = accepted
            ? $"{asked}, and you {(destination ? "flew them there" : "added the stop")}{how}: {Money(h.OfferPrice ?? trip.Price)}, booked at {Money(trip.Price)}"
            : asked + "; you kept to the booking" + how;
    }

    /// <summary>
    /// Whole dollars with thousands separators: 12345.6 gives "$12,346". Callers pass the absolute
    /// difference and add their own sign.
    /// </summary>
    private static string Money(decimal v) => "$" + v.ToString("N0", Us);

    /// <summary>
    /// Builds the card for a destination change or extra stop from the legs, airport and price
    /// stored on the happening at posting.
    /// </summary>
    private static HappeningCard RerouteCard(TripHappening h, Trip trip, TripLeg leg, HappeningOptions o, string? offerName)
    {
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        var destination = h.Kind == HappeningKind.DestinationChange;
        // The offered legs come back from the JSON stored by Post; with none, the route line shows
        // only the booked destination.
        var legs = RerouteRules.Legs(h);
        // Shows the airport's name with its code when a name is given, else the code alone.
        var place = offerName is { Length: > 0 } ? offerName + " (" + h.OfferIcao + ")" : h.OfferIcao;
        // Executive trips get business wording (a meeting); others get leisure wording.
        var business = trip.Type == TripType.Executive;
        var ground = o.ExtraStop.GroundMinutes;
        // Lists each offered leg's departure and then the last leg's arrival: legs A→B and B→C
        // read "A → B → C".
        var route = string.Join(" → ", legs.Select(l => l.FromIcao).Append(legs.Count > 0 ? legs[^1].ToIcao : h.ToIcao));
        var distance = legs.Sum(l => l.DistanceNm);
        var hours = legs.Sum(l => l.BlockHours);
        string title, said;
        if (!destination)
        {
            title = who + " asks for a stop on the way";
            said = (business
                    ? $"{who} asks to stop at {place} on the way, for a meeting of about {ground} minutes."
                    : $"{who} asks to stop at {place} on the way, to see friends for about {ground} minutes.")
                + $" The route: {route}, {distance:N0} nm in all, about {hours:0.0} h flying.";
        }
        else
        {
            title = who + " changes the destination";
            said = (business
                    ? $"{who} calls on the way to {h.FromIcao}: the meeting has moved to {place}. They ask to land there instead of {h.ToIcao}."
                    : $"{who} calls on the way to {h.FromIcao}: the party would rather go to {place}. They ask to land there instead of {h.ToIcao}.")
                + $" The route: {route}, {distance:N0} nm, about {hours:0.0} h.";
        }
        // The price difference is signed for display: an offer of 14,000 on a 12,500 booking shows
        // "+$1,500"; a cheaper offer shows the minus sign with the absolute amount.
        var price = h.OfferPrice ?? trip.Price;
        var difference = price - trip.Price;
        // RerouteRules.Added gives the change in time; its rounded size and sign say whether the
        // deadline moves later, sooner or not at all.
        var added = RerouteRules.Added(trip, legs, o);
        var addedMinutes = (int)Math.Round(Math.Abs(added.TotalMinutes));
        var deadline = addedMinutes != 0
            ? $"the deadline moves {addedMinutes} minutes {(added > TimeSpan.Zero ? "later" : "sooner")}"
            : "the deadline stays";
        // Only a dispatched leg mentions the filed OFP, pointing to the first offered leg's
        // arrival, or the offered airport when there are no legs.
        var ofp = leg.Status == LegStatus.Dispatched
            ? $" Your OFP to {h.ToIcao} is undone: plan the leg to {(legs.Count > 0 ? legs[0].ToIcao : h.OfferIcao)} and dispatch it again."
            : "";
        // More than one offered leg is described as two legs; otherwise just the offered airport.
        var accept = $"{(legs.Count > 1 ? "Two legs" : "To " + h.OfferIcao)} for {Money(price)} (booked at {Money(trip.Price)}; {(difference >= 0 ? "+" : "−")}{Money(Math.Abs(difference))}), and {deadline}.{ofp}"
            + LoyaltyTag(destination ? o.DestinationChange.AcceptLoyalty : o.ExtraStop.AcceptLoyalty);
        var decline = (destination ? "They land at " + h.ToIcao + " as booked and make their own way on" : $"They fly {h.FromIcao} → {h.ToIcao} direct, as booked")
            + LoyaltyTag(destination ? o.DestinationChange.DeclineLoyalty : o.ExtraStop.DeclineLoyalty) + ".";
        var options = Choices(h.Kind)
            .Select(c => new HappeningOption(c, Label(h.Kind, c), c == HappeningChoice.Accept ? accept : decline))
            .ToList();
        // Uses the kind's default; Post never sets DefaultChoice on a reroute, so this matches
        // Default(h).
        var def = Default(h.Kind);
        return new HappeningCard(h.Id, h.TripId, h.Kind, title, said, options, h.AnswerByUtc, def,
            $"No answer by {h.AnswerByUtc.ToString("HH:mm", Us)}Z: {Label(h.Kind, def).ToLowerInvariant()}. The leg waits for the answer.");
    }

    /// <summary>The airport the weather closed: the departure when that end is shut, else the arrival.</summary>
    public static string ClosedIcao(TripHappening h) =>
        WeatherChoices.SideOf(h) == ClosedSide.Departure ? h.FromIcao : h.ToIcao;

    /// <summary>
    /// Readable duration for the weather texts: 45 gives "45 min", 120 gives "2 h", 135 gives "2 h
    /// 15 min".
    /// </summary>
    private static string Wait(int minutes) =>
        minutes < 60 ? $"{minutes} min" : $"{minutes / 60} h{(minutes % 60 == 0 ? "" : $" {minutes % 60} min")}";

    /// <summary>Posts a weather closure with its alternate and hold, and holds the leg until the answer.</summary>
    public static TripHappening PostWeather(Trip trip, TripLeg leg, WeatherOffer offer, double alternateLoyalty, DateTime now, HappeningOptions o)
    {
        // The happening's minutes are the closure's wait, so ReadyUtc becomes the reopening time
        // that a postponement holds the leg to.
        var alternate = offer.Alternate;
        // The alternate's loyalty is stored on the happening at posting: the weather card shows
        // it, and Apply keeps it when the alternate is taken. The offer's default is stored too,
        // so Default(h) honours it.
        var h = new TripHappening
        {
            CompanyId = trip.CompanyId ?? Guid.Empty,
            TripId = trip.Id,
            LegId = leg.Id,
            Kind = HappeningKind.WeatherChoice,
            PostedUtc = now,
            AnswerByUtc = now.AddMinutes(Math.Max(1, o.WeatherChoice.AnswerMinutes)),
            Minutes = offer.Hold.WaitMinutes,
            ClientName = trip.ClientName,
            FromIcao = leg.FromIcao,
            ToIcao = leg.ToIcao,
            OfferIcao = alternate.Icao,
            OfferPrice = alternate.Price,
            OfferLegsJson = RerouteRules.ToJson(alternate.Legs),
            DefaultChoice = offer.Default,
            Loyalty = alternateLoyalty,
        };
        // The leg is held until the answer is due; Apply then holds it longer or releases it.
        leg.HoldUntilUtc = h.AnswerByUtc;
        return h;
    }

    /// <summary>
    /// Postponing holds the leg until the closure's end and shifts the schedule by the wait; any
    /// other answer switches to the alternate and shifts only by the time spent answering, as
    /// Reroute does.
    /// </summary>
    private static void WeatherApply(Trip trip, TripLeg leg, TripHappening h, HappeningChoice choice, string how, DateTime now, HappeningOptions o)
    {
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        var closed = ClosedIcao(h);
        if (choice == HappeningChoice.Wait)
        {
            // The hold and the shift use the same minutes, so the leg can't leave before the
            // reopening and the deadline moves to match.
            leg.HoldUntilUtc = ReadyUtc(h);
            Shift(trip, leg, TimeSpan.FromMinutes(h.Minutes));
            h.Loyalty = o.WeatherChoice.PostponeLoyalty;
            h.Outcome = $"{closed} was closed by weather. {who}'s trip was put off {Wait(h.Minutes)}, to leave from {ReadyUtc(h).ToString("HH:mm", Us)}Z{how}. "
                + "Its no-show limit moved with it";
            return;
        }
        leg.HoldUntilUtc = null;
        // Same capped, rounded-up waiting time as Reroute; loyalty is left at the alternate's
        // value stored by PostWeather.
        var waited = (now < h.AnswerByUtc ? now : h.AnswerByUtc) - h.PostedUtc;
        Shift(trip, leg, TimeSpan.FromMinutes(Math.Ceiling(Math.Max(0, waited.TotalMinutes))));
        h.Outcome = $"{closed} was closed by weather. {who}'s trip uses {h.OfferIcao} instead{how}, at {Money(h.OfferPrice ?? trip.Price)} (booked at {Money(trip.Price)})";
    }

    /// <summary>
    /// Builds the weather card: postpone to the reopening time, or use the stored alternate at the
    /// stored price.
    /// </summary>
    private static HappeningCard WeatherCard(TripHappening h, Trip trip, TripLeg leg, HappeningOptions o, string? offerName, decimal? carClientPays)
    {
        var who = h.ClientName.Length > 0 ? h.ClientName : "The client";
        var side = WeatherChoices.SideOf(h);
        var closed = ClosedIcao(h);
        var legs = RerouteRules.Legs(h);
        var place = offerName is { Length: > 0 } ? offerName + " (" + h.OfferIcao + ")" : h.OfferIcao;
        var ready = ReadyUtc(h).ToString("HH:mm", Us) + "Z";
        var title = closed + " is closed by weather";
        // A departure closure says the leg can't leave yet; an arrival closure says the leg would
        // land before the airport reopens.
        var said = (side == ClosedSide.Departure
                ? $"{who} calls: {closed} is closed by weather. The leg can't leave before about {ready}, {Wait(h.Minutes)} from now."
                : $"{who} calls: {closed} is closed by weather. Leaving now, the leg would land before it reopens: not before about {ready}, {Wait(h.Minutes)} from now.")
            + " They'd rather not sit it out: postpone, or use " + place + ", nearby.";
        var price = h.OfferPrice ?? trip.Price;
        var difference = price - trip.Price;
        var added = RerouteRules.Added(trip, legs, o);
        var addedMinutes = (int)Math.Round(Math.Abs(added.TotalMinutes));
        var deadline = addedMinutes != 0
            ? $"the deadline moves {addedMinutes} minutes {(added > TimeSpan.Zero ? "later" : "sooner")}"
            : "the deadline stays";
        // The car line appears only when the caller passes what the client pays for it, and runs
        // toward or away from the closed airport depending on which end is shut.
        var car = carClientPays is { } pays
            ? $" A car {(side == ClosedSide.Departure ? "takes them from " + closed + " to " + h.OfferIcao : "takes them on from " + h.OfferIcao + " to " + closed)}: ${pays.ToString("N0", Us)}, cost plus the markup. The client pays it when the leg lands."
            : " No car is booked (the airport has none).";
        var ofp = leg.Status == LegStatus.Dispatched ? " Your OFP is undone: dispatch the leg again with a new OFP." : "";
        var postpone = $"The leg is held to {ready}. The dates and the booking's no-show limit move {Wait(h.Minutes)} later{LoyaltyTag(o.WeatherChoice.PostponeLoyalty)}.";
        // The alternate replaces the closed end: a closed departure flies alternate → destination,
        // a closed arrival flies origin → alternate.
        var another = $"{(side == ClosedSide.Departure ? h.OfferIcao + " → " + h.ToIcao : h.FromIcao + " → " + h.OfferIcao)} for {Money(price)} (booked at {Money(trip.Price)}; {(difference >= 0 ? "+" : "−")}{Money(Math.Abs(difference))}), and {deadline}.{car}{ofp}"
            + LoyaltyTag(h.Loyalty);
        var options = Choices(h.Kind)
            .Select(c => new HappeningOption(c, Label(h.Kind, c), c == HappeningChoice.Wait ? postpone : another))
            .ToList();
        // Uses Default(h), so the default from the weather offer decides what happens with no
        // answer.
        var def = Default(h);
        return new HappeningCard(h.Id, h.TripId, h.Kind, title, said, options, h.AnswerByUtc, def,
            $"No answer by {h.AnswerByUtc.ToString("HH:mm", Us)}Z: {Label(h.Kind, def).ToLowerInvariant()}. The leg waits for the answer.");
    }

    /// <summary>
    /// Sentence-ending loyalty text with one decimal at most: 1.5 gives " (+1.5 loyalty).", -2
    /// gives " (-2 loyalty).", and 0 just closes the sentence.
    /// </summary>
    private static string LoyaltyNote(double d) =>
        d == 0 ? "." : d > 0 ? $" (+{d:0.#} loyalty)." : $" ({d:0.#} loyalty).";

    /// <summary>
    /// Moves the trip's deadline and the leg's window by <paramref name="by"/>; on a quick-stop
    /// trip also every later occupied leg not yet out, and the matching itinerary legs. A shift
    /// at the first stop moves the trip's departure window too.
    /// </summary>
    public static void Shift(Trip trip, TripLeg leg, TimeSpan by)
    {
        // Zero or negative shifts do nothing, so this never pulls a schedule earlier.
        if (by <= TimeSpan.Zero) return;
        if (trip.DeadlineUtc is { } deadline) trip.DeadlineUtc = deadline + by;
        if (leg.WindowStartUtc is { } start) leg.WindowStartUtc = start + by;
        if (leg.WindowEndUtc is { } end) leg.WindowEndUtc = end + by;
        // A leg with no stop number counts as stop 1.
        var stop = leg.Stop ?? 1;
        if (trip.QuickStops)
        {
            // On quick-stop trips every later stop's occupied legs that haven't blocked out move
            // with it, so those stops keep their spacing; legs already out stay put.
            foreach (var l in trip.Legs.Where(l => l != leg && l.IsOccupied && (l.Stop ?? 1) > stop && l.BlockOutUtc is null))
            {
                if (l.WindowStartUtc is { } s) l.WindowStartUtc = s + by;
                if (l.WindowEndUtc is { } e) l.WindowEndUtc = e + by;
            }
        }
        // Itinerary entries are matched by position, entry i being stop i + 1: the shifted stop
        // always moves, and later ones move only on quick-stop trips. Shifting stop 2 by 15
        // minutes moves entries 2 onward.
        if (Itinerary.IsMultiLeg(trip))
            Itinerary.Set(trip, Itinerary.Of(trip)
                .Select((l, i) => i + 1 == stop || (trip.QuickStops && i + 1 > stop)
                    ? l with { WindowStartUtc = l.WindowStartUtc + by, WindowEndUtc = l.WindowEndUtc + by }
                    : l)
                .ToList());
        // Only a shift at stop 1 moves the trip's departure window; a delay at a later stop leaves
        // it alone.
        if (stop == 1)
        {
            trip.DepartureWindowStartUtc += by;
            trip.DepartureWindowEndUtc += by;
        }
    }

    /// <summary>The loyalty the judged happenings add up to.</summary>
    public static double Loyalty(IEnumerable<TripHappening> happenings) =>
        happenings.Where(h => h.Judged).Sum(h => h.Loyalty);

    /// <summary>
    /// Same figures as LoyaltyNote but without the closing full stop, for use inside card and
    /// option text.
    /// </summary>
    internal static string LoyaltyTag(double d) =>
        d == 0 ? "" : d > 0 ? $" (+{d:0.#} loyalty)" : $" ({d:0.#} loyalty)";
}
