using System.Windows;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// A one-line note, already styled: the text the widget shows, the tone it reads in and the icon
/// that goes with it.
/// </summary>
public sealed record ScheduleNote(string Text, string Tone, string Icon);

/// <summary>
/// One weight-and-balance line: the named weight and its value, with a bar set against its own
/// limit. <c>Percent</c> is the ratio to that limit; null means there is no bar to draw.
/// </summary>
public sealed record WeightBar(string Label, string Value, double? Percent, string Note, string Tone);

/// <summary>
/// One line of the fuel-planning panel. When <c>Tone</c> is present the line carries a leading
/// swatch in that colour.
/// </summary>
public sealed record FuelLine(string Label, string Value, string Tone = "", bool IsTotal = false,
    string Note = "")
{
    /// <summary>True when the line opens with its swatch.</summary>
    public bool HasSwatch => Tone.Length > 0;
}

/// <summary>
/// The endurance bar's five segments as a single snapshot of widths, compared by value.
/// </summary>
/// <param name="Trip">The trip segment.</param>
/// <param name="Contingency">The contingency segment.</param>
/// <param name="Alternate">The alternate segment.</param>
/// <param name="Reserve">The reserve segment.</param>
/// <param name="Extra">Above the required fuel.</param>
public sealed record FuelBar(GridLength Trip, GridLength Contingency, GridLength Alternate,
    GridLength Reserve, GridLength Extra);

/// <summary>One reservation on the Dispatch board.</summary>
public sealed record EmptyLegRow(Guid Id, string Route, string Departs, string Price, string Status, bool CanWithdraw);

/// <summary>One candidate fuel stop on a route: its ICAO code, its name and its figures.</summary>
public sealed record FuelStopRow(string Icao, string Name, string Figures);
