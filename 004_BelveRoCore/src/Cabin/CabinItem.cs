/*
 * Declares CabinItem values, numbered from zero in the order listed.
 */
namespace BelveRo.Core.Cabin;

public enum CabinItem
{
    WifiMessaging,
    WifiAirToGround,
    WifiSatellite,
    Galley,
    ExecutiveLayout,
}
