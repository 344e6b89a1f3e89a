/*
 * Finds trips a rival operator completed in the last three hours, then keeps relations between
 * those clients and a live company that meet a minimum loyalty, are not dormant, have flown trips,
 * and have gone quiet since the neglect cutoff. Each matching company-client pair gets one warning
 * post through the rivalry service, unless it was already posted within the cooldown window.
 * Returns the number of posts the service accepted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>Posts a rivalry item for each neglected client whose trip a rival operator took during the last tick.</summary>
    public async Task<int> ScanNeglectedAsync(SaveDbContext db, List<(Guid Id, string Name)> companies, DateTime now, CancellationToken ct)
    {
        // Trips taken by a rival operator in the last tick, for clients whose relation with a live company has gone quiet.
        // Each such client gets a rivalry post, at most once per cooldown window.
        var trips = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Completed && t.ClientId != null && t.TakenUtc >= now.AddHours(-3) && t.TakenByOperatorName != null)
            .Select(t => new { ClientId = t.ClientId!.Value, t.TakenByOperatorName, t.OriginIcao, t.DestinationIcao })
            .ToListAsync(ct);
        // With no rival trips there is nothing to match, so the other queries are skipped.
        if (trips.Count == 0) return 0;
        var ids = trips.Select(b => b.ClientId).Distinct().ToList();
        // Negative settings count as zero. With Days = 14, a relation qualifies when its last
        // trip, or its last update if it has none, is at least 14 days before now.
        var neglected = now.AddDays(-Math.Max(0, Options.Neglected.Days));
        var rows = await db.ClientRelations.IgnoreQueryFilters(new[] { "Company" }).AsNoTracking()   // ScanNeglected runs across every company
            .Where(r => ids.Contains(r.ClientId) && r.Loyalty >= Options.Neglected.MinLoyalty && !r.IsDormant && r.TripsFlown > 0 && (r.LastTripUtc ?? r.UpdatedUtc) <= neglected)
            .ToListAsync(ct);
        var names = await db.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var live = companies.Select(c => c.Id).ToHashSet();
        var posted = 0;
        // Relations of companies missing from the list of companies passed in are skipped.
        foreach (var r in rows.Where(r => live.Contains(r.CompanyId)))
        {
            var prefix = $"{SeenKind}:{r.CompanyId:N}:{r.ClientId:N}:";
            var cooldown = now.AddDays(-Math.Max(0, Options.Neglected.CooldownDays));
            // Pending local items are checked too, so unsaved posts from this context still count
            // toward the cooldown.
            if (db.NewsItems.Local.Any(n => n.Key.StartsWith(prefix) && n.AtUtc >= cooldown) || await db.NewsItems.IgnoreQueryFilters(new[] { "Company" }).AnyAsync(n => n.Key.StartsWith(prefix) && n.AtUtc >= cooldown, ct)) continue;
            // Always finds a trip, since ids came from trips. If a client has several, the first
            // one is used.
            var trip = trips.First(t => t.ClientId == r.ClientId);
            var p = NewsPost.Company(r.CompanyId, SeenKind, ClientCourting.NeglectedLine(names.GetValueOrDefault(r.ClientId, "A client"), r.TripsFlown, trip.TakenByOperatorName, $"{trip.OriginIcao} to {trip.DestinationIcao}"), $"{prefix}{now:yyyyMMdd}") with { Tone = "Warn", Weight = _newswire.Options.Rivalry.Weight };
            if (await _newswire.PostRivalryAsync(db, p, ct)) posted++;
        }
        return posted;
    }
}
