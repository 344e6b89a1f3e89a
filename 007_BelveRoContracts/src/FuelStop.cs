/*
 * Records for offering fuel stops on a leg: the response pairs a LegId with its offers, and
 * AddFuelStopRequest returns that LegId with one offer's Icao.
 */
namespace BelveRo.Contracts;

// A leg's stats together with a list of zero or more candidate
// fuel-stop offers.
public sealed record FuelStopChoiceResponse(
    Guid       LegId,
    double     LegNm,
    string     Reason,
    IReadOnlyList<FuelStopResponse> Offers);

public sealed record FuelStopResponse(
    string Icao,
    string Name,
    double FromDepartureNm,
    double ToDestinationNm,
    double RunwayFt);

// Asks for one of the candidate stops to be added to the leg.
public sealed record AddFuelStopRequest(Guid LegId, string StopIcao);
