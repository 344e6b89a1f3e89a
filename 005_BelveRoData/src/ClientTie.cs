namespace BelveRo.Data;

/// <summary>A kind, airport, or component anchored to a client or aircraft dispatch recommendation.</summary>
public sealed record ClientTie(string Role, string Name, string Kind, string City, string AirportIcao);
