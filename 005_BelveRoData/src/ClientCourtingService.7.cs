/*
 * Answers, for each Client, which Operators it holds a live Subcharter with inside the no-solicit
 * window. It uses one untracked query followed by in-memory grouping.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

// Reads shortlist activity: a Client is "shortlisting" an Operator while a live
// Subcharter exists (live = Active / Provisional / Applied / Lapsing) that landed
// within NoSolicitDays of now. This service writes nothing, never alerts.
public sealed partial class ClientCourtingService : IRivalOfferService
{
    public async Task<Dictionary<Guid, HashSet<Guid>>> GetClientCompanyShortlistSignalAsync(
        SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Falls back to 90 when no options value is present.
        var days = _options?.NoSolicitDays ?? 90;
        // With 90 days, since is now minus 90 days; a negative setting clamps to 0, making since
        // equal now.
        var since = now.AddDays(-Math.Max(0, days));

        // A Subcharter carries OperatorId (the vessel's owner) and
        // ClientId (the shortlisting Client) directly.
        var rows = await db.Subcharters.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(s => s.ClientId != null && s.LastLandsUtc >= since &&
                        (s.Status == SubcharterStatus.Active || s.Status == SubcharterStatus.Provisional ||
                         s.Status == SubcharterStatus.Applied || s.Status == SubcharterStatus.Lapsing))
            .Select(s => new { ClientId = s.ClientId!.Value, OperatorId = s.OperatorId })
            .ToListAsync(ct);

        // Each Client maps to its distinct Operators, and repeated pairs collapse in the set; no
        // matching rows gives an empty dictionary.
        return rows.GroupBy(s => s.ClientId)
                   .ToDictionary(g => g.Key, g => g.Select(s => s.OperatorId).ToHashSet());
    }
}
