using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// One newswire line, flattened out of a news item row.
/// </summary>
public sealed record NewsLine(
    long Id,
    DateTime AtUtc,
    string Kind,
    NewsScope Scope,
    string? RegionId,
    string? Icao,
    string Headline,
    string Detail,
    string? Tone,
    DateTime? UntilUtc,
    int Weight,
    string Why,
    bool IsCompanys);
