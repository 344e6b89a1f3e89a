/*
 * Three CateringLevel values, Light at zero through Full at two.
 */
namespace BelveRo.Core.Cabin;

public enum CateringLevel
{
    Light,
    Hot,
    Full,
}
