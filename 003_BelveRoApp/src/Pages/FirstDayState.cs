/*
 * Turns plain facts about a player's progress into ordered checklists for a first-day guide. Steps
 * reads FirstDayFacts and Milestones reads MilestoneFacts, and each builds tuples of title,
 * detail, done flag, button label, target page view-model type and optional view. Both pass their
 * tuples through Lit, which numbers them and lights the first unfinished one. Nothing is stored:
 * every call recomputes from the facts it is given, so the lists follow the game as it moves.
 * DaySquare and MixPart are small display records with no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BelveRo.App.Pages;

/// <summary>
/// A first-day step: numbered, ticked off when done, and lit while it is the one to do next: the day's
/// path for a player who has never flown a charter, so they learn the loop by using it.
/// </summary>
public sealed record FirstDayStep(
    int Number, string Title, string Detail, bool Done, bool IsNext, string Button, Type Page, string View = null)
{
    /// <summary>
    /// A finished step shows a tick instead of its number, and the number is formatted with the
    /// invariant culture so it never varies with the player's locale; step 3, not done, shows "3".
    /// </summary>
    public string Mark => Done ? "✓" : Number.ToString(CultureInfo.InvariantCulture);
}

/// <summary>What has happened so far, as the first day's facts.</summary>
public sealed record FirstDayFacts(bool SimBriefSet, bool TripUnderWay, bool Booked,
    bool LegDispatched, bool LegFlown, int Settled, bool ReportRead);

/// <summary>Where the company stands, as the goals' facts.</summary>
public sealed record MilestoneFacts(int Settled, bool LoyalClient, bool OwnsAircraft, bool CrewHired,
    int Aircraft, bool Contract, bool Fbo);

/// <summary>
/// How the first day reads: the steps along it in order, the next one highlighted, and the goals beyond.
/// Pure over what has happened, so the path moves with the game.
/// </summary>
public static class FirstDay
{
    /// <summary>Settled trips after which every first-day step counts as done.</summary>
    public const int DoneAfterTrips = 2;
    /// <summary>
    /// Sets the first milestone's target and also caps the count in its detail text, so a player
    /// with 14 settled trips reads "10 of 10" rather than "14 of 10".
    /// </summary>
    public const int TenTrips = 10;

    /// <summary>
    /// Each done flag is widened with later evidence, so a step counts as done once anything after
    /// it has happened, even if its own fact is false. For example, with SimBriefSet false but
    /// Settled at 1 and a trip booked, every step shows done. "Line up the next one" needs at least
    /// one settled trip and also a trip under way or booked.
    /// </summary>
    public static IReadOnlyList<FirstDayStep> Steps(FirstDayFacts f)
    {
        // With two or more settled trips, every step is forced done, so Lit finds nothing undone
        // and no step is lit.
        var done = f.Settled >= DoneAfterTrips;
        // A flown leg or any settled trip counts as flying. "Dispatch it" reuses this value, so it
        // still shows done after the flight even when LegDispatched is false.
        var flying = f.LegFlown || f.Settled > 0 || done;
        return Lit(
        [
            ("Link your SimBrief pilot", "Your SimBrief username or pilot ID, in Settings: each leg's flight plan comes from it.",
                f.SimBriefSet || done, "Settings", typeof(SettingsPageViewModel), null),
            ("Take a job", "Pick one on the Charter board your aircraft can fly from here. Or fly an operator's aircraft as freelance work.",
                f.TripUnderWay || f.Booked || f.Settled > 0 || done, "Charter board", typeof(CharterBoardPageViewModel), null),
            ("Dispatch it", "On the Trip page: fetch the SimBrief plan, check the fuel and the weather, and dispatch the leg.",
                f.LegDispatched || flying, "Dispatch", typeof(TripPageViewModel), "Dispatch"),
            ("Fly it", "Load the aircraft in the sim at the gate, and start tracking on the Trip page. Fly the leg at the sim's normal rate.",
                flying, "Trip", typeof(TripPageViewModel), "Flight"),
            ("Read its report", "Once the trip settles: what the client paid, what it cost, the landing and the comfort, on Home's Past flights.",
                f.ReportRead || done, "Past flights", typeof(HomePageViewModel), "Flights"),
            ("Line up the next one", "Take another job or book one ahead: a client happy with the first is likelier to call again.",
                f.Settled > 0 && (f.TripUnderWay || f.Booked) || done, "Charter board", typeof(CharterBoardPageViewModel), null),
        ]);
    }

    /// <summary>The beyond-the-day goals, with what each asks for: the first day's end points somewhere.</summary>
    public static IReadOnlyList<FirstDayStep> Milestones(MilestoneFacts f) => Lit(
    [
        ("Ten trips flown", $"{Math.Min(f.Settled, TenTrips)} of {TenTrips} settled: each one builds the client groups' trust and your logbook.",
            f.Settled >= TenTrips, "Charter board", typeof(CharterBoardPageViewModel), null),
        ("A loyal client", "Fly the same client well: once loyal they hand you their card and book some trips with you directly.",
            f.LoyalClient, "Clients", typeof(ClientsPageViewModel), null),
        ("An aircraft of your own", "Buy one outright, or buy out the lease-to-buy: its value is the company's and nobody's lease to pay.",
            f.OwnsAircraft, "Aircraft market", typeof(MarketPageViewModel), null),
        ("A crew hired", "A hired captain flies trips you hand over while you fly others, and a two-crew type needs a first officer.",
            f.CrewHired, "Crew", typeof(CrewPageViewModel), null),
        ("A second aircraft", "Two tails take two trips at once, and one covers when the other is in the shop.",
            f.Aircraft >= 2, "Aircraft market", typeof(MarketPageViewModel), null),
        ("A recurring contract", "A client's standing order, weeks of flights at a set price: a loyal client offers it to you first.",
            f.Contract, "Contracts", typeof(CharterBoardPageViewModel), "Contracts"),
        ("An FBO of your own", "Buy one or open a new one: its fuel, ramp and services earn every day.",
            f.Fbo, "Facilities", typeof(FacilitiesPageViewModel), null),
    ]);

    /// <summary>Numbers the items from one and lights the first that is not yet done.</summary>
    private static FirstDayStep[] Lit((string Title, string Detail, bool Done, string Button, Type Page, string View)[] items)
    {
        // FindIndex returns -1 when every item is done, and since no index equals -1, no step is
        // marked next. With done flags true, true, false, false, next is 2, so the third item is
        // lit.
        var next = Array.FindIndex(items, i => !i.Done);
        // The position in the array sets both the shown number (index plus one) and which
        // unfinished item is lit, so reordering the tuples changes both.
        return [.. items.Select((s, i) => new FirstDayStep(
            i + 1, s.Title, s.Detail, s.Done, i == next, s.Button, s.Page, s.View))];
    }
}

/// <summary>One day's square: the <see cref="Kind"/> the page styles it by, and its tip.</summary>
public sealed record DaySquare(string Kind, string Tip);

/// <summary>One segment of the service-mix bar.</summary>
public sealed record MixPart(string Tone, string Word);
