/*
 * Places a client's state windows that have a departure on the save's agenda. It returns early
 * unless the agenda and states are enabled, client data loads, and at least one window exists. It
 * builds one entry per window and adds only entries whose client and key pair is not already
 * tracked or stored. New entries get a region from their origin airport, falling back to the
 * client's region. New entries are only added to the context and never saved here.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Builds a client's state windows and places the newly found entries on the
    /// agenda, with their region and posting window.
    /// </summary>
    public async Task PlaceStateAgendasAsync(
        Client c, DateTime now, SaveDbContext save, CancellationToken ct)
    {
        var states = _options.Clients.Styles.States;
        var cfg = _clientLives;
        if (cfg is not { AgendaOn: true } || !states.Enabled)
            return;
        var data = LoadClientData();
        if (data is null)
            return;

        var stateWindows = c.Profile.States?
            .Where(s => s.PlaceIcao != null && s.DateUtc != null)
            .ToList() ?? [];
        if (stateWindows.Count == 0)
            return;

        var geo = await GeoAsync(ct);
        var regionOf = ClientWorld.CitiesOf(data.Regions);

        foreach (var state in stateWindows)
        {
            // A null result skips the window, and an airport code missing from geo yields null
            // coordinates instead of throwing.
            var built = ClientAgenda.StateDate(
                c, state, code => geo.Airports.GetValueOrDefault(code) is { } a ? (a.Latitude, a.Longitude) : null, cfg, states);
            if (built is null)
                continue;
            var id = c.Id;
            var key = built.Key;
            // Checking Local first counts entries added earlier in this loop but not yet saved,
            // which the database query alone would miss.
            var placed = save.ClientAgendaEntries.Local.Any(e => e.ClientId == id
                && e.Key == key)
                || await save.ClientAgendaEntries.AnyAsync(e => e.ClientId == id
                    && e.Key == key, ct);
            if (!placed)
            {
                built.RegionId = regionOf.GetValueOrDefault(built.OriginIcao)
                    ?? c.RegionId;

                (built.PostAtUtc, built.LastMomentUtc) = ClientAgenda.PostingWindow(
                    c, built, _options.Clients.EventTrips, _options.WeekMaxDays, _options.Clients.Styles);
                // Both stamps share one now value, so a new entry reads as unchanged since
                // creation.
                built.CreatedUtc = now;
                built.UpdatedUtc = now;
                save.ClientAgendaEntries.Add(built);
            }
        }
    }
}
