namespace BelveRo.Contracts;

/// <summary>Body of POST /api/realism/flight/start — passed straight through
/// to the governor's StartFlight, ClientFlightId included: the governor's own
/// idempotency key. Repeating the call with the same id hands back the
/// flight it opened the first time; the client finishes or replays that
/// flight rather than opening a second, so a retry after a lost response
/// never duplicates dispatch disclosure.</summary>
///
/// <param name="ClientFlightId">
/// The ReplayId the client assembles at takeoff. The governor treats a
/// repeat start with this id as the same flight.
/// </param>
public sealed record StartFlightRequest(
    Guid AircraftId,
    string Purpose,
    string ClientFlightId,
    bool Stream = false,
    bool ServerCabin = false
);
