/*
 * Holds four constant sets for the sim and tracker side of the web: the sim hub's route with its
 * method and event names, grouped by who calls whom; the order verbs sent to shells; the
 * start-purpose values; and the tracker hub's route and names. Hub and event names come from
 * nameof, so each wire name is exactly the PascalCase field name, and renaming a field renames
 * what is sent. The verbs and purposes are lowercase literals whose text is independent of the
 * field names. Nothing here holds state or logic; the only ordering rules are those in the member
 * notes.
 */
namespace BelveRo.Contracts;

/// <summary>
/// The web's sim SignalR hub — the
/// wire's SimHub at /hub/sim, same method names and
/// payload shapes (one client codepath serves every sim), the
/// directions flipped the wire's way: the web CALLS the shell's orders (the
/// shell serves the methods, the web's SimHubClient
/// presents them; a server-to-server SimHubClient on the web instead would need
/// the app's own URL and would have minted a second connection per shell).
///
/// <br/><br/>Electron's tabletless-brief lift: the server → client
/// <see cref="SimBrief"/> signal, and the web-side <see cref="FlightPress"/>
/// order (the web's answer when its own service completes), extend THIS same
/// hub — the wire's carriers are byte-identical on their path fragments and
/// vocabulary, so one client codepath serves both.
/// Target-aware: a plan request is addressed
/// to the group of the sim the pilot is looking at, never "any/some" — the
/// asking sim's group is the one it is joined to; an MSFS shell answers
/// through the same hub (envelope <c>sim: "msfs"</c>). The RequestId bridges
/// request and answer — the server holds a CompletionSource the hub handler
/// satisfies when FlightPress arrives; the browser's fetch stays the pilot's
/// request while its state is "sent", never a NEED_SHELL round trip.
/// </summary>
public static class SimHubContract
{
    /// <summary>
    /// Plural "/hubs/" route, like the company, market and tracker hubs here. This differs from the
    /// "/hub/sim" path the class note gives for the wire's hub, so the two routes are not
    /// interchangeable strings.
    /// </summary>
    public const string Path = "/hubs/sim";

    // ---- shell/MSFS → web (methods on this hub) ----

    /// <summary>The shell's connect registration (envelope Sim): joins the shell to its sim's OWN group (target-aware). Re-register after a web restart (the hub's JOIN-2 trap).</summary>
    public const string Register = nameof(Register);

    /// <summary>A shell's optional connectivity heartbeat (envelope Sim) — carries no data; freshness drives a dual-client company's Flying gate.</summary>
    public const string Presence = nameof(Presence);

    // ---- server → targeted shells (members of the shell's group) ----

    /// <summary>directive_in: a guided session (body: LaneDto).</summary>
    public const string TabletIn = nameof(TabletIn);

    /// <summary>directive_done.</summary>
    public const string OrderDone = nameof(OrderDone);

    // ---- server → the browser (its own per-sim group member, "browser:{sim}") ----

    /// <summary>'a sim's status moved': carries nothing; the browser refetches SimStatus (a notification, not data).</summary>
    public const string Press = nameof(Press);

    /// <summary>Electron: a shell wants a SimBrief body — directive_in simbrief (body empty, RequestId set), addressed to the deep-linked sim's group (target-aware).</summary>
    public const string SimBrief = nameof(SimBrief);

    // ---- browser → server (an order, the answer to SimBrief — OUTSIDE directive_done's set: no LaneCookie to settle) ----

    /// <summary>The browser's answer (sim, ETag, RequestId, Kind, Message and, when a toolkit lane prepared, the Lane and its cookie).</summary>
    public const string FlightPress = nameof(FlightPress);

    /// <summary>tablet_out: a document reached the cockpit display.</summary>
    public const string TabletOut = nameof(TabletOut);

    /// <summary>directive_out.</summary>
    public const string Order = nameof(Order);

    // ---- event keys ----

    /// <summary>A sim group member's status moved: the browser refetches SimStatus.</summary>
    public const string Holding = nameof(Holding);

    /// <summary>A sim group member's tablet state moved: refetch GetTablet on a FROM mismatch.</summary>
    public const string Cabin = nameof(Cabin);
}

