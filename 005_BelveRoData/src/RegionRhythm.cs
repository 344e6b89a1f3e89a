using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// Where a region sits in its day <em>right now</em>: its longitude, its latitude, the season,
/// the index and the day moving through it, and how busy the region is
/// (<see cref="Busy" />).
/// </summary>
public sealed record RegionRhythm(
    Region Region,
    double Longitude,
    double Latitude,
    double Season,
    double Index,
    double Day,
    RegionBusy Busy);
