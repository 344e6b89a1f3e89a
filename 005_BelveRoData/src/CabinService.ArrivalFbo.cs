/*
 * Returns user-facing messages for moving one leg's arrival handler, with an empty list meaning
 * success. All work runs inside the scope from _game.EnterAsync, on one fresh context shared by
 * the lookup, the move check, repricing and the save. Every refusal returns before ArrivalFboId
 * changes and before anything is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    public async Task<IReadOnlyList<string>> SetArrivalFboAsync(Guid legId, string? fboId, CancellationToken ct = default)
    {
        if (!options.Enabled)
            return Off;

        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.Legs.Any(l => l.Id == legId), ct);
        var leg = trip?.Legs.FirstOrDefault(l => l.Id == legId);
        // Stop is used as a 1-based index into booking.Plans, so a leg without a Stop is refused
        // here.
        if (trip is null || leg?.Stop is not { } stop || !CabinRequests.IsScored(trip))
            return new List<string> { "That leg isn't on the trip in hand." };
        if (!FirstLegsToFly(trip).Contains(leg))
            return new List<string> { "That leg has left already." };

        var booking = await LoadAsync(trip, db, ct);
        // Stop 1 maps to Plans[0].
        var plan    = booking.Plans[stop - 1];
        var fbo     = booking.Places.GetValueOrDefault(plan.ToIcao)?.Fbos.FirstOrDefault(f => f.Id == fboId);
        if (fbo is null)
            return new List<string> { $"That FBO isn't at {plan.ToIcao}." };
        // Customs is required only when some booking row references this leg.
        if (booking.Rows.Any(r => r.LegId == leg.Id)
         && booking.Places.TryGetValue(plan.ToIcao, out var there)
         && !there.Customs(options).Contains(fbo))
            return new List<string> { $"{fbo.Name} doesn't offer customs." };

        // The arrival time passed is window start plus block hours, for example 09:00 plus 2.5
        // gives 11:30.
        var notice = slots is not null
            ? await slots.MoveAsync(db, trip, leg, plan.ToIcao,
                plan.WindowStartUtc.AddHours(plan.BlockHours), fboId, ct)
            : null;
        // A non-null notice stops the move, and nothing is saved.
        if (notice is not null)
            return new List<string> { notice };

        // This is set before repricing, and a single SaveChangesAsync then persists it along with
        // any repricing changes.
        leg.ArrivalFboId = fboId;
        await RebuildAsync(booking, db, ct);
        await db.SaveChangesAsync(ct);
        return [];
    }
}
