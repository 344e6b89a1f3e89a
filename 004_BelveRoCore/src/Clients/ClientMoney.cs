/*
 * Derives per-client money traits from the client's id and turns them into modifiers that are
 * neutral by default. Traits rolls a band and a sensitivity from an id-seeded RNG. Of adds a
 * yearly budget built from trips, block hours, a band factor, jitter, the industry modifier and a
 * life-event percent, times the hourly rate. The budget feeds UsedPercent, which drives PickFactor
 * and Tight, while sensitivity feeds PayoutShift, UpgradeFactor and TenderPriceFactor. Nothing is
 * cached or shared except the options, so the same client and options reproduce the same traits on
 * every call.
 */
namespace BelveRo.Core.Clients;

using BelveRo.Core.Domain;

/// <summary>The optional per-client budget layer (design-clientMoney.md). Every piece is a pure
/// function; with <c>Enabled</c> off — or data without traits — every caller falls back to
/// byte-identical behaviour.</summary>
public sealed class ClientMoneyOptions
{
    public const string SectionName = "ClientMoney";

    /// <summary>
    /// When off, Traits returns null, so Of yields null and the pick, tight, payout, upgrade and
    /// tender callers all get their neutral results.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Half-width of the uniform noise added to the band's base sensitivity before clamping to
    /// 0..1.
    /// </summary>
    public double SensitivitySpread { get; set; }
    /// <summary>
    /// Budget jitter half-width: the multiplier is drawn from [1 − spread, 1 + spread).
    /// </summary>
    public double BudgetSpread { get; set; }
    /// <summary>
    /// Scales (MeanSensitivity − sensitivity) in PayoutShift; 0 means no shift.
    /// </summary>
    public double PayoutShiftPercent { get; set; }
    /// <summary>
    /// Indexed by band − 1.
    /// </summary>
    public List<string> BandWords { get; set; } = [];
    /// <summary>
    /// Per ArchetypeId, an inclusive [low, high] band range; entries without exactly two values are
    /// ignored.
    /// </summary>
    public Dictionary<string, int[]> BandsByArchetype { get; set; } = [];
    public int[] DefaultBands { get; set; } = [];
    /// <summary>
    /// Its length also caps the band, and an empty array forces band 1.
    /// </summary>
    public double[] SensitivityByBand { get; set; } = [];
    /// <summary>
    /// Fallback sensitivity for an unlisted band, and the neutral point for payout, upgrade and
    /// tender.
    /// </summary>
    public double MeanSensitivity { get; set; } = 0.5;
    public double TypicalBlockHours { get; set; } = 2.0;
    /// <summary>
    /// Missing entries count as 1.
    /// </summary>
    public double[] BudgetFactorByBand { get; set; } = [];
    public double JobSpreadFactor { get; set; } = 1.0;
    /// <summary>
    /// Two-entry [min, max] clamp, used only when exactly two values are given and the minimum
    /// comes first.
    /// </summary>
    public double[] UpgradeFactor { get; set; } = [];
    public double[] TenderPriceFactor { get; set; } = [];
    /// <summary>
    /// Budget-used percent at or above which the pick weight drops.
    /// </summary>
    public double LowBudgetAtPercent { get; set; } = 100.0;
    public double LowBudgetPickFactor { get; set; } = 1.0;
    public double TightAtPercent { get; set; } = 100.0;
    /// <summary>
    /// Passed as floorDays to ClientCancels.BudgetUsedPercent.
    /// </summary>
    public int BudgetFloorDays { get; set; } = 30;
    /// <summary>
    /// Sector beta, 1 when the industry is absent.
    /// </summary>
    public Dictionary<string, double> IndustryBeta { get; set; } = [];
    /// <summary>
    /// Symmetric bound: a 140 index with beta 1 gives 40, which is clamped to 25.
    /// </summary>
    public double IndustryClampPercent { get; set; } = 25.0;
}

/// <summary>A client's client-money traits — the levers that make the deal modifiers. The band
/// is the vetting investment; the rest are derived.</summary>
public sealed record ClientMoneyTraits(int Band, double Sensitivity, decimal Budget);

