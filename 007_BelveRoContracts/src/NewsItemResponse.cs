/*
 * Carries one news entry to clients; Icao and UntilUtc are nullable, so either may be absent.
 */
namespace BelveRo.Contracts;

public sealed record NewsItemResponse(
    long Id,
    DateTime AtUtc,
    string Kind,
    string Scope,
    string RegionId,
    string? Icao,
    string Headline,
    string Detail,
    string Tone,
    DateTime? UntilUtc,
    int Weight
);
