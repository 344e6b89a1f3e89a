/*
 * Decides, from the trip and its options alone, everything about a client asking to move a
 * departure. Fits screens which trips may be asked about at all. Draw makes the deterministic
 * decision on whether, when and by how much the client asks. Crosses tests the shifted itinerary
 * against the client's commitments, and ChangeFeePercent picks the fee band for the notice given.
 * Words formats a shift for display.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>
/// A client asking to leave earlier or later than agreed: a specific change,
/// asked some hours ahead of the departure.
///
/// <para>Everything here is a pure decision - nothing reads the wall clock or
/// writes a file. The clock is a parameter and the luck of any one trip is a
/// <i>deterministic</i> draw over the trip id, so the same trip always makes the
/// same ask and cannot be rolled again.</para>
/// </summary>
public static class ClientMoves
{
    /// <summary>The pilot takes the move.</summary>
    public const string Accept = "accept";

    /// <summary>The pilot keeps the agreed time and charges a change fee.</summary>
    public const string ChargeFee = "fee";

    /// <summary>The pilot keeps the agreed time at no cost.</summary>
    public const string Decline = "decline";

    /// <summary>
    /// Whether a trip is one a client may still move: a booked company trip with a
    /// named client, neither freelance, ferry nor a return leg, not yet blocked out
    /// or locked, and flown on a fixed window.
    /// </summary>
    public static bool Fits(Trip trip)
        => trip.Status == TripStatus.Booked
           && trip.ReturnOfTripId is null
           && trip.CompanyId is not null
           && !trip.IsFreelance
           && !trip.IsFerry
           && trip.ClientName.Length > 0
           && trip.FirstBlockOutUtc is null
           && TimeTalks.TripLock(trip) is null
           && TripTimings.Kind(trip) == TimingKind.LeaveAt;

    /// <summary>The reason a client's whole shifted itinerary would touch their next commitment, or null if it would not.</summary>
    public static string? Crosses(Trip trip, DateTime fromUtc, DateTime toUtc, TalkClient client)
    {
        // The whole itinerary slides by the same amount as the departure.
        var slide = toUtc - fromUtc;
        // The new start is checked against the end of the last commitment, and the slid end
        // against the next one. An end of 18:00 moved 3 h later is 21:00; against a commitment
        // starting at 20:00, that runs into it.
        if (client.FreeAfterUtc is { } freeAfter && toUtc < freeAfter)
        {
            return "it would leave before their last commitment is over";
        }
        if (client.BusyFromUtc is { } busyFrom && Itinerary.EndsUtc(trip) + slide > busyFrom)
        {
            return "it would run into their next commitment";
        }
        return null;
    }

    /// <summary>
    /// The world's decision about one booked trip: whether its client asks for the
    /// departure to change at all, and the exact change if they do. Returns null
    /// when this trip is not one they ask about, or when the time to ask has
    /// already passed.
    ///
    /// <para>The notice and the size of the move come from the options' ranges,
    /// or from 24-240 hours of notice and a 2-24 hour move when none is given. The
    /// move is a whole number of 15-minute steps; an earlier move is only asked
    /// when it still leaves time to answer.</para>
    /// </summary>
    public static ClientMoveAsk? Draw(
        Trip trip, DateTime bookedUtc, ClientMoveOptions o, double minLeadHours)
    {
        // All five draws are taken up front and in this order, even when the trip then does not
        // ask. Reordering or inserting a draw would change the ask of every trip.
        var luck = LivesRoll.Of(trip.Id, "client-move");
        var typed = luck.NextDouble();        // does this trip ask at all
        var lean = luck.NextDouble();         // where the notice falls inside the client's own range
        var slideDraw = luck.NextDouble();
        var amountDraw = luck.NextDouble();
        var asksEarlier = luck.NextDouble() < 0.5;
        // Percent acts as a 0-100 chance: 0 never asks and 100 always does, because typed is below
        // 1.
        if (typed * 100.0 >= o.Percent)
        {
            return null;
        }

        // A range needs exactly two values. A high value below the low one is raised to it, so
        // [48, 12] becomes (48, 48).
        var (noticeLow, noticeHigh) = o.NoticeHours is { Length: 2 } notice
            ? (notice[0], Math.Max(notice[0], notice[1]))
            : (24.0, 240.0);
        var (shiftLow, shiftHigh) = o.ShiftHours is { Length: 2 } range
            ? (range[0], Math.Max(range[0], range[1]))
            : (2.0, 24.0);

        var depart = TripRules.LegStartUtc(trip, 1);
        // With the default 24-240 h and a lean of 0.5, the ask falls 132 h before departure.
        var askUtc = depart.AddHours(-(noticeLow + lean * (noticeHigh - noticeLow)));
        var latestAskUtc = depart.AddHours(-noticeLow);
        // If the drawn ask would come at or before the booking, it moves to between 20% and 80% of
        // the gap from booking to the latest allowed ask. If even that latest ask predates the
        // booking, there is no ask.
        if (askUtc <= bookedUtc)
        {
            if (latestAskUtc <= bookedUtc)
            {
                return null;
            }
            askUtc = bookedUtc + TimeSpan.FromTicks((long)((latestAskUtc - bookedUtc).Ticks * (0.2 + (0.6 * slideDraw))));
        }

        // The move is rounded to quarter hours, with at least one step. With 2-24 h and an
        // amountDraw of 0.1, 4.2 h becomes 16.8 quarters, rounded to 17, which is 4 h 15 min.
        var shift = TimeSpan.FromMinutes(15L * Math.Max(1, (int)Math.Round((shiftLow + (amountDraw * (shiftHigh - shiftLow))) * 4.0)));
        // An earlier move is kept only if the new departure still leaves AnswerHours plus
        // minLeadHours after the ask; otherwise the same amount is applied later instead.
        var newFrom = asksEarlier && depart - shift >= askUtc.AddHours(o.AnswerHours + minLeadHours)
            ? depart - shift
            : depart + shift;
        // HoursNotice is measured from the final ask time, including any move made for a late
        // booking.
        return new ClientMoveAsk(AskUtc: askUtc, FromUtc: depart, ToUtc: newFrom, HoursNotice: (depart - askUtc).TotalHours);
    }

    /// <summary>
    /// The change fee for an ask <paramref name="hoursNotice"/> hours out, as a percent of
    /// the trip: the fee of the widest-notice band the ask meets, or of the narrowest band
    /// when it meets none. Returns 0 when there are no bands.
    /// </summary>
    public static double ChangeFeePercent(double hoursNotice, ClientMoveOptions o)
    {
        // Bands are tried widest notice first. With bands of 72 h and 24 h, a 30 h ask takes the
        // 24 h fee, and a 10 h ask falls back to the last, narrowest band.
        var bands = o.ChangeFeeBands.OrderByDescending(b => b.MinHoursNotice).ToList();
        if (bands.Count == 0)
        {
            return 0.0;
        }
        // The widest-notice-first match: an ask shorter than every band takes the last one.
        return (bands.FirstOrDefault(b => hoursNotice >= b.MinHoursNotice) ?? bands[^1]).FeePercent;
    }

    /// <summary>"4 h later" / "12 h earlier" - the pilot's copy, in their own units.</summary>
    public static string Words(TimeSpan shift)
        => $"{Math.Abs(shift.TotalHours).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} h "
           + (shift > TimeSpan.Zero ? "later" : "earlier");
}

/// <summary>
/// One ask a client would make, as though they had rung: when they ask, the
/// agreed departure, the time they want instead, and how many hours ahead they asked.
/// </summary>
public sealed record ClientMoveAsk(DateTime AskUtc, DateTime FromUtc, DateTime ToUtc, double HoursNotice)
{
    /// <summary>Positive: later. Negative: earlier.</summary>
    public TimeSpan Shift => ToUtc - FromUtc;
}
