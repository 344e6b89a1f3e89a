/*
 * Returns the first reason a rented aircraft copy must go back, checking in order a recall on the
 * rental, a crash logged since the rental began, the owner's aircraft being gone, then the owner's
 * company being soft-deleted; null means it may stay.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    /// <summary>
    /// Why a player's <see cref="Aircraft"/> can't be rented out at this moment — or
    /// <see langword="null"/> when it can.
    /// </summary>
    public async Task<string?> HomeGroundConflictAsync(Aircraft copy, AircraftRental r, SaveDbContext db, CancellationToken ct)
    {
        if (r.RecalledUtc is not null)
            return "its owner wants it back";
        // Only crashes whose block-out is at or after the rental start count.
        if (await db.FlightLogs.AnyAsync(
                (FlightLog l) => l.AircraftId == copy.Id && l.Crashed && l.BlockOutUtc >= (DateTime?)r.StartedUtc,
                ct))
        {
            return "it crashed";
        }
        // Skipping the Company filter lets the owner's aircraft be found even if its company is
        // filtered out.
        var owner = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
           .Where(x => x.Id == r.OwnerAircraftId)
            .Select(x => (Guid?)x.CompanyId)
           .FirstOrDefaultAsync(ct);
        if (owner is null)
            return "its owner no longer has it";
        // Null DeletedUtc means the company is still open.
        return await db.Companies.IgnoreQueryFilters(["Company"]).AnyAsync(c => c.Id == owner && c.DeletedUtc == null, ct) ? null : "its owner's company closed";
    }
}
