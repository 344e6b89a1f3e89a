/*
 * Ends a heard flight either as discarded or as sent. Discard marks the tracker abandoned once,
 * copies the stop onto the flight record and picks the wording. SendAsync chooses the server call
 * by the same no-block-out test, so the message a person sees and the call made always agree.
 */
using BelveRo.Contracts;
using BelveRo.Core.Tracking;
using BelveRo.Online;

namespace BelveRo.App;

// What happens when the heard flight is taken off the tablet outside the desktop: pull it, send
// it, and say what the server made of it.
//
// A flight that never left the stand is discarded on the server, not sent as finished.
internal static class AgentFlightEnd
{
    public const string NeverLeft = "The aircraft never left the stand, so nothing was recorded.";
    public const string LandedWhereItWas = "It's saved as landed where it was.";
    public const string NeverDeparted = "It counts as never having departed.";

    public static (ActiveFlight Flight, string Report) Discard(
        FlightTracker tracker, ActiveFlight flight, string reason, DateTime nowUtc)
    {
        // Abandons only once. A second Discard keeps the first time and reason rather than
        // overwriting them.
        if (tracker.Abandoned is null) tracker.Abandon(nowUtc, reason);

        // The flight carries the reason it was let go, and the person's words are only in the
        // tracker; copy them across so the server does not say a generic thing a person did not say.
        var s = tracker.Abandoned is { } a ? flight with { Stopped = new FlightStop(a.At, a.Reason) } : flight;

        // A missing block-out time wins over completeness. Otherwise a complete tracker reads as
        // landed where it was, and anything else as never departed.
        return (s, NeverLeftTheStand(tracker)
            ? NeverLeft
            : tracker.IsComplete ? LandedWhereItWas : NeverDeparted);
    }

    public static bool NeverLeftTheStand(FlightTracker tracker) => tracker.Result.BlockOutUtc is null;

    public static async Task<FlightSessionResponse> SendAsync(
        FlightSessionClient session, FlightTracker tracker, CancellationToken ct) =>
        NeverLeftTheStand(tracker)
            ? await session.DiscardAsync(ct)
            : await session.FinishAsync(tracker, ct);
}
