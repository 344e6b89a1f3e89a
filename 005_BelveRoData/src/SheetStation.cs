namespace BelveRo.Data;

/// <summary>
/// One dwell — ground at a named field — anywhere in a sheet.
/// </summary>
public sealed record SheetStation(
    DateTime FromUtc, string Icao, double Nm, double Hours,
    decimal Usd, string? Note);
