/*
 * Produces the clients layer: the card holders' whereabouts are read from the client service,
 * shaped into spots by MapScenes.Clients and kept for sixty seconds. A failed read yields an empty
 * layer that is cached like a success, so a failing service is tried again at most once a minute.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Data;

namespace BelveRo.App.Controls;

/// <summary>
/// The map's <b>clients</b> layer reads the card holders' whereabouts and shapes them
/// into map spots. The read is cached briefly: the data moves slowly.
/// </summary>
internal sealed class ClientsOnMap
{
    private readonly IClientService? _clients;
    private readonly ILogger _logger;

    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(60);
    private (DateTime At, IReadOnlyList<MapClientSpot> Spots)? _kept;
    private bool _told; // one line per failing session, not one per read

    /// <summary>The in-service client service (<c>null</c> in an older runtime: none on the map).</summary>
    public ClientsOnMap(IClientService? clients, ILogger logger)
    {
        _clients = clients;
        _logger = logger;
    }

    /// <summary>The clients to put on the map; the empty list without a service or when the read failed.</summary>
    public async Task<IReadOnlyList<MapClientSpot>> ReadAsync()
    {
        if (_clients == null) return [];

        DateTime now = AppClock.UtcNow;
        if (_kept is { } kept && now - kept.At < Keep)
            return kept.Spots;

        // Starts empty so that a throw in either the read or the shaping leaves an empty list to
        // cache and return.
        IReadOnlyList<MapClientSpot> spots = [];
        try
        {
            IReadOnlyList<ClientWhereabouts> where = await _clients.WhereaboutsAsync();
            spots = MapScenes.Clients(where);
        }
        catch (Exception ex)
        {
            // An older server hasn't the service: quietly no holders on the map,
            // said once so the log isn't flooded.
            if (!_told)
                _logger.LogInformation(ex, "The card holders couldn't be read for the map (an older server hasn't the call)");
            // Set outside the check and never cleared, so after the first failure later failures
            // in this instance stay silent, even if a read succeeded in between.
            _told = true;
        }

        _kept = (now, spots);
        return spots;
    }
}
