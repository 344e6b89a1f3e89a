/*
 * Eleven single-bit globe layers that combine by bitwise OR, so Traffic | Regions is 1 + 8 = 9.
 */
namespace BelveRo.App.Controls;

/// <summary>Bit flags so any combination (countries + busy + closures, say) is one value.</summary>
[Flags]
public enum EarthLayer
{
    None = 0,
    Traffic = 1 << 0,
    Players = 1 << 1,
    Vatsim = 1 << 2,
    Regions = 1 << 3,
    Busy = 1 << 4,
    Closures = 1 << 5,
    Events = 1 << 6,
    Fleet = 1 << 7,
    Clients = 1 << 8,
    Bookings = 1 << 9,
    Trips = 1 << 10,
}
