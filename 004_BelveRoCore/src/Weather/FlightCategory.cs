/*
 * Flight categories by weather, with Unknown first as the zero member.
 */
namespace BelveRo.Core.Weather;

public enum FlightCategory { Unknown, Vfr, Mvfr, Ifr, Lifr }
