/*
 * Decides, with draws that repeat on rerun, how a client reacts to a trip, and builds the text the
 * client's and the operator's pages show. Note, Refers, Calls and CallsForFinal first check the
 * ClientLifeOptions switches and the trip or relation, then draw from a Random seeded by Roll or
 * LivesRoll.Mixed, so the same trip or event always gives the same outcome and wording. Referral
 * Trust helpers work out referral odds and loyalty moves from stepped tables. Amendable, Amount,
 * Standing, Loyalty and CreditUsed turn a complaint into a refund or credit worth loyalty and
 * cash.
 */
using System.Globalization;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>What the client remembered of a delivered trip.</summary>
public sealed record TripImpression(
    bool Delivered,
    bool Late,
    double? Comfort,
    IReadOnlyList<ScoredRequest> Requests);

/// <summary>A thank-you or a complaint a client left after a delivered trip.</summary>
public sealed record ClientNote(ClientNoteKind Kind, string Line);

/// <summary>
/// Holds no fields, so its methods share no state and can be called in any order.
/// </summary>
public static class ClientLife
{
    /// <summary>
    /// Stored as a trip's FirstCallReason to mark a final call, and CallAnswered compares against
    /// it as an exact string, so changing this text changes which trips count as answered final
    /// calls.
    /// </summary>
    public const string FinalReason = "Their team is in the final";

    /// <summary>
    /// Hashes the Guid's 16 bytes and then the salt's characters with multiplier 31 into one int
    /// seed. One trip therefore gets a fixed sequence for each purpose: "note" and "referral" draw
    /// from separate streams, and adding or reordering draws on a stream changes every later result
    /// for that trip.
    /// </summary>
    public static Random Roll(Guid tripId, string salt)
    {
        // Multiplying by 31 overflows int within a few steps, and unchecked keeps the wrap-around
        // instead of throwing if the project is compiled with overflow checking on.
        unchecked
        {
            var h = 23;
            foreach (var b in tripId.ToByteArray()) h = h * 31 + b;
            foreach (var c in salt) h = h * 31 + c;
            return new Random(h);
        }
    }

    /// <summary>Landings the client remembers.</summary>
    public static bool Takes(Trip trip) => !trip.IsFerry && !trip.IsFreelance && trip.Pax > 0;

