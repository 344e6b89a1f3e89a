/*
 * Wraps the fleet's aircraft list in one response object for clients.
 */
namespace BelveRo.Contracts;

public sealed record WebFleetResponse(IReadOnlyList<WebAircraftLine> Aircraft);
