/*
 * Runs one game advance for owner-management offers while holding the game lock. First it lapses
 * offers whose expiry has passed, or every open offer when offers are switched off, and saves that
 * before any early return. When offers are enabled, it then walks loyal, due client relations in a
 * fixed company-then-client order and makes at most one new offer per client. Each offer comes
 * from a live listing at the client's home base if one fits, or is drawn afresh. Shared sets and
 * per-company class groups are updated after each offer so later clients and FirmOffersAsync see
 * it, and a final save commits everything.
 */
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Management;

namespace BelveRo.Data;

public sealed partial class ManagementService : IManagementService
{
    public async Task<IReadOnlyList<string>> OffersAsync(CancellationToken ct = default)
    {
        // The lock is released only when the method returns, so the lapse pass and the new offers
        // are made under one hold.
        using var _ = await this._game.EnterAsync(ct);
        var now = this.Now;
        var messages = new List<string>();
        await using var db = await this._saves.CreateDbContextAsync(ct);

        // Lapse offers that ran out (all of them while offers are switched off).
        var all = db.ManagementAgreements.IgnoreQueryFilters(["Company"]);
        var offers = await all.Where(a => a.Status == ManagementStatus.Offered).ToListAsync(ct);
        foreach (var offer in offers)
        {
            // An offer survives only when offers are enabled and its expiry is strictly later than
            // now. An offer with a null expiry always lapses.
            if (this._options.Enabled && offer.OfferExpiresUtc is { } expires && expires > now) continue;
            offer.Status = ManagementStatus.Lapsed;
            offer.EndedUtc = now;
            offer.UpdatedUtc = now;
            var line = offer.OwnerName + "'s offer to place their " + offer.TypeName + " with the company lapsed.";
            this._news?.Add(offer.CompanyId, line, now);
            messages.Add(line);
        }

        // Saving here makes the lapses stick even when the disabled branch returns straight away.
        await db.SaveChangesAsync(ct);

        if (!this._options.Enabled)
            return messages;
        var seed = await this._seeds.SeedAsync(ct);

        var relations = await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => !r.IsDormant && r.Loyalty >= this._options.OfferMinLoyalty && r.TripsFlown >= this._options.OfferMinTripsFlown)
            .ToListAsync(ct);
        // The week's seeded draw is applied in memory to the relations already loaded.
        relations = [.. relations.Where(r => Management.Offers(r.ClientId, now, seed, this._options))];
        var clientIds = relations.Select(r => r.ClientId).Distinct().ToList();
        var clientList = await db.Clients.AsNoTracking().Where(c => clientIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var leftOut = this.LeftOut(types);
        var flying = await db.JetCards.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => c.Status == JetCardStatus.Active && c.ClientId != null)
            .Select(c => c.ClientId!.Value).ToListAsync(ct);
        var flyingHere = flying.ToHashSet();
        var agreements = await all.AsNoTracking().ToListAsync(ct);
        var clientsAlreadyWith = agreements.Where(Placing).Select(a => a.ClientId).ToHashSet();
        var listings = await db.AircraftListings.AsNoTracking()
            .Where(l => l.ExpiresUtc > now && l.RentedByCompanyId == null && l.SoldToOperatorUtc == null)
            .ToListAsync(ct);
        var listed = agreements.Where(a => Placing(a) && a.ListingId != null).Select(a => a.ListingId!.Value).ToHashSet();

