using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A deal over calendar time for one trip of one company.
/// </summary>
internal abstract class TimeDeal
{
    /// <summary>
    /// Plan the deal's moves. <paramref name="book"/> tells whether they are booked;
    /// the return value is a human-readable refusal, or null when the moves go ahead.
    /// </summary>
    public abstract Task<string?> MoveAsync(
        SaveDbContext db, Trip trip, Company company, bool book, CancellationToken ct);

    /// <summary>Settle the deal.</summary>
    public abstract Task AgreeAsync(
        SaveDbContext db, Trip trip, Company company, CancellationToken ct);

    /// <summary>The one aircraft the deal changes, or null when it touches none.</summary>
    public virtual Guid? AircraftId => null;
}
