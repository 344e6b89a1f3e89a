/*
 * Holds the ramp traffic settings, with defaults and public setters that any caller may change.
 * There is no range check here. Ramp parking reads PlayerMarginM, PlayerMinRadiusM and
 * TaxiClearanceM to size circles: a settled aircraft holds half its wingspan plus the margin, or
 * the minimum radius when the span is unusable. The player holds at least the minimum radius,
 * widened to TaxiClearanceM while moving. Enabled defaults to false, so nothing spawns until it is
 * set. Titles matches keys without regard to case only through the comparer of whichever
 * dictionary is assigned.
 */
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Ramp;

/// <summary>The RampTraffic section of charter.json.</summary>
public sealed class RampTrafficOptions
{
    /// <summary>
    /// This constant names the RampTraffic section that these settings are read from, as the class
    /// summary describes. Code that looks up the section can use it instead of repeating the
    /// string.
    /// </summary>
    public const string SectionName = "RampTraffic";

    /// <summary>Whether ramp traffic is spawned at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Charter-model aircraft at the active airport at once.
    /// </summary>
    public int MaxAircraft { get; set; } = 6;

    /// <summary>
    /// The airport's whole budget for a session.
    /// </summary>
    public int MaxPerSession { get; set; } = 40;

    /// <summary>Spawn slots no one else may spawn into.</summary>
    public int MarshallerReserve { get; set; } = 2;

    /// <summary>Spawn slots held back for cone traffic.</summary>
    public int ConeReserve { get; set; } = 8;

    /// <summary>Seconds between spawns.</summary>
    public double SpacingSeconds { get; set; } = 3;

    /// <summary>
    /// Seconds given to a challenge before it is judged answered.
    /// </summary>
    public double AnswerSeconds { get; set; } = 20;

    /// <summary>
    /// Seconds an aircraft is given to settle.
    /// </summary>
    public double SettleSeconds { get; set; } = 20;

    /// <summary>Minutes before a parked aircraft is cleared away.</summary>
    public double RefreshMinutes { get; set; } = 10;

    /// <summary>
    /// Seconds since an aircraft was last confirmed on the ground before
    /// it is judged to be in the air and allowed to expire.
    /// </summary>
    public double CrashGuardSeconds { get; set; } = 60;

    /// <summary>
    /// Knots under which an aircraft stands as still.
    /// </summary>
    public double StoppedBelowKt { get; set; } = 1;

    /// <summary>
    /// Knots under which an arrival counts as down.
    /// </summary>
    public double ArrivedBelowKt { get; set; } = 40;

    /// <summary>
    /// Seconds between checks of a held aircraft.
    /// </summary>
    public double HeldRefreshSeconds { get; set; } = 30;

    /// <summary>
    /// Seconds after which an aircraft is judged to have taken off.
    /// </summary>
    public double AirborneAfterSeconds { get; set; } = 10;

    /// <summary>
    /// Metres from the field an aircraft may be and still count as at it.
    /// </summary>
    public double SameFieldMeters { get; set; } = 5000;

    /// <summary>
    /// Clearance, in metres, kept around the player while it is taxiing.
    /// </summary>
    public double TaxiClearanceM { get; set; } = 150;

    /// <summary>
    /// Seconds a player's tracked position stays good.
    /// </summary>
    public double FreshSeconds { get; set; } = 10;

    /// <summary>
    /// Metres added to half a wingspan when sizing a spot.
    /// </summary>
    public double PlayerMarginM { get; set; } = 3;

    /// <summary>
    /// The smallest space, in metres, the player is held to, and the
    /// space a settled aircraft without a usable wingspan holds.
    /// </summary>
    public double PlayerMinRadiusM { get; set; } = 15;

    /// <summary>A new spot must be this far from every other, metres.</summary>
    public double NewStandMeters { get; set; } = 150;

    /// <summary>
    /// The game's own mark.
    /// </summary>
    public string NativeMark { get; set; } = "Asobo";

    /// <summary>
    /// Titles to spawn, keyed case-insensitively.
    /// </summary>
    public Dictionary<string, string> Titles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
