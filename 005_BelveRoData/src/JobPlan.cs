using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The sheet, assembled — everything a job IS from the outside. The client's
/// name and stored legs, the commercial terms, the computed lanes, the fleet,
/// whether a booking is possible and whether the sheet may be edited, and the
/// stations along the way.
/// </summary>
public sealed record JobPlan(
    Guid JobId, string ClientName, bool Booked,
    string? GiveWord, string? Locked, IReadOnlyList<LegTimesRow> Rows,
    IReadOnlyList<SheetLeg> Legs, IReadOnlyList<PlanLane> Lanes,
    DateTime FromUtc, DateTime ToUtc, int SnapMinutes,
    double TurnMinutes, decimal PriceUsd, Guid? AircraftId,
    IReadOnlyList<SheetAircraft> Fleet, bool CanBook, bool Enabled,
    DateTime NowUtc, IReadOnlyList<SheetStation>? Stations = null);
