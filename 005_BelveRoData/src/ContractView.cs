using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One contract as the player sees it: its occurrences, its bidding and what it is expected to earn.</summary>
public sealed record ContractView(
    Contract Contract,
    IReadOnlyList<ContractOccurrence> Occurrences,
    string Tag,
    IReadOnlyList<string> Pattern,
    int Bidders,
    ContractBid? MyBid,
    ContractBid? Winner,
    string? AircraftRegistration,
    string? AircraftType,
    string? Clash,
    bool IsMine,
    bool IsOfferedToMe,
    decimal ExpectedPerFlight)
{
    /// <summary>The earliest scheduled or completed occurrence, or null when there is none.</summary>
    public ContractOccurrence? NextLeg() =>
        Occurrences
            .Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Flown)
            .MinBy(o => o.DepartsUtc);
}
