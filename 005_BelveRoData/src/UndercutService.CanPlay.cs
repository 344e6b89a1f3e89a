/*
 * Runs a fixed sequence of checks on whether a company may start a play on a client, returning the
 * first refusal message or null when all pass. The weekly and open limits use one list of the
 * company's plays from the last seven days, then the client is queried separately, then a pass-on
 * hold is looked up.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    public async Task<string?> CanPlayAsync(
        Guid companyId, Guid clientId, DateTime now, SaveDbContext db, CancellationToken ct = default)
    {
        var week = now.AddDays(-7);
        var plays = await db.UndercutPlays.AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.CreatedUtc >= week)
            .Select(p => new { p.Status, p.ClientId, p.TripId, p.CreatedUtc })
            .ToListAsync(ct);
        if (plays.Count >= _options.MaxPlaysPerWeek)
            return $"You can make {_options.MaxPlaysPerWeek} plays a week.";
        // The open limit counts only plays from that seven-day list.
        if (plays.Count(p => p.Status is BelveRo.Core.Clients.UndercutStatus.Open or
            BelveRo.Core.Clients.UndercutStatus.Matched) >= _options.MaxOpen)
            return $"You have {_options.MaxOpen} plays open already.";

        var cooldown = now.AddDays(-_options.ClientCooldownDays);
        // Open or progressing plays on this client block regardless of age, not just those inside
        // the cooldown window.
        if (await db.UndercutPlays.AsNoTracking().AnyAsync(
            p => p.CompanyId == companyId && p.ClientId == clientId &&
                (p.CreatedUtc >= cooldown || p.Status == BelveRo.Core.Clients.UndercutStatus.Open ||
                p.Status == BelveRo.Core.Clients.UndercutStatus.Matched), ct))
            return "You played on this client lately.";

        var hold = await PassOnService.HoldAsync(db, companyId, clientId, now, ct);
        if (hold is not null)
            return BelveRo.Core.Operators.PassOnRules.HoldWords(hold.Value.Item1, hold.Value.Item2);

        // Null means every check passed.
        return null;
    }
}
