/*
 * Wraps data-layer rows into display models for the aircraft-types screen: plain records for
 * catalogue, submission and fact rows, and observable classes that keep their source row private
 * and expose ready-made text. Numbers are formatted with invariant culture and "N0" grouping, and
 * counts get singular or plural wording. Each class adds only the bindable fields the user edits:
 * Fill, MatchTo, IsSelected and Look, or the typed value, kind and source that ModelFigureInput
 * turns into a SourcedFigure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Companies;
using BelveRo.Core.ModelScans;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One row in the library panel.</summary>
public sealed record ModelCatalogueLine(
    string Type,
    string Class,
    string SimModel,
    string Models,
    Chip Added);

/// <summary>One previous submission.</summary>
public sealed record ModelSubmissionRow(
    Guid Id,
    string When,
    string Title,
    string Claim,
    Chip State,
    string Answer,
    string Seen)
{
    /// <summary>
    /// Only a non-empty Answer counts as an answer.
    /// </summary>
    public bool HasAnswer => Answer.Length > 0;
}

/// <summary>
/// A figure the sim could fill in for a model the company has added.
/// </summary>
public sealed partial class ModelFigureChoice : ObservableObject
{
    public ModelFigureChoice(ModelFigureRow row)
    {
        _row = row;
    }

    private readonly ModelFigureRow _row;
    public ModelFigure Field => _row.Field;
    public string Label => _row.Label;
    /// <summary>
    /// A missing figure shows as "blank", and 12500 shows as "12,500".
    /// </summary>
    public string Ours => _row.Ours is { } v ? v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "blank";
    public string Sim => _row.Sim is { } v ? v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "none";
    /// <summary>
    /// With a value of 12500 and one scan this reads "12,500 (1 scan)". With no value and three
    /// scans it reads "3 scans".
    /// </summary>
    public string Agreed => _row.Agreed is { } v
        ? $"{v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} ({_row.Scans} scan{(_row.Scans == 1 ? "" : "s")})"
        : $"{_row.Scans} scan{(_row.Scans == 1 ? "" : "s")}";
    public bool CanFill => _row.CanFill;
    /// <summary>
    /// Any refusal text takes precedence. Only a null refusal falls back to the default
    /// explanation.
    /// </summary>
    public string Why => _row.Refusal ?? "Fills the blank, marked as a sim figure.";

    [ObservableProperty]
    public partial bool Fill { get; set; }
}

public sealed partial class ModelFigureInput : ObservableObject
{
    public ModelFigureInput(string name, string label)
    {
        Field = name;
        Label = label;
        Value = "";
        Kind = "official";
        Source = "";
    }

    public string Field { get; }
    public string Label { get; }

    /// <summary>
    /// Commas are stripped before parsing, so "12,500" becomes 12500. Zero, negative or unreadable
    /// input gives null. The figure is rebuilt on every read from the current Value, Kind and
    /// Source.
    /// </summary>
    public SourcedFigure? Figure =>
        double.TryParse(Value.Replace(",", ""),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0
        ? new SourcedFigure(n, Kind, Source.Trim())
        : null;

    [ObservableProperty]
    public partial string Value { get; set; }

    [ObservableProperty]
    public partial string Kind { get; set; }

    [ObservableProperty]
    public partial string Source { get; set; }
}

public sealed record ModelFact(string Label, string Value);

public sealed record ColourPreset(string Primary, string Secondary)
{
    /// <summary>
    /// Builds an initials-style look with empty text, the first listed font and the two preset
    /// colours.
    /// </summary>
    public CompanyLook Look => new("initials", "", Primary, Secondary, CompanyLooks.Fonts[0], null);
}

public sealed partial class MarkChoice : ObservableObject
{
    public MarkChoice(string key, string name)
    {
        Key = key;
        Name = name;
    }

    public string Key { get; }
    public string Name { get; }

    [ObservableProperty]
    public partial CompanyLook? Look { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

public sealed partial class SeenModelLine : ObservableObject
{
    public SeenModelLine(SeenModelRow row)
    {
        _row = row;
        // Starts from the type the flights were logged as, or empty when there is none.
        MatchTo = row.LoggedAs ?? "";
    }

    private readonly SeenModelRow _row;
    public string Title => _row.Title;
    /// <summary>
    /// One flight by two companies with nothing logged reads "1 flight by 2 companies, logged as
    /// nothing, last" followed by the day and short month name.
    /// </summary>
    public string Detail => $"{_row.Flights} flight{(_row.Flights == 1 ? "" : "s")} by {_row.Companies} compan{(_row.Companies == 1 ? "y" : "ies")}, logged as {(_row.LoggedAs is null ? "nothing" : AircraftLabels.Name(_row.LoggedAs))}, last {_row.LastUtc.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)}";

    [ObservableProperty]
    public partial string MatchTo { get; set; }
}
