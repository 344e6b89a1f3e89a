/*
 * Builds the question texts a charter job shows before you take it on the spot or book it for
 * later, and computes what a listing pays. RepositionLine gives an empty string when there is
 * nothing to say; AcceptQuestion and BookQuestion test its length before adding it, so callers can
 * always pass it through. Paid and Share supply the figure that AcceptAmount turns into the quoted
 * amount.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
namespace BelveRo.Data.Views;
/// <summary>The wording of a charter listing and its take-it question, shared by the Charter tab, where the job meets the aircraft, and the main shell,
/// where it opens or a cabin sign-off is owed.</summary>
public static class BoardWords
{
    /// <summary>The reposition note for a take-it question.</summary>
    public static string RepositionLine(Trip job, AircraftType jetType, EconomyOptions economy)
    {
        // Only non-freelance jobs with a reposition origin get a note; the client-covered part is
        // stated when it is above zero, otherwise the leg is called unpaid.
        if (!job.IsFreelance && job.RepositionFromIcao is { } from)
            return "The aircraft first flies empty "
                + FlightCosts.RepositionText(job.RepositionNm, from, jetType, economy)
                + (job.RepositionCoverAmount > 0 ? "; the client covers " + Usd.Text(job.RepositionCoverAmount) + " of it." : ", unpaid.");
        // Empty means no reposition, and both questions then leave the paragraph out.
        return "";
    }

    /// <summary>Accepting is a contract on the spot: the pay, where the jet is now, and the wait.</summary>
    public static string AcceptQuestion(Trip job, string amount, double maxWaitHours, DateTime nowUtc, string reposition = "")
    {
        var legs = Itinerary.Of(job);
        // Null when no wait between legs exceeds maxWaitHours; otherwise the index of the leg the
        // client waits before.
        var split = Itinerary.LongStop(job, maxWaitHours);
        // With no long stop, a multi-leg job lists each later leg's origin and start, and a return
        // trip starting beyond maxWaitHours becomes a booking; deadline jobs get neither. With a
        // stop at index 2 of A→B, B→C, C→D, the text reads "you fly A → B → C now".
        var note = split is not { } stop
            ? (Itinerary.IsMultiLeg(job) && !job.IsDeadlineJob
                ? "\n\nThe aircraft waits with the client between legs: have it at "
                    + string.Join(" and at ", legs.Skip(1).Select(l => l.FromIcao + " before " + BoardWords.Stamp(l.WindowStartUtc)))
                    + ", when " + (legs.Count > 2 ? "their legs leave" : "their next leg leaves")
                    + ". Leave well ahead of the plan, and the rest is booked for later instead."
                : job.ReturnOfTripId is not null && !job.IsDeadlineJob
                    && (job.DepartureWindowStartUtc - nowUtc).TotalHours > maxWaitHours
                    ? "\n\nThe client's ready at " + job.OriginIcao + " from " + BoardWords.Stamp(job.DepartureWindowStartUtc)
                        + ". This goes on your schedule as a booking (Charter board, Booked). "
                        + "The aircraft stays free until you start it. Be at " + job.OriginIcao + " with the aircraft before then."
                    : "")
            : "\n\nThe client stays at " + legs[stop].FromIcao + " until " + BoardWords.Stamp(legs[stop].WindowStartUtc)
                + ": you fly " + string.Join(" → ", legs.Take(stop).Select(l => l.FromIcao).Append(legs[stop].FromIcao)) + " now, and the rest is booked for later. "
                + "Fly other trips meanwhile. Be back at " + legs[stop].FromIcao + " with the aircraft before then.";
        return "Accept " + Itinerary.Route(job, " → ") + " for " + job.ClientName + ", " + amount + "?"
            + (reposition.Length > 0 ? "\n\n" + reposition : "") + note
            + "\n\n"
            + "Cancelling later costs a fee that grows as departure gets closer.";
    }

    /// <summary>Booking a trip for later: what the schedule says, what it costs to cancel, and what it costs to be had.</summary>
    public static string BookQuestion(Trip job, string amount, string? clash, DateTime nowUtc, EconomyOptions economy, ReputationOptions reputation, string reposition = "")
    {
        // Same stamp as Stamp: weekday, day, month, 24-hour time and a Z suffix, formatted with
        // ViewText.Usd.
        string When(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", ViewText.Usd) + "Z";
        var departs = TripRules.DepartsUtc(job);
        var due = TripRules.NoShowLimitUtc(job, economy.Penalties);
        var missFeePercent = TripRules.MissFeePercent(economy);
        // The fee is rounded to whole dollars, so a fee base of 2500 at 15% gives 375, and a half
        // dollar rounds up.
        var missFee = Math.Round(TripRules.FeeBase(job) * missFeePercent / 100, 0, MidpointRounding.AwayFromZero);
        // A null reputation or a missing NoShow key gives zero, and the zero deltas are dropped
        // from the penalty text.
        var dLoyalty = reputation?.LoyaltyDelta.GetValueOrDefault("NoShow") ?? 0;
        var dRep = reputation?.OutcomeDelta.GetValueOrDefault("NoShow") ?? 0;
        // The ":+0;−0" format prints a plus sign for gains and a minus sign for losses.
        var penalty = $"{missFeePercent:0}% of the price ({Usd.Text(missFee)})"
            + (dLoyalty != 0 ? $", the client's loyalty {dLoyalty:+0;−0}" : "")
            + (dRep != 0 ? $" and your {ReputationRules.GroupName(job.ClientGroup)} reputation {dRep:+0;−0}" : "");
        // Reposition is lowercased at its first character so it continues the sentence; the length
        // check keeps the index and slice from failing on an empty string.
        return "Book " + Itinerary.Route(job, " → ") + " for " + job.ClientName + ", " + amount + ", for later?\n\n"
            + (job.IsDeadlineJob ? "Leave by" : "Departs") + " " + When(departs) + " (" + ViewText.Countdown(departs, nowUtc) + "). "
                + "It waits on the Booked tab. Start it when "
            + "you're free: no trip in hand, the aircraft parked, you at it, and its crew hired."
                + (reposition.Length > 0 ? " Started from where it is now: " + char.ToLowerInvariant(reposition[0]) + reposition[1..] : "") + "\n\n"
            + "Not started by " + When(due) + ", it's a no-show: " + penalty + "."
                + (clash == null ? "" : "\n\n" + clash + ": you'd have to fly both.")
            + $"\n\nCancelling costs a fee that grows as departure gets closer, free within {economy.Penalties.FreeCancelMinutes:0} minutes.";
    }

    /// <summary>What you're paid for one listing, the reputation bonus and the covered reposition included.</summary>
    public static decimal Paid((Trip, CharterFit) x) => x.Item1.IsFreelance
        ? Share(x.Item1) : x.Item1.Price + (x.Item2?.UpgradeBonus ?? 0) + x.Item1.ReputationBonusAmount + x.Item1.RepositionCoverAmount;

    /// <summary>The amount for the question: paid in full, or your share of it.</summary>
    public static string AcceptAmount((Trip, CharterFit) x) => x.Item1.IsFreelance
        ? "your pay " + Usd.Text(BoardWords.Paid(x)) : Usd.Text(BoardWords.Paid(x));

    /// <summary>
    /// Pilot's cut of the price in whole dollars: 1234 at 35% is 431.9, which gives 432.
    /// </summary>
    public static decimal Share(Trip j) => Math.Round(j.Price * j.PilotSharePercent / 100, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Used for the window times in AcceptQuestion.
    /// </summary>
    internal static string Stamp(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", ViewText.Usd) + "Z";
    internal static string StampUtc(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", ViewText.Usd) + "Z";
}
