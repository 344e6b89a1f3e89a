using BelveRo.App.Controls.Charts;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// Where one Client stands on one thing about them — a Standing, a ledger,
/// or a reputation tally.
/// </summary>
public sealed record ReputationRow(
    string Name, string Value, double Score, string Note,
    Guid? ClientId = null, double? Tick = null, string TickLabel = "", string After = "")
{
    /// <summary>There is a Client to link to.</summary>
    public bool HasClientLink => ClientId is not null;

    /// <summary>There is an instant to open the record at.</summary>
    public bool HasTick => Tick is not null;
}

/// <summary>
/// One change in a Client's Reputation, as the record keeps it, with the
/// chips that explain why it happened.
/// </summary>
public sealed record ReputationChange(
    string When, Chip Group, string Delta, bool IsGain, string After,
    string Trip, string Client, IReadOnlyList<Chip> Why, string Reason);

/// <summary>One person's track for the Standing sparkline.</summary>
public sealed record StandingLine(
    string Name, string Now, IReadOnlyList<LinePoint> Points);
