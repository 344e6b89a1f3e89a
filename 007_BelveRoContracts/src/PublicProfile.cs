namespace BelveRo.Contracts;

/// <summary>A carrier's public reputation, one share per market segment.</summary>
public sealed record ProfileReputationResponse(double Corporate, double Sports, double Medical, double Vip);

/// <summary>One line of the public profile's rank strip.</summary>
public sealed record ProfileRankResponse(
    string Measure, string Period, string RegionId, int Rank, int Of, string ValueText);

/// <summary>How many of one aircraft a carrier flies.</summary>
public sealed record ProfileFleetResponse(string Model, string Icao, int Count);
