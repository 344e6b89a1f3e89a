/*
 * Immutable row records carry display-ready text for the facilities screens: radio frequencies,
 * fuel vendors with tag chips, chart links, aircraft at an airport, and a ramp's operators and
 * apron aircraft. Radio.Name turns a station type code into a plain name, ignoring case through
 * ToUpperInvariant, so "twr" gives "Tower", and returns any unknown code unchanged.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// The real facilities surfaces: an airport's radios, FBOs and charts; and the ramp,
/// a line service's pens with the aircraft on the apron for each.
/// </summary>
public sealed record RadioRow(string Type, string Name, string Mhz);

/// <summary>
/// A radio, by what it is called rather than the code it is filed under in the data.
/// </summary>
internal static class Radio
{
    /// <summary>What a station is for, in plain words.</summary>
    internal static string Name(string type) => type.ToUpperInvariant() switch
    {
        "TWR" => "Tower",
        "GND" => "Ground",
        "ATIS" => "Airport information",
        "CLD" or "DEL" or "CLNC" => "Clearance delivery",
        "APP" => "Approach",
        "DEP" => "Departure",
        "CTAF" => "Common traffic",
        "UNIC" or "UNICOM" => "Unicom",
        "AFIS" => "Flight information",
        "FSS" => "Flight service",
        "AWOS" or "ASOS" => "Weather",
        "RDO" => "Radio",
        "OPS" => "Operations",
        _ => type,
    };
}

/// <summary>
/// JetA and Score are strings, so the caller formats the price and score before building the row.
/// </summary>
public sealed record AirportFboRow(string Name, string JetA, string Score,
    IReadOnlyList<Chip> Tags);

public sealed record ChartLink(string Label, string Note, string Url);

/// <summary>
/// Tone is kept apart from Status, and nothing here derives one from the other, so both must be
/// set.
/// </summary>
public sealed record AircraftHereRow(string Registration, string Model, string Status,
    string Tone);

public sealed record RampOperatorRow(string Name, string Detail);

/// <summary>
/// IsYours is supplied by the caller; the record never compares Owner with anything to decide it.
/// </summary>
public sealed record RampAircraftRow(string Registration, string Model, string Owner,
    string Status, string Tone, bool IsYours);
