/*
 * The arithmetic and wording of chart axes: round tick values covering a range (steps of 1, 2 or
 * 5 times a power of ten, about five of them), money written short for an axis or a label
 * ($1.2M, −$40K) or whole ($1,234,567), plain numbers, date ticks at a round step for the span,
 * and the slot nearest a pointer.
 */
using System.Globalization;

namespace BelveRo.App.Controls.Charts;

/// <summary>Axis ticks and how chart figures are written.</summary>
public static class ChartScale
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Round values from at or below bottom to at or above top, about five steps apart.</summary>
    public static IReadOnlyList<double> Ticks(double bottom, double top)
    {
        if (top < bottom) (bottom, top) = (top, bottom);
        if (top == bottom) top = bottom + 1;
        double rough = (top - bottom) / 5, power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        double step = new[] { 1, 2, 5, 10 }.Select(m => m * power).First(s => s >= rough);
        var ticks = new List<double>();
        for (double v = Math.Floor(bottom / step) * step; v < top + step / 2; v += step)
            ticks.Add(Math.Round(v / step) * step);
        if (ticks.Count < 2) ticks.Add(ticks[0] + step);
        return ticks;
    }

    /// <summary>Each tick as short money.</summary>
    public static IReadOnlyList<string> AxisLabels(IReadOnlyList<double> ticks) => ticks.Select(Money).ToList();

    /// <summary>Money written short: $950, $12K, $1.2M, with a minus for a loss.</summary>
    public static string Money(double value)
    {
        string sign = value < 0 ? "−" : "";
        double a = Math.Abs(value);
        string body = a >= 1e9 ? Short(a / 1e9) + "B" : a >= 1e6 ? Short(a / 1e6) + "M" : a >= 1e3 ? Short(a / 1e3) + "K" : a.ToString("0", Invariant);
        return sign + "$" + body;
    }

    /// <summary>Money in whole dollars: $1,234,567.</summary>
    public static string Full(double value) => (value < 0 ? "−$" : "$") + Math.Abs(value).ToString("#,0", Invariant);

    /// <summary>A plain figure: whole when it is one, else to one decimal.</summary>
    public static string Plain(double value) =>
        (value < 0 ? "−" : "") + Math.Abs(value).ToString(value == Math.Round(value) ? "#,0" : "#,0.#", Invariant);

    /// <summary>About count dates between first and last at a round step (days, weeks, months or years), each with its label.</summary>
    public static IEnumerable<(DateTime At, string Label)> DateTicks(DateTime first, DateTime last, int count)
    {
        if (last <= first || count < 1) yield break;
        double days = (last - first).TotalDays / count;
        if (days <= 1)
        {
            for (var d = first.Date.AddDays(1); d <= last; d = d.AddDays(1)) yield return (d, d.ToString("MMM d", Invariant));
        }
        else if (days <= 10)
        {
            int step = days <= 2 ? 2 : 7;
            for (var d = first.Date.AddDays(1); d <= last; d = d.AddDays(step)) yield return (d, d.ToString("MMM d", Invariant));
        }
        else
        {
            int months = days <= 45 ? 1 : days <= 100 ? 3 : days <= 200 ? 6 : 12;
            for (var d = new DateTime(first.Year, first.Month, 1, 0, 0, 0, first.Kind).AddMonths(1); d <= last; d = d.AddMonths(months))
                yield return (d, months == 12 ? d.ToString("yyyy", Invariant) : d.ToString("MMM", Invariant));
        }
    }

    /// <summary>The index of the x nearest to at; -1 when there are none.</summary>
    public static int Nearest(IReadOnlyList<double> xs, double at)
    {
        int best = -1;
        for (int i = 0; i < xs.Count; i++)
            if (best < 0 || Math.Abs(xs[i] - at) < Math.Abs(xs[best] - at)) best = i;
        return best;
    }

    private static string Short(double v) => v.ToString(v < 10 ? "0.#" : "0", Invariant);
}