    /// <summary>Whether arriving left the client a thank-you or a complaint.
    /// Rolled from the trip, so reruns agree.</summary>
    public static ClientNote? Note(Trip trip, TripImpression t, ClientLifeOptions o,
        double? toldComplaintPercent = null, double voice = 1)
    {
        // Gives no note when the feature is off, when Takes rejects the trip (ferry, freelance or
        // no passengers), or when the trip was not delivered.
        if (!o.Enabled || !Takes(trip) || !t.Delivered) return null;

        var n = o.Notes;
        var roll = Roll(trip.Id, "note");
        // An empty client name falls back to the generic "Your client".
        var who = trip.ClientName.Length > 0 ? trip.ClientName : "Your client";
        var route = Itinerary.Route(trip, " → ");
        // Only the first missed request is ever named, even if several were missed.
        var missed = t.Requests.FirstOrDefault(r => r.Result == RequestResult.Missed);
        // Comfort is nullable, and a null Comfort makes the comparison false, so without a comfort
        // reading only lateness or a missed request can complain. This branch comes first: a late
        // trip never reaches the thanks check, however high its comfort.
        if (t.Late || missed is not null || t.Comfort <= n.ComplaintMaxComfort)
        {
            // A delay the client was told about early rolls at its own chance.
            var honouredLate = t.Late && toldComplaintPercent is not null;
            // This draw must stay ahead of the wording draws. With ComplaintChancePercent 20 and
            // voice 0.5 the bar is 10: a draw of 0.07 (7) complains and 0.12 (12) returns null
            // without checking for thanks. A late trip whose caller passed toldComplaintPercent
            // uses that chance instead.
            if (roll.NextDouble() * 100 >= (honouredLate ? toldComplaintPercent!.Value
                                                        : n.ComplaintChancePercent) * voice)
                return null;
            // Wording follows the same priority as the conditions: a delay the client was told
            // about, then plain lateness, then the missed request, and the rough-ride lines only
            // when comfort alone triggered it.
            string line = Say(roll,
                honouredLate ? ["You told us early, but we still waited", "Thank you for the warning, but we were late all the same", "We planned around the delay, but it cost us"]
                : t.Late     ? ["We landed after our deadline", "We were late, and nobody told us why", "Our day started with a late arrival"]
                : missed is not null ? [$"{Capital(Thing(missed.Request))} we asked for wasn't there", $"We asked for {Thing(missed.Request)}, and didn't get it"]
                : ["The ride was rough", "It was an uncomfortable flight", "Nobody enjoyed that ride"]);
            return new(ClientNoteKind.Complaint,
                $"{who} writes: \"{line}. {Say(roll, ["We expected better.", "We hope the next one is different.", "Please look into it."])}\" ({route})");
        }
        // Thanks need a known comfort at or above ThanksMinComfort, and they are reached only when
        // nothing above raised a complaint.
        if (t.Comfort is { } cmf && cmf >= n.ThanksMinComfort)
        {
            if (roll.NextDouble() * 100 >= n.ThanksChancePercent * voice) return null;
            var met = t.Requests.FirstOrDefault(r => r.Result == RequestResult.Met);
            // The 0.5 draw happens only when a met request exists, because && short-circuits, so
            // trips with and without met requests use the random stream differently.
            string line = met is not null && roll.NextDouble() < 0.5
                ? Say(roll, [$"{Capital(Thing(met.Request))} was just right", $"Thank you for {Thing(met.Request)}"])
                : Say(roll, ["That was the smoothest ride we've had", "Thank you for a perfect flight", "Everything was on time and effortless"]);
            return new(ClientNoteKind.Thanks,
                $"{who} writes: \"{line}. {Say(roll, ["We'll be back.", "See you on the next one.", "Thank you."])}\" ({route})");
        }
        return null;
    }

    /// <summary>
    /// Picks uniformly from the lines. An empty array would make Next(0) return 0 and the indexing
    /// throw, and every caller here passes literal non-empty arrays.
    /// </summary>
    static string Say(Random roll, string[] lines) => lines[roll.Next(lines.Length)];

    /// <summary>
    /// Any request not listed falls back to a generic phrase rather than throwing.
    /// </summary>
    static string Thing(CabinRequest request) => request switch
    {
        CabinRequest.Wifi           => "the Wi-Fi",
        CabinRequest.LightCatering  => "the light catering",
        CabinRequest.HotMeal        => "the hot meal",
        CabinRequest.FullCatering   => "the full catering",
        CabinRequest.Champagne      => "the champagne",
        CabinRequest.GroundTransport => "the car at arrival",
        CabinRequest.CarToClinic    => "the car to the clinic",
        CabinRequest.CustomsAtFbo   => "customs at the FBO",
        CabinRequest.ExecutiveCabin => "the executive cabin",
        CabinRequest.StandUpCabin   => "the stand-up cabin",
        _                           => "what we asked for",
    };

    /// <summary>
    /// An empty string comes back unchanged, and only the first character is upper-cased, using
    /// invariant rules.
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Referrals (<see cref="BelveRo.Core.Clients.ReferralOptions"/>):
    /// a trip the client liked, flown on time, and a relationship worth
    /// something — a chance the client offers a co-worker's name.</summary>
    public static bool Refers(Trip trip, TripImpression t, ClientRelation? relation,
        DateTime nowUtc, ClientLifeOptions o, double voice = 1)
    {
        var r = o.Referrals;
        // The trip must also count for Takes, be delivered and on time. The client must have an
        // active relation with at least MinLoyalty.
        if (!o.Enabled || !Takes(trip) || !t.Delivered || t.Late
            || relation is null || relation.IsDormant || relation.Loyalty < r.MinLoyalty)
            return false;
        // An unknown comfort does not block a referral. Only a known comfort below MinComfort
        // does.
        if (t.Comfort is { } c && c < r.MinComfort) return false;
        // A referral already pending blocks a new one. So does one made within the cooldown: with
        // CooldownDays 30, a referral 20 days ago blocks this one.
        if (relation.ReferralDueUtc is not null
            || relation.LastReferralUtc is { } last && (nowUtc - last).TotalDays < r.CooldownDays)
            return false;
        // With Referral Trust on, the chance comes from the loyalty and spend steps. Otherwise it
        // is the flat ChancePercent.
        var chance = TrustOn(o)
            ? ReferralChance(relation.Loyalty, relation.LifetimeSpend, r)
            : r.ChancePercent;
        chance *= WordOfMouth.ReferralFactor(relation, nowUtc, o) * voice;
        // The chance is a percent, so a chance of 12 succeeds when the draw is below 0.12.
        return Roll(trip.Id, "referral").NextDouble() * 100 < chance;
    }

    /// <summary>Whether the optional Referral Trust rules are switched on.</summary>
    public static bool TrustOn(ClientLifeOptions o) => o.Enabled && o.Referrals.Trust.Enabled;

    /// <summary>Referral Trust: the referral chance for a client of this
    /// loyalty and lifetime spend, capped at <see cref="ReferralTrustOptions.MaxChancePercent"/>.
    /// The chance and the spend factor are steps taken from the band this
    /// client is in, so a client's odds don't drift trip to trip.</summary>
    public static double ReferralChance(double loyalty, decimal lifetimeSpend, ReferralOptions r)
    {
        var t = r.Trust;
        // For example, with ChanceByLoyalty [[60,8],[80,12]], loyalty 85 gives 12, loyalty 50
        // matches no step and gets the flat ChancePercent.
        var chance = Step(t.ChanceByLoyalty, loyalty, r.ChancePercent);
        // Spend steps default to factor 1. With SpendFactor [[0,1],[50000,1.5]] and spend 60000,
        // the 12 above becomes 18.
        chance    *= Step(t.SpendFactor, (double)lifetimeSpend, 1);
        // With MaxChancePercent 30, the 18 stands. A raw 36 would come out as 30.
        return Math.Min(chance, t.MaxChancePercent);
    }

    /// <summary>
    /// Ignores null or malformed pairs and steps whose threshold is above the value, then returns
    /// the value of the highest threshold reached. For value 70 over [[0,5],[60,10],[80,15]], that
    /// is 10. No match returns the fallback.
    /// </summary>
    static double Step(double[][] steps, double value, double fallback) =>
        steps.Where(s => s is not null && s.Length == 2 && value >= s[0])
             .OrderBy(s => s[0]).Select(s => s[1])
             .DefaultIfEmpty(fallback).Last();

    /// <summary>Whether two difficulty bands sit close enough to refer across
    /// (<see cref="ReferralTrustOptions.BandSpread"/>).</summary>
    public static bool WithinBand(int referrerBand, int band, ReferralTrustOptions t) =>
        Math.Abs(referrerBand - band) <= t.BandSpread;

    /// <summary>The loyalty a referred client starts on (Referral Trust): a
    /// share of the referrer's, rounded to two decimals.</summary>
    public static double StartLoyalty(double referrerLoyalty, ReferralTrustOptions t) =>
        Math.Round(referrerLoyalty * t.StartSharePercent / 100, 2);

    /// <summary>Referral Trust: how the referrer's own client moves after one
    /// of theirs refers someone — up when the referred one liked the trip,
    /// down when they didn't, nothing when it was middling.</summary>
    public static double ReferrerMove(double referredLoyaltyDelta, ReferralTrustOptions t)
    {
        // A positive delta from the referred client's trip earns the referrer GoodTripReferrer.
        if (referredLoyaltyDelta > 0) return t.GoodTripReferrer;
        // A negative delta costs the referrer PoorTripReferrer.
        if (referredLoyaltyDelta < 0) return t.PoorTripReferrer;
        // A delta of exactly zero leaves the referrer unchanged.
        return 0;
    }

    /// <summary>The message a referrer's own page keeps when one of their
    /// clients refers someone and that referral flies.</summary>
    public static string ReferrerLine(string referrer, string referred, double move) =>
        $"{referrer} heard {referred}'s trip went {(move > 0 ? "well" : "badly")} ({(move > 0 ? "+" : "−")}{Math.Abs(move).ToString("0.#", CultureInfo.InvariantCulture)} loyalty).";

    /// <summary>The line on the referred client's page after a referral
    /// flew — "Recommended to you by…".</summary>
    public static string ReferredLine(string referrer) => $"Recommended to you by {referrer}";

    /// <summary>
    /// A job can be referred only while it is open on the board: available, not taken by a company,
    /// not freelance, a tender or direct-to-player, and with a client who is not the referrer.
    /// </summary>
    public static bool Referable(Trip job, Guid referrerClientId) =>
        job.Status == TripStatus.Open && job.CompanyId is null && !job.IsFreelance && !job.IsTender
        && !job.DirectToPlayer && job.ClientId is { } id && id != referrerClientId;

    public static string ReferralLine(string referrer, Trip job)
    {
        // The client company is appended in parentheses only when it is non-empty.
        var company = job.ClientCompany is {Length: > 0} c ? $" ({c})" : "";
        return $"{referrer} recommended you to {job.ClientName}{company}: their trip {Itinerary.Route(job, " → ")} is offered to you only, on the Charter board.";
    }


    /// <summary>Whether a client whose flight out of a closed airport was
    /// cancelled calls the operator to fly it home (<see cref="CallOptions"/>).
    /// <paramref name="cause"/> is the closure's own reason, and the roll is
    /// seeded per closure.</summary>
    public static bool Calls(ClientRelation relation, double homeNm, double minNm,
        double maxNm, string cause, DateTime closedSinceUtc, ClientLifeOptions o)
    {
        var c = o.Calls;
        // Also requires the home distance to fall within minNm and maxNm, both inclusive. The seed
        // string joins the closure's cause, its start ticks and the company, so each closure gives
        // the same client an independent roll per company, and the same closure rerolled gives the
        // same answer.
        return o.Enabled && c.Enabled && !relation.IsDormant
            && relation.Loyalty >= c.MinLoyalty
            && homeNm >= minNm && homeNm <= maxNm
            && LivesRoll.Mixed(relation.ClientId,
                $"call:{cause}:{closedSinceUtc.Ticks.ToString(CultureInfo.InvariantCulture)}:{relation.CompanyId}")
                    .NextDouble() * 100 < c.ChancePercent;
    }

    /// <summary>The first-call timer's reason, naming the closed airport and
    /// why it closed.</summary>
    public static string CallReason(string client, string closedIcao, string cause) =>
        $"{client}'s flight out of {closedIcao} was cancelled ({cause.ToLowerInvariant()})";

    /// <summary>The standing call, as the operator's page sees it: where the
    /// client wants to go and how long it's theirs alone.</summary>
    public static string CallLine(Trip job) =>
        job.FirstCallReason + ". Can you get them home to " + job.DestinationIcao
        + "? It's yours first until "
        + FormattableString.Invariant($"{job.FirstCallUntilUtc:HH:mm}Z, on the Charter board.");

    /// <summary>What the client would have paid without the first call —
    /// <see cref="Trip.ClientPayoutPercent"/>, or the live rate before it was
    /// recorded.</summary>
    public static decimal PayoutBeforeTheCall(Trip trip) =>
        trip.ClientPayoutPercent ?? trip.PayoutPercent;

    /// <summary>Whether a championship round is the final, whatever the data
    /// spells it as.</summary>
    public static bool IsFinal(string? stage) =>
        string.Equals(stage?.Trim(), "Final", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this regular can ask the operator to fly them to
    /// their team's final (<see cref="FinalCallOptions"/>): one loyal enough
    /// to ask, at a chance set by the event's strength. The roll is seeded
    /// per event.</summary>
    public static bool CallsForFinal(ClientRelation relation, string eventId,
        string strength, ClientLifeOptions o)
    {
        var f = o.FinalCalls;
        // Final calls also need the general Calls switch. A strength missing from ChanceByStrength
        // means no call, and the seed uses the event id and company, so each event rolls once per
        // client and company.
        return o.Enabled && o.Calls.Enabled && f.Enabled
            && !relation.IsDormant && relation.Loyalty >= f.MinLoyalty
            && f.ChanceByStrength.TryGetValue(strength, out var chance)
            && Roll(relation.ClientId, $"final:{eventId}:{relation.CompanyId}").NextDouble() * 100 < chance;
    }

    /// <summary>The line a championship regular's final call reads as, in
    /// the trip's remarks: which team and where they'd like to go.</summary>
    public static string FinalLine(string client, string team, string toIcao, DateTime firstUntilUtc) =>
        $"{client}'s team, the {team}, is in the final: they'd like you to fly them to {toIcao}. "
        + "It's yours first until " + firstUntilUtc.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z, on the Charter board.";

    /// <summary>Whether the operator the call was offered to flew it on time.
    /// Never when the trip wasn't a call at all.</summary>
    public static bool CallAnswered(Trip trip, bool deliveredOnTime, ClientLifeOptions o) =>
        o.Enabled && o.Calls.Enabled && trip.FirstCallReason is not null
        && (trip.WeatherCause is not null || trip.FirstCallReason == FinalReason)
        && trip.CompanyId is { } c && c == trip.OfferedToCompanyId
        && deliveredOnTime;

    /// <summary>Whether a logged trip raised a client complaint the operator
    /// can answer for (<see cref="AmendsOptions"/>): only a complaint, and only
    /// when the trip earned revenue. Thanks are never amendable.</summary>
    public static bool Amendable(ClientNote note, decimal revenue, ClientLifeOptions o) =>
        o.Enabled && o.Amends.Enabled
        && note.Kind == ClientNoteKind.Complaint && revenue > 0m;

    /// <summary>The complaint line with the deadline for making it right
    /// appended.</summary>
    public static string AmendableLine(string line, DateTime answerByUtc) =>
        $"{line} Make it right on their page by {answerByUtc.ToString("HH:mm", CultureInfo.InvariantCulture)}Z "
        + $"{answerByUtc.ToString("dddd", CultureInfo.InvariantCulture)}.";

    /// <summary>A percentage of a trip's client revenue, rounded to the
    /// whole unit a bill is paid in.</summary>
    public static decimal Amount(decimal revenue, decimal percent) =>
        Math.Round(revenue * percent / 100, 0, MidpointRounding.AwayFromZero);

    /// <summary>A complaint's standing at a moment in time: whatever was
    /// answered stands, an unanswered one whose window has shut stands as
    /// "Nothing".</summary>
    public static ComplaintAnswer Standing(ClientComplaint c, DateTime nowUtc) =>
        c.Answer == ComplaintAnswer.Nothing && nowUtc >= c.AnswerByUtc
            ? ComplaintAnswer.Nothing
            : c.Answer;

    /// <summary>The loyalty an answer is worth.</summary>
    public static double Loyalty(ComplaintAnswer answer, AmendsOptions o) =>
        answer switch {
            ComplaintAnswer.Refund => o.RefundLoyalty,
            ComplaintAnswer.Credit => o.CreditLoyalty,
            _                      => 0,
        };

    /// <summary>What credit a trip may take against its cash: the balance
    /// still owed on a standing, non-expired credit, never more than the
    /// trip's own revenue.</summary>
    public static decimal CreditUsed(ClientComplaint c, decimal revenue, DateTime nowUtc)
    {
        if (c.Answer != ComplaintAnswer.Credit || c.CreditLeft <= 0 || c.CreditUntilUtc is not { } until
            || nowUtc >= until || revenue <= 0)
            return 0;
        return Math.Min(c.CreditLeft, revenue);
    }
}
