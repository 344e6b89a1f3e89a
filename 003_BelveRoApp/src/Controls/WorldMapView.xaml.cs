using System.Collections.Generic;

namespace BelveRo.App.Controls;

/// <summary>One aircraft marker on the map, with heading and optional path.</summary>
public sealed record MapOwn(
    double Lat, double Lon, double HeadingDeg, string Label, string Detail,
    string Kind, string? Pick = null,
    IReadOnlyList<double[]>? Path = null);

/// <summary>One crew spot on the ground layer.</summary>
public sealed record MapCrewSpot(
    double Lat, double Lon, string Label, string Detail, string? Pick = null);

/// <summary>One client pin on the ground layer.</summary>
public sealed record MapClientSpot(
    double Lat, double Lon, string Label, string Detail, string? Pick = null,
    int Count = 1);

/// <summary>One scope place line: ICAO key + its single status row.</summary>
public sealed record MapPlace(string Icao, string Line, bool Selected = false);
