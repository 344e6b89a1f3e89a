/*
 * Defines two immutable records that carry what the electronic flight bag reads. EfbCardExtras is
 * a positional record: its four constructor arguments become its only, read-only data.
 * EfbFlightState takes just the State string by position, and every other member is an init-only
 * property, so callers build it with an object initializer or copy it with `with`. Members a
 * caller leaves out keep their defaults: null for the optional sub-objects, Pending for Outcome,
 * zero for Segment and empty lists for the collections. Record equality compares each list member
 * by reference, not by its contents.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <param name="Forecast">The EFB-shaped values (see <see cref="EfbForecast"/>) — null when the prior
/// flight's lag_fireteam rows are absent or older than 15 min, or the target city's `airports` row has no
/// elevation yet (first run before MunicipalityBriefing's throttled backfill catches up).</param>
/// <param name="AtRows">This flight's lineup row indices (EfbLag.IndexOf), for the Russell
/// company-page badge derivation at ReadLagCrew time; empty when the persona has no loaded flight.</param>
/// <param name="Runways">Wind/crosswind/runway-length facts at the source municipality's
/// selected airport for each requested runway's azimuth (the extension's airport:Heading.deg at
/// cold-and-dark); empty when Pam's open shift isn't a Lannetro Airways charter flight (normal-operations
/// Pam's shifts are grocery runs, not airport trips) or the airport has no runways carried.</param>
/// <param name="RunwaysNote">The source municipality's airport_note, surfaced alongside
/// <paramref name="Runways"/> — conditions on the only runway documented (Rhea County's shortfield
/// timber-through-the-climb note).</param>
public sealed record EfbCardExtras(EfbForecast? Forecast, IReadOnlyCollection<int> AtRows, IReadOnlyList<EfbRunwayWind> Runways, string RunwaysNote)
{
    /// <summary>
    /// Shared instance for "no extras", created once when the type is first used, so callers get
    /// the same object every time without allocating. Forecast is null. AtRows and Runways are
    /// empty collections rather than null, so callers can count or loop over them without a null
    /// check. RunwaysNote is an empty string rather than null, which matches the parameter's
    /// non-nullable string type. Since records are immutable, no caller can alter this shared
    /// value. A `with` expression on it yields a new instance and leaves None as it was.
    /// </summary>
    public static EfbCardExtras None { get; } = new(null, [], [], "");
}

/// <summary>
/// The EFB's read of the app: its mode and cockpit sample, the sim connector's
/// flight phase, the presenter's rendered copy, and the current flight's
/// resolved operation times. Lives with the apps back-ends — the browser never
/// reads these tables.
/// </summary>
public sealed record EfbFlightState(string State)
{
    /// <summary>The window's sim flight phase — in-flight execution state,
    /// resolved from Core's catalog by WindowController; ID strings never
    /// cross a process boundary. Null off a sim session (the
    /// mock build, the level-A fallback).</summary>
    public FlightPhase? Phase { get; init; }

    /// <summary>False while the app is dim, hidden, or otherwise not for this
    /// phone glance (the presenter decides).</summary>
    public bool Suspended { get; init; }

    /// <summary>The recorder's terminal classification for the flight being
    /// shown — Landed on a clean hook-down stop, Abandoned on a void. Russell
    /// renders blocks-off times only for Landed; BALT's card likewise (reads
    /// bypass the gate). <see cref="FlightOutcome.InProgress"/> while airborne or
    /// when no flight's resolved.</summary>
    public FlightOutcome Outcome { get; init; } = FlightOutcome.InProgress;

    /// <summary>The abandonment reason when <see cref="Outcome"/> is
    /// Abandoned, plain-English ("Gear not down at the field"); null
    /// otherwise.</summary>
    public string? VoidReason { get; init; }

    /// <summary>The app's warning voice for the current screen, in render
    /// order — one attention rail (G1000's Warning / Caution / Advisory /
    /// Memo, as a single median-grey warning-ivory strip). Empty when the
    /// aircraft is within limits and no route is loaded. Russell has no
    /// footer or ack button: a raised item falls into the log (highlighted in
    /// the app) and the presenter advances the flight.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>The current flight's resolved block ON/OFF and air FROM/TO,
    /// for the cockpit summary and the cabin timing strip. Null when no sim
    /// session has seen an ON or OFF yet.</summary>
    public FlightTimes? Flown { get; init; }

    /// <summary>The cockpit sample behind everything above, so a cockpit
    /// surface paints from this same read. Null when the app hasn't sampled
    /// the sim yet (or told us there is none).</summary>
    public SimSample? Sample { get; init; }

    /// <summary>The presenter's band row, one pure copy read of
    /// FlightPresenter — never the signals.</summary>
    public EfbLeg? Leg { get; init; }

    /// <summary>Russell's comfort summary — same copy read as Leg; null when
    /// the app hasn't connected to the sim.</summary>
    public EfbComfort? Comfort { get; init; }

    /// <summary>Russell's Checkride copy — null when no discipline is up.</summary>
    public EfbCheckride? Checkride { get; init; }

    /// <summary>The cabin's checkride foil continuation cycle (one increment per
    /// tap) — the deck's own counter.</summary>
    public int Segment { get; init; }

    /// <summary>BALT's touchdown card — null until a
    /// grounded sample has been seen.</summary>
    public EfbLanding? Landing { get; init; }

    /// <summary>Russell's debrief closing frame — whole
    /// minutes, three "work for your fare" reversals; null when no grade.</summary>
    public EfbDebrief? Debrief { get; init; }

    /// <summary>Russell's next-action chips — copy of what FlightPresenter
    /// offers this moment (the .NET client renders exactly these; the browser
    /// port mirrors their action verbs).</summary>
    public IReadOnlyList<EfbAction> Actions { get; init; } = [];

    /// <summary>THIS session's diff-then-say reply to the
    /// last voice clip: the table's CORRECTS contrasts broadcast to every
    /// cabin screen — nothing keyed to the pane of glass that heard it, since
    /// the cabin may be said and done at home long after the clip played (the
    /// contrast stays on the guest's record). <see cref="EfbReply.NothingToFix"/>
    /// for "nothing need correcting — breath is already named"; null until any
    /// session of this service has clipped.</summary>
    public EfbReply? Reply { get; init; }

    /// <summary>The gate's cabin sheet — what the
    /// passenger entered at check-in and BALT's close cue. Mirror
    /// only for legacy services (the session's word stands). Null once the
    /// service's cabin has gone home (stepped off at the flight's end)
    /// — before any cabin's turned up.</summary>
    public EfbCabin? Cabin { get; init; }

    /// <summary>Russell's mid-flight notes — one per overdue
    /// band, copy of FlightPresenter.MidFlightNotes. Drives the cabin tab's
    /// labels and each note's var/act state; empty for a flight with nothing
    /// open.</summary>
    public IReadOnlyList<EfbMidFlight> MidFlight { get; init; } = [];
}
