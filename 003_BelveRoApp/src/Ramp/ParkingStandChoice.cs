using BelveRo.Core.Airports;

namespace BelveRo.App.Ramp;

/// <summary>The chosen stand plus the line the parked aircraft footprint is drawn over (null = none).</summary>
public sealed record StandChoice(string Icao, IReadOnlyList<StandRow> Rows,
    ChosenStand Chosen, string Line, string Moved = null, bool NoSpan = false,
    IReadOnlyList<StandRow> All = null);

/// <summary>The airport layout, its FBOs and runways a map draws parking and ramp traffic from.</summary>
public sealed record StandMap(AirportLayout Layout, IReadOnlyList<FboPlace> Fbos,
    IReadOnlyList<Data.AirportRunway> Runways, bool GroundFailed = false);
