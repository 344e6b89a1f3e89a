/*
 * Marks newly arrived open trips so that the preferred company of each client's firm gets first
 * call on them for a limited time. StampAsync filters the trips and maps their clients to firms.
 * It then loads, at most once, the firms that have a live preferred company and the firm/company
 * pairs that already hold a current account. The loaded PreferredAccounts is returned so a caller
 * can pass it back in and skip the reload.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
namespace BelveRo.Data { public sealed partial class CharterBoardService : ICharterBoardService {
    /// <summary>
    ///     Firms whose preferred company is not deleted, keyed by id, and the firm/company pairs that already hold a current account.
    /// </summary>
    private static async Task<PreferredAccounts> PreferredAccountsAsync(SaveDbContext save, DateTime now, CancellationToken ct) { IQueryable<Guid> open = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null).Select(c => c.Id); Dictionary<Guid, Firm> f = await save.Firms.AsNoTracking().Where(f => f.PreferredCompanyId != null && open.Contains(f.PreferredCompanyId.Value)).ToDictionaryAsync(f => f.Id, ct); HashSet<(Guid, Guid)> at = (await save.FirmAccounts.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(x => x.Risk == default && x.AtRiskFromUtc <= now && x.AtRiskUntilUtc >= now).Select(x => new { x.FirmId, x.CompanyId }).ToListAsync(ct)).Select(x => (x.FirmId, x.CompanyId)).ToHashSet(); return new(f, at); }

    private async Task<PreferredAccounts> StampAsync(SaveDbContext save, IReadOnlyList<Trip> fresh, DateTime now, PreferredAccounts? preferredNow, CancellationToken ct) {
        AccountsOptions? o = _accounts;
        // When disabled, the caller's value comes back unchanged, which may be null despite the
        // null-forgiving operator.
        if (o is not { Enabled: true }) return preferredNow!;
        // Only open trips that have a client, are not already direct and are not tied to an agenda
        // entry qualify.
        List<Trip> open = [.. fresh.Where(j => j.ClientId.HasValue && !j.DirectToPlayer && j.Status == TripStatus.Open && !j.AgendaEntryId.HasValue)];
        if (open.Count == 0) return preferredNow!;
        List<Guid> ids = [.. open.Select(j => j.ClientId!.Value).Distinct()];
        // Tracked clients come first, so unsaved ones count; TryAdd below lets their firm win over
        // the stored row.
        Dictionary<Guid, Guid> g = save.Clients.Local.Where(c => ids.Contains(c.Id) && c.FirmId != null).ToDictionary(c => c.Id, c => c.FirmId!.Value);
        foreach (var c in await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id) && c.FirmId != null).Select(c => new { c.Id, c.FirmId }).ToListAsync(ct)) g.TryAdd(c.Id, c.FirmId!.Value);
        if (g.Count == 0) return preferredNow!;
        // The database load happens only when some client actually has a firm.
        preferredNow ??= await PreferredAccountsAsync(save, now, ct);
        (IReadOnlyDictionary<Guid, Firm> f, IReadOnlySet<(Guid, Guid)> a) = preferredNow;
        foreach (Trip trip in open) {
            // A trip is skipped when its firm has no live preferred company, the pair already
            // holds a current account, or Firms.PreferredFirst declines.
            if (g.TryGetValue(trip.ClientId!.Value, out Guid firm) && f.TryGetValue(firm, out Firm? account) && !a.Contains((account.Id, account.PreferredCompanyId!.Value)) && Firms.PreferredFirst(account.Id, trip.Id, o)) {
                // The window is capped at expiry, e.g. now 10:00 plus 4 hours gives 14:00, but
                // expiry at 12:00 yields 12:00.
                trip.DirectToPlayer = true; trip.OfferedToCompanyId = account.PreferredCompanyId; trip.FirstCallReason = $"Your account: {account.Name}"; DateTime until = now.AddHours(o.PreferredFirstHours); trip.FirstCallUntilUtc = until < trip.ExpiresUtc ? until : trip.ExpiresUtc;
            }
        }
        return preferredNow;
    }
}}
