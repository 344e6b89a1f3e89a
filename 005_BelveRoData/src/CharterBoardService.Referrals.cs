/*
 * Matches each pending referral to a fresh trip for the referred company and turns that trip into
 * a direct offer. Candidates drop out if the company already has a relation with the client, if
 * word of mouth is on and the client refused the company recently, or if trust rules are on and
 * the client's money weight is too far from the referrer's. Matched referrals leave the due list,
 * and their changes stay on the context for the caller to save.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService
{
    private async Task ActRefAsync(List<ReferralDue> due, IReadOnlyList<Trip> fresh, SaveDbContext save, CancellationToken ct, DateTime now, List<ReferralLink> links)
    {
        // A null trust turns off both the weight filter and the link and history records below.
        ReferralTrustOptions? trust = _clientLife is not null && ClientLife.TrustOn(_clientLife) ? _clientLife.Referrals.Trust : null;
        // The loop runs over a copy because matched referrals are removed from due inside it.
        foreach (ReferralDue referral in due.ToList())
        {
            Guid companyId = referral.Relation.CompanyId;
            List<Trip> forCompany = fresh.Where(trip => trip.CompanyId == companyId).ToList();
            if (forCompany.Count == 0) continue;

            HashSet<Guid> known = (await save.ClientRelations.AsNoTracking().Where(r => r.CompanyId == companyId).Select(r => r.ClientId).ToListAsync(ct)).ToHashSet();
            if (WordOfMouth.On(_clientLife))
            {
                // Only refusals strictly after this cutoff count, so a refusal exactly
                // HeardBadDays old no longer blocks the client.
                DateTime since = now.AddDays(-_clientLife!.WordOfMouth.HeardBadDays);
                List<Guid> ids = forCompany.Select(j => j.ClientId!.Value).ToList();
                known.UnionWith(await save.ClientHistories.AsNoTracking()
                    .Where(h => h.CompanyId == companyId && h.Kind == ClientHistoryKind.Refused && h.AtUtc > since && ids.Contains(h.ClientId))
                    .Select(h => h.ClientId).ToListAsync(ct));
            }
            forCompany = forCompany.Where(j => !known.Contains(j.ClientId!.Value)).ToList();
            if (forCompany.Count == 0) continue;

            if (trust is not null && _clientMoney is not null && _clientMoney.Enabled
                && ClientMoney.Traits(new Client { Id = referral.Relation.ClientId, Name = "", ArchetypeId = referral.ReferrerArchetype, BandShift = referral.ReferrerBandShift }, _clientMoney) is { } mine)
            {
                int myWeight = mine.Band;
                List<Guid> ids = forCompany.Select(j => j.ClientId!.Value).ToList();
                // Tracked clients are read from memory (the tracked one is the truer
                // copy where they differ); the rest come from one database query.
                Dictionary<Guid, (string Archetype, int Band)> archetypes = save.Clients.Local.Where(c => ids.Contains(c.Id)).ToDictionary(c => c.Id, c => (c.ArchetypeId, c.BandShift));
                var from = await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).Select(c => new { c.Id, c.ArchetypeId, c.BandShift }).ToListAsync(ct);
                foreach (var c in from) archetypes.TryAdd(c.Id, (c.ArchetypeId, c.BandShift));
                // A client found neither in memory nor in the database has no archetype, so its
                // trip is dropped.
                forCompany = forCompany.Where(j => archetypes.TryGetValue(j.ClientId!.Value, out (string Archetype, int Band) a) 
                    && ClientMoney.Traits(new Client { Id = j.ClientId!.Value, Name = "", ArchetypeId = a.Archetype, BandShift = a.Band }, _clientMoney) is { } theirs
                    && Math.Abs(theirs.Band - myWeight) <= trust.BandSpread).ToList();
            }
            // The first survivor in the order of fresh wins, and a referral with no survivor stays
            // due for a later run.
            if (forCompany.FirstOrDefault() is not { } trip) continue;

            trip.DirectToPlayer = true;
            trip.OfferedToCompanyId = companyId;
            trip.ReferredByName = referral.ReferrerName;
            referral.Relation.ReferralDueUtc = null;
            referral.Relation.LastReferralUtc = now;
            if (referral.Relation.SecondReferralOwed)
            {
                referral.Relation.SecondReferralOwed = false;
                // With word of mouth off, the owed flag is still cleared but nothing new is
                // scheduled.
                if (WordOfMouth.On(_clientLife)) referral.Relation.ReferralDueUtc = now.AddDays(_clientLife!.WordOfMouth.SecondReferralAfterDays);
            }
            if (trust is not null)
            {
                links.Add(new ReferralLink(trip.ClientId!.Value, referral.Relation.ClientId, companyId));
                save.ClientHistories.Add(new ClientHistory { ClientId = trip.ClientId!.Value, CompanyId = companyId, Kind = ClientHistoryKind.Referred, AtUtc = now, Line = ClientLife.ReferredLine(referral.ReferrerName), Data = JsonSerializer.Serialize(new { referrer = referral.Relation.ClientId, trip = trip.Id }) });
            }
            // Whatever remains in due afterwards are the referrals that found no trip.
            due.Remove(referral);
            TellAfterSave(companyId, ClientLife.ReferralLine(referral.ReferrerName, trip), now);
            _logger.LogInformation("{Referrer} recommended company {Company} to {Client}: {Route}", referral.ReferrerName, companyId, trip.ClientName, Itinerary.Route(trip, "->"));
        }
    }
}
