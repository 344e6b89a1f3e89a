/*
 * Decides, from a trip's own state and a set of options, whether a client calls a booked trip off
 * and what follows. Cancellable gates every call-off: Queue stamps the reason and moment on the
 * trip, and Clear removes them. The plans, poor-trip, rebook and rebook-days rolls each draw from
 * a Random keyed on the trip id and a distinct salt, unless the caller passes one. After a
 * call-off, FeePercent and Fee give the money kept, Rebooks and RebookAfterDays decide a
 * replacement, Rebooked builds it and Requote prices it for its new date, and Words, Line, Note
 * and CardLine turn the result into text.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>
/// The client who has decided not to go: what someone called off, how late, what it cost and what it left behind.
/// 
/// Nothing here talks to a database or an airline: the service decides when a trip comes off, asks a fee in, and hands the money to the books.
/// </summary>
public static class ClientCancels
{
    /// The first-call reason written on a trip rebooked after a call-off.
    public const string RebookedReason = "Rebooked after a change of plans";

    /// Work the client can still take back: taken, booked, or accepted by a captain, their own, carrying people, not a contract, tender, ferry or freelance job, and not yet blocked out.
    public static bool Cancellable(Trip t) => (t.Status is TripStatus.Taken or TripStatus.Booked
        || t.Status == TripStatus.Accepted && t.CaptainId != null) && t.ClientId != null && t.Pax > 0
            && !t.IsContract && !t.IsTender && !t.IsFerry && !t.IsFreelance
            && t.FirstBlockOutUtc == null && t.Legs.All(l => l.Status <= LegStatus.Dispatched && l.BlockOutUtc == null);

    /// A trip already in hand called off: queued on the trip for the scheduler to land. Nothing is queued when the trip cannot be cancelled or a call-off is already due.
    public static bool Queue(Trip t, string reason, DateTime nowUtc)
    {
        // Refuses when the trip cannot be cancelled, or when a reason is queued for a moment at or
        // before now. A reason queued for a later moment is overwritten, and its moment becomes
        // now.
        if (!Cancellable(t) || t.ClientCancelDue != null && t.ClientCancelsAtUtc is { } a && a <= nowUtc) return false;
        t.ClientCancelsAtUtc = nowUtc; t.ClientCancelDue = reason;
        return true;
    }

    /// <summary>
    /// Nulls the moment and the reason as the same pair Queue writes.
    /// </summary>
    public static void Clear(Trip t) { t.ClientCancelsAtUtc = null; t.ClientCancelDue = null; }

    /// <summary>
    /// Each question gets its own salt under the "cancel:" prefix, so the rolls on one trip are
    /// separate draws.
    /// </summary>
    private static Random Roll(Guid tripId, string salt) => LivesRoll.Of(tripId, "cancel:" + salt);

    /// Does a fixed trip's plans change at all, and when: the moment the client calls it off, or null when it stays.
    public static DateTime? PlansChangeAtUtc(Trip t, DateTime bookedUtc, bool mustGo, ClientCancelOptions o, Random? random = null, double steadiness = 1)
    {
        // Off options or a trip that must go return before any draw is taken.
        if (!o.Enabled || mustGo) return null;
        random ??= Roll(t.Id, "plans");
        // The first draw decides whether plans change at all. With PlansChangedPercent 10 and
        // steadiness 0.5 the bar is 5: a draw of 0.04 (4) changes plans, and 0.06 (6) does not.
        if (random.NextDouble() * 100 >= o.PlansChangedPercent * steadiness) return null;
        var departs = TripRules.DepartsUtc(t);
        if (departs <= bookedUtc) return null;
        double lo = 6, hi = 336;
        // A reversed pair collapses to its first value: [48, 24] gives lo 48 and hi 48, so the
        // notice is always 48 hours.
        if (o.PlansChangedNoticeHours is { Length: 2 } n) { lo = n[0]; hi = Math.Max(n[0], n[1]); }
        // The second draw picks the notice between lo and hi: with the default 6 and 336 and a
        // draw of 0.5, the call-off lands 171 hours before departure. If that moment falls before
        // booking, a third draw places it 20 to 80 percent of the way from booking to departure.
        var at = departs.AddHours(-(lo + random.NextDouble() * (hi - lo)));
        // A trip cannot be called off before it was booked: the moment falls between booking and departure instead.
        return at > bookedUtc ? at : bookedUtc + TimeSpan.FromTicks((long)((departs - bookedUtc).Ticks * (0.2 + 0.6 * random.NextDouble())));
    }

    /// Whether another booked trip of the client is called off after a poor trip.
    public static bool AfterPoorTrip(Trip other, Guid poorTripId, bool mustGo, ClientCancelOptions o, Random? random = null, double steadiness = 1) =>
        o.Enabled && !mustGo && ((random ?? Roll(other.Id, $"poor:{poorTripId:N}")).NextDouble() * 100) < o.AfterPoorTripPercent * steadiness;

    /// A trip reads as poor when the client was stranded or the comfort shown was at or under the threshold.
    public static bool Poor(TripOutcome outcome, double? comfortShown, ClientCancelOptions o) => outcome == TripOutcome.Stranded || comfortShown is { } c && c <= o.PoorComfortAtOrUnder;

    /// The budget is spent: the used share is at or past the threshold.
    public static bool OverBudget(double usedPercent, ClientCancelOptions o) => o.Enabled && usedPercent >= o.OverBudgetPercent;

    /// The used share crosses the threshold with this spending: under it before, at or past it after.
    public static bool CrossesBudget(double beforePercent, double afterPercent, ClientCancelOptions o) => o.Enabled && beforePercent < o.OverBudgetPercent && afterPercent >= o.OverBudgetPercent;

    /// Of what is spent by now, the share of a year's budget it is: the spend divided by the budget scaled to the part of the year already lived through. floorDays is the least of the year the sum is paced against; 0 when the allowance is not positive.
    public static double BudgetUsedPercent(decimal spent, decimal yearlyBudget, int dayOfYear, int floorDays)
    {
        // Days are counted as at least floorDays and at least one. A 365,000 budget on day 10 with
        // floorDays 30 gives an allowance of 30,000.
        var allowance = (double)yearlyBudget * Math.Max(dayOfYear, Math.Max(1, floorDays)) / 365.0;
        // Spending 15,000 against that allowance reads as 50. A zero or negative budget reads as 0
        // instead of being divided by.
        return allowance > 0 ? (double)spent / allowance * 100 : 0;
    }
    /// The booking to drop first: of those that do not prevent feedback, the lowest priority, then the latest departure.
    public static Trip? LeastImportant(IEnumerable<(Trip Trip, int Priority, bool PreventsFeedback)> bookings) =>
        bookings.Where(b => !b.PreventsFeedback).OrderBy(b => b.Priority).ThenByDescending(b => TripRules.DepartsUtc(b.Trip)).Select(b => b.Trip).FirstOrDefault();

    /// The share of the price the operator keeps for a call-off: none for a no-fee reason, the weather fee for a closure, else the band for the notice given (the dearest band when the notice reaches none).
    public static double FeePercent(double noticeHours, string reason, ClientCancelOptions o)
    {
        // A no-fee reason is checked first, so it wins even over a closure.
        if (o.NoFeeReasons.Contains(reason)) return 0;
        if (reason == "closure") return o.WeatherFeePercent;
        // The band with the highest MinHoursNotice that the notice reaches applies. With bands
        // 24h/50% and 72h/10%, 30 hours of notice keeps 50%. At 10 hours no band is reached and
        // the highest fee, 50%, applies. With no bands at all the fee is 0.
        return o.FeeBands.Where(b => noticeHours >= b.MinHoursNotice).OrderByDescending(b => b.MinHoursNotice).FirstOrDefault()?.FeePercent
            ?? o.FeeBands.Select(b => b.FeePercent).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Rounds to whole units, halves away from zero: 12,345 at 50% is 6,172.5 and keeps 6,173.
    /// </summary>
    public static decimal Fee(decimal price, double percent) => Math.Round(price * (decimal)percent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Clamped at 0, so a trip past its departure reads as no notice, never as negative notice.
    /// </summary>
    public static double NoticeHours(Trip t, DateTime nowUtc) => Math.Max(0, (TripRules.DepartsUtc(t) - nowUtc).TotalHours);

    // The roll reads one number off the trip, like the plans call does, so the same job asks the same thing every time anyone asks.

    /// Does the job come back when its date falls away: only a change of plans with enough notice, by roll.
    public static bool Rebooks(Trip t, string reason, double noticeHours, ClientCancelOptions o) =>
        reason == "plans" && noticeHours >= o.RebookMinNoticeHours && Roll(t.Id, "rebook").NextDouble() * 100 < o.RebookPercent;

    /// Some days after the original date, to a tenth of a day.
    public static double RebookAfterDays(Trip t, ClientCancelOptions o)
    {
        double lo = 2, hi = 10;
        if (o.RebookDays is { Length: 2 } d) { lo = d[0]; hi = Math.Max(d[0], d[1]); }
        // A reversed RebookDays pair collapses the same way as the notice hours. Lo 2, hi 10 and a
        // draw of 0.37 give 4.96, which is kept as 5.0 days.
        return Math.Round(lo + Roll(t.Id, "rebook-days").NextDouble() * (hi - lo), 1);
    }

    /// The replacement on offer: the job they meant, put a few days on, posted open; offered first to the given company when there is one.
    public static Trip Rebooked(Trip t, double afterDays, Guid? companyId, DateTime nowUtc, DateTime firstUntilUtc)
    {
        // The window, any deadline and the expiry all move by this one span.
        var d = TimeSpan.FromDays(afterDays);
        // This is a new open trip. Fields not set here, such as the captain, the legs and the
        // outcome, keep whatever a new Trip starts with. Price sheds only the old peak surcharge,
        // so the other parts stay at their old values until Requote runs. The old expiry is kept
        // only when it is at or before the old window start, and either way it is shifted.
        // First-call fields are set only when a company is offered the job.
        return new Trip
        {
            Type = t.Type, OriginIcao = t.OriginIcao, DestinationIcao = t.DestinationIcao, Pax = t.Pax,
            DepartureWindowStartUtc = t.DepartureWindowStartUtc + d,
            DepartureWindowEndUtc = t.DepartureWindowEndUtc + d,
            DeadlineUtc = t.DeadlineUtc?.Add(d),
            MinClass = t.MinClass, DistanceNm = t.DistanceNm, EstimatedBlockHours = t.EstimatedBlockHours,
            HourlyRate = t.HourlyRate, BaseAmount = t.BaseAmount, Fees = t.Fees,
            // The date is what moved, so the peak that date earned goes with it.
            PeakSurcharge = 0, LongRangeSurcharge = t.LongRangeSurcharge,
            StandbyDays = t.StandbyDays, StandbyAmount = t.StandbyAmount,
            Price = t.Price - t.PeakSurcharge,
            MarketPrice = t.MarketPrice, UpgradeBonusPercentPerClass = t.UpgradeBonusPercentPerClass,
            PayoutPercent = t.PayoutPercent, DemandPercent = t.DemandPercent, MarketPercent = t.MarketPercent,
            IsPremium = t.IsPremium, RegionId = t.RegionId,
            ClientId = t.ClientId, ClientName = t.ClientName, ClientCompany = t.ClientCompany, ClientGroup = t.ClientGroup,
            SoftRequirements = t.SoftRequirements, IsWorkingFlight = t.IsWorkingFlight, WifiCoveredPercent = t.WifiCoveredPercent, DestinationRunwayFt = t.DestinationRunwayFt,
            // The requirements the client listed live on in the posted job.
            PlannedFuelStops = t.PostedFuelStops, RestStops = t.RestStops, FuelStopAmount = t.FuelStopAmount, QuickStops = t.QuickStops,
            AugmentedCrewAmount = t.AugmentedCrewAmount,
            DatedBy = DateTie.Calendar, Status = TripStatus.Open, PostedUtc = nowUtc,
            ExpiresUtc = (t.ExpiresUtc is { } e && e <= t.DepartureWindowStartUtc ? e : t.DepartureWindowStartUtc) + d,
            DirectToPlayer = companyId != null, OfferedToCompanyId = companyId,
            FirstCallReason = companyId == null ? null : RebookedReason,
            FirstCallUntilUtc = companyId == null ? null : firstUntilUtc
        };
    }

    /// Prices a replacement again for its new date: the quote with payout, any fuel stops, the augmented crew, and the standby amount on top.
    public static void Requote(Trip job, ClassProfile profile, CharterOptions charters, EconomyOptions economy, string? country, IReadOnlyList<double>? legsNm = null)
    {
        // The quote uses the new window start, so the peak pricing follows the new date, and the
        // trip's payout share is applied to it.
        var q = CharterPricing.WithPayout(CharterPricing.Quote(job.MinClass, job.DistanceNm, profile, job.DepartureWindowStartUtc, economy, country, job.Pax), job.PayoutPercent, economy);
        // The longest-leg and fuel-stop steps run only when the job plans at least one stop.
        if (job.PlannedFuelStopCount is var stops && stops > 0)
            q = CharterPricing.WithFuelStops(CharterPricing.WithLongestLeg(q, CharterPricing.LegsOf(job, legsNm), profile, economy), job.MinClass, stops, job.RestStops, charters.LongHaul, economy);
        // A null from the crew step leaves the quote unchanged.
        q = CharterPricing.WithCrewOn(q, job.MinClass, CharterPricing.LegsOf(job, legsNm), profile, charters.LongHaul.AugmentedCrew, economy) ?? q;
        // Every priced part, including the peak surcharge that Rebooked zeroed, is overwritten
        // from the quote.
        job.EstimatedBlockHours = q.EstimatedBlockHours; job.HourlyRate = q.HourlyRate; job.BaseAmount = q.BaseAmount; job.Fees = q.Fees;
        job.PeakSurcharge = q.PeakSurcharge; job.PeakName = q.PeakName; job.LongRangeSurcharge = q.LongRangeSurcharge;
        job.RestStops = q.RestStops; job.FuelStopAmount = q.FuelStopAmount; job.AugmentedCrewAmount = q.AugmentedCrewAmount;
        // Standby is not in the quote, so the copied standby amount is added on top of the total.
        job.Price = q.Total + job.StandbyAmount;
    }

    /// Whether a rebooking can be taken: no itinerary, no date tie, not a return, not freelance, not a deadline job, and no event.
    public static bool RebookTakes(Trip t) => t.ItineraryJson == null && t.DatedBy == DateTie.None && t.ReturnOfTripId == null && !t.IsFreelance && !t.IsDeadlineJob && t.EventId == null;

    /// Whether the fee kept for a call-off can still be waived: a trip the client called off, with money taken, not already waived, and settled no longer ago than the waiver window.
    public static bool Waivable(Trip t, DateTime nowUtc, ClientCancelOptions o) =>
        o.Enabled && CalledOff(t) && t.Revenue > 0 && t.FeeWaivedUtc == null && t.SettledUtc is { } settled && (nowUtc - settled).TotalHours <= o.WaiveHours;

    /// The trip came off because the client called it off: cancelled, with a client reason on it.
    public static bool CalledOff(Trip t) => t.Outcome == TripOutcome.Cancelled && t.ClientCancelReason != null;

    /// The words for a reason, read like a person would say it; dropped-date, event-moved and closure use the detail when there is one.
    public static string Words(string reason, string? detail = null) => reason switch
    {
        "plans" => "plans changed",
        "poor-trip" => "after their last trip with you",
        "budget" => "money's tight this year",
        "dropped-date" => detail is { Length: > 0 } n ? Lower(n) + " is off" : "the date is off",
        "event-moved" => detail is { Length: > 0 } n2 ? n2 + " moved" : "the event moved",
        "closure" => detail is { Length: > 0 } n3 ? n3 : "the weather",
        _ => "plans changed"
    };

    /// The sentence for a call-off: who, which trip, the words, the notice and any fee.
    public static string Line(string client, Trip t, string words, double noticeHours, decimal fee, double percent)
    {
        var day = TripRules.DepartsUtc(t).ToString("dddd", Us);
        var route = t.OriginIcao + " to " + t.DestinationIcao;
        // From 48 hours the notice is given in whole days, rounded down: 71 hours reads as "2
        // days' notice", and 47.9 hours as "47 h notice".
        var notice = noticeHours >= 48 ? $"{Math.Floor(noticeHours / 24):0} days' notice" : $"{Math.Floor(noticeHours):0} h notice";
        // The percent shows at most one decimal, so 12.5 stays 12.5 and 50 shows as 50.
        var charge = fee > 0 ? $"you keep {Usd.Text(fee)} ({percent.ToString("0.#", Us)}%)" : "no fee is due";
        return $"{client} called off {day}'s {route}: {words}. {notice}: {charge}.";
    }

    /// The short note for a call-off: the words, the notice and any fee kept.
    public static string Note(string words, double noticeHours, decimal fee, double percent)
    {
        var parts = fee > 0 ? $"{Usd.Text(fee)} kept ({percent.ToString("0.#", Us)}%)." : "no fee.";
        // Unlike Line, the notice here is always in whole hours, so three days reads as "72 h
        // notice".
        return $"Cancelled by the client ({words}), {Math.Floor(noticeHours):0} h notice: {parts}";
    }

    /// The client card line for a call-off: the date and the reason in the client's words.
    public static string CardLine(DateTime atUtc, string reason) => "Cancelled a trip with you on " + atUtc.ToString("MMM d", Us) + ": " + Words(reason);

    /// <summary>
    /// Only a capital followed by a lower-case letter is lowered: "Christmas" becomes "christmas",
    /// while "ABC" or a single letter is left as it is.
    /// </summary>
    private static string Lower(string s) => s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1])
        ? char.ToLowerInvariant(s[0]) + s[1..]
        : s;

    /// <summary>
    /// All weekdays, dates and percents are formatted with the invariant culture, so the text does
    /// not change with the machine's settings.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;
}
