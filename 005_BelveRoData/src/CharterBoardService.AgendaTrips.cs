/*
 * Converts part of a region's tick budget into trips built from client agenda rows that are due. A
 * random rounding of the configured share sets how many trips ("seats") may be posted, and up to
 * three times that many due rows are loaded so that skipped rows can be replaced. Each row is
 * processed in turn. It may be delayed or settled by a hold on the client, moved to follow the
 * client, held back behind a shared firm date, or turned into a trip and offered first to a linked
 * company. The rows are edited in place, and the caller's busy set gains every client who gets a
 * trip, so later rows for that client are skipped.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>Turns a share of the tick's count into trips from the region's due client agenda rows.</summary>
    private async Task<List<Trip>> StampAgendaAsync(Region region, IReadOnlyList<Region> regions,
        IReadOnlyList<Institution> institutions, DateTime now, SaveDbContext save, WorldGeo geo,
        CharterGenerator generator, IReadOnlyList<OriginAirport> origins, HashSet<Guid> busy,
        IReadOnlyDictionary<Guid, Guid>? firstCall, IReadOnlyDictionary<Guid, (Guid Company, double Score)> loyal,
        int count, Random random, CancellationToken ct)
    {
        // All early exits return this empty list, so callers always get a list and never null.
        var created = new List<Trip>();
        var lives = _clientLives;
        if (lives is null || !lives.AgendaOn || count <= 0)
            return created;
        var agenda = lives.Agenda;
        // The share is clamped to 0–100 percent. For example, a count of 7 at 30 percent gives a
        // target of 2.1.
        var target = count * Math.Clamp(agenda.MaxSharePercent, 0d, 100d) / 100d;
        // The fraction is rounded up at random. A target of 2.1 gives 2 seats, or 3 seats with
        // probability 0.1.
        var seats = (int)Math.Floor(target) + (random.NextDouble() < target - Math.Floor(target) ? 1 : 0);
        if (seats <= 0)
            return created;
        // A row is due once its post time has come and before its last moment. A row whose last
        // moment equals now is already excluded.
        var all = save.ClientAgendaEntries
            .Where(e => e.RegionId == region.Id && e.Status == AgendaStatus.Planned && e.PostAtUtc <= now && e.LastMomentUtc > now);
        // Clients already standing at the row's origin come first, then the earliest starts.
        var rows = await all
            .OrderBy(e => save.Clients.Any(c => c.Id == e.ClientId && c.CurrentIcao == e.OriginIcao) ? 0 : 1)
            .ThenBy(e => e.StartUtc)
            .Take(seats * 3)
            .ToListAsync(ct);
        if (rows.Count == 0)
            return created;
        // Rows whose client is not found in this dictionary are skipped in the loop below.
        var ids = rows.Select(e => e.ClientId).Distinct().ToList();
        var clients = await save.Clients.Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        var world = await AgendaWorldAsync(regions, institutions, now, ct);
        // Events are keyed by Id. ToDictionary throws if two events share an Id.
        var events = world.Events.ToDictionary(e => e.Id);
        var clientStates = _options.Clients.Styles.States;
        // When client states are disabled, this stays null, moodCtx stays null, and no client is
        // refreshed or checked for holds by state.
        var states = clientStates.Enabled
            ? await StatesWorldAsync(now, ct)
            : null;
        // Gives the coordinates of an ICAO code, or null when the airport is not in geo.Usable.
        Func<string, (double, double)?> place = icao =>
            geo.Usable.TryGetValue(icao, out var at) ? (at.Latitude, at.Longitude) : default((double, double)?);
        var moodCtx = states is null ? null : new StateContext(
            now, states.Events, place, null, states.Schedule, LoadClientData()?.Teams);
        // Each client's state is refreshed at most once per tick.
        var refreshed = new HashSet<Guid>();
        // Rows are taken in the order set by the query, and the loop stops once seats trips exist.
        foreach (var entry in rows)
        {
            if (created.Count >= seats)
                break;
            // Status is checked again because settling return legs earlier in this loop can mark a
            // later loaded row as Done. A client in busy already has a trip.
            if (entry.Status != AgendaStatus.Planned
                || !clients.TryGetValue(entry.ClientId, out var client) || busy.Contains(client.Id))
                continue;
            // refreshed.Add returns false for a client's second row, so the refresh runs only for
            // that client's first row. BudgetUsedPercent stays null unless _clientMoney is enabled and the
            // generator gives money traits for the client.
            if (moodCtx is not null && refreshed.Add(client.Id))
                ClientStates.Refresh(client, moodCtx with
                {
                    BudgetUsedPercent = _clientMoney is { Enabled: true } money
                        && generator.MoneyOf(client) is { } traits
                        ? ClientMoney.UsedPercent(client, traits, now, money.BudgetFloorDays)
                        : null,
                }, clientStates);
            // Holds apply only to rows with no firm date and no project that are not must-go. A
            // non-null time from HeldBack means the client is held until then.
            if (clientStates.Enabled && entry.FirmDateKey is null
                && entry.ProjectId is null
                && !ClientAgenda.MustGo(entry, client.HomeIcao, lives.LifeEvents.MustGoImportance)
                && ClientStates.HeldBack(client, entry.Key, clientStates, now, entry, place) is { } hold)
            {
                // When the hold ends before the last moment, the row is pushed back. It stays open
                // and fails the due filter until PostAtUtc is reached.
                if (hold < entry.LastMomentUtc)
                {
                    entry.PostAtUtc = hold;
                    entry.UpdatedUtc = now;
                    continue;
                }
                // Held past its last moment: the row is settled, and so are the legs home that belong to it.
                entry.Status = AgendaStatus.Contracted;
                entry.UpdatedUtc = now;
                // A surprise intent tied to this exact row is released, because the row can no
                // longer be posted.
                if (lives.IntentOn && client.Intent == ClientIntent.Planning
                    && client.IntentEntryId == entry.Id)
                    ClientIntents.Released(client, now);
                // A client who is already at the row's place still needs to get home, so the
                // return legs are left open.
                if (string.Equals(client.CurrentIcao, entry.PlaceIcao, StringComparison.OrdinalIgnoreCase))
                    continue;
                // These candidates are the client's open rows that start later and go home from
                // somewhere other than home.
                var returns = await save.ClientAgendaEntries
                    .Where(e => e.ClientId == client.Id && e.Status == AgendaStatus.Planned
                        && e.StartUtc > entry.StartUtc
                        && e.PlaceIcao == client.HomeIcao && e.OriginIcao != client.HomeIcao)
                    .ToListAsync(ct);
                foreach (var back in returns)
                {
                    var settles = false;
                    // A leg whose key yields no outbound key is never settled. Otherwise it
                    // matches this row either exactly or by key prefix.
                    if (ClientAgenda.OutboundOf(back.Key) is ({ } key, var byPrefix))
                    {
                        settles = byPrefix
                            ? entry.Key.StartsWith(key, StringComparison.Ordinal)
                            : entry.Key == key;
                        // A prefixed return leg belongs to this row only if no later outbound row of the same kind comes first.
                        if (settles && byPrefix)
                            settles = !await save.ClientAgendaEntries
                                .AnyAsync(e => e.ClientId == client.Id && e.Id != entry.Id
                                    && e.Key.StartsWith(key)
                                    && e.StartUtc > entry.StartUtc && e.StartUtc < back.StartUtc, ct);
                    }
                    if (settles)
                    {
                        back.Status = AgendaStatus.Contracted;
                        back.UpdatedUtc = now;
                    }
                }
                // A held row never posts a trip in this tick.
                continue;
            }
            // The intent is repaired first so that the Stay and Rest check below reads current
            // values. Those intents skip the row only while IntentUntilUtc is still ahead.
            await ClientIntentStore.RepairAsync(save, client, now, ct);
            if (client.Intent is ClientIntent.Away or ClientIntent.Home && client.IntentUntilUtc > now)
                continue;
            // The client is not at the row's origin.
            if (!string.Equals(client.CurrentIcao, entry.OriginIcao, StringComparison.OrdinalIgnoreCase))
            {
                // The row is skipped if the client is already at the destination, or if the row
                // carries a firm date, whose origin is kept.
                if (string.Equals(client.CurrentIcao, entry.PlaceIcao, StringComparison.OrdinalIgnoreCase)
                    || entry.FirmDateKey is not null)
                    continue;
                // When the client stands at one of this region's origins, the origin is moved
                // there and posting goes ahead in this same pass.
                if (origins.Any(a => string.Equals(a.Icao, client.CurrentIcao, StringComparison.OrdinalIgnoreCase)))
                    entry.OriginIcao = client.CurrentIcao;
                else
                {
                    // Otherwise the row can move only to a different known region within
                    // PlaceMaxNm of the old origin. When it moves, it is not posted in this tick.
                    var otherRegion = world.RegionOfAirport.GetValueOrDefault(client.CurrentIcao);
                    if (otherRegion is null || otherRegion == region.Id
                        || !WithinReach(geo, entry.OriginIcao, client.CurrentIcao, _options.Clients.PlaceMaxNm))
                        continue;
                    // The client is in another region within reach: the row moves to that region's board.
                    entry.RegionId = otherRegion;
                    entry.OriginIcao = client.CurrentIcao;
                    entry.UpdatedUtc = now;
                    continue;
                }
            }
            // The origin must be one of this region's origin airports, and the destination must be
            // usable in geo.
            var origin = origins.FirstOrDefault(a => string.Equals(a.Icao, entry.OriginIcao, StringComparison.OrdinalIgnoreCase));
            if (origin is null || !geo.Usable.TryGetValue(entry.PlaceIcao, out var destination))
                continue;
            // A row that names an event is skipped when that event is not in the agenda world.
            var ev = entry.EventId is null ? null : events.GetValueOrDefault(entry.EventId);
            if (entry.EventId is not null && ev is null)
                continue;
            // Stays empty for rows without a firm date, so dateTitle below is null and the
            // shared-date join is skipped.
            var shared = new List<ClientAgendaEntry>();
            var firmKey = entry.FirmDateKey;
            if (firmKey is not null)
            {
                shared = await save.ClientAgendaEntries
                    .Where(e => e.FirmDateKey == firmKey && e.Id != entry.Id
                        && e.Status == AgendaStatus.Planned)
                    .ToListAsync(ct);
                // Among the open rows of a shared date, only the one with the lowest Id goes
                // ahead. With rows A < B, B waits and A posts the trip and joins the others.
                if (shared.Any(other => other.Id.CompareTo(entry.Id) < 0))
                    continue;
                if (await save.ClientAgendaEntries
                    .AnyAsync(e => e.FirmDateKey == firmKey && e.Id != entry.Id
                        && e.Status == AgendaStatus.Posted, ct))
                {
                    // The shared date is already on the board: this row is settled, not posted twice.
                    entry.Status = AgendaStatus.Contracted;
                    entry.UpdatedUtc = now;
                    continue;
                }
            }
            // The generator may return null, and the row then stays open. When _eventOptions is null,
            // default EventOptions are used.
            var job = generator.MakeAgendaJob(client, entry, origin, destination, ev,
                _options.Clients.EventTrips, _eventOptions ?? new EventOptions(), now);
            if (job is null)
                continue;
            job.RegionId = region.Id;
            // Project rows without an event get a client return time worked out from the project.
            if (entry.ProjectId is { } projectId && entry.EventId is null)
                job.ClientReturnUtc = await ProjectReturnAsync(save, client.HomeIcao, entry, projectId, ct);
            var dateTitle = shared.Count > 0
                ? await JoinSharedDateAsync(save, job, entry, shared, now, ct)
                : null;
            // Whose company gets the first call: the firm network's global account, else the firm's
            // preferred company, else the client's own first call, a held agreement, or the most loyal company.
            Guid? firstCompany = null;
            var accounts = _accounts;
            // The global account is used only for network firm-date keys. It needs the firm's
            // network, an account resolved from all firms in that network, and a company that is
            // not deleted; the query filter is bypassed and deletion is checked directly.
            if (accounts is { Enabled: true, Networks: { Enabled: true } networks }
                && FirmNetworks.IsNetworkKey(entry.FirmDateKey) && client.FirmId is { } officeId
                && await save.Firms.AsNoTracking()
                    .Where(f => f.Id == officeId).Select(f => f.NetworkId).FirstOrDefaultAsync(ct) is { } networkId
                && FirmNetworks.GlobalAccount(await save.Firms.AsNoTracking()
                    .Where(f => f.NetworkId == networkId).ToListAsync(ct), networks) is { } globalAccount
                && await save.Companies.IgnoreQueryFilters(["Company"])
                    .AnyAsync(x => x.Id == globalAccount && x.DeletedUtc == null, ct))
                firstCompany = globalAccount;
            if (firstCompany is { } globalCompany)
            {
                job.DirectToPlayer = true;
                job.OfferedToCompanyId = globalCompany;
                job.FirstCallReason = $"Your global account: {dateTitle ?? entry.Title}";
                var until = now.AddHours(accounts!.Networks.GlobalFirstHours);
                // The first-call window ends at the earlier of now plus the window and ExpiresUtc.
                // For example, 12 h against an expiry 8 h away gives the expiry. It is null when
                // the job has no expiry.
                job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
            }
            else
            {
                // The firm's preferred company is tried only for shared dates and must not be
                // deleted. It is passed over when a firm account for it has Risk 0 with now inside
                // its at-risk window.
                if (shared.Count > 0 && accounts is { Enabled: true } && client.FirmId is { } firmId
                    && await save.Firms.AsNoTracking().Where(f => f.Id == firmId)
                        .Select(f => f.PreferredCompanyId).FirstOrDefaultAsync(ct) is { } preferred
                    && await save.Companies.IgnoreQueryFilters(["Company"])
                        .AnyAsync(x => x.Id == preferred && x.DeletedUtc == null, ct)
                    && !await save.FirmAccounts.IgnoreQueryFilters(["Company"]).AnyAsync(x =>
                        x.FirmId == firmId && x.CompanyId == preferred && x.Risk == 0
                        && x.AtRiskFromUtc <= now && x.AtRiskUntilUtc >= now, ct))
                {
                    job.DirectToPlayer = true;
                    job.OfferedToCompanyId = preferred;
                    job.FirstCallReason = $"Your account: {dateTitle ?? entry.Title}";
                    var until = now.AddHours(accounts.FirmDateFirstHours);
                    job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
                }
                else if (firstCall?.TryGetValue(client.Id, out var caller) == true)
                {
                    job.DirectToPlayer = true;
                    job.OfferedToCompanyId = caller;
                    job.FirstCallReason = entry.ProjectId is not null
                        ? $"Their project: {entry.Title}" : $"From their calendar: {entry.Title}";
                    var until = now.AddHours(agenda.FirstHours);
                    job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
                }
                else if (_agreements is not null && client.FirmId is { } agreementFirm && job.Type == TripType.Executive
                    && await HeldAgreementAsync(save, agreementFirm, now, ct) is { } agreement
                    && Agreements.Covers(agreement.Class, job.MinClass))
                {
                    FirstCall(job, agreement, now, _agreements);
                    var until = now.AddHours(agenda.FirstHours);
                    job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
                }
                else if (loyal.TryGetValue(client.Id, out var best) && best.Score >= agenda.FirstToLoyalFrom)
                {
                    job.DirectToPlayer = true;
                    job.OfferedToCompanyId = best.Company;
                    job.FirstCallReason = entry.ProjectId is not null
                        ? $"Their project: {entry.Title}" : $"From their calendar: {entry.Title}";
                    var until = now.AddHours(agenda.FirstHours);
                    job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
                }
            }
            // A job that matched no first-call rule is still posted, with none of the offer fields
            // set here. Adding the client to busy stops a second trip for them in this tick.
            entry.Status = AgendaStatus.Posted;
            entry.TripId = job.Id;
            entry.UpdatedUtc = now;
            busy.Add(client.Id);
            created.Add(job);
        }
        return created;
    }
}
