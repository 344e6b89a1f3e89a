using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// A figure under a plain label.
/// </summary>
public sealed record MonitorFigureLine(string Name, string Figures);

/// <summary>
/// A note shown under the chip it belongs to.
/// </summary>
public sealed record MonitorNote(Chip Chip, string Text);

/// <summary>
/// One trend line: its label, where the series stands, its spread and its drawn shape.
/// </summary>
public sealed record MonitorTrend(string Label, string Now, string Spread, Geometry Shape);

/// <summary>
/// A bar series under a label.
/// </summary>
public sealed record MonitorBars(string Label, IReadOnlyList<MonitorBarLine> Bars);

/// <summary>
/// One bar in a series: its label, its <see cref="Height"/>, and a <see cref="Tip"/>
/// that writes out what the figure means.
/// </summary>
public sealed record MonitorBarLine(string Label, double Height, string Tip);

/// <summary>
/// A region's own line: season, index, day, how busy it is, and why.
/// </summary>
public sealed record MonitorRegionLine(
    string Region, string Season, string Index, string Day, string Busy, string Why);
