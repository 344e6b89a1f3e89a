namespace BelveRo.Core.Operators;

/// <summary>
/// What the acquisition gates need of the owning airline — a testing seam.
/// The per-destination ratings reduce to their average — the gate is about
/// the company, not its worst day at one airport.
/// </summary>
/// <param name="DaysTrading">Game days since the company was founded (gate 1).</param>
/// <param name="DeliveredTrips">Deliveries signed for — the book (gate 2).</param>
/// <param name="AverageReputation">Mean per-destination rating (gate 3).</param>
/// <param name="OwnedAircraft">Owned aircraft in the fleet (gate 4).</param>
/// <param name="IsSandbox">No ceiling to buy under.</param>
public sealed record BuyerFacts(
    double DaysTrading,
    int DeliveredTrips,
    double AverageReputation,
    int OwnedAircraft,
    bool IsSandbox);

/// <summary>
/// How a prospective buyer's airline fits the paper's own terms:
/// which of the gates passes, and why the others do not.
/// </summary>
public sealed record AcquisitionGate(string Name, bool Met, string Detail);

/// <summary>
/// The board's ask, broken down for the operator's own eyes.
/// </summary>
/// <param name="Fleet">Book at current health.</param>
/// <param name="Work">Claimed work.</param>
/// <param name="LeanPercent">How far under book the ask was put, percent.</param>
/// <param name="Ask">The standing ask.</param>
public sealed record AskParts(decimal Fleet, decimal Work, double LeanPercent, decimal Ask);

/// <summary>The crew an operator brings with it on completion.</summary>
/// <param name="Captains">Captains to seed on completion.</param>
/// <param name="FirstOfficers">First officers to seed on completion.</param>
public sealed record CrewToMake(int Captains, int FirstOfficers);
