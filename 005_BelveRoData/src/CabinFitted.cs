/*
 * Reads an aircraft's cabin options untracked, switching to the owner aircraft's rows when it is
 * rented.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The cabin options fitted to an aircraft: its own, or, when it is rented,
/// the owner aircraft's, read past the <c>Company</c> query filter.
/// </summary>
public static class CabinFitted
{
    public static Task<List<AircraftOption>> FittedToAsync(this SaveDbContext db, Aircraft a, CancellationToken ct = default)
    {
        Guid owner = a.RentedFromAircraftId ?? Guid.Empty;
        // Only the query filter named Company is bypassed, so an owner in another company is still
        // found. The owner fallback value is never queried.
        return a.RentedFromAircraftId == null
            ? db.AircraftOptions.AsNoTracking().Where(o => o.AircraftId == a.Id).ToListAsync(ct)
            : db.AircraftOptions.AsNoTracking().IgnoreQueryFilters(new[] { "Company" })
                .Where(o => o.AircraftId == owner).ToListAsync(ct);
    }
}
