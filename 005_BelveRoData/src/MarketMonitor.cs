/*
 * Holds one monitoring report as immutable positional records that carry no logic, so every figure
 * arrives already computed and formatted. MarketMonitorReport composes the other records through
 * read-only lists, and MonitorRhythm nests inside it with the same bar and figure shapes. Record
 * equality compares list members by reference, so two reports with matching contents but separate
 * list instances are not equal. Rhythm defaults to null, so a report built without it compiles
 * unchanged.
 */
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>
/// A report about how the market and the charter's own review are going over a window of runs.
/// </summary>
/// <param name="FromUtc">Start of the report window.</param>
/// <param name="ToUtc">End of the report window.</param>
/// <param name="Runs">The number of runs in the window.</param>
/// <param name="Market">The market-wide figures.</param>
/// <param name="Classes">One row per classification.</param>
/// <param name="Series">The score series.</param>
/// <param name="Companies">The per-company figures.</param>
/// <param name="Observations">The observation kinds seen in the window.</param>
/// <param name="Rhythm">The filing rhythm, or null when there is none.</param>
public sealed record MarketMonitorReport(
    DateTime FromUtc,
    DateTime ToUtc,
    int Runs,
    IReadOnlyList<MonitorFigure> Market,
    IReadOnlyList<MonitorClassRow> Classes,
    IReadOnlyList<MonitorPoint> Series,
    IReadOnlyList<MonitorFigure> Companies,
    IReadOnlyList<MonitorObservation> Observations,
    MonitorRhythm? Rhythm = null);

/// <summary>
/// The filing rhythm: filings by the day and hour they depart, beside the same filings by the
/// day and hour they were posted, plus each region's own profile.
/// </summary>
/// <param name="PostedByDay">The filings by the day they were <b>posted</b>.</param>
/// <param name="PostedByHour">The filings by the hour they were posted at.</param>
public sealed record MonitorRhythm(
    IReadOnlyList<MonitorFigure> Figures,
    IReadOnlyList<MonitorBar> DeparturesByDay,
    IReadOnlyList<MonitorBar> DeparturesByHour,
    IReadOnlyList<MonitorBar> PostedByDay,
    IReadOnlyList<MonitorBar> PostedByHour,
    IReadOnlyList<MonitorRegionRow> Regions);

/// <summary>
/// One bar in any of MonitorRhythm's four day or hour lists; departure and posted views share this
/// label-and-percent shape, so their bars can be set side by side.
/// </summary>
public sealed record MonitorBar(string Label, double Percent);

/// <summary>One region's filing shape and how busy it is.</summary>
public sealed record MonitorRegionRow(
    string Name, double Season, double Index, double Day, double Busy, string Why);

/// <summary>
/// Serves the market, company and rhythm figure lists alike; Value is a string, so any number
/// formatting happens before the record is built, and Note falls back to an empty string.
/// </summary>
public sealed record MonitorFigure(string Label, string Value, string Note = "");
