using BelveRo.Data;

namespace BelveRo.Data;

/// <summary>Other players' aircraft, for the server's autonomous traffic planner to avoid: their airborne REST aircraft, with lifecycle Arrested excluded. The host keeps
/// their flight data live, concurrency-safe. Nothing in the UX - the live map is the server's own.</summary>
public interface IPlayerFlightSource
{
    /// <summary>Every aircraft currently in the air: a foreign flight's company and the sim aircraft it is in. Their positions, availability and height are always the
    /// host's data - the desktop's flown lines draw from the same feed the map does, nothing local.</summary>
    [Online(OnlineRun.NotOnline, "The live map is the server's own: the desktop reads the other players' flights through the board.")]
    IReadOnlyList<(Guid CompanyId, PlayerFlight? Flight)> InTheAir();
}
