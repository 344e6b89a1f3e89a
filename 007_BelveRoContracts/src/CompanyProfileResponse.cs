/*
 * Immutable records making up a company's public profile, its purchased operators and the flight
 * lines it lists; as records, they compare by value.
 */
namespace BelveRo.Contracts;

/// <summary>
/// OperatorsBought and Look default to null when omitted, so readers must handle null rather than
/// expect an empty list.
/// </summary>
public sealed record CompanyProfileResponse(
    string Name,
    string Code,
    string Callsign,
    string BaseIcao,
    string RegionId,
    string RegionName,
    DateTime FoundedUtc,
    IReadOnlyList<ProfileFleetResponse> Fleet,
    ProfileReputationResponse Reputation,
    IReadOnlyList<ProfileRankResponse> Ranks,
    IReadOnlyList<SharedFlightLineResponse> Flights,
    IReadOnlyList<ProfileBoughtResponse>? OperatorsBought = null,
    CompanyLookResponse? Look = null);

public sealed record ProfileBoughtResponse(string Operator, DateTime BoughtUtc);

public sealed record SharedFlightLineResponse(
    string Id,
    string Url,
    string From,
    string To,
    DateTime FlownUtc,
    string Aircraft);
