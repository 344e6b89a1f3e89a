/*
 * Resolves each non-mystery client in a due round to a trading firm, preferring a still-valid
 * link, then a region-and-name match, and creating a firm when neither exists; when the firm
 * changes, the client is relinked and head counts are moved. The first time a firm is met, its set
 * of away-from-HQ colleagues is loaded and the firm is passed to DrawFirmAsync, and network firms
 * also get a set of all live staff. A second pass pools the live member firms of each network
 * touched and turns each client's sets into a FirmShare keyed by client id.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Builds the dated per-firm shares for a round of hires against the
/// firms the clients report working at.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task<Dictionary<Guid, FirmShare>> BuildSharesAsync(
        SaveDbContext save, IReadOnlyList<Client> due, DateTime now, CancellationToken ct,
        WorldGeo geo, IReadOnlyDictionary<string, string> regionOf)
    {
        var shares = new Dictionary<Guid, FirmShare>();
        // The board settings are read once; when they are absent or disabled the result is an
        // empty map.
        var cb = _accounts;
        if (cb is null || !cb.Enabled) return shares;
        // Mystery clients never get a firm or a share.
        var withFirm = due.Where(x => x.Group == ClientGroup.Corporate).ToList();
        if (withFirm.Count == 0) return shares;
        // Look firms up by the company names the books report, not only the
        // linked id: a later sheet reset can re-draw the pool and leave a link
        // dangling, which would spawn a duplicate firm.
        var names = withFirm.Select(x => x.Company).Distinct().ToList();
        var own = withFirm.Where(x => x.FirmId is not null).Select(x => x.FirmId!.Value).Distinct().ToList();
        var firmsRows = await save.Firms
            .Where(f => names.Contains(f.Name) || own.Contains(f.Id))
            .ToListAsync(ct);
        // byId holds every loaded row, so a stale link can still be found and its count lowered;
        // byName holds only trading firms, matched case-insensitively within a region.
        var byId = firmsRows.ToDictionary(f => f.Id);
        var byName = firmsRows
            .Where(f => f.Trades)
            .GroupBy(f => (f.RegionId, f.Name.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.First());
        var people = new Dictionary<Guid, HashSet<Guid>>();
        var staff = new Dictionary<Guid, HashSet<Guid>>();
        var firmOf = new Dictionary<Guid, Firm>();
        foreach (var c in withFirm)
        {
            var key = (c.RegionId, c.Company.ToLowerInvariant());
            // A link is kept only if the firm still trades and its name matches the reported
            // company ignoring case, so a link to a renamed firm falls through to the name lookup.
            Firm? firm = c.FirmId is { } fid && byId.TryGetValue(fid, out var f)
                && f.Trades && string.Equals(f.Name, c.Company, StringComparison.OrdinalIgnoreCase)
                ? f : null;
            if (firm is null && byName.TryGetValue(key, out var byNameHit))
            {
                if (!byNameHit.Trades) continue;
                firm = byNameHit;
            }
            if (firm is null)
            {
                // A new firm takes its HQ from the profile, or the client's home airport when the
                // profile has none; its traveller cap, assistant name and founding date are drawn
                // from its id.
                firm = new Firm
                {
                    Name = c.Company, RegionId = c.RegionId, Industry = c.Profile.Industry,
                    Group = c.Group,
                    HqIcao = c.Profile.HqIcao is { Length: > 0 } hq ? hq : c.HomeIcao,
                    CreatedUtc = now, UpdatedUtc = now
                };
                firm.MaxTravellers = BelveRo.Core.Clients.Firms.MaxTravellersOf(firm.Id, cb);
                firm.AssistantName = BelveRo.Core.Clients.Firms.AssistantName(
                    firm.Id, c.Household?.Assistant);
                firm.FoundedUtc = BelveRo.Core.Clients.FirmLife.DrawnFoundedUtc(firm.Id, now);
                save.Firms.Add(firm);
                // Registering the new firm under the key lets later clients naming the same
                // company in the same region join it instead of creating another.
                byName[key] = firm;
            }
            if (c.FirmId != firm.Id)
            {
                // The book disagrees with the link (sheets changed underneath)
                // or named a company we renamed/created: relink so the desk's
                // people reads close as well.
                if (c.FirmId is { } oldId && byId.TryGetValue(oldId, out var old))
                    FirmPeople.Add(old, -1);
                FirmPeople.Add(firm, +1);
                c.FirmId = firm.Id;
            }
            firmOf[c.Id] = firm;
            if (!people.TryGetValue(firm.Id, out var ids))
            {
                // This query reads stored rows, so it can miss links changed earlier in this loop;
                // the add below covers the current client.
                ids = (await save.Clients.AsNoTracking()
                    .Where(x => x.FirmId == firm.Id && x.RetiredUtc == null && x.HomeIcao != firm.HqIcao)
                    .Select(x => x.Id).ToListAsync(ct)).ToHashSet();
                people[firm.Id] = ids;
                // DrawFirmAsync runs once per firm per round, when its set is first built.
                await DrawFirmAsync(save, firm, ids, geo, cb, now, ct, regionOf);
            }
            // Colleagues based at the firm's HQ airport are left out, so this set counts only
            // members who would travel to it.
            if (c.HomeIcao != firm.HqIcao && c.RetiredUtc is null) ids.Add(c.Id);
            if (firm.NetworkId is not null && cb.Networks.Enabled)
            {
                // Unlike people, staff also includes members based at HQ.
                if (!staff.TryGetValue(firm.Id, out var staffed))
                    staff[firm.Id] = staffed = (await save.Clients.AsNoTracking()
                        .Where(x => x.FirmId == firm.Id && x.RetiredUtc == null)
                        .Select(x => x.Id).ToListAsync(ct)).ToHashSet();
                if (c.RetiredUtc is null) staffed.Add(c.Id);
            }
        }
        // Network roll-up: each live network's trading locations, pooled
        // from that network's member firms.
        var networkIds = firmOf.Values
            .Where(f => f.NetworkId is not null && f.FoldedUtc is null)
            .Select(f => f.NetworkId!.Value).Distinct().ToList();
        var networks = networkIds.Count == 0 ? new()
            : (await save.Firms.AsNoTracking()
                    .Where(f => f.NetworkId != null && networkIds.Contains(f.NetworkId.Value) && f.FoldedUtc == null)
                    .Select(f => new { Id = f.Id, NetworkId = f.NetworkId!.Value, f.HqIcao, f.IsHeadOffice })
                    .ToListAsync(ct))
                .GroupBy(f => f.NetworkId)
                .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var c in withFirm)
        {
            if (!firmOf.TryGetValue(c.Id, out var firm)) continue;
            // Sorting gives the share a stable order whatever the hash-set order.
            var ids = people[firm.Id].OrderBy(g => g).ToList();
            var net = netShareOf(firm);
            var staffIds = net is not null && staff.TryGetValue(firm.Id, out var staffed)
                ? staffed.OrderBy(g => g).ToList() : null;
            // Two away colleagues give a share; one gives a share only if the firm has a loaded
            // network. Otherwise, or when SharedDates is off, the client is stored with a null
            // value rather than left out.
            shares[c.Id] = cb.SharedDates && (ids.Count >= 2 || (net is not null && (staffIds ?? ids).Count >= 1))
                ? new FirmShare(firm.Id, firm.HqIcao, ids, firm.OfficeList.FirstOrDefault(), cb,
                        net, staffIds)
                : null!;
        }
        return shares;

        // The network members' trading locations, pooled for the wire.
        NetworkShare? netShareOf(Firm f) => f.NetworkId is { } nid && networks.TryGetValue(nid, out var m)
            ? new NetworkShare(nid,
                m.Where(x => x.IsHeadOffice).Select(x => x.HqIcao).FirstOrDefault() ?? f.HqIcao,
                f.IsHeadOffice,
                m.Where(x => x.Id != f.Id).Select(x => x.HqIcao).ToList(),
                cb.Networks)
            : null;
    }
}
