/*
 * Decides the loyalty a client grants when a delivered plain trip is flown in a bigger class than
 * it asked for, and builds the text that goes with it. Earns defines which trips qualify and is
 * shared by Of and BoardLine, so the board advertises the bonus only on trips that can pay it.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Reputation;

public static class UpgradeLoyalty
{
    public const string Mark = ", upgraded to ";
    public const string Kind = "upgrade";
    public const string Earned = "earned";

    /// <summary>The retainer's line, with what the upgrade added inside the room it has.</summary>
    public static string WithUpgrade(string reason, string said, int max)
        => said.Length >= max
            ? TextFit.Cut(said, max)
            : TextFit.Cut(reason, max - said.Length) + said;

    /// <summary>
    /// The loyalty a client gives an operator for flying a bigger class than the
    /// trip asked for: <see cref="UpgradeLoyaltyOptions.PerClass"/> per class up,
    /// at most <see cref="UpgradeLoyaltyOptions.Max"/>; nothing when the rule is
    /// off, for a trip that does not earn it, one not delivered, one earned
    /// lately, or comfort shown below the minimum.
    /// </summary>
    public static double Of(Trip trip, TripOutcome outcome, AircraftClass? flown,
        double? comfortShown, bool earnedLately, UpgradeLoyaltyOptions o)
    {
        if (o.PerClass <= 0 || flown is not { } used
            || outcome != TripOutcome.Delivered || earnedLately || !Earns(trip))
            return 0;
        // A missing comfort reading skips this check rather than failing it.
        if (comfortShown is { } seen && seen < o.MinComfort) return 0;
        int classes = (int)used - (int)trip.MinClass;
        // Class distance comes from the enum's numeric order, and a smaller or equal class earns
        // nothing. Two classes up at 1.5 each gives 3, capped by Max; a Max of zero or less means
        // no cap.
        return classes > 0 ? Math.Min(o.Max > 0 ? o.Max : double.MaxValue, classes * o.PerClass) : 0;
    }

    /// <summary>
    /// Only a plain sale qualifies: not freelance, and with no tender, contract, jet card or
    /// subcharter attached.
    /// </summary>
    public static bool Earns(Trip trip)
        => !trip.IsFreelance && trip.TenderKind == default
           && trip.ContractId is null && trip.JetCardId is null && trip.SubcharterId is null;

    /// <summary>The sentence the board carries when the rule is on.</summary>
    public static string? BoardLine(Trip job, UpgradeLoyaltyOptions o)
        => !(o.PerClass <= 0) && Earns(job)
            ? $"flying bigger earns loyalty: +{o.PerClass:0.#} a class up{(o.Max > 0 ? $", at most +{o.Max:0.#}" : "")}, no money"
            : null;
}
