/*
 * Holds the undercut play's tunable settings and the pure rules that judge it. The settings
 * classes are plain property bags whose defaults apply when nothing overrides them. The static
 * Undercut class reads them: Blocker uses HoursOut to say whether a booking qualifies, and Floor,
 * Fee and GapPercent price the offer. Odds sums weighted terms, with Closeness as one of them,
 * then Band turns the result into a word. Rolls are seeded from the play's Guid plus a salt, and
 * nothing here holds mutable state.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

// The settings for the undercut play: the player offers a rival operator's client the same trip cheaper.
public sealed class UndercutOptions
{
    public const string SectionName = "Undercut";

    /// <summary>
    /// Defaults to false, so the play stays off unless a setting turns it on.
    /// </summary>
    public bool Enabled { get; set; }

    // Only a booking made at least this many hours before departure — an offer needs time to cut.
    public double MinHoursOut { get; set; } = 24;
    // The lowest price a player may offer, as a percent of the market price.
    public double MinPricePercentOfMarket { get; set; } = 80;
    // How many undercut offers one player can make in a week, and how many may be open at once.
    public int MaxPlaysPerWeek { get; set; } = 4;
    public int MaxOpen { get; set; } = 2;
    // A client whose trip was undercut isn't chased again on the same route for this many days.
    public double ClientCooldownDays { get; set; } = 14;

    // The range of hours after an offer within which the client decides, and the hours around a match
    // in which the player may sweeten the offer.
    public double[] DecideHours { get; set; } = [];
    /// <summary>
    /// Passed to MatchedLine, which prints it with one decimal at most, so 12 shows as "12" and
    /// 12.5 as "12.5".
    /// </summary>
    public double SweetenHours { get; set; } = 12;
    public double SweetenLeadHours { get; set; } = 3;

    // Points added to the odds when the offer is sweetened.
    public double SweetenPoints { get; set; } = 5;
    public double HonourDays { get; set; } = 14;

    // How many days a client counts as looking around.
    public double LookingDays { get; set; } = 14;
    /// <summary>How far ahead the undercut listing looks for operators' bookings.</summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromDays(14);

    /// <summary>
    /// ClampDiscount keeps discounts between these two values, so Min must not exceed Max or
    /// Math.Clamp throws.
    /// </summary>
    public double MinDiscountPercent { get; set; } = 5;
    public double MaxDiscountPercent { get; set; } = 15;

    // The cut kept by the operator from the client's cancellation fee, by how close to departure the cut lands.
    public List<UndercutFeeBand> FeeBands { get; set; } = [];

    /// <summary>
    /// Undercut.Odds and Undercut.Closeness read these weights.
    /// </summary>
    public UndercutOddsOptions Odds { get; set; } = new();

    // The chance the operator matches the cut, by style, and the adjustment for how the chosen operator is faring.
    public Dictionary<string, double> MatchPercentByStyle { get; set; } = new();

    /// <summary>
    /// Keyed by OperatorHealth names as ToString gives them, and MatchPercentByStyle is keyed by
    /// style names. A missing key adds nothing, and MatchChance clamps the sum to 0–100.
    /// </summary>
    public Dictionary<string, double> HealthAdjust { get; set; } = new();

    // Where an odds figure becomes Fair, Good and Likely; below the first edge is a long shot.
    public double[] BandEdges { get; set; } = [];

    public UndercutRetaliationOptions Retaliation { get; set; } = new();

    public UndercutPushyOptions Pushy { get; set; } = new();

    public UndercutPublicOptions PublicLine { get; set; } = new();
}

// The cut the operator keeps from a cancelled booking's fee, by how close to the flight the cut is made.
public sealed class UndercutFeeBand
{
    // The band applies while a booking leaves in at least this many hours.
    public double FromHoursOut { get; set; }

    /// <summary>
    /// Percent of the operator's price, which Fee rounds to whole currency units.
    /// </summary>
    public double Percent { get; set; }
}

// How the odds of winning the client are built up from what the client wants and what the operator did.
public sealed class UndercutOddsOptions
{
    public double Base { get; set; } = 20;

    /// <summary>
    /// Points per percent of gap, scaled by the client's sensitivity, so a 10% gap at sensitivity 1
    /// adds 15.
    /// </summary>
    public double PricePerPercent { get; set; } = 1.5;

    // How far under (or over) the operator's price the gap can count for, either way.
    public double MaxGapPercent { get; set; } = 20;

    /// <summary>
    /// Scaled by UpgradeFactor, so two classes at factor 1 add 24.
    /// </summary>
    public double UpgradePerClass { get; set; } = 12;

    /// <summary>
    /// Odds clamps the upgrade count to 0 through this value, so a negative count adds nothing.
    /// </summary>
    public int MaxUpgradeClasses { get; set; } = 2;

    // Reputation is read against this middle point.
    public double StandingMiddle { get; set; } = 50;

    /// <summary>
    /// With the defaults, reputation 70 adds (70−50)×0.4 = 8 and reputation 30 takes 8 off.
    /// </summary>
    public double StandingPerPoint { get; set; } = 0.4;

    // Taken off the odds when the client is the operator's regular.
    public double RegularPenalty { get; set; } = 15;

    // Added when the client is looking around.
    public double LookingBonus { get; set; } = 25;

    // Closeness to departure lowers the odds.
    public double ClosenessFullHours { get; set; } = 96;
    /// <summary>
    /// Closeness gives this full penalty at MinHoursOut and scales it linearly down to nothing at
    /// ClosenessFullHours.
    /// </summary>
    public double ClosenessMaxPenalty { get; set; } = 10;

    public double NervousFlyerPenalty { get; set; } = 10;
    public double ImpatientPenalty { get; set; } = 8;
    /// <summary>
    /// The impatient penalty applies only when the booking leaves in fewer than this many hours.
    /// </summary>
    public double ImpatientWithinHours { get; set; } = 72;

    // The odds of a client on a tight budget are multiplied by this.
    public double BudgetFactor { get; set; } = 0.5;

    /// <summary>
    /// Odds clamps its final figure to Min through Max after the budget factor is applied, so Min
    /// must not exceed Max.
    /// </summary>
    public double Min { get; set; } = 5;
    public double Max { get; set; } = 90;
}

// How long an operator's retaliation lasts, and how strongly it weighs.
public sealed class UndercutRetaliationOptions
{
    public double Days { get; set; } = 14;

    public double ChanceFactor { get; set; } = 3;
}

// How the pushy client's persistence shows up afterwards.
public sealed class UndercutPushyOptions
{
    public double Days { get; set; } = 30;

    // Taken off the odds when the client is pushy.
    public double Points { get; set; } = 15;
}

// The public line on the Charter board and the newsfeed — weighted into the rest of the Board's lines.
public sealed class UndercutPublicOptions
{
    public bool Enabled { get; set; } = true;

    public int Weight { get; set; } = 30;

    public int MaxPerDay { get; set; } = 6;
}

// What the odds are built from: the gap, how much the client cares, what the operator did, and the
// client's own temper.
public sealed record UndercutOddsInput(
    double GapPercent,
    double SensitivityFactor,
    int UpgradeClasses,
    double UpgradeFactor,
    double Reputation,
    bool IsRegular,
    bool Looking,
    double HoursOut,
    bool NervousFlyer,
    bool Impatient,
    bool Pushy,
    bool BudgetTight,
    bool Sweetened = false,
    // Points added to the odds as they are.
    double AllegiancePoints = 0);

// The pure half of the undercut play: the window it may act in, the caps that keep it scarce, the rolls
// that decide it, and the sentences the Operations log and the newsfeed show.
public static class Undercut
{
    /// <summary>
    /// The fallback when FeeBands is empty: 168 hours out or more keeps 10%, 72 or more keeps 25%,
    /// anything closer keeps 50%. The list is shared by every call and is only read here.
    /// </summary>
    private static readonly List<UndercutFeeBand> DefaultFeeBands =
    [
        new UndercutFeeBand { FromHoursOut = 168, Percent = 10 },
        new UndercutFeeBand { FromHoursOut = 72, Percent = 25 },
        new UndercutFeeBand { FromHoursOut = 0, Percent = 50 },
    ];

    // The reason a booking cannot be undercut, or null when it can.
    public static string? Blocker(Trip trip, DateTime nowUtc, UndercutOptions o)
    {
        // Checks run in order and the first failing one supplies the reason, so a freelance
        // booking that was never taken reports the first message.
        if (trip.Status != TripStatus.Taken || !trip.OperatorId.HasValue || !trip.ClientId.HasValue)
            return "That isn't an operator's booking.";
        if (trip.IsFreelance || trip.IsFerry) return "That isn't a client's booking.";
        if (trip.TenderKind != TenderKind.None || trip.DirectToPlayer || trip.ContractId.HasValue)
            return "That booking came from a tender, a contract or a direct offer.";

        // The time check comes last, because HoursOut needs a booking that passed the checks
        // above.
        var hoursOut = HoursOut(trip, nowUtc);
        // Once the flight has left, hoursOut is negative and the message shows 0. A booking 10.4
        // hours out against the default 24 reads "It leaves in 10 hours".
        if (hoursOut < o.MinHoursOut)
            return $"It leaves in {Math.Max(0, hoursOut):0} hours; a booking must be at least {o.MinHoursOut:0} hours out.";
        return null;
    }

    /// <summary>
    /// Measures from the first itinerary leg's DepartUtc as LiveFlights.Times gives it, or from
    /// DepartureWindowStartUtc when the itinerary has no legs. The result is fractional and turns
    /// negative after departure.
    /// </summary>
    public static double HoursOut(Trip trip, DateTime nowUtc)
    {
        var legs = Itinerary.Of(trip);
        var departureUtc = legs.Count > 0 ? LiveFlights.Times(trip, legs[0], 0).DepartsUtc : trip.DepartureWindowStartUtc;
        return (departureUtc - nowUtc).TotalHours;
    }

    /// <summary>
    /// Rounds half away from zero to whole units. At 80%, a market of 1,250 gives 1,000, and a
    /// market of 1,251 gives 1,000.8, which rounds to 1,001.
    /// </summary>
    public static decimal Floor(decimal market, UndercutOptions o) =>
        Math.Round(market * (decimal)o.MinPricePercentOfMarket / 100m, 0, MidpointRounding.AwayFromZero);

    // The kept part of the cancellation fee, by how far from the flight the cut lands.
    public static decimal Fee(decimal operatorPrice, double hoursOut, UndercutOptions o)
    {
        // Settings can replace the default bands but cannot leave none.
        var bands = o.FeeBands.Count > 0 ? o.FeeBands : DefaultFeeBands;
        // Takes the band with the highest FromHoursOut not above hoursOut, so 100 hours with the
        // defaults picks the 72-hour band at 25%. On equal FromHoursOut the first listed band
        // wins. When hoursOut is below every band (after departure), the lowest band applies.
        var band = bands.OrderByDescending(b => b.FromHoursOut).FirstOrDefault(b => hoursOut >= b.FromHoursOut)
                   ?? bands.OrderBy(b => b.FromHoursOut).First();
        // An operator price of 4,000 in the 25% band keeps 1,000.
        return Math.Round(operatorPrice * (decimal)band.Percent / 100m, 0, MidpointRounding.AwayFromZero);
    }

    // How far under the operator's price the offer is, in percent; negative when it is over, zero when
    // the operator's price is not positive.
    public static double GapPercent(decimal operatorPrice, decimal offered) =>
        operatorPrice <= 0 ? 0 : (double)((operatorPrice - offered) / operatorPrice * 100m);

    // The chance the client takes the offer, in percent.
    public static double Odds(UndercutOddsInput i, UndercutOptions o)
    {
        // Each term adds or subtracts points from Base. Example with the defaults: 20 + 10% gap at
        // sensitivity 1 (+15) + reputation 60 (+4) at 200 hours out (closeness 0) gives 39, which
        // Band calls "Fair".
        var od = o.Odds;
        var odds = od.Base
                   + Math.Clamp(i.GapPercent, -od.MaxGapPercent, od.MaxGapPercent) * od.PricePerPercent * i.SensitivityFactor
                   + Math.Clamp(i.UpgradeClasses, 0, od.MaxUpgradeClasses) * od.UpgradePerClass * i.UpgradeFactor
                   + (i.Reputation - od.StandingMiddle) * od.StandingPerPoint
                   - (i.IsRegular ? od.RegularPenalty : 0)
                   + (i.Looking ? od.LookingBonus : 0)
                   - Closeness(i.HoursOut, o)
                   - (i.NervousFlyer ? od.NervousFlyerPenalty : 0)
                   - (i.Impatient && i.HoursOut < od.ImpatientWithinHours ? od.ImpatientPenalty : 0)
                   - (i.Pushy ? o.Pushy.Points : 0) + (i.Sweetened ? o.SweetenPoints : 0)
                   + i.AllegiancePoints;
        // Applied after every addition, sweetening and allegiance points included, so a tight
        // budget halves those too. In the example above, 39 becomes 19.5, a "Long shot".
        if (i.BudgetTight) odds *= od.BudgetFactor;
        // The clamp comes last, so Min still holds even after the budget factor.
        return Math.Clamp(odds, od.Min, od.Max);
    }

    /// <summary>
    /// A penalty that grows linearly as departure nears. With the defaults (96 full, 24 minimum),
    /// 60 hours out gives 10 × 36/72 = 5. Below MinHoursOut the clamp holds it at the maximum.
    /// </summary>
    public static double Closeness(double hoursOut, UndercutOptions o)
    {
        var od = o.Odds;
        if (hoursOut >= od.ClosenessFullHours) return 0;
        // Math.Max keeps the span at least 1 when ClosenessFullHours is at or below MinHoursOut,
        // so the division never uses zero or a negative span.
        var span = Math.Max(1, od.ClosenessFullHours - o.MinHoursOut);
        return od.ClosenessMaxPenalty * Math.Clamp((od.ClosenessFullHours - hoursOut) / span, 0, 1);
    }

    // The band an odds figure falls in: Long shot, Fair, Good or Likely — never a number.
    public static string Band(double odds, UndercutOptions o)
    {
        // Configured edges count only when there are exactly three, and they are read as ascending
        // without being sorted. Otherwise the defaults 25/50/75 apply.
        var edges = o.BandEdges is { Length: 3 } ? o.BandEdges : [25, 50, 75];
        double fair, good, likely;
        if (edges.Length == 3)
        {
            fair = edges[0];
            good = edges[1];
            likely = edges[2];
        }
        else
        {
            return "Fair";
        }
        // Each lower edge is inclusive, so odds of exactly 50 read "Good".
        if (odds < fair) return "Long shot";
        if (odds < good) return "Fair";
        if (odds < likely) return "Good";
        return "Likely";
    }

    // Whether the offer is at or above the operator's floor over the market price.
    public static bool CanMatch(decimal offered, decimal market, OperatorStyle style, RivalOptions rivals)
    {
        // A style missing from FloorPercent counts as zero, making the floor the market price
        // itself. A market of 2,000 with a 10% floor needs an offer of at least 2,200 after
        // rounding.
        var floor = market * (decimal)(1 + rivals.FloorPercent.GetValueOrDefault(style.ToString()) / 100d);
        return offered >= Math.Round(floor, 0, MidpointRounding.AwayFromZero);
    }

    public static double MatchChance(OperatorStyle style, OperatorHealth? health, UndercutOptions o)
    {
        // With no health given, only the style's figure counts. A style at 60 with a −20 health
        // adjustment gives 40, and 90 + 30 is held at 100.
        var chance = o.MatchPercentByStyle.GetValueOrDefault(style.ToString());
        if (health is { } h) chance += o.HealthAdjust.GetValueOrDefault(h.ToString());
        return Math.Clamp(chance, 0, 100);
    }

    // How many hours after the offer the client decides, drawn from the play's own seed.
    public static double DecideAfterHours(Guid playId, UndercutOptions o)
    {
        // DecideHours counts only with exactly two values, otherwise 1 to 3 hours. Min and Max
        // make the order of the two values irrelevant.
        var a = o.DecideHours is { Length: 2 } d ? d[0] : 1;
        var b = o.DecideHours is { Length: 2 } d2 ? d2[1] : 3;
        var min = Math.Min(a, b);
        var max = Math.Max(a, b);
        // NextDouble lies in [0, 1), so the result runs from min up to, but not including, max.
        return min + ClientLife.Roll(playId, "undercut-decide").NextDouble() * (max - min);
    }

    // The deterministic roll, in percent, for one step of the play.
    public static double Roll(Guid playId, string salt) => ClientLife.Roll(playId, "undercut-" + salt).NextDouble() * 100;

    /// <summary>
    /// A non-finite percent (NaN or infinity) becomes the minimum. With the defaults, 20 becomes 15
    /// and 2 becomes 5.
    /// </summary>
    public static double ClampDiscount(double percent, UndercutOptions o) =>
        !double.IsFinite(percent) ? o.MinDiscountPercent : Math.Clamp(percent, o.MinDiscountPercent, o.MaxDiscountPercent);

    // The sentences the play writes.
    public static string WonLine(string operatorName, string route, double gapPercent, decimal fee) =>
        string.Create(CultureInfo.InvariantCulture, $"You won {operatorName}'s {route} trip{(gapPercent > 0.05 ? $" at {gapPercent:0.#}% under" : "")}; the cancellation fee, {Usd(fee)}, is paid.");

    public static string MatchedLine(string operatorName, string route, double sweetenHours) =>
        string.Create(CultureInfo.InvariantCulture, $"{operatorName} matched your offer on {route}: sweeten it or walk away within {sweetenHours:0.#} hours.");

    public static string DeclinedLine(string operatorName, string route) =>
        $"The client on {route} stayed with {operatorName}.";

    public static string LostLine(string operatorName, string route) =>
        $"{operatorName} kept the {route} client after your second offer.";

    public static string FailedLine(string route, string why) =>
        $"The {route} play couldn't be completed: {why}";

    public static string PublicLine(string operatorName, string companyName, string icao) =>
        $"{operatorName} lost a booking out of {icao} to {companyName}";

    // What a play for a regular client writes.
    public static string RegularWonLine(string client, string operatorName, double discountPercent, double days) =>
        string.Create(CultureInfo.InvariantCulture, $"{client} will look at you first: their next trip within {days:0.#} days is offered to you at {discountPercent:0.#}% off. {operatorName} was their usual operator.");

    public static string RegularDeclinedLine(string client, string operatorName) =>
        $"{client} stays with {operatorName} for now.";

    /// <summary>
    /// The company appears in parentheses after the client only when it is neither null nor empty.
    /// </summary>
    public static string RegularJobLine(string client, string? clientCompany, string route, double discountPercent) =>
        string.Create(CultureInfo.InvariantCulture, $"{client}{(string.IsNullOrEmpty(clientCompany) ? "" : $" ({clientCompany})")} takes you up on your offer: {route} is offered to you only, at {discountPercent:0.#}% off, on the Charter board.");

    /// <summary>
    /// Always formats in US currency style with no decimals whatever the current culture, so 1,000
    /// shows as "$1,000".
    /// </summary>
    private static string Usd(decimal amount) => amount.ToString("C0", CultureInfo.GetCultureInfo("en-US"));
}

// Picks from a weighted list with the given random.
public static class WeightedPick
{
    // The index of the winning option; 0 when no option carries any weight, -1 when the list is empty.
    public static int Index(Random random, IReadOnlyList<double> weights)
    {
        // Only positive, finite weights go into the total. Zero, negative, NaN and infinite
        // weights can never win.
        var total = 0d;
        foreach (var w in weights)
            if (Counts(w)) total += w;
        // When no weight counts, the first index stands in for a random pick.
        if (total <= 0) return weights.Count > 0 ? 0 : -1;

        // Walks the counted weights, subtracting each from the roll until one exceeds what is
        // left. Weights 1, 0, 3 give a total of 4, and a roll of 2.5 skips index 0 (leaving 1.5),
        // skips index 1 and lands on index 2.
        var roll = random.NextDouble() * total;
        var last = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            if (!Counts(weights[i])) continue;
            if (roll < weights[i]) return i;
            roll -= weights[i];
            last = i;
        }
        // Reached only if floating-point rounding leaves the roll at or above the last counted
        // weight. It then returns the last counted index.
        return last;
    }

    /// <summary>
    /// The same walk as Index, returning the value instead of its position. A list that is already
    /// an IReadOnlyList is used as is, and any other sequence is copied once.
    /// </summary>
    public static T Pick<T>(Random random, IEnumerable<(T Value, double Weight)> items)
    {
        var list = items as IReadOnlyList<(T Value, double Weight)> ?? [.. items];
        if (list.Count == 0) throw new InvalidOperationException("A weighted pick from nothing: the caller checks for an empty list first.");
        var total = 0d;
        foreach (var (_, weight) in list)
            if (Counts(weight)) total += weight;
        // With no counted weight, the first item is returned whatever its weight.
        if (total <= 0) return list[0].Value;

        var roll = random.NextDouble() * total;
        var last = list[0].Value;
        foreach (var (value, weight) in list)
        {
            if (!Counts(weight)) continue;
            if (roll < weight) return value;
            roll -= weight;
            last = value;
        }
        return last;
    }

    // Reads a plain enum name, case-sensitively, or declines.
    public static bool TryName<TEnum>(string name, out TEnum value) where TEnum : struct, Enum =>
        Enum.TryParse(name, out value) && Enum.GetName(value) == name;

    /// <summary>
    /// The single test both pickers use to decide whether a weight takes part.
    /// </summary>
    private static bool Counts(double weight) => weight > 0 && double.IsFinite(weight);
}
