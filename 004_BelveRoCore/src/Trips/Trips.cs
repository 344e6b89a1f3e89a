using System;
using System.Collections.Generic;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>Something that held a leg past its planned departure.</summary>
public sealed record LateWait(DateTime UntilUtc, string Cause);

/// <summary>A leg in flight: it should land at this time, late as known.</summary>
public sealed record LiveLeg(Guid LegId, DateTime EtaUtc, string Cause);

/// <summary>Everything the lateness projection needs besides the trip itself:
/// the clock, the current waits, the per-leg block time, and where a
/// leg in flight is expected to land.</summary>
public sealed record LateFacts(
    DateTime NowUtc,
    IReadOnlyList<LateWait> Waits,
    Func<TripLeg, TimeSpan> Block,
    LiveLeg Live = null);

/// <summary>One stop as the dispatcher board shows it: when it falls due, when
/// it is now expected, how late that makes the leg, and why. Late is reported
/// against the leg's own departure — a bridge that lands late is the next leg's
/// lateness, not this one's.</summary>
public sealed record StopForecast(
    int Stop, Guid LegId, string ToIcao,
    DateTime DueUtc, DateTime ForecastUtc, int MinutesLate, string Cause, bool Waived,
    DateTime? LeavesUtc = null)
{
    /// <summary>Late by at least a minute and not waived.</summary>
    public bool Late => MinutesLate > 0 && !Waived;
}
