/*
 * The rows the charts are given. A line point is a moment and its value, the lines its readout
 * shows, whether it is ringed (with a label by it) and, optionally, its own label under the axis.
 * A column is one period or trip: what it made above the axis, what it cost below, its readout,
 * its net (and how the net is written), the key it opens, and its tip.
 */
namespace BelveRo.App.Controls.Charts;

/// <summary>One point of a <see cref="LineChart"/>.</summary>
public sealed record LinePoint(
    DateTime At,
    double Value,
    IReadOnlyList<string> Readout,
    bool Marked = false,
    string? MarkLabel = null,
    string? AxisLabel = null);

/// <summary>One column of a column chart: up and down from the axis.</summary>
public sealed record ChartColumn(
    string Label,
    double Up,
    double Down,
    IReadOnlyList<string> Readout,
    double? Net,
    string NetLabel,
    string? Key,
    string Tip);
