/*
 * Holds what a card-cover check reads about a booking and the verdict it returns, with its reason
 * and any extra hours.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.JetCards;

public sealed record JetCardCoverInput(
    AircraftClass CardClass, int CardSeats,
    AircraftClass JobMinClass, int Pax,
    IReadOnlyList<double> StopDistancesFromBaseNm,
    double HoursUntilDeparture,
    bool Peak, bool Flexible,
    DateTie Tie,
    bool IsContract = false,
    bool IsTender = false,
    bool IsContractedProject = false,
    bool IsOverflow = false,
    bool IsFreelance = false,
    bool IsCrewMove = false,
    bool? PeakOnMovedDay = null);

public sealed record JetCardCover(bool Covered, double MoveOutHours, string Why)
{
    /// <summary>
    /// Refusals built here always carry zero move-out hours alongside the reason.
    /// </summary>
    public static JetCardCover No(string why) => new(false, 0, why);
}
