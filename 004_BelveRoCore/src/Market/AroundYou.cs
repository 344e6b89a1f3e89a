/*
 * Filters and orders what is happening around a trip's two airports into one immutable AroundYou
 * reading, and every clock value comes in from the caller. Next drops the booker's own moves and
 * anything not Due or Leaving, and keeps times from now to until inclusive. It sorts by time, then
 * by ordinal registration, and keeps at most max(0, most), so a null input or a negative limit
 * gives an empty list. ArrivalsBefore counts one FBO's arrivals from now up to but not including
 * eta, so an arrival exactly at eta is not counted as ahead. Alternates keeps closures whose Nm is
 * set and within the radius, nearest first, with ICAO ordinal order breaking ties.
 */
using BelveRo.Core.Operators;

namespace BelveRo.Core.Market;

/// <summary>The operator's measured knobs for the around-you reading.</summary>
public sealed class AroundYouOptions
{
    /// <summary>
    /// Because this is a compile-time constant, it can be named without creating an options
    /// instance, and its value is the same word as the AroundYou record's name.
    /// </summary>
    public const string SectionName = "AroundYou";

    /// <summary>
    /// None of the rules here read this flag. Of the other knobs, Alternates reads only the radius
    /// and the count. WithinMinutes and MovesEach take effect only through the until time and limit
    /// a caller passes to Next. For a read at 10:00 with the defaults, a caller passing 10:00 plus
    /// 60 minutes and 4 keeps at most four moves timed 10:00 through 11:00 inclusive.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How far ahead ramp moves are read, in minutes.</summary>
    public int WithinMinutes { get; set; } = 60;

    /// <summary>At most this many moves per airport side.</summary>
    public int MovesEach { get; set; } = 4;

    /// <summary>The alternate radius, in nautical miles.</summary>
    public double AlternatesWithinNm { get; set; } = 50d;

    /// <summary>At most this many open alternates.</summary>
    public int AlternatesShown { get; set; } = 3;
}

/// <summary>The thin end of the ramp-awareness wedge: what is moving around the
/// billboard's two airports, what their FBO looks like right now, and what
/// closes near it — one immutable, already-sorted read from which <c>/see</c>
/// speaks and a tablet draws.
/// <para>
/// The rules are in <see cref="AroundYouRules"/>: they are pure, so the same
/// 60-minute / four-each window, the same ordinal tie-break and the same
/// 50-nm alternate radius apply at the smoke desk, in CI and in front of a
/// pilot with no second install. No network, no clock, no money — and that is
/// the whole contract.
/// </para></summary>
public sealed record AroundYou(
    /// <summary>The ICAO this reading stood at.</summary>
    string FromIcao,
    /// <summary>The ICAO the current billboard row heads for.</summary>
    string ToIcao,
    /// <summary>Due or leaving now, in time order, at most
    /// <see cref="AroundYouOptions.MovesEach"/>. Empty is a calm ramp.</summary>
    IReadOnlyList<RampMovement> Departure,
    /// <summary>The same, once wheels are down.</summary>
    IReadOnlyList<RampMovement> Arrival,
    /// <summary>The sky's verdicts that mean something: closed and delayed
    /// here, plus up to <see cref="AroundYouOptions.AlternatesShown"/> open
    /// alternates within <see cref="AroundYouOptions.AlternatesWithinNm"/>.
    /// Calm when the sky filed <c>NOTAMS 0</c>.</summary>
    IReadOnlyList<AroundClosure> Closures,
    /// <summary>The FBO the slot chair is painted for — readiness spoken
    /// aloud, honestly: true busy, where money's eyes look.</summary>
    AroundFbo? Fbo,
    /// <summary>When this reading was taken.</summary>
    DateTime ReadUtc);

/// <summary>A closure or restriction the sky filed against an alternate (or the
/// very field) — never the honest <c>NOTAMS 0</c>.</summary>
public sealed record AroundClosure(
    string Icao,
    /// <summary>Filed closed — runway, airspace or the field outright.</summary>
    bool Closed,
    /// <summary>A snag: short headline, e.g.
    /// <c>RWY 04/12 CLSD · EFFECTIVE 14 JUL 08:00–12:00Z</c>. Prose, never
    /// machine JSON — the sky's honesty is in this line.</summary>
    string Headline,
    /// <summary>When service resumes (the effective end), UTC.</summary>
    DateTime UntilUtc,
    /// <summary>An open alternate within radius rather than the field itself.</summary>
    bool Alternate,
    /// <summary>Nautical miles away — <c>null</c> for the field itself.</summary>
    double? Nm);

