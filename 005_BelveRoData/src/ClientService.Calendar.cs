/*
 * Lists a client's upcoming dates within the calendar horizon, and returns null when the feature
 * or its calendar part is off. With the agenda on and a database context given, it reads the
 * client's agenda entries. Otherwise it gathers event listings, teams and the home airport
 * position and passes them to ClientCalendar.Dates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using CoreClient = BelveRo.Core.Domain.Client;
using BelveRo.Core.Events;
using BelveRo.Core.Trips;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService : IClientService
{
    public async Task<IReadOnlyList<ClientDate>?> CalendarAsync(CoreClient client, DateTime now,
        IReadOnlyCollection<TripType> flownKinds, SaveDbContext? db, CancellationToken ct)
    {
        var life = _clientLife;
        if (life is null || !life.Enabled) return null;
        var opts2 = life.Calendar;
        if (opts2 is null || !opts2.Enabled) return null;
        var lives = _clientLives;
        if (lives is not null && lives.AgendaOn && db is not null)
        {
            // the shown entries the agenda carries, nearest first
            var until = now.AddDays(opts2.HorizonDays);
            // Reads up to twice MaxRows, so entries dropped by the scope filter below can still
            // leave MaxRows rows; MaxRows 5 reads at most 10.
            var shown = await db.ClientAgendaEntries.AsNoTracking()
                .Where(e => e.ClientId == client.Id && e.StartUtc > now && e.StartUtc <= until
                    && (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Posted || e.Status == AgendaStatus.Contracted))
                .OrderBy(e => e.StartUtc)
                .Take(opts2.MaxRows * 2)
                .ToListAsync(ct);
            foreach (var e in shown) Shown(e);
            return shown.Select(e => DateKindOf(e, flownKinds)).Where(p => p.Kind is not null).Take(opts2.MaxRows).Select(p =>
                new ClientDate(p.Entry.Key, p.Kind!.Value, p.Entry.StartUtc, p.Entry.Title, p.Entry.PlaceIcao)).ToList();
        }

        // Without all three sources the listing path cannot run, so this gives null rather than an
        // empty list.
        if (_events is null || _dossier is null || _eventOptions is null) return null;
        var today = DateOnly.FromDateTime(now);
        // The end day rounds the horizon up and adds one: a 2.5-day horizon asks for today through
        // today plus 4.
        var events = await _events.ListAsync(today,
            today.AddDays((int)Math.Ceiling(opts2.HorizonDays) + 1), ct);
        var teams = (await _dossier.MotiveContextAsync(ct)).Teams;
        // An empty HomeIcao skips the lookup, leaving origin null.
        var home = _airports is not null && client.HomeIcao.Length > 0
            ? await _airports.FindAsync(client.HomeIcao, ct) : null;
        var origin = (((double Latitude, double Longitude)?)(home is null ? null : (home.Latitude, home.Longitude)));
        return ClientCalendar.Dates(client, events, teams, origin, _eventOptions, now, opts2,
            _charters?.Clients.LeisureInterests.Enabled ?? false);
    }
}
