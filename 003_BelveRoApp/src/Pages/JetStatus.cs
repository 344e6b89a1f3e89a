/*
 * Turns the active trip and the flight page's tracking state into one JetActivity: a headline, a
 * detail sentence, the page type to open and, optionally, a child view of that page. Activity
 * works down a fixed ladder: live tracking, an interrupted flight file, no trip, a diversion, no
 * next leg, a planned leg, and finally whether the dispatched leg has start blockers. The first
 * match wins. AircraftActivityAsync differs from ActivityAsync only in checking first for a
 * freelance active trip, which it reports as Available even while tracking. Both await the trip
 * service, but they read the flight view model synchronously.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// <para>What the jet is doing, in one sentence, for every page at once: in flight,
/// on a trip, or sitting with nothing to do.  Kept out of the main window because
/// every page wants to show exactly one thing beneath its ribbon, and that one
/// thing is never the same twice.</para>
/// </summary>
public sealed class JetStatus(ITripService trips, FlightPageViewModel flight)
{
    /// <summary>
    /// The state of the jet as a whole, not borrowing its best trip: the charter the operator grounded
    /// waiting out a freelance flight is still parked and still available, and the window titled "the
    /// jet" has no business switching it off.
    /// </summary>
    public async Task<JetActivity> AircraftActivityAsync()
    {
        var trip = await trips.GetActiveTripAsync();
        // The property pattern also rules out null, so only a freelance trip takes this branch.
        if (trip is { IsFreelance: true })
        {
            var t = trip;
            return new JetActivity(
                Headline: "Available",
                Detail: $"Waiting while you fly a freelance job in {t.OperatorName}'s {t.OperatorAircraftRegistration}.",
                Page: typeof(TripPageViewModel), PageLabel: "Open Trip");
        }

        // A null or non-freelance trip falls through to the same ladder that ActivityAsync uses.
        return Activity(trip);
    }

    public async Task<JetActivity> ActivityAsync() => Activity(await trips.GetActiveTripAsync());

    JetActivity Activity(Trip? trip)
    {
        // Tracking is tested first, so a running flight outranks every trip state below, including
        // a saved flight file.
        if (flight.IsTracking)
        {
            return new JetActivity(
                Headline: "In flight",
                Detail: "Tracking: " + flight.PhaseText + ".",
                Page: typeof(TripPageViewModel), PageLabel: "Open the flight", View: "Flight");
        }

        // A saved flight with no tracker means the app died mid-leg.  That is not "available": the shell is standing in the
        // aircraft, but nobody is flying it anywhere.  It is also not a new idea; the recorder's data is still on disk and this says so.
        if (ActiveFlightFile.Load() is not null)
        {
            return new JetActivity(
                "Flight interrupted",
                "Resume it to restore the aircraft and continue, or discard it.",
                typeof(TripPageViewModel), "Open the flight", View: "Flight");
        }

        // This branch is reached only when nothing is being tracked and no saved flight file
        // exists.
        if (trip is null)
        {
            return new JetActivity(
                Headline: "Available",
                Detail: "No trip accepted. Pick a charter or a freelance job on the Charter board.",
                Page: typeof(CharterBoardPageViewModel), PageLabel: "Open Charter board");
        }

        // The client's name comes from the linked client record when there is one, falling back to
        // the stored ClientName. Freelance trips add the operator and its aircraft registration in
        // brackets.
        var route = Itinerary.Route(trip, " → ") + " for " + (trip.Client?.Name ?? trip.ClientName)
            + (trip.IsFreelance ? $" (freelance for {trip.OperatorName}, {trip.OperatorAircraftRegistration})" : "");

        // A diversion outranks leg progress, so a diverted trip always asks for a decision
        // whatever state its legs are in.
        if (trip.DivertedAtIcao is not null)
        {
            return new JetActivity(
                Headline: "Decision needed",
                Detail: route + ": you landed at " + trip.DivertedAtIcao + ". Choose what happens next.",
                Page: typeof(TripPageViewModel), PageLabel: "Open Trip");
        }

        var leg = TripRules.NextLeg(trip);
        // When TripRules reports no next leg, the trip is still shown as active, with only its
        // route.
        if (leg is null)
        {
            return new JetActivity("On a trip", route, typeof(TripPageViewModel), "Open Trip");
        }

        // For example, an empty second leg reads "leg 2, EGLL → LFPB (repositioning)"; occupied
        // legs get no suffix.
        var legText = $"leg {leg.Sequence}, {leg.FromIcao} → {leg.ToIcao}"
            + (leg.IsOccupied ? "" : " (repositioning)");

        // A Planned leg sends the operator to SimBrief. Every other status is treated below as
        // already dispatched.
        if (leg.Status == LegStatus.Pending)
        {
            return new JetActivity(
                Headline: "Trip accepted",
                Detail: route + ". Next: plan " + legText + " in SimBrief and fetch the OFP.",
                Page: typeof(TripPageViewModel), PageLabel: "Open Trip");
        }

        // Blockers are judged against AppClock's current time. Each one is a sentence, and they
        // are joined with spaces into the detail.
        var blockers = TripRules.StartBlockers(trip, leg, AppClock.UtcNow);
        if (blockers.Count == 0)
        {
            // View "Flight" opens the flight child of the Trip page directly, not the trip
            // summary.
            return new JetActivity(
                Headline: "Ready to fly",
                Detail: $"{route}, {legText} is dispatched. Start tracking at {leg.FromIcao}.",
                Page: typeof(TripPageViewModel), PageLabel: "Fly it", View: "Flight");
        }

        return new JetActivity(
            Headline: "Dispatched, waiting",
            Detail: $"{route}, {legText}. {string.Join(" ", blockers)}",
            Page: typeof(TripPageViewModel), PageLabel: "Open Trip");
    }
}

/// <summary>
/// The one thing the operator should be doing, and where to go to do it.
/// <paramref name="Page"/> is a view-model type rather than a path so the
/// phrasing cannot drift from the ribbon; <paramref name="View"/> asks for a
/// child of that page (the flight, not the trip).
/// </summary>
public sealed record JetActivity(string Headline, string Detail, Type Page, string PageLabel, string? View = null);
