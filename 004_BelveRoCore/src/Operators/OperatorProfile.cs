/*
 * Holds one operator's whole profile as a sealed record with no behaviour of its own, so equality
 * compares every value. The three history values and the standing card default to null and may be
 * left off by a caller. The merger pair sits outside the constructor and is set only through an
 * initializer or a with-expression.
 */
using BelveRo.Core.Rankings;

namespace BelveRo.Core.Operators;

/// <summary>One operator, in full. The aircraft, the bases staffed, what is flying now, the
/// newsroom's lines, and where among the people it knows it finishes. A live read.</summary>
public sealed record OperatorProfile(
    Guid Id, string Name, string? Style, string Health,
    string RegionId, string RegionName, string HomeIcao, string? BaseFbo,
    DateTime SinceUtc, DateTime? ClosedUtc, double? UtilizationPercent, double Jobs30, double Hours30,
    IReadOnlyList<OperatorAircraftLine> Fleet,
    IReadOnlyList<OperatorBase> Bases,
    IReadOnlyList<OperatorFlight> Flying,
    IReadOnlyList<OperatorNewsLine> News,
    IReadOnlyList<ProfileRank> Ranks,
    // Live work, each job open in front of them; open to any who sign in.
    IReadOnlyList<OperatorTender> Tenders,
    IReadOnlyList<OperatorBooking> InYourRegion,
    bool InYourRegionIsHome,
    IReadOnlyList<OperatorSummary> SameName,
    // The history the company keeps behind the name: the name it carried before this one, and
    // - if it is closed - who bought it and when. Both are null for a company that has never been
    // either.
    string? FormerName = null, string? AcquiredBy = null, DateTime? AcquiredUtc = null,
    // The books and the looks, when the company holds to a terminal long enough to be known -
    // null for a junior, and for one whose record has not kept. See OperatorStandingCard.
    OperatorStandingCard? Standing = null)
{
    /// <summary>
    /// Null unless set by an initializer; as a record property it still counts toward equality and
    /// printing.
    /// </summary>
    public string? MergedInto { get; init; }

    /// <summary>
    /// Nothing here ties this to MergedInto, so either may be set without the other.
    /// </summary>
    public DateTime? MergedUtc { get; init; }
}
