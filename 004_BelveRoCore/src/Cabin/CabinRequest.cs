/*
 * CabinRequest values without explicit numbers: Wifi is zero, StandUpCabin nine.
 */
namespace BelveRo.Core.Cabin;

public enum CabinRequest
{
    Wifi,
    LightCatering,
    HotMeal,
    FullCatering,
    Champagne,
    GroundTransport,
    CarToClinic,
    CustomsAtFbo,
    ExecutiveCabin,
    StandUpCabin,
}
