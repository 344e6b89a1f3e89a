namespace BelveRo.Core.Sharing;

/// <summary>
/// A flight the pilot chose to share, once it went out. <see cref="Notice"/> carries anything the upload
/// found worth reporting, and is null when there is nothing to report.
/// </summary>
public sealed record FlightShare(string ShareId, string Link, DateTime SharedUtc, string? Notice = null);
