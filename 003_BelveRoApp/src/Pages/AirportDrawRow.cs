/*
 * Immutable row records that the airport page binds to: the Draw line with its chips and overflow
 * note, runways, arrivals and departures, busy fields, and jobs. Only AirportDrawRow has logic, in
 * Of, which turns a core AirportDraw into display chips through DrawChips.View, passing on the
 * region, ICAO, place and postDays it is given.
 */
using BelveRo.Core.Airports;

// The Airport Draw as the page renders it — one line, its chips, its "…and N more".
// A value per row, so the list can be made visible without scraping labels back off the screen.
#nullable enable
namespace BelveRo.App.Pages;

public sealed record AirportDrawRow(
    Fact                                     Line,
    IReadOnlyList<DrawChipView>              Chips,
    string                                   More,      // "…and N more", or ""
    // The line shows when there are no chips, or when the Draw's chips are its destinations.
    bool                                     ShowLine)
{
    public bool HasChips => Chips.Count > 0;
    /// <summary>
    /// Both flags test lengths, so More and Wind must never be null, only "" when absent.
    /// </summary>
    public bool HasMore  => More.Length > 0;

    public static AirportDrawRow Of(AirportDraw r, string regionId, string icao, string? place = null, double postDays = 0)
    {
        // A null or empty chip list becomes an empty list, so HasChips is false and ShowLine is
        // true.
        var chips = r.Chips is { Count: > 0 } c
            ? c.Select(x => DrawChips.View(x, regionId, icao, place, postDays)).ToList()
            : new List<DrawChipView>();
        return new AirportDrawRow(
            new Fact(r.Tag, r.Text, r.Detail, "", false),
            chips,
            r.More,
            chips.Count == 0 || r.Source == "destinations");
    }
}

public sealed record RunwayRow(
    string Designation, string Length, string Width,
    string Surface, string Headings, string Lights, string Tone,
    // "WIND HEADING·SPEED KT" at the airport's weather, or "" where nothing is presented.
    string Wind = "")
{
    public bool HasWind => Wind.Length > 0;
}
public sealed record MovementRow(
    string Time, string Registration, string Model, string Other,
    string Owner, string Status, string Tone, bool IsNext);

// One row per busy field on the selection screen: its ICAO, name, counts and next departure.
public sealed record BusyFieldRow(string Icao, string Name, string Counts, string Next);
public sealed record AirportJobRow(string Route, string Pax, string Ready, string Pay, string RegionId);