/// <summary>The directive verb the server sends still as a literal String value — migrator decision would have minted a TabletVerb enum value and the shell is a dumb relay; the shell's wire parses it references these the way Electron's directive_in relay does.</summary>
public static class SimOrderKinds
{
    /// <summary>
    /// Verb values are lowercase literals, while the field names are PascalCase. The value, not the
    /// name, is what a shell receives, so renaming Start is harmless but editing "start" changes
    /// the verb.
    /// </summary>
    public const string Start = "start";
    /// <summary>
    /// Has no note here. Its text "finish" is the whole contract, one of the five verbs this class
    /// defines alongside start, abandon, restore and sign.
    /// </summary>
    public const string Finish = "finish";

    /// <summary>WEB-ONLY on the wire's counterpart SimHub — on web too, like every abandon.</summary>
    public const string Abandon = "abandon";

    /// <summary>WEB-ONLY on the wire; Electron's abandon surface (the Easter egg the armed template still seeds).</summary>
    public const string Restore = "restore";
    /// <summary>
    /// Closes the verb set and carries no note. Any new verb needs its own literal in this class,
    /// since nothing generates these values from names.
    /// </summary>
    public const string Sign = "sign";
}
/// <summary>
/// Engine.StartSession's Purpose vocabulary on the wire (values are the wire's
/// exact text) — the starter taxonomy's values on web too:
/// <see cref="Leg"/> and <see cref="Checkride"/> first-class, <see cref="Free"/>
/// the extinction hold. A dedicated constants class (the wire puts them here
/// too) so the equality comparisons ride the shared path's references.
/// </summary>
public static class SimStartPurposes
{
    /// <summary>
    /// Compared as exact text: C# string equality is case-sensitive, so "Leg" does not equal "leg".
    /// Callers should compare against these constants rather than a retyped or recased value.
    /// </summary>
    public const string Leg = "leg";
    /// <summary>
    /// Written as one word with no separator, so a hyphenated or spaced spelling will not equal
    /// this value.
    /// </summary>
    public const string Checkride = "checkride";
    /// <summary>
    /// Completes the three purposes defined here. Any value other than "leg", "checkride" or "free"
    /// matches none of these constants.
    /// </summary>
    public const string Free = "free";
}
/// <summary>
/// The web's own copy of the wire's tracker SignalR hub (same names
/// and payload shapes as Wire/Contracts/Hubs/TrackerHub.cs — the pilot's Heart
/// and Soul clients point here): client → server methods Report,
/// Samples and WatchLive/UnwatchLive; server → client event LiveFlights.
/// The web's Heartbeat
/// hosts the same hub for any still-directed client — transitional, with the
/// web's feeds independent of the wire's feed table (which keeps writing so a
/// directed pilot's live report still shows where the west's tabs look — the
/// write-back is the viewer hop's WebReadbackService, so the two feeds agree by
/// progress, seq and position — the smokes' agreement check).
/// </summary>
public static class TrackerHubContract
{
    /// <summary>
    /// Tracker route under "/hubs/", like the other web hubs. Its method and event names below are
    /// nameof strings, so clients must use the exact PascalCase names Report, Samples, WatchLive,
    /// UnwatchLive and LiveFlights.
    /// </summary>
    public const string Path = "/hubs/tracker";

    /// <summary>Client → server; parameter: the envelope (company, report).</summary>
    public const string Report = nameof(Report);

    /// <summary>
    /// Client → server — one coalesced batch of detail samples since the last
    /// accepted report (late rows arrive here too); the
    /// host writes them to the flight's row.
    /// </summary>
    public const string Samples = nameof(Samples);

    /// <summary>Client → server — this connection follows one flight's live report (no envelope; server-side authorization is this company's ops key).</summary>
    public const string WatchLive = nameof(WatchLive);

    /// <summary>Client → server.</summary>
    public const string UnwatchLive = nameof(UnwatchLive);

    /// <summary>Server → client — LiveFlightHost fans the parsed report out.</summary>
    public const string LiveFlights = nameof(LiveFlights);
}
