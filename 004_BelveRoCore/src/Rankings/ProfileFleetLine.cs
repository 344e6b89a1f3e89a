namespace BelveRo.Core.Rankings;

/// <summary>One line of an airline fleet summary — an aircraft model and how many of that model the fleet has.</summary>
public sealed record ProfileFleetLine(string Model, string? Icao, int Count);
