/*
 * For each accepted, started agreement that has a company, appoints an introducer on its Firm when
 * no introduction is pending, the Firm has at least one client and Agreements.IntroductionDue
 * agrees. It changes tracked entities only and never calls SaveChanges, so the appointment
 * persists only when the caller saves the context.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Appointment of the introducer. Once introductions fall due on an accepted, started
/// agreement, an existing traveller of the Firm is appointed to find the next traveller.
/// The date the appointment is made at is the one passed in, not the machine's clock.
/// </summary>
public sealed partial class AgreementService : IAgreementService
{
    public async Task AppointIntroducerAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // Only the filter named Company is lifted, so agreements of every company are read while
        // any other query filters still apply.
        var ending = await db.TravelAgreements
            .IgnoreQueryFilters(["Company"])
            .Where(x => x.Status == AgreementStatus.Active
                     && x.CompanyId != null
                     && x.StartsUtc <= now)
            .ToListAsync(ct);

        foreach (var agreement in ending)
        {
            var firm = await db.Firms.FirstOrDefaultAsync(f => f.Id == agreement.FirmId, ct);
            if (firm is null || firm.IntroductionDueUtc is not null)
                continue;   // an introduction is already pending for this Firm

            var started = await db.Clients.AsNoTracking()
                .Where(c => c.FirmId == firm.Id)
                .Select(c => new { c.Id, c.CreatedUtc })
                .ToListAsync(ct);
            if (started.Count == 0)
                continue;   // a Firm that never had a traveller has no one to appoint

            // The check weighs the agreement's own due date, the client count, the Firm's
            // traveller limit and now.
            if (!Agreements.IntroductionDue(
                    agreement.IntroductionDueUtc, started.Count, firm.MaxTravellers, now, options))
                continue;

            var introducer = Firms.FirstTraveller(started.Select(t => (t.Id, t.CreatedUtc)));

            // Several agreements can share a Firm: the query returns the already tracked instance,
            // so this stamp makes later agreements in this loop skip it.
            firm.IntroductionDueUtc  = now;
            firm.IntroducerClientId  = introducer;
            firm.IntroductionCompanyId = agreement.CompanyId;
            firm.LastIntroducedUtc   = now;
            agreement.IntroductionDueUtc = now;
        }
    }
}
