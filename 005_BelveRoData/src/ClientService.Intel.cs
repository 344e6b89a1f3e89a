/*
 * Assembles a client's card for the player's company: IntelAsync collects trips, in-horizon agenda
 * dates and known wishes, passes them with the FirmFactsAsync and ProjectFactsAsync results to
 * ClientIntel.Rows, then appends a recent cancellation. Each part checks its own options object
 * (_clientLives, _accounts, _clientCancels and others) and returns null when that feature is off, so the card simply goes
 * without that part. Every database read uses AsNoTracking and nothing is saved. View and Summary
 * shape complaint and firm lines for screens, and KnownIdsAsync lists the clients the company has
 * dealt with.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    // Everything the client's card needs, settled in one pass.
    private async Task<IReadOnlyList<IntelRow>> IntelAsync(SaveDbContext db, Client client, ClientRelation relation, IReadOnlyList<Trip> trips, DateTime now, CancellationToken ct)
    {
        // "Nothing" to read is a null list, not an empty one.
        var lives = _clientLives;
        // A missing _clientLives and a false CardOn both stop here, before any query runs.
        if (lives is not { CardOn: true })
        {
            return null;
        }

        // Only Completed trips count, so scheduled or settled trips unlock none of the themed date
        // kinds below.
        var flown = trips.Where(t => t.Status == TripStatus.Completed).Select(t => t.Type).ToHashSet();
        // With HorizonDays 14, dates up to two weeks ahead qualify; a start exactly at now is
        // excluded and one exactly at until is included.
        var until = now.AddDays(lives.Card.HorizonDays);
        // Upcoming dates within the card's horizon, as shown, kept to the
        // kinds this client has a reason to hear about.
        var dates = (await db.ClientAgendaEntries.AsNoTracking().Where(e => e.ClientId == client.Id && e.StartUtc > now && e.StartUtc <= until && (e.Status == AgendaStatus.Planned)).OrderBy(e => e.StartUtc).ToListAsync(ct)).Select(Shown).Where(e => e.Kind is AgendaKind.Business or AgendaKind.Medical).ToList();
        var mine = trips.Select(t => new IntelTrip(t.Id, t.Type, t.Status, t.Pax, Itinerary.Route(t, " → "), t.DepartureWindowStartUtc, t.SoftRequirements)).ToList();
        if (relation is not null)
        {
            // Wishes are keyed by the relation's company, so a client with no relation has none
            // read.
            var wishes = await TripService.ClientWishesAsync(db, relation.CompanyId, client.Id, ct);
            if (wishes is { Count: > 0 })
            {
                // Known wishes ride as one extra trip row whose requirements text joins them, so
                // ["quiet cabin", "early start"] becomes "quiet cabin; early start".
                mine.Add(new(Guid.Empty, default, TripStatus.Completed, 0, "", now, string.Join("; ", wishes)));
            }
        }
        var talk = ClientMoney.Traits(client, _clientMoney);
        var l = talk?.Item1;
        // Grace days go to Rows only when _loyaltyFade is enabled; otherwise Rows gets null.
        var rows = ClientIntel.Rows(client, relation, mine, dates, l, _loyaltyFade is { Enabled: true } ? _loyaltyFade.GraceDays : null, lives, now, await FirmFactsAsync(db, client, relation, ct), ClientPreferences.LeanFor(client, lives.Preferences, _clientTraits, _clientMoney), await ProjectFactsAsync(db, client, trips, now, ct), _charters?.Clients.Styles);
        // The latest trip the client called off within the card's window goes
        // at the end of the rows.
        var cancels = _clientCancels;
        // With ShowOnCardDays 7, a trip settled 3 days ago qualifies and one settled 8 days ago
        // does not; of those that qualify, the latest settlement wins.
        if (cancels is { Enabled: true } && trips
            .Where(t => ClientCancels.CalledOff(t) && t.SettledUtc is { } settled && (now - settled).TotalDays <= cancels.ShowOnCardDays)
            .MaxBy(t => t.SettledUtc) is { } off)
        {
            // When Rows gave null, the cancellation still shows, as the only row.
            rows = (rows ?? []).Append(new("Cancelled", ClientCancels.CardLine(off.SettledUtc.Value, off.ClientCancelReason))).ToArray();
        }
        return rows;
    }

    // The client's newest open project, for their card. Null when projects
    // are off, when there is none, or when the company was never told of it
    // and has no live charter booked against it.
    private async Task<ProjectFacts> ProjectFactsAsync(SaveDbContext db, Client client, IReadOnlyList<Trip> trips, DateTime now, CancellationToken ct)
    {
        var lives = _clientLives;
        if (lives is not { ProjectsOn: true })
        {
            return null;
        }
        // SingleAsync expects exactly one company in the save and throws if there are none or
        // several.
        var company = await db.Companies.AsNoTracking().Select(c => c.Id).SingleAsync(ct);
        var project = await db.ClientProjects.AsNoTracking()
            .Where(p => p.ClientId == client.Id && (p.Status == ProjectStatus.Planned || p.Status == ProjectStatus.Running))
            .OrderByDescending(p => p.StartUtc)
            .FirstOrDefaultAsync(ct);
        if (project is null)
        {
            return null;
        }
        var dates = await db.ClientAgendaEntries.AsNoTracking().Where(e => e.ProjectId == project.Id && e.ClientId == client.Id).ToListAsync(ct);
        // A project the company was never told of still shows if any of the client's trips is tied
        // to one of its agenda entries and is Scheduled, Completed or Settled.
        if (project.ToldCompanyId != company &&
            !trips.Any(t => t.AgendaEntryId is { } entry && dates.Any(d => d.Id == entry) &&
                t.Status is TripStatus.Booked or TripStatus.Completed))
        {
            return null;
        }
        // Progress is worked out from the project's own agenda entries as of now.
        var (done, total) = ClientProjects.Progress(project, dates, now);
        return new(ClientProjects.ShownTitle(project), done, total);
    }

    // Their firm's standing with the company, for the same card. Null when
    // accounts are off, the client works for no firm, or there is no
    // relation to read it from.
    private async Task<FirmFacts> FirmFactsAsync(SaveDbContext db, Client client, ClientRelation relation, CancellationToken ct)
    {
        var accounts = _accounts;
        if (accounts is not { Enabled: true } || client.FirmId is not { } firmId || relation is null)
        {
            return null;
        }
        var firm = await db.Firms.AsNoTracking().FirstOrDefaultAsync(f => f.Id == firmId, ct);
        if (firm is null)
        {
            return null;
        }
        // All of the firm's own people.
        var ids = await db.Clients.AsNoTracking().Where(c => c.FirmId == firm.Id).Select(c => c.Id).ToListAsync(ct);
        // The TripsFlown filter runs in memory after every relation of the firm's people with this
        // company is loaded.
        var flown = (await db.ClientRelations.AsNoTracking().Where(r => r.CompanyId == relation.CompanyId && ids.Contains(r.ClientId)).ToListAsync(ct)).Where(r => r.TripsFlown > 0).ToList();
        // LifeBitsAsync is asked for this one firm; with no entry the lookup yields null, and
        // GroupName and Health stay null.
        var life = (await LoadLifeBitsAsync([firm], db, ct)).GetValueOrDefault(firm.Id);
        // Standing uses only people who have flown, and headcount is the larger of staff and
        // flown, so 5 staff with 3 flown gives 5.
        return new(firm.Name, firm.HqIcao,
            firm.OfficeList,
            firm.AssistantName,
            firm.TakeoverParent,
            Firms.Standing(flown.Select(r => r.Loyalty).ToList(), accounts),
            flown.Count,
            firm.PreferredCompanyId is { } preferred && preferred == relation.CompanyId,
            Math.Max(ids.Count, flown.Count),
            life?.GroupName,
            life?.Health);
    }

    // The complaint as the screen shows it, with the refund and credit
    // amounts priced from the trip's revenue.
    private ClientComplaintView View(ClientComplaint c, DateTime now)
    {
        // With _clientLife or its Amends missing, a default Amends object supplies the percentages and
        // loyalty values.
        var amends = _clientLife?.Amends ?? new();
        return new(c.Id, c.Line, c.CreatedUtc, c.AnswerByUtc ?? DateTime.MaxValue, ClientLife.Amount(c.TripRevenue, amends.RefundPercent), ClientLife.Amount(c.TripRevenue, amends.CreditPercent), ClientLife.Standing(c, now), c.CreditLeft, c.CreditUntilUtc, amends.RefundLoyalty, amends.CreditLoyalty);
    }

    // Every client the company has a relation with or a trip for.
    private static async Task<HashSet<Guid>> KnownIdsAsync(SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        var related = await db.ClientRelations.AsNoTracking().Where(r => r.CompanyId == companyId).Select(r => r.ClientId).ToListAsync(ct);
        var contacts = await db.Trips.AsNoTracking().Where(t => t.CompanyId == companyId && t.ClientId != null &&
            (t.Status == TripStatus.Completed || t.Status == TripStatus.Booked)).Select(t => t.ClientId.Value).Distinct().ToListAsync(ct);
        // A client found both ways appears once, since the set drops duplicates.
        return related.Union(contacts).ToHashSet();
    }

    // One firm's line on the index.
    private FirmSummary Summary(Firm f, int known, IReadOnlyList<ClientRelation> relations, Guid companyId, FirmAccount risk, AccountsOptions a, string print, FirmLifeBits bits = null)
    {
        var met = relations.Where(r => r.TripsFlown > 0).ToList();
        // The firm's opinion of this carrier is its people's.
        var standing = Firms.Standing(met.Select(r => r.Loyalty).ToList(), a);
        // Whether the firm is open depends only on how many of its people have flown.
        var open = Firms.IsOpen(met.Count, a);
        var preferred = f.PreferredCompanyId == companyId;
        // The hold is checked against the current UTC time from _time.
        var held = Firms.Held(risk, _time.GetUtcNow().UtcDateTime);
        // Standing is rounded to one decimal, so 3.46 shows as 3.5. Both network flags need a
        // NetworkId and networks enabled, and the second is true only for offices other than the
        // head office.
        return new(f.Id, f.Name, f.Industry, Firms.KindOf(f.Industry), f.HqIcao, Math.Max(known, met.Count), met.Count, Math.Round(standing, 1), open, Firms.NextMark(standing, open, preferred, a), preferred, held, Firms.RiskText(risk, a), print, bits?.Health, bits?.HealthSinceUtc, bits?.GroupId, bits?.GroupName, bits?.Talks, bits?.ClosedUtc, f.NetworkId is not null && a.Networks.Enabled, f.NetworkId is not null && a.Networks.Enabled && !f.IsHeadOffice);
    }

    /// <summary>
    /// True only when _firmLife exists and is enabled.
    /// </summary>
    private bool LifeOn => _firmLife is { Enabled: true };
}
