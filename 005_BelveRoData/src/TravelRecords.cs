/*
 * What the travel desk answers with: an estimate between two airports, and where the pilot is.
 */
namespace BelveRo.Data;

/// <summary>A travel estimate between two airports.</summary>
public sealed record TravelQuote(string FromIcao, string ToIcao, double DistanceNm, decimal CostUsd, double Hours);

/// <param name="ArrivesUtc">When the pilot next has their feet on the ground — null when they're
/// already on the ground.</param>
public sealed record PilotWhereabouts(string Icao, DateTime? ArrivesUtc);
