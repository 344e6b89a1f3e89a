/*
 * Contract for the per-Client shortlist query over a save database.
 */
namespace BelveRo.Core.Contracts;

public interface IRivalOfferService
{
    Task<Dictionary<Guid, HashSet<Guid>>> GetClientCompanyShortlistSignalAsync(SaveDbContext db, DateTime now, CancellationToken ct);
}