/// <summary>The pure functions of the client-money layer; tunables flow from
/// <see cref="ClientMoneyOptions"/>, nothing is hard-coded.</summary>
public static class ClientMoney
{
    /// <summary>The per-client, per-concern RNG: id-keyed like every other layer, the salt
    /// keeping the budget noise stream off the band/sensitivity stream.</summary>
    private static Random Roll(Guid id, string salt)
    {
        // Seed arithmetic is unchecked, so it wraps on overflow. It hashes the id bytes and then
        // the salt, so the value never depends on string.GetHashCode.
        var seed = 29;
        foreach (var b in id.ToByteArray())
            seed = (seed * 31) + b;
        foreach (var ch in salt)
            seed = (seed * 31) + ch;
        return new Random(seed);
    }

    /// <summary>Band + sensitivity only — no audience — so timing and value rolls read traits
    /// without importing the pool; the budget is derived upstream from both plus the money
    /// channel. Null when the layer is off or the traits aren't there yet (pre-init).</summary>
    public static (int Band, double Sensitivity)? Traits(Client c, ClientMoneyOptions? o)
    {
        if (o is not { Enabled: true })
            return null;
        var bands = o.BandsByArchetype.TryGetValue(c.ArchetypeId, out var b) && b is { Length: 2 }
            ? b
            : o.DefaultBands is { Length: 2 } ? o.DefaultBands : [1, 1];
        // Draw order matters: the band takes the first value and sensitivity the second, so
        // reordering them would change every client's traits.
        var rng = Roll(c.Id, "money");
        // The bounds may come in either order. For example, range [2,4] rolls 4, BandShift +1
        // gives 5, and with four sensitivity entries the band is clamped to 4.
        var band = Math.Clamp(
            rng.Next(Math.Min(bands[0], bands[1]), Math.Max(bands[0], bands[1]) + 1) + c.BandShift,
            1,
            Math.Max(1, o.SensitivityByBand.Length));
        var baseSens = o.SensitivityByBand.Length >= band
            ? o.SensitivityByBand[band - 1]
            : o.MeanSensitivity;
        // With base 0.6, spread 0.2 and NextDouble 0.75, this gives 0.6 + 0.5 × 0.2 = 0.7, rounded
        // to three places.
        var sensitivity = Math.Round(
            Math.Clamp(
                baseSens + ((rng.NextDouble() * 2d) - 1d) * o.SensitivitySpread,
                0d,
                1d),
            3);
        return (band, sensitivity);
    }

    /// <summary>Band + sensitivity + budget from the client's activity — a fleet upgrade
    /// raises the budget one notch through this function alone. Null when the traits aren't
    /// there.</summary>
    public static ClientMoneyTraits? Of(
        Client c,
        decimal hourlyRate,
        double? indexPercent,
        ClientMoneyOptions? o)
    {
        // A non-null result from Traits implies o is non-null and enabled, which justifies o!
        // below.
        if (Traits(c, o) is not (var band, var sensitivity))
            return null;
        // A separate salt, so adding budget draws never shifts the band or sensitivity rolls.
        var rngB = Roll(c.Id, "budget");
        var factor = o!.BudgetFactorByBand.Length >= band ? o.BudgetFactorByBand[band - 1] : 1d;
        var jitter = 1d + (((rngB.NextDouble() * 2d) - 1d) * o.BudgetSpread);
        var mod = 1d + (IndustryPercent(c.Profile.Industry, indexPercent, o) / 100d);
        // Trips count as at least 1, and the life-event value is read as a percent. For example,
        // 10 trips × 2 h × factor 1.5 × jitter 1 × mod 1.1 × 100/100 gives 33 hours, and at rate
        // 5000 that is 165000.
        var annual = (decimal)(Math.Max(1, c.TripsPerYear) * o.TypicalBlockHours
            * factor * jitter * mod * ClientLifeEvents.Budget(c) / 100.0) * hourlyRate;
        // Rounds to whole units using decimal's default banker's rounding.
        return new ClientMoneyTraits(band, sensitivity, Math.Round(annual, 0));
    }

    /// <summary>The industry budget modifier in percent (fuel-shaped, design-industryDriver.md):
    /// the index's deviation from its mean (100) times the client's sector beta, clamped.
    /// Zero when there is no index; at the mean the deviation is zero as well. The shock and
    /// the budget read one value by construction.</summary>
    public static double IndustryPercent(string industry, double? indexPercent, ClientMoneyOptions o) =>
        indexPercent is { } idx
            ? Math.Clamp(
                (idx - 100.0) * (o.IndustryBeta.TryGetValue(industry, out var b) ? b : 1d),
                -o.IndustryClampPercent,
                o.IndustryClampPercent)
            : 0d;

