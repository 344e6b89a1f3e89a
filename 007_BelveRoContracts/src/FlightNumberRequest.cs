namespace BelveRo.Contracts;

// Sets the flight number for an aircraft.
public sealed record FlightNumberRequest(string FlightNumber);
