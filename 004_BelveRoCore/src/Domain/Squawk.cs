// Snags logged against an airframe, worked off for tachometer hours
// (maintenance.md). The repair job itself is MaintenanceWork; Code keys the
// Squawks design sheet's catalogue.
using System;
using BelveRo.Core.Maintenance;

namespace BelveRo.Core.Domain;

/// <summary>One snag on an airframe, worked off through its repair entry.</summary>
public sealed class Squawk : Entity
{
	/// <summary>
	/// Company whose aircraft carries the snag; PaidByCompanyId below is kept separately.
	/// </summary>
	public Guid CompanyId { get; set; }

	public Guid AircraftId { get; set; }

	public required string Title { get; set; }

	/// <summary>
	/// An enum stored independently of Tier, Category and Limit, which are nullable and may be
	/// absent on hand-entered one-offs.
	/// </summary>
	public SquawkSeverity Severity { get; set; }

	/// <summary>
	/// The raise time; the values marked frozen at raise below are captured alongside it and are
	/// not recomputed later.
	/// </summary>
	public DateTime RaisedUtc { get; set; }

	/// <summary>Postpone: stays on the board until this time passes.</summary>
	public DateTime? DeferUntilUtc { get; set; }

	/// <summary>
	/// RepairHours and RepairDays are separate doubles; neither is derived from the other in this
	/// type.
	/// </summary>
	public double RepairHours { get; set; }

	public double RepairDays { get; set; }

	public Guid? FlightLogId { get; set; } // Set when the tech last worked the entry.

	/// <summary>
	/// Nullable; stays null until a fix is stamped.
	/// </summary>
	public DateTime? FixedUtc { get; set; }

	/// <summary>
	/// Catalogue code; null on a hand-entered one-off (squawk.md).
	/// </summary>
	public string? Code { get; set; }

	/// <summary>
	/// The Table-1 letter frozen at raise; null on a pre-table row and on a
	/// hand-entered one-off (squawk.md).
	/// </summary>
	public SquawkTier? Tier { get; set; }

	/// <summary>
	/// The Table-2 line frozen at raise; null beside a null Tier (squawk.md).
	/// </summary>
	public SquawkCategory? Category { get; set; }

	/// <summary>The Table-3 code frozen at raise; null beside a null Tier (squawk.md).</summary>
	public SquawkLimit? Limit { get; set; }

	/// <summary>
	/// The Table-4 cause frozen at raise; null on a pre-read catalogue row and
	/// on a hand-entered one-off (squawk.md).
	/// </summary>
	public SquawkCause? Cause { get; set; }

	/// <summary>
	/// The system frozen at raise, so a later catalogue edit never reassigns
	/// a logged squawk. Null on a hand-entered one-off (squawk.md).
	/// </summary>
	public SquawkSystem? System { get; set; }

	/// <summary>
	/// The ceiling the squawk was logged in, selected at raise; null when no
	/// row could be formed (squawk.md).
	/// </summary>
	public double? CeilingFt { get; set; }

	/// <summary>
	/// Day x airport facility: 1 no planned facility use, 2 incapable or
	/// prohibited for the REST of the day, 3 an alternate within 100 nm.
	/// Null when no row could be formed (ceiling-rule.md).
	/// </summary>
	public double? RunwayFactor { get; set; }

	/// <summary>
	/// The aircraft's Condition frozen at raise; null when the raise-time
	/// read found no row (squawk.md).
	/// </summary>
	public double? ConditionAtRaise { get; set; }

	/// <summary>
	/// Age x heavy use: the hours open and the growth per 10 hours, frozen
	/// together at raise (squawk.md).
	/// </summary>
	public double HoursOpen { get; set; }

	/// <summary>
	/// A rate expressed per 10 hours and stored beside HoursOpen as a pair.
	/// </summary>
	public double GrowsPercentPer10Hours { get; set; }

	/// <summary>Parts injury share, frozen at raise (squawk.md).</summary>
	public double PartsPercent { get; set; }

    /// <summary>
    /// Flown past a raised limit (flying-conditions.md); reset only by a
    /// tech's work order on the aircraft.
    /// </summary>
    public bool FlownBeyondLimit { get; set; }

	/// <summary>
	/// Squawk repair outcome (acceptance.md: independent checks): what the
	/// finished entry paid.
	/// </summary>
	public decimal? RepairPaidUsd { get; set; }

	/// <summary>
	/// Nullable and distinct from CompanyId, so the payer of the repair is recorded rather than
	/// assumed to be the owner.
	/// </summary>
	public Guid? PaidByCompanyId { get; set; }
}

/// <summary>One repair job on an airframe, and how it was paid for.</summary>
public sealed class MaintenanceWork : Entity
{
	/// <summary>
	/// Company the job was done for; the aircraft's registration is copied as text beside its id.
	/// </summary>
	public Guid CompanyId { get; set; }

	public Guid AircraftId { get; set; }

	public string Registration { get; set; } = "";

	public required string Description { get; set; }

	/// <summary>
	/// Description and AirportIcao are required, so every job names what was done and where.
	/// </summary>
	public required string AirportIcao { get; set; }

	/// <summary>Done at a maintenance shop rather than on the line.</summary>
	public bool AtShop { get; set; }

	public DateTime StartedUtc { get; set; }

	public DateTime DoneUtc { get; set; }

	/// <summary>
	/// The total; FromReserve and FromCash record how it was met, e.g. a Cost of 12,000 paid as
	/// 8,000 from the reserve and 4,000 in cash.
	/// </summary>
	public decimal Cost { get; set; }

	/// <summary>The part of Cost taken from the maintenance reserve.</summary>
	public decimal FromReserve { get; set; }

	/// <summary>The part of Cost paid in cash.</summary>
	public decimal FromCash { get; set; }

	/// <summary>
	/// ConditionBefore and ConditionAfter are both stored on the row, so the job's effect reads
	/// back as their difference without consulting the aircraft.
	/// </summary>
	public double ConditionBefore { get; set; }

	public double ConditionAfter { get; set; }
}
