/*
 * Decides whether, when and why an operator passes a booked trip to its overflow pool, and how the
 * resulting offer runs. Draw takes three values from one Random in a fixed order (chance, moment,
 * then the reason through Reason), so a seeded stream repeats a pass-on exactly. OfferedNow,
 * WithinCaps, InReach and StillOffered each answer one test an offer must meet. ExpiresUtc sets
 * its deadline, and HoldUntilUtc with Held bars courting the client afterwards. Nothing here keeps
 * state: every answer comes from the arguments and PassOnOptions, and the remaining members only
 * build display text.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// What one drawn pass-on names: the moment it lands, pure so the roll can be
/// pinned, and the reason it will give, drawn from its own weights (p.162).
/// </summary>
public sealed record PassOnDraw(DateTime AtUtc, PassOnReason Reason);

/// <summary>
/// The operator passing its booked trips to its overflow pool, pure (p.162): a
/// pool operator's fail chance, the roll for when and why in a trip's window,
/// the offer's timing and caps, and the words the offers are shown with.
/// </summary>
public static class PassOnRules
{
    /// <summary>The words a passed-on trip is refused a sub-charter with (p.162).</summary>
    public const string NoSubcharter = "An operator passed it to you to fly: it can't go to another one.";

    /// <summary>The words a passed-on trip's fixed times are given with (p.163).</summary>
    public const string TimesLocked = "Its operator promised these times to its client: they can't move.";

    /// <summary>
    /// The percentage a style's trips are passed on at (p.162), from the
    /// sub-charter settings; zero for a style with none.
    /// </summary>
    public static double FailPercent(OperatorStyle style, SubcharterOptions subcharter)
        => subcharter.FailPercent.GetValueOrDefault(style.ToString());

    /// <summary>
    /// The pass-on's moment and reason, drawn from the operator's own stream
    /// (p.162): null when booked inside the near notice or against the
    /// percentage's chance; otherwise one draw pins the instant within the
    /// notice window and another the reason.
    /// </summary>
    public static PassOnDraw? Draw(DateTime bookedUtc, DateTime departsUtc, double failPercent, Random random, PassOnOptions o)
    {
        // A trip booked closer than NearHours to departure is never passed on, and returning here
        // uses no random number, so the stream is not advanced.
        if ((departsUtc - bookedUtc).TotalHours < o.NearHours)
            return null;

        // First draw, the chance. NextDouble is below 1, so a failPercent of 0 never passes and
        // 100 always does; at 5, only draws under 0.05 go on.
        if (random.NextDouble() * 100 >= failPercent)
            return null;

        // The window runs from the later of the booking and departure minus FarHours, to departure
        // minus NearHours. The check above keeps the booking at or before the window's end, so the
        // span is never negative. With near 4 and far 36, a trip booked 28 hours out gets a
        // 24-hour window starting at the booking.
        var start = Max(bookedUtc, departsUtc.AddHours(-o.FarHours));
        var end = departsUtc.AddHours(-o.NearHours);
        // Second draw, the moment: a uniform fraction of the window's ticks, added to its start.
        var at = start.AddTicks((long)((end - start).Ticks * random.NextDouble()));

        // Third draw, the reason. Keeping chance, moment and reason in this order is what lets the
        // same seed give the same pass-on.
        return new PassOnDraw(at, Reason(random.NextDouble(), o));
    }

    /// <summary>
    /// The reason that draw names, inverse-CDF over the weight table (p.162): the
    /// row's own order and weights decide it, a zero-weight reason never draws,
    /// and a table with nothing drawable falls back to an aircraft down.
    /// </summary>
    public static PassOnReason Reason(double draw, PassOnOptions o)
    {
        // Weights are read by each member's name, in the enum's declaration order, so that order
        // decides which reason owns each slice of the draw. Missing names count 0, and negative
        // weights are raised to 0.
        var weights = Enum.GetValues<PassOnReason>()
            .Select(r => (Reason: r, Weight: Math.Max(0, o.ReasonWeights.GetValueOrDefault(r.ToString()))))
            .ToList();

        var total = weights.Sum(w => w.Weight);
        // With no positive weight, every reason is undrawable, so the aircraft reason is returned
        // without using the draw.
        if (total <= 0)
            return PassOnReason.Aircraft;

        // The draw, in [0, 1), is scaled to the total and walked down the slices. With weights 1
        // and 3 in that order, a draw of 0.5 becomes 2: it passes the first slice, leaves 1, and
        // lands in the second.
        var remaining = draw * total;
        foreach (var w in weights)
        {
            // Strict less-than means a zero-weight slice can never be chosen here.
            if (remaining < w.Weight)
                return w.Reason;

            remaining -= w.Weight;
        }

        // Reached only if the draw runs past every slice, as with a draw of 1 or rounding in the
        // sums. The last reason with a positive weight is taken, and the total check above
        // guarantees one exists.
        return weights.Last(w => w.Weight > 0).Reason;
    }

    /// <summary>
    /// Whether the offer still stands (p.163): the trip is still at least the
    /// near notice away.
    /// </summary>
    public static bool StillOffered(DateTime departsUtc, DateTime now, PassOnOptions o)
        => (departsUtc - now).TotalHours >= o.NearHours;

    /// <summary>
    /// Whether the turn has come to the pool (p.162, p.165): first takes the work
    /// at once; after-partners waits for the partners' head start unless no
    /// partner fits; any other turn never comes.
    /// </summary>
    public static bool OfferedNow(PassOnTurn turn, DateTime foundUtc, bool aPartnerFits, DateTime now, PassOnOptions o)
        => turn switch
        {
            PassOnTurn.First => true,
            PassOnTurn.AfterPartners => !aPartnerFits || now >= foundUtc.AddHours(o.PartnerFirstHours),
            _ => false,
        };

    /// <summary>
    /// Whether one more offer to the company stays within the caps (p.162): the
    /// open ones and the past week's both.
    /// </summary>
    public static bool WithinCaps(int openNow, int offeredInWeek, PassOnOptions o)
        => openNow < o.MaxOpenPerCompany && offeredInWeek < o.MaxPerCompanyPerWeek;

    /// <summary>
    /// When the offer runs out on its own (p.163): the answer window past the
    /// offer, but no later than the trip's minimum lead before departure.
    /// </summary>
    public static DateTime ExpiresUtc(DateTime offeredUtc, DateTime departsUtc, double minLeadHours, PassOnOptions o)
        => Min(offeredUtc.AddHours(o.AnswerHours), departsUtc.AddHours(-minLeadHours));

    /// <summary>
    /// Whether a company is close enough to fly a pass-on (p.162): within the
    /// search distance, and able to ferry there in time to be there before
    /// departure by the set margin.
    /// </summary>
    public static bool InReach(double nm, double ferryHours, DateTime now, DateTime departsUtc, PassOnOptions o)
        => nm <= o.SearchNm && now.AddHours(ferryHours) <= departsUtc.AddHours(-o.ThereBeforeHours);

    /// <summary>When a company's aircraft gets there (p.162): now plus the ferry.</summary>
    public static DateTime ThereAtUtc(DateTime now, double ferryHours) => now.AddHours(ferryHours);

    /// <summary>
    /// The net a company takes on a pass-on (p.162): the price less its own
    /// empty-flight cost.
    /// </summary>
    public static decimal Net(decimal price, decimal emptyFlightCost) => price - emptyFlightCost;

    /// <summary>
    /// The soliciting hold a pass-on leaves (p.163): the operator's client may
    /// not be courted until this many days past the trip's planned end.
    /// </summary>
    public static DateTime HoldUntilUtc(DateTime plannedEndUtc, PassOnOptions o)
        => plannedEndUtc.AddDays(o.NoSolicitDays);

    /// <summary>Whether the hold still binds (p.163): until its end has passed.</summary>
    public static bool Held(DateTime? holdUntilUtc, DateTime now) => holdUntilUtc is { } until && now < until;

    /// <summary>
    /// The loyalty scale over a raw change (p.163): gains and losses each by
    /// their own factor.
    /// </summary>
    public static double LoyaltyScale(double change, PassOnOptions o)
        => change * (change > 0 ? o.LoyaltyGainFactor : o.LoyaltyLossFactor);

    /// <summary>The reason in words for the offer's own read, what the row names (p.163).</summary>
    public static string ReasonWords(PassOnReason reason)
        => reason switch
        {
            PassOnReason.Crew => "a crew out of hours",
            PassOnReason.DoubleBooked => "two trips at once",
            _ => "an aircraft down",
        };

    /// <summary>
    /// The offer line (p.163): the operator, the trip, when it leaves, what it
    /// pays and when the answer is due.
    /// </summary>
    public static string OfferLine(string operatorName, string route, DateTime departsUtc, decimal price, DateTime expiresUtc)
        => FormattableString.Invariant(
            $"{operatorName} offers you {route} {departsUtc:d MMM HH:mm}Z, {price:$#,0} · answer by {expiresUtc:HH:mm}Z");

    /// <summary>
    /// The confirmation words for taking a pass-on: what it pays and what
    /// missing it costs.
    /// </summary>
    public static string ConfirmWords(string operatorName, string route, string registration, decimal price, decimal missFee, double missLoyalty, double missReputation)
        => FormattableString.Invariant(
            $"Fly {operatorName}'s client {route} in {registration} for {price:$#,0}. It's on your Booked tab; missing it costs {missFee:$#,0}, {missLoyalty:0.#} loyalty and {missReputation:0.#} reputation.");

    /// <summary>The line shown once a pass-on is accepted.</summary>
    public static string AcceptedLine(string operatorName, string clientName, string route)
        => $"You're flying {clientName} {route} for {operatorName}: it's on your Booked tab.";

    /// <summary>The soliciting hold's page line (p.163).</summary>
    public static string HoldWords(string operatorName, DateTime holdUntilUtc)
        => FormattableString.Invariant(
            $"You flew them for {operatorName}: you can't court them until {holdUntilUtc:d MMM}.");

    /// <summary>The client's one-line record of a flown pass-on (p.163).</summary>
    public static string HistoryLine(string companyName, string operatorName, string route)
        => $"{companyName} flew me for {operatorName}, {route}";

    /// <summary>
    /// Used by Draw to start the window at the booking whenever the booking falls after departure
    /// minus FarHours.
    /// </summary>
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Used by ExpiresUtc: an offer made at 10:00 with a 3-hour answer window, for a 15:00
    /// departure needing 4 hours' lead, expires at 11:00, the earlier of 13:00 and 11:00.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
