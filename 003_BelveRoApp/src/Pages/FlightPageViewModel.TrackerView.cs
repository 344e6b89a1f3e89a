/*
 * Builds, for the flight page, an immutable snapshot of a flight tracker's phase, result stamps,
 * fuel, touchdown figures and route, which the page can redraw from without reading the live
 * tracker.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel : ObservableObject
{
    /// <summary>
    /// Interval between remote checks, fifteen seconds.
    /// </summary>
    private static readonly TimeSpan RemoteCheckEvery = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Sixty seconds, four check intervals.
    /// </summary>
    private static readonly TimeSpan RemoteQuietAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Generated is nullable, so a plan can be saved without a generation time.
    /// </summary>
    private sealed record SavedPlan(TripLeg Leg, OfpDetails Details, DateTime? Generated);

    /// <summary>
    /// The slice of the tracker the page needs to redraw: phase, the four
    /// ground-truth stamps, the four fuel readings and result diagnostics.
    /// </summary>
    private sealed partial record TrackerView(
        FlightPhase Phase, bool IsSuspended,
        FlightOutcome Outcome, string? VoidReason, IReadOnlyList<string> Warnings,
        DateTime? BlockOut, DateTime? Takeoff, DateTime? Landing, DateTime? BlockIn,
        double? FuelOut, double? FuelOff, double? FuelOn, double? FuelIn,
        double? MaxAltitude, double? TouchdownFpm, double? TouchdownG,
        double PausedSeconds, double InterruptedSeconds,
        RoutePoint[] Route, SimSample? LastKnownState,
        TouchdownSource? TouchdownSource = null)
    {
        public static TrackerView Of(FlightTracker t)
        {
            // Reading Result once means every stamp and fuel figure comes from the same result
            // object.
            FlightTrackResult r = t.Result;
            (double? tdFpm, double? tdG, TouchdownSource? tdSource)
                = FlightPageViewModel.TouchdownShown(r);

            // Warnings and LastKnownState come from the tracker itself, not its result; ToArray
            // gives the snapshot its own route array.
            return new TrackerView(
                t.Phase, t.IsSuspended,
                r.Outcome, r.VoidReason, t.Warnings,
                r.BlockOutUtc, r.TakeoffUtc, r.LandingUtc, r.BlockInUtc,
                r.FuelBlockOutLb, r.FuelTakeoffLb, r.FuelLandingLb, r.FuelBlockInLb,
                r.MaxAltitudeFt, tdFpm, tdG,
                r.PausedSeconds, r.InterruptedSeconds,
                r.Route.ToArray(), t.LastKnownState,
                tdSource);
        }
    }
}
