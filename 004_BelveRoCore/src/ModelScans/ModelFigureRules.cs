/*
 * The rules for the figures a sim model's scan can give a library type: the four figures a scan
 * may fill (usable fuel, basic operating weight, max payload, max zero-fuel weight), how each is
 * read off a scan and off a type, what they are called, which readings are beyond belief, when
 * enough companies' scans agree on one, and why a fill is refused. Scrubbed drops the readings of
 * a scan that contradict each other before anything is matched or compared.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.ModelScans;

/// <summary>Reads, checks and agrees the figures of model scans (<see cref="ModelFigure"/>).</summary>
public static class ModelFigureRules
{
    /// <summary>
    /// A scan with its contradicting readings dropped: unusable fuel that is not below the
    /// capacity, an empty weight not below the gross weight, a zero-fuel weight outside empty to
    /// gross, and a flaps-down stall above the clean stall.
    /// </summary>
    public static ModelScan Scrubbed(ModelScan s) => s with
    {
        UnusableFuelGal = s.UnusableFuelGal is { } u && s.FuelCapacityGal is { } cap && u >= cap ? null : s.UnusableFuelGal,
        EmptyWeightLb = s.EmptyWeightLb is { } e && s.MaxGrossWeightLb is { } g && e >= g ? null : s.EmptyWeightLb,
        MaxZeroFuelWeightLb = s.MaxZeroFuelWeightLb is { } z
            && (s.MaxGrossWeightLb is { } gross && z > gross || s.EmptyWeightLb is { } empty && z <= empty) ? null : s.MaxZeroFuelWeightLb,
        StallFlapsKt = s.StallFlapsKt is { } f && s.StallCleanKt is { } c && f > c ? null : s.StallFlapsKt,
    };

    /// <summary>
    /// The readings of a scan beyond the options' credibility bounds, one line each; empty when
    /// every reading is believable.
    /// </summary>
    public static IReadOnlyList<string> Problems(ModelScan s, ModelOptions o)
    {
        var problems = new List<string>();
        void Over(string what, double? value, double bound, string unit)
        {
            if (value is { } v && v > bound)
                problems.Add(string.Create(CultureInfo.InvariantCulture, $"The {what} ({v:N0} {unit}) is beyond {bound:N0} {unit}."));
        }
        Over("empty weight", s.EmptyWeightLb, o.MaxWeightLb, "lb");
        Over("max gross weight", s.MaxGrossWeightLb, o.MaxWeightLb, "lb");
        Over("max zero-fuel weight", s.MaxZeroFuelWeightLb, o.MaxWeightLb, "lb");
        Over("fuel capacity", s.FuelCapacityGal, o.MaxFuelGal, "gal");
        Over("design cruise speed", s.DesignCruiseKt, o.MaxSpeedKt, "kt");
        Over("estimated cruise speed", s.EstimatedCruiseKt, o.MaxSpeedKt, "kt");
        Over("design takeoff speed", s.DesignTakeoffKt, o.MaxSpeedKt, "kt");
        return problems;
    }

    /// <summary>
    /// A figure as a scan gives it: usable fuel is capacity less unusable fuel, the basic
    /// operating weight is the empty weight, max payload is zero-fuel weight less empty weight
    /// (crew included). Null where the scan lacks a reading it needs.
    /// </summary>
    public static double? SimValue(ModelScan s, ModelFigure field) => field switch
    {
        ModelFigure.FuelCapacityUsGal => s.FuelCapacityGal is { } cap ? Math.Round(cap - (s.UnusableFuelGal ?? 0), 1) : null,
        ModelFigure.BasicOperatingWeightLb => s.EmptyWeightLb,
        ModelFigure.MaxPayloadLb => s.MaxZeroFuelWeightLb is { } z && s.EmptyWeightLb is { } e && z > e ? Math.Round(z - e, 1) : null,
        ModelFigure.MaxZeroFuelWeightLb => s.MaxZeroFuelWeightLb,
        _ => null,
    };

    /// <summary>The figure as the type holds it; null where the type lacks it.</summary>
    public static double? TypeValue(AircraftType type, ModelFigure field) => field switch
    {
        ModelFigure.FuelCapacityUsGal => type.FuelCapacityUsGal,
        ModelFigure.BasicOperatingWeightLb => type.BasicOperatingWeightLb,
        ModelFigure.MaxPayloadLb => type.MaxPayloadLb,
        ModelFigure.MaxZeroFuelWeightLb => type.MaxZeroFuelWeightLb,
        _ => null,
    };

    /// <summary>The figure's name in a sentence.</summary>
    public static string Label(ModelFigure field) => field switch
    {
        ModelFigure.FuelCapacityUsGal => "usable fuel",
        ModelFigure.BasicOperatingWeightLb => "basic operating weight",
        ModelFigure.MaxPayloadLb => "max payload",
        ModelFigure.MaxZeroFuelWeightLb => "max zero-fuel weight",
        _ => field.ToString(),
    };

    /// <summary>Whether scans may fill this figure: the options list it among the sim figures (empty leaves it off).</summary>
    public static bool Allowed(ModelFigure field, ModelOptions o) =>
        o.SimFigureFields.Any(f => string.Equals(f.Trim(), field.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The value at least <paramref name="need"/> scans agree on, each within
    /// <paramref name="agreePercent"/> of it, rounded; null when no value has that many. Of two
    /// equally held values the smaller is taken, so the answer never depends on the order given.
    /// </summary>
    public static double? Agreed(IReadOnlyList<double> values, int need, double agreePercent)
    {
        if (values.Count == 0 || values.Count < need) return null;
        double? best = null;
        var bestCount = 0;
        foreach (var anchor in values.Order())
        {
            var near = values.Where(v => Math.Abs(v - anchor) <= Math.Abs(anchor) * agreePercent / 100).Order().ToList();
            if (near.Count <= bestCount) continue;
            bestCount = near.Count;
            best = near[near.Count / 2];
        }
        return bestCount >= Math.Max(1, need) && best is { } agreed ? Math.Round(agreed) : null;
    }

    /// <summary>Why a scan may not give the type this figure, or null when it may.</summary>
    public static string? FillRefusal(AircraftType type, ModelFigure field, double? value, ModelOptions o)
    {
        if (!Allowed(field, o)) return $"The {Label(field)} isn't a figure a scan may fill.";
        if (TypeValue(type, field) is not null) return $"The {type.JetCardName} already has its {Label(field)}.";
        if (value is not { } v || v <= 0) return $"There's no {Label(field)} to fill.";
        var bound = field == ModelFigure.FuelCapacityUsGal ? o.MaxFuelGal : o.MaxWeightLb;
        if (v > bound) return string.Create(CultureInfo.InvariantCulture, $"The {Label(field)} ({v:N0}) is beyond belief.");
        return null;
    }

    /// <summary>The mark a fill leaves in the type's sources: the model it was read from, and when.</summary>
    public static string Mark(ModelFigure field, string title, DateTime scannedUtc) =>
        string.Create(CultureInfo.InvariantCulture, $"{title} (sim model scan, {scannedUtc:yyyy-MM-dd})");
}
