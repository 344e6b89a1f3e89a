namespace BelveRo.Data;

/// <summary>
/// The outcome of playing one offered gamble off the table: whether the pick went through, the
/// reply <paramref name="Yes" /> or no, the line about it, and the new
/// <paramref name="TripId" /> when the play started one.
/// </summary>
public sealed record CardPlayResult(bool Played, bool Yes, string Line, Guid? TripId = null);
