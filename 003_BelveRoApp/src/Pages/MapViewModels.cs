/*
 * Immutable display rows that pages bind to directly: every value arrives as an already formatted
 * string, so nothing is converted here. Only two members compute anything, each a flag derived
 * from another field so a binding can show or hide an optional part of a row without a converter.
 * Defaulted parameters let callers omit tones, labels and ids, which fall back to "Muted", empty
 * text or null.
 */
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One row of the on-site inspection manifest. The reference design's `ManifestRow` adds a
/// here-and-now note column.</summary>
public sealed record ManifestRow(string Number, string Name, string Role, Chip State,
                                 string Note = "", string ToolTip = "")
{
    /// <summary>
    /// True for any non-empty Note, so an empty string hides the note; Note must not be null, since
    /// reading Length on null throws.
    /// </summary>
    public bool HasNote => Note.Length > 0;
}

/// <summary>One row of the Trip history table. `Tone` colors the outcome, `MoneyTone` colors the amount, and
/// `OutcomeShort` is the compact column label (e.g. "Shortfall", "Lead" where the long phrase would crowd the
/// route). `WaiveTripId` is set for a shortfall trip, where the retrospective waiver of the lost delivery-rank
/// points is offered.</summary>
public sealed record TripHistoryRow(string When, string Route, string Client, string Outcome, string Money,
                                    string Tone = "Muted", string MoneyTone = "Muted",
                                    string OutcomeShort = "",
                                    Guid? WaiveTripId = null)
{
    /// <summary>
    /// True only when WaiveTripId holds a value, so a row built without a trip id offers no waiver.
    /// </summary>
    public bool CanWaive => WaiveTripId is Guid;
}

/// <summary>One labelled fact in the plan-board tile — the design's `PlanRow`, with an optional material-wear
/// `Extra` (the road, plus the single strain the stop lands on).</summary>
public sealed record PlanRow(string Label, string Value, string Extra = "");

/// <summary>One node on the drive rib — the design's `TimeStop`, without the map-position fields this port drops.</summary>
public sealed record TimeStop(string Label, string Time, string Day, string Gap, bool IsKey, bool IsLast);

/// <summary>One row of the live-trip schedule table — the design's `ScheduleRow`. Stop number, route, departs, chosen
/// time, arrives by, and the status tone (Good / Amber / Muted / Red) that colors the chosen time; `DepartsAt` repeats
/// the date beside a time that isn't today's, so the small badge is a straight binding.</summary>
public sealed record ScheduleRow(string Stop, string Route, string Departs, string DepartsAt, string ArriveBy, string Tone);
