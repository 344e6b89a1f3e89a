/*
 * Returns 1 if the leg still has a choice-type happening with no choice recorded and 0 otherwise,
 * checking tracked entities before the database.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    private async Task<int> AllChoicesMadeAsync(TripLeg leg, SaveDbContext db, CancellationToken ct)
    {
        // Include any tracked-but-unsaved happenings added this session alongside persisted ones.
        var pending =
            db.TripHappenings.Local.Any(h => h.LegId == leg.Id && h.Kind == HappeningKind.WeatherChoice && h.Choice == null)
            || await db.TripHappenings.AnyAsync(
                h => h.LegId == leg.Id && h.Kind == HappeningKind.WeatherChoice && h.Choice == null, ct);

        return pending ? 1 : 0;
    }
}
