/*
 * Makes management offers: each firm with a preferred company that books enough trips through it
 * offers that company one aircraft of its clients' favourite class, if the company's fleet cap
 * allows. Firms are handled in Id order. Each new offer is added to the shared agreement list and
 * to the company's cached classes, so later firms in the same pass see it. Each offer is also
 * tracked by the context, posted to the company and logged, and the posted lines are returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Management;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    /// <summary>Firms that fly enough with their preferred company offer it one of their aircraft to manage.</summary>
    public async Task<List<string>> ScoutAsync(
        SaveDbContext db, DateTime now, long seed,
        List<ManagementAgreement> all,
        Dictionary<Guid, (List<AircraftClass> active, List<AircraftClass> all)> classesByCompany,
        IReadOnlyList<AircraftType> types, IReadOnlySet<string> leftOut,
        CancellationToken ct = default)
    {
        var logged = new List<string>();
        if (!FirmsOn) return logged;

        var firms = await db.Firms.AsNoTracking()
            .Where(f => f.PreferredCompanyId != null)
            .ToListAsync(ct);

        // Ordering by Id decides which firm wins when two firms share a company in one pass.
        foreach (var firm in firms.Where(f => f.PreferredCompanyId != null)
                                  .OrderBy(f => f.Id))
        {
            var companyId = firm.PreferredCompanyId!.Value;
            // A firm offers only once in any status, and a company holds at most one agreement
            // that is not Released or Declined.
            if (all.Any(o => o.FirmId == firm.Id
                      || (o.CompanyId == companyId && o.Status != ManagementStatus.Ended
                          && o.Status != ManagementStatus.Declined))) continue;

            // The company's book, and what the firm does with it.
            var profiles = await db.Clients.AsNoTracking()
                .Where(c => c.FirmId == firm.Id).ToListAsync(ct);
            var ids = profiles.Select(c => c.Id).ToList();
            // Only relations between this company and the firm's own clients count; the Company
            // query filter is lifted for this read.
            var rels = await db.ClientRelations.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(r => r.CompanyId == companyId && ids.Contains(r.ClientId))
                .ToListAsync(ct);
            if (rels.Count(r => r.TripsFlown > 0) < _options.Firms.MinTravellersFlown
                || profiles.Sum(c => c.TripsPerYear) < _options.Firms.MinTripsPerYear) continue;

            // The class most clients prefer wins, and a tie goes to the higher class value.
            var preferred = profiles.GroupBy(c => c.PreferredClass)
                .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
            if (!_options.OwnerClasses.ToHashSet().Contains(ClassProfiles.RateKey(preferred))) continue;

            // One fleet fits a company: their classes, plus the one asked
            // for. Nothing fits, and no fee comes.
            if (!classesByCompany.TryGetValue(companyId, out var owned))
            {
                // The loaded classes are stored in the caller's dictionary, so later firms and
                // calls reuse them.
                owned = await ClassesAsync(db, companyId, ct);
                classesByCompany[companyId] = owned;
            }

            // The cap is tested as if the requested class were already in the fleet.
            var fit = owned.all.Concat([preferred]).ToList();
            if (!Management.CapHolds(owned.active, fit, _options)) continue;

            var drawn = DrawableTypes(types, preferred, leftOut);
            if (drawn.Count == 0) continue;

            // The most loyal client books; equal loyalty goes to the lowest ClientId.
            var booker = rels.OrderByDescending(r => r.Loyalty).ThenBy(r => r.ClientId).First();
            var key = profiles.Single(c => c.Id == booker.ClientId);

            var offer = await DrawnAsync(db, drawn, key, seed, now, ct);
            offer.CompanyId = companyId;
            offer.ClientId  = booker.ClientId;
            offer.FirmId    = firm.Id;
            offer.OwnerName = firm.Name;
            // An empty firm HQ keeps the base that DrawnAsync set.
            offer.BaseIcao  = firm.HqIcao.Length > 0 ? firm.HqIcao : offer.BaseIcao;
            offer.FeePerMonth    = Management.Fee(preferred, _options);
            offer.SharePercent   = (double)_options.CharterSharePercent;
            offer.AllowanceHours = Management.Allowance(_fleetOptions.HoursPerYear(preferred), _options);
            offer.MaxDaysAway    = (int)_options.CharterMaxDaysAway;
            offer.NoPets         = Management.NoPets(firm.Id, seed, _options);

            offer.Status = ManagementStatus.Offered;
            offer.OfferedUtc = now;
            // With OfferHours of 48, the offer lapses two days after now.
            offer.OfferExpiresUtc = now.AddHours(_options.OfferHours);
            offer.CreatedUtc = now;
            offer.UpdatedUtc = now;
            // The offer is only tracked here, so it is stored when the context is next saved.
            db.ManagementAgreements.Add(offer);
            all.Add(offer);
            // Keeps the cached fleet in step, so the next cap check counts this class.
            owned.all.Add(preferred);

            var t = types.Single(x => x.JetCardName == offer.TypeName);
            var line = $"{firm.Name} would place its {t.DisplayName} with the company, based at " +
                       $"{offer.BaseIcao}, booked through {key.Name}: " +
                       $"{Usd.Text(offer.FeePerMonth)} a month, {offer.SharePercent:0.#}% of its charters. " +
                       $"It's yours to take until {offer.OfferExpiresUtc:ddd dd MMM HH:mm}Z (Clients).";
            // When _news is null, the line is still logged and returned but not posted.
            _news?.Add(companyId, line, now);
            logged.Add(line);
            _log.LogInformation("Management offer {Id}: firm {Firm}'s {Type} to company {Company}",
                               offer.Id, firm.Name, t.JetCardName, companyId);
        }

        return logged;
    }
}
