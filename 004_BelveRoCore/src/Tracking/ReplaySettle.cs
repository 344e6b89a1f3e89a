/*
 * Merges a replayed recording's verdicts into a report, changing only the report and reading the
 * replay. Gaps keeps the smaller paused and interrupted times. Landing keeps the larger of the G
 * and bounce figures and the smaller vertical speed, and carries a replay crash into a voided
 * outcome. FuelBlockIn lowers the block-in fuel to a limit, and BlockInGallons works out a gallon
 * figure from the first fuel weight the report has.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Tracking;

/// <summary>
/// What the live tracker has already decided about the flight it tracked, applied to the report
/// its recording produces — because an interruption or a crash is not something a replay of the
/// samples can reconstruct: olympus stops producing frames while the simulator is paused, and a
/// frame isn't a contact. The Converter takes this last; an explicit <c>--notes</c> still wins.
/// </summary>
public static class ReplaySettle
{
    /// <summary>The non-flying the tracker measured is authoritative even where the samples look
    /// continuous; never into a void or a failed log, which these legs never reach anyway.</summary>
    public static void Gaps(FlightLog report, FlightLog replay)
    {
        // Takes the smaller of the two figures, so a report with 120 s paused and a replay with 90
        // s ends with 90 s.
        report.PausedSeconds = Math.Min(report.PausedSeconds, replay.PausedSeconds);
        report.InterruptedSeconds = Math.Min(report.InterruptedSeconds, replay.InterruptedSeconds);
    }

    /// <summary>A crash voids whatever the samples showed: the tracker reacts inside a frame,
    /// the replay doesn't, and the rate the replay read stays behind.</summary>
    public static void Landing(FlightLog report, FlightLog replay)
    {
        if (replay.TouchdownVerticalSpeedFpm is { } vs)
        {
            // A null report value takes the replay's value. Otherwise the lower one wins: report
            // -300 and replay -450 gives -450. A null replay value leaves the report untouched.
            report.TouchdownVerticalSpeedFpm = Math.Min(report.TouchdownVerticalSpeedFpm ?? vs, vs);
        }

        if (replay.TouchdownG is { } g)
        {
            // The higher G wins, so 1.4 against 1.9 gives 1.9.
            report.TouchdownG = Math.Max(report.TouchdownG ?? g, g);
        }

        report.Bounces = Math.Max(report.Bounces, replay.Bounces);
        // Returns early when the replay didn't crash or the report already shows a crash, so an
        // existing crash keeps its outcome and reason.
        if (!replay.Crashed || report.Crashed)
        {
            return;
        }

        report.Crashed = true;
        // An outcome that is already voided keeps its own VoidReason.
        if (report.Outcome != FlightOutcome.Voided)
        {
            report.Outcome = FlightOutcome.Voided;
            report.VoidReason = replay.VoidReason ?? "The aircraft crashed";
        }
    }

    /// <summary>The tracker's recorded limit against the ramp figure — clamped, never raised,
    /// and never past the limit it named.</summary>
    public static void FuelBlockIn(FlightLog report, double? limitGal)
    {
        // Does nothing without a limit or a measured figure, or when the measurement is within the
        // limit, so the figure is only ever lowered.
        if (limitGal is not { } limit || report.FuelBlockInGal is not { } measured || measured <= limit)
        {
            return;
        }

        // With a limit of 42.34 and a measurement of 50, the result is 42.3. A negative limit
        // gives 0.
        report.FuelBlockInGal = Math.Max(0, Math.Round(limit, 1));
    }

    /// <summary>Gallons from pounds, the airline's way: the wing's own ratio is no better a guide
    /// once the tanks aren't full. Null only when there's nothing to convert or nothing to do it
    /// with, both of which the caller has a fallback for.</summary>
    public static double? BlockInGallons(FlightLog report, double densityLbPerGal)
    {
        // An existing gallon figure is returned as it is, without conversion.
        if (report.FuelBlockInGal is { } gallons)
        {
            return gallons;
        }

        // Uses the first weight that isn't null, in the order block-in, landing, takeoff,
        // block-out. A density of zero or below returns null instead of dividing by it.
        if ((report.FuelBlockInLb ?? report.FuelLandingLb ?? report.FuelTakeoffLb ?? report.FuelBlockOutLb) is not { } pounds
            || densityLbPerGal <= 0)
        {
            return null;
        }

        // 300 lb at 6.0 lb/gal gives 50.0, rounded to one decimal and never below zero.
        return Math.Max(0, Math.Round(pounds / densityLbPerGal, 1));
    }
}
