/*
 * A planned maintenance job with its cost split between reserve and cash.
 */
namespace BelveRo.Data;

public sealed record MaintenanceJob(string Key, string Title, decimal Cost, decimal FromReserve, decimal FromCash, double Days,
    bool AtShop, IReadOnlyList<string> Blockers, Guid? SquawkId = null);
