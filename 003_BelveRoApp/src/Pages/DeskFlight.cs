/*
 * A WPF-bindable record holding what a flight card shows; besides the constructor values it
 * computes labels and bar widths. Each town label uses the init-only city when non-empty, else
 * shortens the airport name through ShellViewModel.Short, else shortens the ICAO code. RouteTowns
 * and RouteCodes pair the two ends in departure-then-arrival order. ReadyCount counts only checks
 * whose Tone is exactly "Good", so three checks with one "Good" read "1 of 3 ready". FlownWidth
 * and RestWidth clamp Progress to 0..1 and split it into two star columns: 0.25 gives 0.25* and
 * 0.75*, and 1.4 gives 1* and 0*. Being a record, a card can be rebuilt with a with-expression
 * that changes only the values a surface needs, including FromCity and ToCity, which no positional
 * argument sets.
 */
using System.Windows;
using System.Windows.Controls;
using BelveRo.App.Shell;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// One flight as the desk holds it: the two chips, where it leaves and for what, the check
/// rows, and the two buttons. A record so the card can be rebuilt freely.
/// </summary>
/// <param name="CanHandOver">A booking needing a plane - hand it over.</param>
/// <param name="AircraftType">
/// The type the hangar names - the third fact on a confirm, none other (C-5 v1 6.2).
/// Empty for a resolved leg, whose registration is named on the chip.
/// </param>
public sealed record DeskFlight(
    Chip KindChip,
    Chip LegChip,
    string LeaveBy,
    string TimeLeft,
    string TimeTone,
    string FromIcao,
    string FromName,
    Chip FromCategory,
    string ToIcao,
    string ToName,
    Chip ToCategory,
    string Span,
    string ForLine,
    string Value,
    IReadOnlyList<DeskCheck> Checks,
    IReadOnlyList<string> Stops,
    string Note,
    string LeadAction,
    string LeadView,
    bool CanHandOver,
    Guid TripId,
    bool IsBooking,
    string AircraftType = "",
    // The card's own phrase and its MANIFEST block (9 2.2), for the surfaces that cross-fade
    // flight cards: desk, airport, dashboard, and the chips and tag on the map panel. The
    // manifest empty is the desk's arrangement - its seats read from the row itself - and the
    // town is the ferry marker when the plane is not at the origin (9 2.6).
    string Title = "Next flight",
    string TimeLabel = "Leave by",
    double Progress = 0,
    string Manifest = "",
    string StopsHead = "Stops the dispatch",
    // The third face's manifest, once the HELD reason is closed - the same rows, two faces
    // carrying the difference (9 3.8). Empty is the arrangement the desk, the call sheet and
    // the tag keep: none.
    IReadOnlyList<Chip>? NotAboard = null)
{
    /// <summary>
    /// Manifest defaults to empty, so a card built without one reports false and keeps the desk's
    /// arrangement, where seats are read from the row itself; any non-empty text, even a single
    /// character, turns the block on.
    /// </summary>
    public bool HasManifest => Manifest.Length > 0;
    /// <summary>
    /// An empty Stops list reports false, so nothing sits under StopsHead; a single stop is enough
    /// to report true.
    /// </summary>
    public bool HasStops => Stops.Count > 0;

    /// <summary>Where the leg departs - the airport's own town, set when the facts are
    /// assembled (7 4).</summary>
    public string FromShort => FromCity.Length > 0 ? FromCity : ShellViewModel.Short(FromName.Length > 0 ? FromName : FromIcao);

    /// <summary>Where the leg arrives - the airport's own town, set when the facts are
    /// assembled (7 4).</summary>
    public string ToShort => ToCity.Length > 0 ? ToCity : ShellViewModel.Short(ToName.Length > 0 ? ToName : ToIcao);

    /// <summary>The hub kicker's route in towns ("Tennant -> Thornbury"); the pill twin keeps
    /// the codes. Empty towns fall back to the airport's name, or its code.</summary>
    public IReadOnlyList<string> RouteTowns => [FromShort, ToShort];

    /// <summary>The readiness line a confirm plate leads with - "1 of 3 ready".</summary>
    public string ReadyCount => $"{Checks.Count(c => c.Tone == "Good")} of {Checks.Count} ready";

    /// <summary>The fill for the part flown.</summary>
    public GridLength FlownWidth => new(Math.Clamp(Progress, 0, 1), GridUnitType.Star);

    /// <summary>The rest, drawn rail.</summary>
    public GridLength RestWidth => new(1 - Math.Clamp(Progress, 0, 1), GridUnitType.Star);

    /// <summary>The hub kicker's route in codes ("KWTR -> KTHB").</summary>
    public IReadOnlyList<string> RouteCodes => [FromIcao, ToIcao];

    /// <summary>The town the leg departs from; empty when none is known.</summary>
    public string FromCity { get; init; } = "";

    /// <summary>The town the leg arrives at; empty when none is known.</summary>
    public string ToCity { get; init; } = "";
}
