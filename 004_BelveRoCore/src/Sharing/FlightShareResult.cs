namespace BelveRo.Core.Sharing;

/// <summary>
/// What a share attempt produced, for the form to report: the record carrying the link, or
/// <see cref="Refusal"/> — why nothing went out at all.
/// </summary>
public sealed record FlightShareResult(FlightShare? Share, string? Refusal = null);
