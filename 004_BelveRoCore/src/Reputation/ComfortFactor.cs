/*
 * Comfort factors as bit flags combined with |. For example, Ride plus Landing is 1 | 32 = 33, and
 * all seven factors together make 127.
 */
namespace BelveRo.Core.Reputation;

// One bit per comfort factor.
[Flags] public enum ComfortFactor
{
    None = 0,
    Ride = 1 << 0,
    Bank = 1 << 1,
    HighG = 1 << 2,
    Pitch = 1 << 3,
    CabinRate = 1 << 4,
    Landing = 1 << 5,
    Service = 1 << 6
}
