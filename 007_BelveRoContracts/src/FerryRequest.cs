namespace BelveRo.Contracts;

// Asks for an aircraft to be ferried to the given airport.
public sealed record FerryRequest(string ToIcao);
