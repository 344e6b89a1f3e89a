/*
 * Turns an admin's draft of sourced figures into an aircraft type, and checks and edits that type.
 * Build copies each figure's value into the type and writes a "kind: source" line beside it.
 * Missing reports the required figures the draft leaves null. Balance runs the type and the
 * supplied costs through Balancing.Check and returns the failed rules as text. Unfill clears an
 * automatically filled figure and strips its mark from the source text, but only while the type
 * still holds that filled value.
 */
using System.Text.Json;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Charters;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;
using BelveRo.Core.Seed;
using AircraftType = BelveRo.Core.Domain.AircraftType;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    /// <summary>The figures a type can't be added without.</summary>
    public static readonly string[] RequiredFigures =
        ["MinCrew", "MaxPax", "RangeNm", "MaxCruiseKtas", "MtowLb", "FuelCapacityUsGal", "UsedValueUsd"];

    /// <summary>The figures a simulator's own data can settle.</summary>
    private static readonly string[] SimFields = ["FuelCapacityUsGal", "BasicOperatingWeightLb", "MaxPayloadLb", "MaxZeroFuelWeightLb"];

    /// <summary>Which figures each kind of source may settle; null where it may settle any.</summary>
    public static readonly IReadOnlyDictionary<string, string[]?> KindFields = new Dictionary<string, string[]?>(StringComparer.OrdinalIgnoreCase)
    {
        ["official"] = null, ["sim figure"] = SimFields, ["addon figure"] = SimFields,
        ["press"] = ["BasicOperatingWeightLb", "MaxPayloadLb", "MaxZeroFuelWeightLb"],
        ["BCA estimate"] = ["BasicOperatingWeightLb", "MaxPayloadLb"],
        ["previous generation"] = ["BasicOperatingWeightLb", "MaxPayloadLb"], ["derived"] = ["BasicOperatingWeightLb"],
        ["estimate"] = ["NewPriceMillionsUsd", "UsedValueUsd"],
    };

    /// <summary>The kinds of source an admin picks from.</summary>
    public static readonly string[] Kinds = ["official", "press", "BCA estimate", "previous generation", "derived", "sim figure", "estimate", "addon figure"];

    /// <summary>
    /// Uses the same options instance as ModelCatalog, so JSON here follows the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = ModelCatalog.Json;

    /// <summary>The draft's figures, in the order the page reads them.</summary>
    private static IEnumerable<(string Field, SourcedFigure?)> Figures(NewTypeDraft d) =>
    [
        ("MinCrew", d.MinCrew), ("MaxPax", d.MaxPax),
        ("RangeNm", d.RangeNm), ("MaxCruiseKtas", d.MaxCruiseKtas),
        ("CeilingFt", d.CeilingFt), ("TakeoffFt", d.TakeoffFt),
        ("LandingFt", d.LandingFt), ("MtowLb", d.MtowLb), ("FuelCapacityUsGal", d.FuelCapacityUsGal),
        ("BasicOperatingWeightLb", d.BasicOperatingWeightLb), ("MaxPayloadLb", d.MaxPayloadLb),
        ("MaxZeroFuelWeightLb", d.MaxZeroFuelWeightLb), ("FirstDeliveryYear", d.FirstDeliveryYear),
        ("NewPriceMillionsUsd", d.NewPriceMillionsUsd), ("UsedValueUsd", d.UsedValueUsd)];
    /// <summary>
    /// Walks Figures in page order, so a draft lacking MtowLb and MinCrew yields ["MinCrew",
    /// "MtowLb"] whatever order RequiredFigures lists them in.
    /// </summary>
    private static List<string> Missing(NewTypeDraft d) =>
        Figures(d).Where(x => RequiredFigures.Contains(x.Field) && x.Item2 is null)
            .Select(x => x.Field).ToList();

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and otherwise returns the trimmed text,
    /// cut to a maximum length; "  abc " gives "abc".
    /// </summary>
    private string? TrimmedText(string? s)
    {
        string? t = s?.Trim();
        return string.IsNullOrEmpty(t) ? null : Cut(t, _options.MaxTextChars);
    }
    /// <summary>
    /// Kind "press" with Source " mag " gives "press: mag"; a null figure gives null.
    /// </summary>
    internal static string? FigureSource(SourcedFigure? f) => f is null ? null : $"{f.Kind}: {f.Source.Trim()}";
    /// <summary>
    /// Math.Round's default rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    internal static int? FigureValue(SourcedFigure? f) => f is null ? null : (int)Math.Round(f.Value);

    /// <summary>The studio type the admin's figures make of the submission.</summary>
    private AircraftType Build(NewTypeDraft d)
    {
        // The trimmed name keys the Id below and also becomes JetCardName.
        string name = d.Name.Trim();
        // Gives one "Field: kind: source" entry per present figure, joined by " | ", for example
        // "MinCrew: official: manual | MaxPax: press: mag"; it is appended to Sources.
        string weights = string.Join(" | ", Figures(d).Where(x => x.Item2 is not null).Select(x => $"{x.Item1}: {FigureSource(x.Item2)}"));
        // Covers only the three load figures, labelled BOW, payload and MZFW and joined by "; ".
        // It becomes WeightsSource, or null when all three are absent.
        string loads = string.Join("; ", new[] { ("BOW", d.BasicOperatingWeightLb), ("payload", d.MaxPayloadLb), ("MZFW", d.MaxZeroFuelWeightLb) }
            .Where(x => x.Item2 is not null).Select(x => $"{x.Item1} ({FigureSource(x.Item2)})"));
        // True only when the BOW figure's kind is "sim figure", ignoring case; a null BOW gives
        // false.
        bool bowIsEmpty = d.BasicOperatingWeightLb?.Kind.Equals("sim figure", StringComparison.OrdinalIgnoreCase) == true;
        // d.Class must be set, because .Value on a null throws. FirstDeliveryYear and MinCrew are
        // rounded to int, while most other figures are copied unrounded. A blank InProduction
        // becomes "Unclear", and Sources and Notes are cut to 4000 and 2000 characters.
        var type = new AircraftType
        {
            Id = StableGuid.Create(StableGuid.SeedNamespace, $"aircraft-type:{name}"),
            Class = d.Class!.Value, JetCardName = name, Icao = d.Icao.Trim().ToUpperInvariant(),
            ReferenceModel = d.ReferenceModel.Trim(),
            InProduction = string.IsNullOrWhiteSpace(d.InProduction) ? "Unclear" : d.InProduction.Trim(),
            FirstDeliveryYear = FigureValue(d.FirstDeliveryYear), DeliveryYearsSources = FigureSource(d.FirstDeliveryYear),
            MinCrew = FigureValue(d.MinCrew), MinCrewSource = FigureSource(d.MinCrew), MaxPax = FigureValue(d.MaxPax),
            RangeNm = d.RangeNm?.Value, RangeBasis = FigureSource(d.RangeNm), MaxCruiseKtas = d.MaxCruiseKtas?.Value,
            CeilingFt = d.CeilingFt?.Value, TakeoffFt = d.TakeoffFt?.Value, TakeoffBasis = FigureSource(d.TakeoffFt),
            LandingFt = d.LandingFt?.Value, LandingBasis = FigureSource(d.LandingFt), MtowLb = d.MtowLb?.Value,
            FuelCapacityUsGal = d.FuelCapacityUsGal?.Value,
            BasicOperatingWeightLb = d.BasicOperatingWeightLb?.Value, BasicOperatingWeightIsEmpty = bowIsEmpty,
            MaxPayloadLb = d.MaxPayloadLb?.Value,
            MaxPayloadIncludesCrew = d.MaxPayloadLb?.Kind.Equals("sim figure", StringComparison.OrdinalIgnoreCase) == true,
            MaxZeroFuelWeightLb = d.MaxZeroFuelWeightLb?.Value,
            WeightsBasis = bowIsEmpty ? "BOW: empty" : null,
            WeightsSource = loads == "" ? null : loads,
            JetCardPriceMillionsUsd = d.NewPriceMillionsUsd is { } price ? (decimal)price.Value : null,
            SourceType = AddedSourceType,
            Sources = Cut($"{d.Sources.Trim()} | {weights}", 4000),
            Notes = Cut($"Added on Charter Inc's server by an admin from a scanned model ({Now:yyyy-MM-dd}; docs/models-plan.md)."
                + (d.Note is { Length: > 0 } n ? $" {n}" : ""), 2000),
        };
        return type;
    }

    /// <summary>The balancing rules the type's economics fail.</summary>
    private List<string> Balance(AircraftType type, TypeCostOptions costs)
    {
        // A class with no entry in the rate table gets a null rate instead of an exception.
        decimal? rate = _economy.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(type.Class), out decimal r) ? r : null;
        // Costs of zero or less are passed as null. The yearly fixed figure is null when
        // FixedCostsPerYear is empty; otherwise it is the sum of fixed cost, crew salary and crew
        // training.
        var e = new TypeEconomics(type.Icao, type.JetCardName, type.Class, rate,
            costs.MarketValueUsd > 0 ? costs.MarketValueUsd : null,
            costs.FuelBurnGalPerBlockHour > 0 ? costs.FuelBurnGalPerBlockHour : null,
            costs.NonFuelVariableCostPerBlockHour > 0 ? costs.NonFuelVariableCostPerBlockHour : null,
            costs.FixedCostsPerYear.Count > 0 ? costs.FixedCostPerYear + costs.CrewSalaryPerYear + costs.CrewTrainingPerYear : null);
        try
        {
            // Keeps only the failed rules, each as "Rule: Detail"; an empty list means every rule
            // passed.
            return Balancing.Check(e, _economy).Rules.Where(x => !x.Pass).Select(x => $"{x.Rule}: {x.Detail}").ToList();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or DivideByZeroException or OverflowException)
        {
            // These four exception types become a single entry, so callers see the failure as one
            // unmet rule; any other exception propagates.
            return [$"The balancing check couldn't run: {ex.Message}"];
        }
    }

    /// <summary>Takes a filled figure back out of the type, as long as the type still holds the value that was filled.</summary>
    private static void Unfill(AircraftType type, TypeFigureFill fill)
    {
        // Needs a current value within 0.5 of the filled one: a fill of 4000 with the type at
        // 4000.4 is cleared, and at 4001 it is left untouched.
        if (ModelFigureRules.TypeValue(type, fill.Field) is not { } current || Math.Abs(current - fill.Value) > 0.5) return;
        // Each case nulls the figure, resets any flag tied to it and strips the fill's mark from
        // the text that carries it.
        switch (fill.Field)
        {
            // The fuel mark sits in Sources among " | " entries; an empty result is stored as ""
            // rather than null.
            case ModelFigure.FuelCapacityUsGal:
                type.FuelCapacityUsGal = null;
                type.Sources = Strip(type.Sources, fill.Mark, " | ") ?? "";
                return;
            case ModelFigure.BasicOperatingWeightLb:
                type.BasicOperatingWeightLb = null;
                // The empty-weight flag only describes a BOW value, so it is reset together with
                // that value.
                type.BasicOperatingWeightIsEmpty = false;
                type.WeightsSource = Strip(type.WeightsSource, fill.Mark, "; ");
                return;
            case ModelFigure.MaxPayloadLb:
                type.MaxPayloadLb = null;
                // The includes-crew flag belongs to the payload value and is reset with it.
                type.MaxPayloadIncludesCrew = false;
                type.WeightsSource = Strip(type.WeightsSource, fill.Mark, "; ");
                return;
            case ModelFigure.MaxZeroFuelWeightLb:
                type.MaxZeroFuelWeightLb = null;
                type.WeightsSource = Strip(type.WeightsSource, fill.Mark, "; ");
                return;
            // Fields without a case are left unchanged.
            default:
                return;
        }
    }

    private static string? Strip(string? text, string mark, string separator)
    {
        if (text is null) return null;
        // Removing the separator with the mark avoids a dangling separator: "A; M; B" with mark
        // "M" and separator "; " becomes "A; B". The second Replace then removes any remaining
        // bare mark.
        string rest = text.Replace(separator + mark, "", StringComparison.Ordinal).Replace(mark, "", StringComparison.Ordinal).Trim();
        // Text reduced to nothing becomes null.
        return rest.Length == 0 ? null : rest;
    }

    /// <summary>
    /// Truncates to the first max characters without any marker; shorter strings come back as they
    /// are.
    /// </summary>
    private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>
    /// Carries no result and a false flag, with the reason in both message slots.
    /// </summary>
    private static ModelSendResult Refused(string why) => new(null, false, why, why);

    /// <summary>
    /// The decision stays Pending, and the reason fills both text slots.
    /// </summary>
    private static ModelReviewOutcome Refusal(string why) => new(why, why, ModelDecision.None, null);
}
