/*
 * One flight's consumed life, split into ordinary use, touchdown impact and overspeed, so that
 * charging can treat the parts separately.
 */
namespace BelveRo.Core.Fleet;

/// <summary>Life consumed by ONE flight, split by what consumed it:
///
///   Use           ordinary flying.
///   HeavyLanding  impact: the touchdown.
///   Overspeed     speed: the airframe beyond its normal envelope.
///
/// `Total` is the sum of the three.</summary>
public sealed record FlightWear(double Use, double HeavyLanding, double Overspeed)
{
    public double Total => Use + HeavyLanding + Overspeed;
}
