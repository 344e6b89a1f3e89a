/*
 * Maps a leg and its optional live-flight record to a BoardingState, then to a display word and
 * tone. Line builds the departure-table text from a state the caller has already worked out with
 * Of. It adds who is aboard and, only while waiting, the readiness note from WaitingNote.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>
/// Where a live flight's passengers are in boarding, in the same words a ground
/// agent would use at the gate.
///
/// One pure derivation from a leg's <see cref="LegMotion"/> and the clock, shared
/// by the live strip and the trip's legs table - so they can never disagree.
/// Passengers count as boarded once the aircraft taxis out on
/// <see cref="LegMotion.TaxiingOut"/>, and as arrived once it has landed.
/// </summary>
public static class Boarding
{
    /// <summary>
    /// A leg marked Flown counts as arrived even if a live record exists. No live record means
    /// waiting, and any motion other than taxi-out or landed counts as in flight.
    /// </summary>
    public static BoardingState Of(TripLeg leg, LegInFlight? flying)
        => leg.Status == LegStatus.Flown
            ? BoardingState.Arrived
            : flying is null
                ? BoardingState.WaitingToBoard
                : flying.Motion switch
                {
                    LegMotion.TaxiingOut => BoardingState.Boarded,
                    LegMotion.Landed => BoardingState.Arrived,
                    _ => BoardingState.InFlight,
                };

    /// <summary>
    /// The default arm covers Arrived and any other value.
    /// </summary>
    public static string Word(BoardingState state) => state switch
    {
        BoardingState.WaitingToBoard => "Waiting to board",
        BoardingState.Boarded => "Boarded",
        BoardingState.InFlight => "In flight",
        _ => "Arrived",
    };

    /// <summary>
    /// Boarded and InFlight share the "Info" tone.
    /// </summary>
    public static string Tone(BoardingState state) => state switch
    {
        BoardingState.WaitingToBoard => "Muted",
        BoardingState.Arrived => "Good",
        _ => "Info",
    };

    /// <summary>
    /// The note after "Waiting to board:" - when boarding is expected to start.
    /// <see cref="Trip.DepartureWindowStartUtc"/> says when the client <i>can</i>
    /// leave, not when this leg does. Past that, boarding can begin now.
    /// </summary>
    public static string WaitingNote(Trip trip, TripLeg leg, DateTime nowUtc)
        => TripRules.ReadyFromUtc(trip, leg) is { } start && start > nowUtc
            ? $"ready from {start:HH:mm}Z"
            : "ready now";

    /// <summary>
    /// The rear cabin, written for a departure table: the client and their
    /// guests, or a head count when the client books for a group.
    /// </summary>
    public static string Line(Trip trip, TripLeg leg, BoardingState state, DateTime nowUtc)
    {
        // Unoccupied legs, ferries and a zero or negative head count produce no line at all.
        if (!leg.IsOccupied || trip.IsFerry || trip.Pax <= 0)
        {
            return "";
        }
        // Pax includes the client, so the guest count is one less. Pax 3 reads "Ann and 2 guests",
        // and Pax 1 reads just "Ann". An empty name or a group booker switches to a head count
        // such as "3 passengers".
        var guests = trip.Pax - 1;
        var who = trip.ClientName is not ""
            && !(trip.Client?.Profile.BooksForGroup ?? false)
                ? guests > 0
                    ? $"{trip.ClientName} and {guests} guest{(guests == 1 ? "" : "s")}"
                    : trip.ClientName
                : $"{trip.Pax} passenger{(trip.Pax == 1 ? "" : "s")}";
        // For example, "Waiting to board: Ann and 2 guests, ready from 14:30Z". The other states
        // carry no note.
        return $"{Word(state)}: {who}"
            + (state == BoardingState.WaitingToBoard ? ", " + WaitingNote(trip, leg, nowUtc) : "");
    }
}
