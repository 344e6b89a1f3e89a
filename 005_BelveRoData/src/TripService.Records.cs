using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// What an acceptance actually needs before a trip becomes real. Going Active is
/// the moment the planned pilot, co-pilot and tail are committed, so anything that
/// stops them being available blocks it here, once, for every client.
/// </summary>
public sealed record AcceptResult(Trip Trip, IReadOnlyList<string> Blockers, bool Gone = false,
                                  string? TravelNote = null, string? BookedNote = null,
                                  string? EventNote = null);

/// <summary>The money outcome of a leg that has just been completed.</summary>
public sealed record LegCompletion(LegResult Result, TripSettlement Settlement, string Message);

/// <summary>
/// One fuel-stop waypoint as sent to the picker: its position, its airfield, the
/// leg it splits, the suggested airfield and whether it may be changed.
/// </summary>
public sealed record FuelStopSlot(
    int Index, string Icao, string? Name, string FromIcao, string ToIcao,
    string? SuggestedIcao, bool Changeable);

/// <summary>
/// What the fuel-stop picker's POST returns: the problems and the warnings found
/// with the picked stops.
/// </summary>
public sealed record FuelStopPickResult(
    IReadOnlyList<string> Problems, IReadOnlyList<string> Warnings);

/// <summary>One waypoint where the in-flight choice is open: the cut-off leg, its
/// length, the stated reason, and the onward airfields the player may name.</summary>
public sealed record FuelStopChoice(
    TripLeg Leg, double LegNm, string Reason,
    IReadOnlyList<FuelStopOffer> Offers);

/// <summary>
/// One seat as the fly-progress page draws it: who sits there, where they are on
/// the map, whether they are aboard, and how many are still needed.
/// </summary>
public sealed record ReliefSeatView(
    int Seat, string Name, string? LocationIcao, bool Aboard, int Needed);
