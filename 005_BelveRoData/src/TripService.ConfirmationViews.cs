/*
 * Builds per-trip confirmation views and caches an airport-to-region lookup. For the trips it
 * handles, it loads every confirm contact, keeps the earliest per trip and turns its result into a
 * state. For trips without one, it loads clients and their firms' assistant names to work out who
 * would be addressed. It then takes the planned time from TripTimings and any blocker from
 * Confirmations. The region lookup is stored in _countries after the first non-empty read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The confirmation state of each trip: the first confirmation sent for it
    /// and how the client answered, or — when none was sent yet — whether one
    /// may be sent, to whom, and from when.
    /// </summary>
    private async Task<Dictionary<Guid, ConfirmationView>> ConfirmationViewsAsync(
        SaveDbContext db, IReadOnlyList<Trip> trips, CancellationToken ct, bool force = false)
    {
        var views = new Dictionary<Guid, ConfirmationView>();
        // Unless forced, an empty map is returned when contacts is null or ConfirmOn is not true,
        // so callers get no view for any trip.
        if (!force && _contacts?.ConfirmOn != true)
            return views;

        // When not forced, trips without a ClientId get no view at all.
        var relevant = trips.Where(t => force || t.ClientId is not null).ToList();
        if (relevant.Count == 0)
            return views;

        var options = ConfirmOptions;
        var now = Now;
        var ids = relevant.Select(t => (Guid?)t.Id).ToList();
        var confirmations = await db.ClientContacts.AsNoTracking()
            .Where(c => c.Kind == "confirm" && ids.Contains(c.TripId))
            .ToListAsync(ct);
        // Several confirm contacts for one trip collapse to the earliest by SentUtc; with sends at
        // 09:00 and 11:00, the 09:00 one alone decides the state.
        var sent = confirmations
            .GroupBy(c => c.TripId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.SentUtc).First());

        // Clients are fetched only for trips still lacking a confirmation, because sent ones take
        // their names from the contact itself.
        var clientIds = relevant
            .Where(t => t.ClientId is not null && !sent.ContainsKey(t.Id))
            .Select(t => t.ClientId!.Value)
            .Distinct()
            .ToList();
        Dictionary<Guid, Client> clients = clientIds.Count == 0
            ? []
            : await db.Clients.AsNoTracking()
                .Where(c => clientIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, ct);

        // Firm ids come both from clients already attached to trips and from clients just loaded.
        var firmIds = relevant.Select(t => t.Client?.FirmId)
            .Concat(clients.Values.Select(c => c.FirmId))
            .OfType<Guid>()
            .Distinct()
            .ToList();
        Dictionary<Guid, string> assistants = firmIds.Count == 0
            ? []
            : await db.Firms.AsNoTracking()
                .Where(f => firmIds.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => f.AssistantName, ct);

        foreach (var trip in relevant)
        {
            if (sent.TryGetValue(trip.Id, out var contact))
            {
                // A null Result means no decision yet: waiting until a Reply exists, then replied;
                // any result other than kept or set-aside counts as changed.
                var state = contact.Result switch
                {
                    null => contact.Reply is null ? "waiting" : "replied",
                    "kept" => "kept",
                    "set-aside" => "closed",
                    _ => "changed",
                };
                views[trip.Id] = new ConfirmationView(
                    trip.Id, state, contact.ToName, contact.ToAssistant,
                    null, contact.SentUtc, Sheet(contact), contact.Reply, contact.Line, null);
            }
            else
            {
                // The attached client wins over the loaded one; when neither exists, Tell still
                // receives trip.ClientName.
                var client = trip.Client
                    ?? (trip.ClientId is { } clientId ? clients.GetValueOrDefault(clientId) : null);
                var assistant = client?.FirmId is { } firmId ? assistants.GetValueOrDefault(firmId) : null;
                var (toName, toAssistant) = Tell(client, trip.ClientName, assistant);
                var planned = TripTimings.Of(trip, now, _money.Penalties).PlannedUtc;
                var blocker = Confirmations.Blocker(trip, planned, false, now, options);
                // The state is open only without a blocker, yet the opening time is reported
                // either way.
                views[trip.Id] = new ConfirmationView(
                    trip.Id, blocker is null ? "open" : "closed", toName, toAssistant,
                    Confirmations.OpensUtc(planned, options), null, null, null, null, blocker);
            }
        }

        return views;
    }

    /// <summary>
    /// Airport code to region, for every airport that has one; read once from
    /// the world and kept.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> CountriesAsync(CancellationToken ct = default)
    {
        // An empty cached map counts as not cached, so a world with no regions is queried again on
        // every call.
        if (_countries is { Count: > 0 } cached)
            return cached;

        await using var db = await _world.CreateDbContextAsync(ct);
        // Airports with an empty Region are left out; a repeated Icao would make ToDictionaryAsync
        // throw.
        var countries = await db.Airports.AsNoTracking()
            .Where(a => a.Region != "")
            .Select(a => new { a.Icao, a.Region })
            .ToDictionaryAsync(a => a.Icao, a => a.Region, ct);
        _countries = countries;
        return countries;
    }
}
