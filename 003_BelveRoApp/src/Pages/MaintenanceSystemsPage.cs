using System;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One selectable aircraft inspection as the maintenance sheet lays it out.</summary>
/// <param name="AircraftId">The aircraft the action applies to.</param>
/// <param name="Key">The inspection key — <c>100H</c>, <c>ANNUAL</c>.</param>
/// <param name="SquawkId">The squawk to clear, if any.</param>
/// <param name="Title">The action title, like "Clear 100-hour inspection".</param>
/// <param name="Price">The price label, blank until a shop resolves it.</param>
/// <param name="Detail">The plain-language line: what this does, who does it.</param>
/// <param name="CanBook">Whether the selected shop can book it today.</param>
/// <param name="Blocker">Why it can't, or blank when it can.</param>
/// <param name="Early">Why it can't be done yet, or blank when it's due or overdue.</param>
public sealed record MaintenanceJobRow(
    Guid AircraftId,
    string Key,
    Guid? SquawkId,
    string Title,
    string Price,
    string Detail,
    bool CanBook,
    string Blocker,
    string Early = "")
{
    /// <summary>
    /// The blocking reason as a red chip, or <c>null</c> while it's allowed. Cash keeps its
    /// own word.
    /// </summary>
    public Chip BlockerChip => Blocker.Length == 0
        ? null
        : new Chip(Blocker.Contains("cash", StringComparison.OrdinalIgnoreCase) ? "Short of cash" : "Can't book now",
            "Bad", "", Blocker);

    /// <summary>
    /// The early reason as an amber chip — "Early", or "Not due · 198 h" when the reason
    /// carries its own clock — or <c>null</c> once it's due.
    /// </summary>
    public Chip EarlyChip => Early.Length == 0
        ? null
        : new Chip(Early.StartsWith("Not due for ", StringComparison.Ordinal)
                && Early.IndexOf(" h", 12, StringComparison.Ordinal) is var clock and > 12
                ? $"Not due · {Early.Substring(12, clock + 2 - 12)}"
                : "Early", "Warn", "", Early);
}

/// <summary>One logged inspection's dial, plain counted-down wording.</summary>
public sealed record InspectionRow(string Name, string Left, string Note, double Percent, string Tone,
    double DueIn = double.MaxValue);

/// <summary>One squawk line: an open logged issue, or the note for a tracked dial.</summary>
public sealed record SquawkRow(Chip State, string Title, string Note, string Detail = "");
