/*
 * Holds the data for one fleet-board row: a BoardRow carries preformatted strings, tones and lists
 * of FileLine and other items, and derives flags from them on each read.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One scrap of an aircraft's file, the line with a movement measure.</summary>
public sealed record FileLine(
    string When,
    string What,
    string Value = "",
    string Tone = "",
    double? Meter = null)
{
    /// <summary>
    /// True whenever a gauge value was given, including zero; a line built from only When and What
    /// has none.
    /// </summary>
    public bool HasMeter => Meter is not null;
}

/// <summary>One aircraft board, the corp's whole flyable picture in one table.</summary>
public sealed record BoardRow(
    string TypeKey,
    AircraftClass? Class,
    double Scale,
    double FileScale,
    string Model,
    string SimModel,
    string ClassName,
    string NowTag,
    string NowTone,
    string NowLine1,
    string NowLine2,
    string PeriodHours,
    string PeriodFlights,
    IReadOnlyList<DaySquare> Days,
    string Net,
    string NetTone,
    string NextName,
    string NextIn,
    string NextTone,
    double NextLeft,
    string Squawks,
    string SquawksTone,
    IReadOnlyList<SpecItem> Cells,
    IReadOnlyList<FileLine> Ahead,
    IReadOnlyList<FileLine> Money,
    IReadOnlyList<FileLine> Upkeep,
    IReadOnlyList<Chip> Fitted,
    string NowKey = "idle")
{
    /// <summary>
    /// Set only through an object initializer, since it is not a positional parameter; null unless
    /// given.
    /// </summary>
    public string? Icao { get; init; }

    public string NoModelNote => AircraftLabels.NoModelNoteFor(TypeKey);

    /// <summary>
    /// Squawks count as present unless the tone is exactly "Muted", so an empty tone still yields
    /// true.
    /// </summary>
    public bool HasSquawks => SquawksTone != "Muted";

    /// <summary>
    /// Computed from the list's count on every read, so an empty list gives false.
    /// </summary>
    public bool HasMoney => Money.Count > 0;

    public bool HasDays => Days.Count > 0;
}
