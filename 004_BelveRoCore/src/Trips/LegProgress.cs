/*
 * Works out where a single leg in the air stands. It maps the tracked phase to a motion and label,
 * then measures time flown since block-out against the leg's planned block. It also gives a
 * distance fraction along a great-circle track and formats flying spans. The forecast uses the
 * motion label and Span for its cause texts.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Trips;

/// <summary>
/// The arithmetic of one flying leg's position: its motion, how far through the
/// planned block it is, and the owner's words for spans of flying.
/// </summary>
public static partial class LegProgress
{
    /// <summary>Whether the leg has left: the aircraft has blocked out on it.</summary>
    public static bool HasLeft(TripLeg leg) => leg.BlockOutUtc is not null;

    /// <summary>The leg's motion for a tracked flight phase; airborne when the phase is unknown.</summary>
    public static LegMotion Motion(FlightPhase? phase) => phase switch
    {
        FlightPhase.TaxiOut or FlightPhase.Takeoff => LegMotion.TaxiingOut,
        FlightPhase.Landed or FlightPhase.TaxiIn or FlightPhase.Parked => LegMotion.Landed,
        _ => LegMotion.Airborne,
    };

    /// <summary>The owner's word for each motion — one place, shared by the board, the
    /// notice, and whatever the forecast's touchdown label reads.</summary>
    public static string Label(LegMotion motion) => motion switch
    {
        LegMotion.TaxiingOut => "Taxiing out",
        LegMotion.Landed => "Landed",
        _ => "Airborne",
    };

    /// <summary>Where a leg that has left stands; <c>null</c> when it has not left.</summary>
    /// <param name="leg">The leg.</param>
    /// <param name="phase">The tracked flight phase, if any.</param>
    /// <param name="progress">Where the leg stands against its block (0–1), when the caller
    /// has the fleet's position; the estimate from the block otherwise.</param>
    /// <param name="nowUtc">The current time.</param>
    /// <param name="plannedBlockHours">The plan's block estimate, the fallback when the leg
    /// carries no planned block of its own.</param>
    public static LegInFlight Of(TripLeg leg, FlightPhase? phase, double? progress, DateTime nowUtc,
        double? plannedBlockHours = null)
    {
        // A leg that has not left, or has no block-out, has no in-flight state and gives null.
        if (!HasLeft(leg) || leg.BlockOutUtc is not { } blockOut) return null;

        var motion = Motion(phase);

        // A clock before block-out gives zero flown rather than a negative span.
        var flown = nowUtc > blockOut ? nowUtc - blockOut : TimeSpan.Zero;

        // The leg's own block takes priority when it is positive, then the caller's hours; with
        // neither, the ETA and the time left stay null.
        TimeSpan? block = leg.OfpPlannedBlockMinutes is { } minutes && minutes > 0
            ? TimeSpan.FromMinutes(minutes)
            : plannedBlockHours is { } hours && hours > 0
                ? TimeSpan.FromHours(hours)
                : null;

        DateTime? eta = block is { } planned ? blockOut + planned : null;
        TimeSpan? left = eta is { } arrives ? (arrives > nowUtc ? arrives - nowUtc : TimeSpan.Zero) : null;

        // A caller's progress wins; otherwise, for example, 30 minutes flown of a 2-hour block
        // gives 0.25, and with no block it gives 0.
        var share = progress ?? (block is { } b && b > TimeSpan.Zero ? flown / b : 0d);
        // The phase overrides the estimate: taxiing out is always 0, and landed is always 1 with
        // nothing left.
        if (motion == LegMotion.TaxiingOut) share = 0d;
        if (motion == LegMotion.Landed)
        {
            left = TimeSpan.Zero;
            share = 1d;
        }
        return new LegInFlight(motion, Label(motion), flown, left, eta, Math.Clamp(share, 0d, 1d));
    }

    /// <summary>How far along the track from <paramref name="from"/> to <paramref name="to"/>
    /// the position <paramref name="at"/> lies (0–1). <c>null</c> when any position is
    /// missing or the track is degenerate.</summary>
    public static double? Along((double, double)? from, (double, double)? to, (double, double)? at)
    {
        if (from is not { } a || to is not { } b || at is not { } c) return null;
        var flown = GeoMath.DistanceNm(a.Item1, a.Item2, c.Item1, c.Item2);
        var remaining = GeoMath.DistanceNm(c.Item1, c.Item2, b.Item1, b.Item2);
        // The fraction uses the flown and remaining distances, not a projection onto the track, so
        // 100 nm flown with 300 nm to go gives 0.25; when all three points coincide, the result is
        // null.
        return flown + remaining <= 0d ? null : flown / (flown + remaining);
    }

    /// <summary>A span of flying in the owner's words: "45m", or "2h 05m".</summary>
    public static string Span(TimeSpan span)
    {
        // Minutes are rounded first, so 59.6 minutes shows as "1h 00m", 125 shows as "2h 05m", and
        // negative spans show as "0m".
        var minutes = (int)Math.Round(Math.Max(0d, span.TotalMinutes));
        return minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60:00}m";
    }
}
