/*
 * Extends the planned dates of each client whose agenda runs out too soon. World data is loaded
 * once, and the keys of dates that must not be drawn again are gathered up front. New dates are
 * drawn per client from the end of its previous agenda to a shared horizon and added to the
 * context. A client with an accepted date close enough is moved into planning. A client the
 * context does not track gets its new agenda end written by a direct update.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task EnsureAgendaAsync(
        SaveDbContext save, IReadOnlyCollection<Client> clients, IReadOnlyList<Core.Fuel.Region> regions,
        IReadOnlyList<Institution> institutions, IReadOnlyList<Team> teams, WorldGeo geo,
        CharterGenerator generator, DateTime now, CancellationToken ct)
    {
        ClientLivesOptions agendaOptions = _clientLives;
        // Nothing is planned when the options are missing, the agenda is switched off, or there
        // are no clients.
        if (agendaOptions == null || !agendaOptions.AgendaOn || clients.Count == 0)
            return;
        var agenda = agendaOptions.Agenda;
        // A client is due when it has no agenda end or that end falls before now plus
        // PlanAheadDays. With PlanAheadDays 14, an end ten days away makes the client due.
        // DistinctBy keeps the first client for each Id.
        List<Client> due = clients.Where(c =>
            c.AgendaThroughUtc == null || c.AgendaThroughUtc <= now
                || c.AgendaThroughUtc < now.AddDays(agenda.TopUpBeforeDays)).DistinctBy(c => c.Id).ToList();
        if (due.Count == 0)
            return;
        AgendaWorld world = await AgendaWorldAsync(regions, institutions, now, ct);
        List<Guid> ids = due.Select(c => c.Id).ToList();
        var kept = await save.ClientAgendaEntries
            .AsNoTracking().Where(e => ids.Contains(e.ClientId))
            .Select(e => new { e.ClientId, e.Key }).ToListAsync(ct);
        // Keys already stored, whatever their status, are joined with keys of Done entries still
        // only in the context. Drawn dates matching any of these keys are dropped below.
        HashSet<(Guid, string)> notRedrawn = kept.Select(e => (e.ClientId, e.Key))
            .Concat(save.ClientAgendaEntries.Local
                .Where(e => e.Status == AgendaStatus.Contracted).Select(e => (e.ClientId, e.Key)))
            .ToHashSet();
        DateTime to = now.AddDays(agenda.HorizonDays);
        // Looks back by the larger of ChainDays and MinHoursBetweenDates in days. With ChainDays 2
        // and 72 hours, that is three days back.
        DateTime nearFrom = now.AddDays(-Math.Max(agenda.ChainDays,
            agenda.MinHoursBetweenDates / 24.0));
        List<ClientAgendaEntry> booked = await save.ClientAgendaEntries.AsNoTracking()
            .Where(e => ids.Contains(e.ClientId) && e.Status != AgendaStatus.Dropped
                && e.StartUtc > nearFrom).ToListAsync(ct);
        ILookup<Guid, ClientAgendaEntry> bookedByClient = booked.ToLookup(e => e.ClientId);
        Dictionary<Guid, FirmShare> shares = await BuildSharesAsync(
            save, due, now, ct, geo, world.RegionOfAirport);
        foreach (Client client in due)
        {
            // Drawing resumes at the old agenda end when it is still in the future, and otherwise
            // at now.
            DateTime from = client.AgendaThroughUtc is { } through && through > now ? through : now;
            string? country = geo.Usable.TryGetValue(client.HomeIcao, out DestinationAirport? home)
                ? home.Country?.ToUpperInvariant() : null;
            // Uses the airport of the first patient tie whose institution is found and has one.
            string? patientIcao = world.Institutions is { } index
                ? client.Profile.Ties
                    .Where(t => t.Role == "patient").Select(t => index.Find(t.Id)?.AirportIcao)
                    .FirstOrDefault(a => a != null)
                : null;
            AgendaInputs inputs = new(world.Events, teams,
                icao => geo.Usable.TryGetValue(icao, out DestinationAirport? a) ? (a.Latitude, a.Longitude) : null,
                icao => world.RegionOfAirport.GetValueOrDefault(icao),
                country != null && world.BreaksByCountry.TryGetValue(country, out List<SchoolBreak>? breaksHere)
                    ? breaksHere : [], patientIcao, _eventOptions ?? new(), _options.Clients, _options.WeekMaxDays,
                ClientMoney.Tight(client, generator.MoneyOf(client), now, _clientMoney),
                shares.GetValueOrDefault(client.Id));
            List<ClientAgendaEntry> drawn = ClientAgenda
                .Draw(client, from, to, inputs, agendaOptions, bookedByClient[client.Id].ToList())
                .Where(d => !notRedrawn.Contains((d.ClientId, d.Key))).ToList();
            foreach (ClientAgendaEntry entry in drawn)
            {
                entry.CreatedUtc = now;
                entry.UpdatedUtc = now;
            }
            save.ClientAgendaEntries.AddRange(drawn);
            // The agenda end moves to the horizon even when no date was drawn.
            client.AgendaThroughUtc = to;
            ClientAgendaEntry? nextDate = drawn.Where(d => d.Status == AgendaStatus.Contracted
                && d.StartUtc > now && d.PlaceIcao != null).MinBy(d => d.StartUtc);
            // With PlanningDays 7, an accepted date five days away moves an Idle or Returning
            // client into planning.
            if (nextDate != null && (nextDate.StartUtc - now).TotalDays <= agendaOptions.Intent.PlanningDays
                && client.Intent is ClientIntent.Home or ClientIntent.Away)
                ClientIntents.Planning(client, nextDate.Id, nextDate.PlaceIcao!, now, nextDate.StartUtc);
            // A detached client's change would not be saved by the context, so its agenda end is
            // written straight to the database.
            if (save.Entry(client).State == EntityState.Detached)
                await save.Clients.Where(x => x.Id == client.Id).ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.AgendaThroughUtc, client.AgendaThroughUtc), ct);
        }
    }
}
