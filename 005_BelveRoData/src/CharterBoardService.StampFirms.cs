/*
 * Resolves each candidate trip's client to a firm by checking clients tracked in the context
 * first, then the database. It then loads that firm's active, started agreements, keeps one per
 * firm, and passes each covered trip to FirstCall with the shared notifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task StampFirmsAsync(IReadOnlyList<Trip> fresh, SaveDbContext save, DateTime now, CancellationToken ct)
    {
        // Without a notifier no trip is stamped at all, even if an agreement would cover it.
        if (_agreements is null) return;

        var js = fresh.Where(j => j.ClientId is not null && !j.DirectToPlayer && j.Status == TripStatus.Open && j.Type == TripType.Executive && j.AgreementId is null).ToList();
        if (js.Count == 0) return;

        var ids = js.Select(j => j.ClientId!.Value).Distinct().ToList();
        // Clients held in the context are checked first, so their firm counts even before it is
        // saved, and TryAdd below never replaces it with the database value.
        var firmOf = save.Clients.Local.Where(c => ids.Contains(c.Id) && c.FirmId is not null).ToDictionary(c => c.Id, c => c.FirmId!.Value);

        var rows = await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id) && c.FirmId != null).Select(c => new { c.Id, c.FirmId }).ToListAsync(ct);
        foreach (var r in rows)
        {
            firmOf.TryAdd(r.Id, r.FirmId!.Value);
        }

        if (firmOf.Count == 0) return;

        var firmIds = firmOf.Values.Distinct().ToList();
        // The query filter named "Company" is switched off for this query.
        var ags = await save.TravelAgreements.IgnoreQueryFilters(["Company"]).Where(a => firmIds.Contains(a.FirmId) && a.Status == AgreementStatus.Active && a.CompanyId != null && a.StartsUtc <= now).ToListAsync(ct);
        
        if (ags.Count == 0) return;

        // If one firm has agreements starting at 3 and at 7, only the one starting at 7 is kept.
        var byFirm = ags.GroupBy(a => a.FirmId).ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.StartsUtc).First());
        
        foreach (var j in js)
        {
            // A trip is left untouched if its client has no firm, the firm has no agreement, or
            // that agreement's class does not cover the trip's minimum class.
            if (firmOf.TryGetValue(j.ClientId!.Value, out var firmId) && byFirm.TryGetValue(firmId, out var ag) && Agreements.Covers(ag.Class, j.MinClass))
            {
                FirstCall(j, ag, now, _agreements);
            }
        }
    }
}
