/*
 * Defines immutable records for one session's cabin state. SimCabin is the snapshot and may carry
 * SimCabinLive detail, which holds the current SimCabinLeg and a list of SimCabinItem scoring
 * entries. Equality passes down through these records, so two snapshots are equal when all their
 * values match, including their item lists.
 */
namespace BelveRo.Contracts;

public sealed record SimCabinItem(string Name, string Result, double Effect);

public sealed record SimCabinLive(string SignBlocked, string Served, double ServedMinutes,
    double NeededMinutes, DateTime? DrinksEndedUtc, DateTime? MealEndedUtc, int CallsLeft,
    int CallsPerFlight, DateTime? LastCallUtc, DateTime? DescentCallUtc, bool Airborne, bool Cruising,
    bool Taxiing, bool RoughAir, string Air, string AirTone, double Credit, double Penalty,
    IReadOnlyList<SimCabinItem> Items, SimCabinLeg Leg, DateTime FlightUtc)
{
    /// <summary>
    /// Replaces the record's generated equality so that Items is compared element by element with
    /// SequenceEqual, using SimCabinItem value equality, instead of by list reference. Items must
    /// not be null on either side.
    /// </summary>
    public bool Equals(SimCabinLive? other) =>
        other is not null
        && SignBlocked == other.SignBlocked && Served == other.Served
        && ServedMinutes == other.ServedMinutes && NeededMinutes == other.NeededMinutes
        && DrinksEndedUtc == other.DrinksEndedUtc && MealEndedUtc == other.MealEndedUtc
        && CallsLeft == other.CallsLeft && CallsPerFlight == other.CallsPerFlight
        && LastCallUtc == other.LastCallUtc && DescentCallUtc == other.DescentCallUtc
        && Airborne == other.Airborne && Cruising == other.Cruising
        && Taxiing == other.Taxiing && RoughAir == other.RoughAir
        && Air == other.Air && AirTone == other.AirTone
        && Credit == other.Credit && Penalty == other.Penalty
        && Leg == other.Leg && FlightUtc == other.FlightUtc
        && Items.SequenceEqual(other.Items);

    /// <summary>
    /// Hashes only some of the fields that Equals compares, plus the item count, so equal instances
    /// always get the same hash code.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(SignBlocked, Served, ServedMinutes, CallsLeft, LastCallUtc, Air, Credit, Items.Count);
}

public sealed record SimCabin(
    Guid SessionId,
    DateTime AtUtc,
    bool SignOff,
    string Serving,
    int Calls,
    bool DescentCalled,
    bool DrinksOver,
    bool MealOver,
    DateTime? SignChangedUtc,
    int SignChanges,
    string Notice,
    string SignSource,
    SimCabinLive? Live = null);
