/*
 * Carries a planned subcharter as data: each leg keeps its scheduled departure and landing plus
 * two offsets, an aircraft delay that shifts both ends, and the partner's lateness added on top of
 * the delayed arrival. The plan's last landing is the latest actual landing across its legs, not
 * the last leg's.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// One leg of a subcharter plan, returned as data for the job to file.
/// </summary>
/// <param name="Index">The leg position.</param>
/// <param name="LateMinutes">The partner's lateness past the leg's due
/// time.</param>
/// <param name="DelayMinutes">An aircraft delay — the leg leaves and lands
/// late by it.</param>
public sealed record SubcharterLeg(
    int Index, string FromIcao, string ToIcao, DateTime DepartsUtc, DateTime LandsUtc,
    double LateMinutes, double DelayMinutes = 0)
{
    /// <summary>When the leg actually leaves: the displayed departure plus
    /// the delay.</summary>
    public DateTime LeavesUtc => DepartsUtc.AddMinutes(DelayMinutes);

    /// <summary>The delayed arrival the lateness rides on.</summary>
    public DateTime DueUtc => LandsUtc.AddMinutes(DelayMinutes);

    /// <summary>
    /// Scheduled landing plus delay plus lateness: landing 14:00 with a 30-minute delay and 15
    /// minutes late gives a due time of 14:30 and a landing at 14:45.
    /// </summary>
    public DateTime LandedUtc => DueUtc.AddMinutes(LateMinutes);
}

/// <summary>
/// A subcharter plan: when it sets off, its legs, whether the partner fails
/// and when that is told, and the comfort values, returned as data for the
/// job to file.
/// </summary>
/// <param name="FailToldUtc">When the partner's failure is told.</param>
public sealed record SubcharterPlan(
    DateTime SetsOffUtc, IReadOnlyList<SubcharterLeg> Legs,
    bool Fails, DateTime FailToldUtc,
    IReadOnlyList<double> Comfort)
{
    /// <summary>When the last leg lands; the set-off time when there are no
    /// legs.</summary>
    public DateTime LastLandsUtc => Legs.Count > 0 ? Legs.Max(l => l.LandedUtc) : SetsOffUtc;
}