/// <summary>One row of the printed FBO board: a single arrival line saying WHY
/// only so many ramps and groups are being lined up, and when the one clearing
/// the area lands.</summary>
public sealed record AroundFbo(
    /// <summary>The stable id of the FBO the chair was painted for — key only.</summary>
    string FboId,
    /// <summary>What the roster calls it, for the spoken line.</summary>
    string Name,
    /// <summary>Ships clearing the area due before the request's own eta —
    /// the ahead-of-you count, same half-open window as
    /// <see cref="AroundYouRules.ArrivalsBefore"/>.</summary>
    int ArrivalsBefore,
    /// <summary>Named spaces the briefing knows of (<c>null</c> when the
    /// operator has not said — an honest unknown, read verbatim).</summary>
    int? SlotsLeft = null,
    /// <summary>The operator's own spine says a clearing ship has slot-held
    /// space — so a clearing ship is holding a group.</summary>
    bool SlotHeld = false,
    /// <summary>The tankering line's forensic verdict on the country's FBO
    /// appetite — the model's read of this market, labelled forensic, never
    /// live data (demand nobody canonical supplies).</summary>
    string? Crowd = null);

/// <summary>What <c>/see</c> paints as essential, as an immutable tuple so the
/// same thinking drives the tablet and the smoke desk without drifting — the
/// operator's measured knobs (<see cref="AroundYouOptions"/>).</summary>
public static class AroundYouRules
{
    /// <summary>Ramp moves belonging to one airport's neighbourhood: never your
    /// own (you booked it), only due or leaving (somewhere after is a second
    /// reading's business), only inside the window — then the sky's own rhythm
    /// (earliest first, ordinal registration as the tie-break), trimmed to
    /// <paramref name="most"/>.</summary>
    public static IReadOnlyList<Operators.RampMovement> Next(
        IEnumerable<Operators.RampMovement> moves,
        DateTime nowUtc,
        DateTime untilUtc,
        int most) =>
        (moves ?? Array.Empty<Operators.RampMovement>())
        .Where(m => !m.IsYours
                 && m.What is Operators.RampWhat.Due or Operators.RampWhat.Leaving
                 && m.AtUtc >= nowUtc && m.AtUtc <= untilUtc)
        .OrderBy(m => m.AtUtc).ThenBy(m => m.Registration, StringComparer.Ordinal)
        .Take(Math.Max(0, most))
        .ToList();

    /// <summary>The FBO chair's own count: ships clearing the area from now
    /// on and before the request's own eta — arrivals near, never
    /// along a route of its own.</summary>
    public static int ArrivalsBefore(
        IEnumerable<(string FboId, DateTime AtUtc)> arrivals,
        string fboId, DateTime nowUtc, DateTime etaUtc) =>
        arrivals.Count(a => string.Equals(a.FboId, fboId, StringComparison.Ordinal)
                          && a.AtUtc >= nowUtc && a.AtUtc < etaUtc);

    /// <summary>Up to <see cref="AroundYouOptions.AlternatesShown"/> open
    /// alternates filed inside the radius, nearest first, ordinal tie-break —
    /// never the field itself (the caller folds that in first: it is the
    /// point of arriving, and if it is closed the window earns its keep).</summary>
    public static IReadOnlyList<AroundClosure> Alternates(
        IEnumerable<AroundClosure> near, AroundYouOptions o) =>
        near.Where(c => c.Nm is { } nm && nm <= o.AlternatesWithinNm)
            .OrderBy(c => c.Nm).ThenBy(c => c.Icao, StringComparer.Ordinal)
            .Take(Math.Max(0, o.AlternatesShown)).ToList();
}

/// <summary>The sky's signal of the last 48 hours, per region — one immutable
/// read the <c>/see</c> BUSY map paints from. "Busy" is the sky's own contract:
/// banks stacking arrivals, feeder-overflow, rare airframes poked, AIRMET
/// pockets nearby. No traffic-density data: a missing sign is an unpainted
/// count, not a claim.</summary>
/// <param name="RegionId">The Hub region this verdict is pinned under.</param>
/// <param name="Factor">Price multiplier before clamping — <c>1.00</c> is a calm
/// day; the visual-board's spine is <c>[0.85, 1.30]</c>.</param>
/// <param name="Shade">Heatmap tier <c>0</c>–<c>3</c> (calm … jammed).</param>
/// <param name="Reasons">Spoken plain delivery ramp-speak, already computed by the
/// <c>busyness_since</c> verb (never map-render voice here).</param>
/// <param name="Week">ISO week the visual-board request validates against — a
/// stale week answers <c>invalid_argument</c> per member.</param>
public sealed record RegionBusy(string RegionId, double Factor, int Shade, IReadOnlyList<string> Reasons, string? Week = null);
