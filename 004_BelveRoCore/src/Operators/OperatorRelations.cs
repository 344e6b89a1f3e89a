/*
 * Keeps one operator's regard for the company as a score between -100 and 100 with its own fade
 * clock, and maps it to partner, neutral or rival standing. An event's amount comes from
 * PointsFor, is trimmed by Capped against the 30-day total that CountedInWindow finds for its
 * group, and then goes to Apply. Apply fades the stored score to now, adds the amount, holds it
 * down on a poach and settles the standing through Tier; FadeTo settles a fade with nothing added.
 * The remaining members map standings and trip outcomes to quote percents, pass-on turns, event
 * kinds and display text.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>
/// One counted change to a relation: the settled state, the amount counted,
/// whether the standing changed, and whether the move poached from a partner.
/// </summary>
public sealed record RelationChange(
    RelationState State,
    double Counted,
    bool Changed,
    bool Poached);

/// <summary>
/// How an operator counts you, and what that counts as, pure (p.164). The
/// relation is a number that fades toward zero over time; the book turns it
/// into one of three standings with hysteresis, and each standing reshapes
/// what the operator does for the company.
/// </summary>
public static class OperatorRelations
{
    /// <summary>The largest relation (p.166).</summary>
    public const double Max = 100;

    /// <summary>The lowest relation, the mirror image (p.166).</summary>
    public const double Min = -100;

    /// <summary>How far back the month-caps count (p.164).</summary>
    public static readonly TimeSpan CapWindow = TimeSpan.FromDays(30);

    /// <summary>
    /// The fade between events: the score halves every half-life since its own
    /// clock (p.164); with no half-life it does not fade.
    /// </summary>
    public static double Fade(double score, DateTime scoreUtc, DateTime now, RelationOptions o)
    {
        // Elapsed days never go negative, so a score clock later than now leaves the score unfaded
        // instead of growing it. With a 30-day half-life, a score of 80 dated 60 days back fades
        // to 80 × 0.25 = 20, and negative scores shrink toward zero the same way.
        var days = Math.Max(0, (now - scoreUtc).TotalDays);
        return o.HalfLifeDays <= 0 ? score : score * Math.Pow(0.5, days / o.HalfLifeDays);
    }

    /// <summary>
    /// The standing the score implies, kept while it sits inside the band the
    /// pairing already holds, so a one-event dent in a partnership does not
    /// end it (pp.164 - 165).
    /// </summary>
    public static RelationStanding Tier(double score, RelationStanding current, RelationOptions o)
    {
        // The kept thresholds are tested before the entry thresholds, and only for the standing
        // already held, which is where the hysteresis comes from. With, say, PartnerAt 60 and
        // PartnerKeptTo 40, a partner at 45 stays a partner, while a neutral at 45 stays neutral.
        if (current == RelationStanding.Partner && score >= o.PartnerKeptTo) return RelationStanding.Partner;
        if (current == RelationStanding.Rival && score <= o.RivalKeptTo) return RelationStanding.Rival;
        // Entry thresholds apply to anyone the two lines above did not hold, so a rival whose
        // score jumps straight past PartnerAt becomes a partner in one step.
        if (score >= o.PartnerAt) return RelationStanding.Partner;
        if (score <= o.RivalAt) return RelationStanding.Rival;
        return RelationStanding.Neutral;
    }

    /// <summary>
    /// The points a kind counts from the book; a late overflow trip told ahead
    /// counts only its told share.
    /// </summary>
    public static double PointsFor(string kind, RelationOptions o, bool toldAhead = false)
    {
        // A kind missing from the points table counts zero. Only overflow.late is reduced when
        // told ahead; every other kind ignores toldAhead.
        var points = o.Points.GetValueOrDefault(kind);
        return toldAhead && kind == "overflow.late" ? points * o.LateToldShare : points;
    }

    /// <summary>
    /// What a counted amount actually counts once the month-caps are reckoned:
    /// for a small kind only the remainder of its cap, for a tender only what
    /// remains of its negative cap that month (p.164). Anything not in a capped
    /// group counts in full.
    /// </summary>
    public static double Capped(string kind, double points, double countedInWindow, RelationOptions o)
    {
        // Small kinds are tested first, so a kind listed in both sets is capped as small.
        if (o.SmallKinds.Contains(kind))
        {
            // Losses in a small kind always count in full, and gains count only what is left under
            // the cap. With a cap of 6 and 4 already counted, a gain of 3 counts 2; once the
            // window holds 6 or more, a gain counts 0.
            return points <= 0 ? points : Math.Min(points, Math.Max(0, o.SmallMaxPer30Days - countedInWindow));
        }

        // The tender cap mirrors the small one for losses, and gains count in full. With
        // TenderMinPer30Days at -10 and -6 already counted, a loss of -5 counts only -4; once -10
        // is reached, further losses count 0.
        return o.TenderKinds.Contains(kind)
            ? points >= 0 ? points : Math.Max(points, Math.Min(0, o.TenderMinPer30Days - countedInWindow))
            : points;
    }

    /// <summary>
    /// What the last 30 days have already counted for a kind's whole group (p.165):
    /// the small kinds share one cap, the tender kinds another; a kind in neither
    /// counts nothing here.
    /// </summary>
    public static double CountedInWindow(
        string kind, IEnumerable<(string Kind, double Counted, DateTime AtUtc)> events, DateTime now, RelationOptions o)
    {
        // The group is found first so that every kind in it draws on one shared total, not a total
        // of its own.
        var group = o.SmallKinds.Contains(kind) ? o.SmallKinds
            : o.TenderKinds.Contains(kind) ? o.TenderKinds
            : null;
        // Kinds outside both groups count nothing here, and Capped passes their amounts through
        // whole anyway.
        if (group is null) return 0;

        var from = now - CapWindow;
        // The window is (now - 30 days, now]: an event exactly 30 days old, or dated after now, is
        // left out. It sums the amounts actually counted, so a trimmed event uses up only what it
        // counted.
        return events.Where(e => e.AtUtc > from && e.AtUtc <= now && group.Contains(e.Kind)).Sum(e => e.Counted);
    }

    /// <summary>
    /// One counted result against the operator: the score fades on its own clock,
    /// takes the counted amount, is held at the poached score if it poached from
    /// a partner (p.165), and the book turns the settled score into a standing
    /// with hysteresis, dating only the standings it actually crossed.
    /// </summary>
    public static RelationChange Apply(
        RelationState state, string kind, double counted, DateTime now, RelationOptions o)
    {
        // Fading to now first means the event lands on the score as it stands today, not as it was
        // last stored.
        var score = Fade(state.Score, state.ScoreUtc, now, o);
        // Poaching is judged on the faded score with hysteresis, so a partner held only by
        // PartnerKeptTo still counts as a partner here.
        var poached = RelationKinds.Poaches(kind) && Tier(score, state.Standing, o) == RelationStanding.Partner;

        // The clamp comes before the poach cap, so a poach always ends at or below PoachedScore,
        // even when the counted amount is positive.
        var next = Math.Clamp(score + counted, Min, Max);
        if (poached)
            next = Math.Min(next, o.PoachedScore);

        // Counted in the result is the amount given, not the net move of the score after fading,
        // clamping and the poach cap.
        return Settle(state, next, counted, poached, now, o);
    }

    /// <summary>
    /// The same fade with nothing counted (p.165): the dates move with the
    /// standings it crosses, exactly as Apply's would.
    /// </summary>
    public static RelationChange FadeTo(RelationState state, DateTime now, RelationOptions o)
        => Settle(state, Fade(state.Score, state.ScoreUtc, now, o), 0, false, now, o);

    /// <summary>
    /// Shared by Apply and FadeTo so both date scores and standings the same way. StandingSinceUtc
    /// changes only when Tier lands on a different standing, so repeated events within one standing
    /// keep its original start.
    /// </summary>
    private static RelationChange Settle(
        RelationState state, double score, double counted, bool poached, DateTime now, RelationOptions o)
    {
        // Tier is handed the old standing, so the new score is judged with hysteresis against what
        // the pairing already holds.
        var standing = Tier(score, state.Standing, o);
        var changed = standing != state.Standing;

        // The fade date never goes behind what the score has already been decayed to.
        var scoreUtc = now > state.ScoreUtc ? now : state.ScoreUtc;

        // The stored score is already faded to scoreUtc, so the next Fade starts from here and
        // never counts the same days twice.
        var settled = new RelationState(score, scoreUtc, standing, changed ? now : state.StandingSinceUtc);
        // Changed is true only when Tier crossed into another standing, and Poached is always
        // false when called from FadeTo.
        return new RelationChange(settled, counted, changed, poached);
    }

    /// <summary>The percent a route's price carries for the standing (p.165): zero for neutral.</summary>
    public static double QuotePercent(RelationStanding standing, RelationOptions o)
        => standing switch
        {
            RelationStanding.Partner => o.QuotePercent.GetValueOrDefault(nameof(RelationStanding.Partner)),
            RelationStanding.Rival => o.QuotePercent.GetValueOrDefault(nameof(RelationStanding.Rival)),
            _ => 0,
        };

    /// <summary>
    /// The same walked price grown by the quote, two places, the rounding the
    /// core approves money at (p.165).
    /// </summary>
    public static decimal WithQuote(decimal price, RelationStanding standing, RelationOptions o)
        => decimal.Round(price * (1 + (decimal)QuotePercent(standing, o) / 100), 2);

    /// <summary>The operator's pass-on turn for the standing (p.165).</summary>
    public static BelveRo.Core.Operators.PassOnTurn PassOnTurn(RelationStanding standing)
        => standing switch
        {
            RelationStanding.Partner => BelveRo.Core.Operators.PassOnTurn.First,
            RelationStanding.Rival => BelveRo.Core.Operators.PassOnTurn.Never,
            _ => BelveRo.Core.Operators.PassOnTurn.AfterPartners,
        };

    /// <summary>Whether the operator courts your clients: every standing but the partner's (p.165).</summary>
    public static bool Courts(RelationStanding standing) => standing != RelationStanding.Partner;

    /// <summary>
    /// The retaliation factor the operator courts you with (p.165): a rival's at
    /// least the standing's floor, a partner's and a neutral's the retaliation's
    /// own rolled figure.
    /// </summary>
    public static double CourtingFactor(RelationStanding standing, double retaliation, RelationOptions o)
        => standing == RelationStanding.Rival ? Math.Max(o.RivalCourtingFactor, retaliation) : retaliation;

    /// <summary>The standing's three effects in words (p.165).</summary>
    public static IReadOnlyList<string> Effects(RelationStanding standing, RelationOptions o, double partnerFirstHours)
    {
        // Abs drops the sign, since the partner's discount is a negative percent and the words
        // already say whether the rate is off or over. The 0.# format prints 10 as "10" and 12.5
        // as "12.5".
        var quote = Math.Abs(QuotePercent(standing, o));
        // Each standing yields three lines in a fixed order: overflow, quote, courting. Only the
        // partner's list uses partnerFirstHours, through HoursWords, so 1.5 reads "90 minutes
        // before anyone"; the neutral list reads no settings.
        return standing switch
        {
            RelationStanding.Partner =>
            [
                $"Offers you its overflow first, {HoursWords(partnerFirstHours)} before anyone",
                FormattableString.Invariant($"Quotes you a {quote:0.#}% trade rate"),
                "Doesn't court your clients",
            ],
            RelationStanding.Rival =>
            [
                "Passes you no overflow",
                FormattableString.Invariant($"Quotes you {quote:0.#}% over its rate"),
                "Courts your clients more often",
            ],
            _ =>
            [
                "Offers you its overflow after its partners",
                "Quotes you its ordinary rate",
                "Courts your clients as any operator does",
            ],
        };
    }

    /// <summary>
    /// The event kind a flown crew move or gig counts as: flown on time, late, or
    /// missed for a cancellation or no-show (p.164). Null for any other outcome.
    /// </summary>
    public static string? SettledKind(bool crewMove, TripOutcome outcome, bool lateWithoutReason)
        => outcome switch
        {
            TripOutcome.Delivered when !lateWithoutReason => crewMove ? "crewmove.flown" : "gig.flown",
            TripOutcome.Delivered or TripOutcome.DeliveredLate => crewMove ? "crewmove.late" : "gig.late",
            TripOutcome.Cancelled or TripOutcome.NoShow => crewMove ? "crewmove.missed" : "gig.missed",
            _ => null,
        };

    /// <summary>
    /// A flown pass-on counted as an overflow trip, or the result that counts: a
    /// trip flown for an operator that could not fly it is the work it passed on,
    /// and how it landed is on its books (p.164).
    /// </summary>
    public static string? PassedOnKind(TripOutcome outcome, bool lateWithoutReason, bool weatherDiversionWaived)
        => outcome switch
        {
            TripOutcome.Delivered when !lateWithoutReason => "overflow.flown",
            TripOutcome.Delivered or TripOutcome.DeliveredLate => "overflow.late",
            TripOutcome.Alternate or TripOutcome.Diverted or TripOutcome.Stranded or TripOutcome.Voided when !weatherDiversionWaived => "overflow.failed",
            TripOutcome.NoShow => "overflow.missed",
            TripOutcome.Cancelled => "overflow.cancelled",
            _ => null,
        };

    /// <summary>
    /// The warning that winning a partner's client makes it your rival (p.210).
    /// </summary>
    public static string PoachWarning(string operatorName)
        => $"{operatorName} is your partner: winning its client makes it your rival.";

    /// <summary>The standing's quote in words; null where the rate is ordinary.</summary>
    public static string? QuoteWords(RelationStanding standing, RelationOptions o)
    {
        var percent = QuotePercent(standing, o);
        // The sign alone picks the words, whatever the standing passed in: -10 gives "Trade rate,
        // 10% off", 15 gives "Rival's premium, 15% on", and zero, the neutral's value, gives null.
        return percent switch
        {
            < 0 => FormattableString.Invariant($"Trade rate, {-percent:0.#}% off"),
            > 0 => FormattableString.Invariant($"Rival's premium, {percent:0.#}% on"),
            _ => null,
        };
    }

    /// <summary>Hours as the way the pages say them.</summary>
    public static string HoursWords(double hours)
        => hours switch
        {
            1 => "an hour",
            < 2 when hours % 1 != 0 => FormattableString.Invariant($"{hours * 60:0} minutes"),
            _ => FormattableString.Invariant($"{hours:0.#} hours"),
        };

    /// <summary>The line reported when a result moves a standing (p.202).</summary>
    public static string ChangeLine(string operatorName, RelationStanding standing, RelationOptions o)
        => standing switch
        {
            RelationStanding.Partner => $"{operatorName} counts you a partner now: its overflow comes to you first, at its trade rate, and it leaves your clients alone.",
            RelationStanding.Rival => FormattableString.Invariant(
                $"{operatorName} counts you a rival now: it passes you no work, quotes you {QuotePercent(standing, o):0.#}% more and courts your clients."),
            _ => $"You and {operatorName} are on ordinary terms again.",
        };

    /// <summary>An event kind's name on the page that lists the book's eyes (p.165).</summary>
    public static string KindWords(string kind)
        => kind switch
        {
            "overflow.flown" => "Flew its client for it, on time",
            "overflow.late" => "Flew its client for it, late",
            "overflow.failed" => "Its client stranded or diverted",
            "overflow.missed" => "Missed the trip it passed you",
            "overflow.cancelled" => "Cancelled the trip it passed you",
            "crewmove.flown" => "Moved its crew, on time",
            "crewmove.late" => "Moved its crew, late",
            "crewmove.missed" => "Missed its crew move",
            "gig.flown" => "Flew a gig for it",
            "gig.late" => "Flew a gig for it, late",
            "gig.missed" => "Missed a gig for it",
            "subcharter.paid" => "Paid it to fly a trip",
            "subcharter.recalled" => "Took back a trip you'd handed it",
            "lift.paid" => "Booked a crew lift with it",
            "rental.returned" => "Rented one of its aircraft",
            "rental.damaged" => "Brought its aircraft back with a squawk",
            "fbo.tenant" => "Based at your FBO",
            "tender.won" => "Won a tender it bid on",
            "undercut.won" => "Won its client's booking from it",
            "undercut.regular" => "Won its regular client from it",
            "undercut.tried" => "Tried for its client",
            "taken-back" => "Taken back: a flight cancelled on review",
            _ => kind,
        };

    /// <summary>The signed counted number in words for the page that lists it, honest where nothing counts.</summary>
    public static string PointsWords(double counted, double points)
        => counted == 0 && points > 0
            ? "+0: this month's small business with them is counted"
            : counted == 0 && points < 0
                ? "0: this month's tenders against them are counted"
                : counted.ToString("+0.#;-0.#;0", System.Globalization.CultureInfo.InvariantCulture);
}
