/*
 * Defines the shape of one airport activity line, the fixed set of source keys such lines come
 * from, and the settings bound from configuration for showing them.
 */
namespace BelveRo.Core.Airports;

/// <summary>
/// One "things happening here" line: its source and tag, the text, and optional
/// detail, chips and further text.
/// </summary>
public record AirportDraw(
    string Source, string Tag, string Text,
    string Detail = "", IReadOnlyList<DrawChip>? Chips = null, string More = "");

/// <summary>The sources a draw line can come from, by key.</summary>
public static class AirportDrawSources
{
    /// <summary>
    /// Each key is a lowercase string constant, gathered into All below.
    /// </summary>
    public const string Destinations = "destinations";
    public const string Institutions = "institutions";
    public const string Teams = "teams";
    public const string Events = "events";
    public const string Season = "season";
    public const string Clients = "clients";
    public const string Firms = "firms";
    public const string Demand = "demand";

    /// <summary>
    /// All eight keys sit in one set for membership checks; the set is built once and exposed
    /// read-only.
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>([
        Destinations, Institutions, Teams, Events, Season, Clients, Firms, Demand,
    ]);
}

/// <summary>
/// Settings for the "anything happening at this airport" view, bound from the
/// <see cref="SectionName"/> section.
/// </summary>
public sealed class AirportDrawOptions
{
    public const string SectionName = "AirportDraws";

    /// <summary>
    /// This is off by default, while the other settings carry usable defaults.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>How many lines to show per kind.</summary>
    public int TopPerKind { get; set; } = 3;

    /// <summary>How many days out an event still counts as "happening here".</summary>
    public int EventDays { get; set; } = 30;

    /// <summary>How many minutes a result is kept.</summary>
    public int KeepMinutes { get; set; } = 15;

    /// <summary>The peak-season swing, as a share of the whole.</summary>
    public double SeasonSwing { get; set; } = 0.10;
}
