/*
 * Reads client contact records to answer three booking questions: which trip stops already had a
 * late notice, which kept preference no earlier request covers, and how an open late-trip credit
 * offsets a new trip. The first two read without tracking. The third edits tracked entities and
 * adds a ledger row on the same context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Of the given trips, the trip and stop pairs a "late" contact with the client was recorded for;
    /// a contact without a stop counts for the first stop.
    /// </summary>
    public async Task<HashSet<(Guid TripId, int Stop)>> FollowedUpAsync(IReadOnlyList<Trip> trips, SaveDbContext db, CancellationToken ct)
    {
        // Ids are cast to nullable so Contains can match the nullable TripId column; an empty trip
        // list returns early without querying.
        var ids = trips.Select(t => (Guid?)t.Id).ToList();
        if (ids.Count == 0) return [];
        var lates = await db.ClientContacts.AsNoTracking()
            .Where(c => c.Kind == "late" && ids.Contains(c.TripId))
            .Select(c => new { c.TripId, c.Stop })
            .ToListAsync(ct);
        // TripId is never null here, because the filter only matched ids from the list; a contact
        // with Stop null becomes (id, 1).
        return lates.Select(c => (c.TripId.Value, Math.Max(1, c.Stop))).ToHashSet();
    }

    /// <summary>
    /// The request a fresh trip for this client could carry: the first of the client's kept preferences
    /// that neither a request on the client's earlier trips with the company nor an already known wish
    /// covers. Null when preferences are off. Read without the tracker.
    /// </summary>
    public async Task<string?> PreferenceSuggestionAsync(SaveDbContext db, Client client, Guid companyId, CancellationToken ct)
    {
        var options = _lifeRules;
        // The pattern also returns null when no options are set at all.
        if (options is not { PreferencesOn: true }) return null;
        var requests = await db.Trips.AsNoTracking()
            .Where(t => t.ClientId == client.Id && t.CompanyId == companyId)
            .Select(t => t.SoftRequirements)
            .ToListAsync(ct);
        // Requests are stored as semicolon lists: "Quiet cabin; window seat" yields two trimmed
        // entries, and the set ignores case.
        var asked = requests.SelectMany(s => s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        asked.UnionWith(await ClientWishesAsync(db, companyId, client.Id, ct));
        // Preferences are taken in the order ClientPreferences.Of gives them; the first whose
        // request no collected note covers wins, otherwise null.
        return ClientPreferences.Of(client, options.Preferences, ClientPreferences.LeanFor(client, options.Preferences, _traitRules, _moneyRules)).Select(p => p.Request)
            .FirstOrDefault(request => !asked.Any(note => note.Contains(request, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Spends the client's oldest open late-trip credit from another trip on this trip's revenue: the credit
    /// goes down, the client's spend with the company and, where the firm doesn't pay, this year's spend drop
    /// by the same amount, and the ledger records it.
    /// </summary>
    public async Task ApplyOutcomeAsync(SaveDbContext db, Guid clientId, Trip trip, decimal revenue, string route, CancellationToken ct)
    {
        var now = Now;
        // The query is tracked so the CreditLeft change below is saved with the context; a credit
        // earned on this same trip or already expired is skipped.
        var credit = await db.ClientContacts
            .Where(c => c.ClientId == clientId && c.CompanyId == trip.CompanyId && c.Kind == "late" && c.Remedy == "credit" && c.CreditLeft > 0
                     && c.TripId != trip.Id
                     && (c.CreditUntilUtc == null || c.CreditUntilUtc > now))
            .OrderBy(c => c.SentUtc).FirstOrDefaultAsync(ct);
        if (credit is not null)
        {
            // Credit 40 against revenue 25 takes 25 and leaves 15; zero or negative revenue takes
            // nothing.
            var taken = Math.Min(credit.CreditLeft, revenue);
            if (taken > 0)
            {
                credit.CreditLeft -= taken;
                credit.UpdatedUtc = now;
                var history = await ClientRelations.RelationAsync(db, clientId, trip.CompanyId!.Value, ct);
                // Spend totals are clamped so they never go below zero.
                history.LifetimeSpend = Math.Max(0, history.LifetimeSpend - taken);
                var client = trip.Client ?? await db.Clients.FindAsync([clientId], ct);
                // This year's spend drops only if the client's TripYear is the current year.
                if (client is not null && client.TripYear == now.Year && !await FirmSpend.FirmPaysAsync(db, trip, ct))
                    client.SpentThisYear = Math.Max(0, client.SpentThisYear - taken);
                // The ledger amount is negative, equal to the credit taken.
                db.LedgerEntries.Add(new()
                {
                    CompanyId = trip.CompanyId!.Value,
                    OccurredUtc = now,
                    Category = LedgerCategory.VariableCost,
                    Amount = -taken,
                    Description = $"Credit used {route}, {trip.ClientName}: told they'd be late on an earlier trip",
                    TripId = trip.Id,
                });
                await RemedyOnCardAsync(db, trip, taken, ct);
            }
        }
    }
}
