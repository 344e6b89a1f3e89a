/*
 * One flight leg: its UTC departure time and distance in nautical miles.
 */
namespace BelveRo.Core.JetCards;

public sealed record JetCardLeg(DateTime DepartsUtc, double DistanceNm);
