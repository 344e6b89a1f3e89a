/*
 * Narrows client history rows in the database, then works out each row's firm from its Data in
 * memory and returns each client–firm pair once.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService {
  public static async Task<List<(Guid ClientId, Guid FirmId)>> GetClientFirmsAsync(
      SaveDbContext db, IReadOnlyCollection<Guid>? clients, Guid? firmId, CancellationToken ct) {
    // server-side: only Client histories without a company that carry Data;
    // a firm filter first narrows the rows by the firm guid's text in Data
    var q = db.ClientHistories.AsNoTracking()
        .Where(h => h.Kind == ClientHistoryKind.FirmJoined && h.CompanyId == null && h.Data != null);
    // The collection is copied to a list so Contains can be translated into a database filter; an
    // empty collection matches no rows.
    if (clients != null) { var l = clients.ToList(); q = q.Where(h => l.Contains(h.ClientId)); }
    if (firmId != null) { var sfid = firmId!.Value.ToString(); q = q.Where(h => h.Data!.Contains(sfid)); }
    var rows = await q.Select(h => new { h.ClientId, h.Data }).ToListAsync(ct);
    // The Data text match can keep rows that merely mention the guid, so the exact firm comparison
    // drops them, and rows whose firm comes back null are discarded.
    return rows.Select(h => (h.ClientId, Firm: FirmOfData(h.Data)))
               .Where(h => h.Firm != null && (firmId == null || h.Firm == firmId))
               .Select(h => (h.ClientId, h.Firm!.Value))
               .Distinct().ToList();
  }
}