    /// <summary>Percent of the trips-year budget already spent — SpentThisYear only exists for
    /// the current trips-year, so a fresh year reads 0.</summary>
    public static double UsedPercent(Client c, ClientMoneyTraits t, DateTime nowUtc, int floorDays)
    {
        // Spending recorded for another calendar year counts as zero.
        var spent = c.TripYear == nowUtc.Year ? c.SpentThisYear : 0m;
        return ClientCancels.BudgetUsedPercent(spent, t.Budget, nowUtc.DayOfYear, floorDays);
    }

    /// <summary>The weighted pick's share for a client past its low-budget threshold — 1 at
    /// default (threshold 100), so traits-empty data stays byte-identical.</summary>
    public static double PickFactor(Client c, ClientMoneyTraits? t, DateTime nowUtc, ClientMoneyOptions? o)
    {
        if (t is null || o is not { Enabled: true })
            return 1d;
        var used = UsedPercent(c, t, nowUtc, o.BudgetFloorDays);
        // The comparison includes the threshold itself, so exactly reaching LowBudgetAtPercent
        // already applies the factor.
        return used >= o.LowBudgetAtPercent ? o.LowBudgetPickFactor : 1d;
    }

    /// <summary>The peek's tight signal — design-clientMoney.md ⁂: past TightAtPercent of the
    /// budget used, "unlikely to upgrade" (default: only past 100 %, the overrun).</summary>
    public static bool Tight(Client c, ClientMoneyTraits? t, DateTime nowUtc, ClientMoneyOptions? o)
    {
        if (t is null || o is not { Enabled: true })
            return false;
        // Reads the same used percent as PickFactor but against its own threshold, so the two
        // signals can trip at different points.
        return UsedPercent(c, t, nowUtc, o.BudgetFloorDays) >= o.TightAtPercent;
    }

    /// <summary>The additive profit+commission bonus of a job: (mean − sensitivity) × fraction —
    /// the price-sensitive client pays more per load, the coverable one less. 0 at default;
    /// traits-empty data never carries a shift.</summary>
    public static double PayoutShift(double sensitivity, ClientMoneyOptions o) =>
        (o.MeanSensitivity - sensitivity) * o.PayoutShiftPercent;

    /// <summary>The class-upgrade chance factor — monotone-decreasing in sensitivity; the
    /// divide-by-zero guards mirror LoadFlex.ValueFactor. 1 at default.</summary>
    public static double UpgradeFactor(double sensitivity, ClientMoneyOptions o) =>
        o.MeanSensitivity >= 1d
            ? 1d
            : Clamp((1d - sensitivity) / (1d - o.MeanSensitivity), o.UpgradeFactor);

    /// <summary>The tender price-willingness factor for mid-tiers (gold is cost-plus) —
    /// monotone-increasing in sensitivity; 1 at default.</summary>
    public static double TenderPriceFactor(double sensitivity, ClientMoneyOptions o) =>
        o.MeanSensitivity <= 0d
            ? 1d
            : Clamp(sensitivity / o.MeanSensitivity, o.TenderPriceFactor);

    /// <summary>The player-facing word for a band, for the peek and the dossier — null when the
    /// band is out of range or the words are unconfigured.</summary>
    public static string? BandWord(int band, ClientMoneyOptions o) =>
        band >= 1 && band <= o.BandWords.Count ? o.BandWords[band - 1] : null;

    /// <summary>The class one step below — the payout-shift comparison's reference; Regional
    /// (the bottom) stands for itself.</summary>
    public static AircraftClass Smaller(AircraftClass cls, IEnumerable<AircraftClass> classes) =>
        classes.Where(k => k < cls && k != AircraftClass.Regional).DefaultIfEmpty(cls).Max();

    /// <summary>
    /// Math.Clamp throws when range[0] exceeds range[1], so configured ranges must list the minimum
    /// first.
    /// </summary>
    private static double Clamp(double v, double[] range) =>
        range is { Length: 2 } ? Math.Clamp(v, range[0], range[1]) : v;
}
