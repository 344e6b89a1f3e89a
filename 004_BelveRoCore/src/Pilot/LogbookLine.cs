namespace BelveRo.Core.Pilot;

/// <summary>What's been flown on one type, for the career page.</summary>
public sealed record LogbookLine(string TypeName, BelveRo.Core.Domain.AircraftClass Class, int Flights, double Hours);