        // Each company's aircraft classes, loaded once apiece.
        var groups = new Dictionary<Guid, (List<AircraftClass> Ours, List<AircraftClass> Elsewhere)>();
        // The fixed ordering makes the walk, and so the seeded draws, independent of database row
        // order.
        foreach (var relation in relations.OrderBy(r => r.CompanyId).ThenBy(r => r.ClientId))
        {
            if (!clientList.TryGetValue(relation.ClientId, out var client)) continue;
            if (clientsAlreadyWith.Contains(client.Id)) continue;
            var drawable = this.DrawableTypes(types, client.PreferredClass, leftOut);
            if (!groups.TryGetValue(relation.CompanyId, out var group))
            {
                group = groups[relation.CompanyId] = await ClassesAsync(db, relation.CompanyId, ct);
            }
            var money = BelveRo.Core.Clients.ClientMoney.Traits(client, this._clientMoney);
            // The nullable cast makes Max return null when this client has no lapsed offer with
            // this company.
            var check = new ManagementOfferCheck(
                (int)Math.Round(client.TripsPerYear),
                client.PreferredClass,
                client.Profile.BooksForGroup,
                relation.Loyalty,
                relation.TripsFlown,
                money?.Band,
                agreements.Count(a => a.CompanyId == relation.CompanyId && a.Status == ManagementStatus.Offered),
                group.Elsewhere,
                group.Ours,
                flyingHere.Contains(client.Id),
                false,
                agreements.Where(a => a.Status == ManagementStatus.Lapsed && a.CompanyId == relation.CompanyId && a.ClientId == client.Id).Max(a => (DateTime?)a.OfferedUtc),
                now,
                this._clientMoney is { Enabled: true },
                drawable.Count > 0);
            // Any blocker that is not null skips the client. No offer is made and no state
            // changes.
            if (Management.OfferBlocker(check, this._options) is not null)
                continue;
            var names = drawable.Select(t => t.JetCardName).ToHashSet();
            // Only listings based exactly at the client's home ICAO and of a drawable type
            // qualify; the first is taken.
            var listing = listings
                .Where(l => l.LocationIcao == client.HomeIcao && names.Contains(l.TypeName)).FirstOrDefault();
            // Single throws unless exactly one drawable type carries the listing's name.
            ManagementAgreement offer = listing is not null
                ? OfferFrom(listing, drawable.Single(t => t.JetCardName == listing.TypeName))
                : await this.DrawnAsync(db, drawable, client, seed, now, ct);
            offer.CompanyId = relation.CompanyId;
            offer.ClientId = client.Id;
            offer.OwnerName = client.Name;
            // When the client has no home ICAO, the base set by OfferFrom or DrawnAsync is kept.
            offer.BaseIcao = string.IsNullOrEmpty(client.HomeIcao) ? offer.BaseIcao : client.HomeIcao;
            offer.FeePerMonth = Management.Fee(client.PreferredClass, this._options);
            offer.SharePercent = (double)this._options.CharterSharePercent;
            offer.AllowanceHours = Management.Allowance(this._fleetOptions.HoursPerYear(client.PreferredClass), this._options);
            offer.MaxDaysAway = (int)this._options.CharterMaxDaysAway;
            offer.NoPets = Management.NoPets(client.Id, seed, this._options);
            offer.Status = ManagementStatus.Offered;
            offer.OfferedUtc = now;
            // For example, if OfferHours is 48, an offer made now expires two days later. The
            // first advance after that time lapses it in the check above.
            offer.OfferExpiresUtc = now.AddHours(this._options.OfferHours);
            offer.CreatedUtc = now;
            offer.UpdatedUtc = now;
            db.ManagementAgreements.Add(offer);
            // Recording the offer in these in-memory collections keeps later iterations and
            // FirmOffersAsync from offering to the same client again.
            agreements.Add(offer);
            clientsAlreadyWith.Add(client.Id);
            if (offer.ListingId is { } parked)
                listed.Add(parked);
            group.Elsewhere.Add(client.PreferredClass);
            // Single throws if no aircraft type, or more than one, has the offer's type name.
            var plane = types.Single(t => t.JetCardName == offer.TypeName);
            var line = client.Name + " would place their " + plane.DisplayName + " " + offer.Registration + " with the company, based at " + offer.BaseIcao + ": "
                + Usd.Text(offer.FeePerMonth) + " a month, " + offer.SharePercent.ToString("0.#") + "% of its charters. It's yours to take until " + offer.OfferExpiresUtc!.Value.ToString("ddd dd MMM HH:mm") + "Z (Clients).";
            this._news?.Add(relation.CompanyId, line, now);
            messages.Add(line);
            this._log.LogInformation("Management offer {Id}: {Client}'s {Type} {Registration} to company {Company}", offer.Id, client.Name, plane.JetCardName, offer.Registration, relation.CompanyId);
        }

        // FirmOffersAsync shares the same mutable agreements, groups and seed. Its lines follow
        // the new-offer lines.
        messages.AddRange(await this.ScoutAsync(db, now, seed, agreements, groups, types, leftOut, ct));

        // A single save commits the new offers together with any changes FirmOffersAsync tracked
        // on this context.
        await db.SaveChangesAsync(ct);
        return messages;
    }
}
