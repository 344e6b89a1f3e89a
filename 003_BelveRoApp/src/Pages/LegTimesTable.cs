/*
 * Converts itinerary leg rows into display cells for a times table, picking each leg's tag and
 * tone from its timing kind and wording its departure window against the current UTC time. Cells
 * maps every row through Cell, which uses Tag and When.
 */
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

/// <summary>
/// The leg-by-leg times table, as plain rows.
/// </summary>
public sealed record LegTimeCell(
    string Number, string Route, string Tag, string Tone, string Departs, string ArriveBy, string Block, string Then);

public static class LegTimesTable
{
    /// <summary>
    /// Returns an empty list unless there are at least two rows, so a single-leg itinerary yields
    /// no table.
    /// </summary>
    public static IReadOnlyList<LegTimeCell> Cells(
        IReadOnlyList<LegTimesRow> rows, DateTime nowUtc) =>
        rows is { Count: > 1 } two ? two.Select(r => Cell(r, nowUtc)).ToList() : [];

    public static LegTimeCell Cell(LegTimesRow r, DateTime nowUtc)
    {
        var (tag, tone) = Tag(r.Kind);
        // For "until" and "due" legs, the ready time appears only while it is still in the future.
        // Other kinds show a leaves-to-latest span when ready is at or after leaves, and a
        // ready-then-due pair otherwise.
        var departs = r.Kind switch
        {
            "until" when r.ReadyUtc > nowUtc => $"from {When(r.ReadyUtc)} until {When(r.LatestUtc)}",
            "until" => $"any time until {When(r.LatestUtc)}",
            "due" when r.ReadyUtc > nowUtc => $"from {When(r.ReadyUtc)}, by {When(r.LatestUtc)}",
            "due" => $"when ready, by {When(r.LatestUtc)}",
            _ when r.ReadyUtc >= r.LeavesUtc =>
                $"{When(r.LeavesUtc)} to {r.LatestUtc.ToString("HH:mm", Formats.Usd)}Z"
                + (r.FollowsFirst ? " (moves with the first leg)" : ""),
            _ => $"from {When(r.ReadyUtc)}, due {When(r.LeavesUtc)}"
                + (r.FollowsFirst ? " (moves with the first leg)" : ""),
        };
        // A null StopHours means no following stop and renders a dash.
        var then = r.StopHours is { } stop
            ? $"{Formats.TimeLeft(TimeSpan.FromHours(stop))} at {r.ToIcao}, {(r.AircraftWaits ? "aircraft waits" : "aircraft free")}"
            : "—";
        return new LegTimeCell(r.Number.ToString(Formats.Usd), $"{r.FromIcao} → {r.ToIcao}",
            tag, tone, departs, When(r.ArriveByUtc), $"{r.BlockHours:0.0} h", then);
    }

    /// <summary>The colour tag and tone for a leg's timing kind.</summary>
    public static (string tag, string tone) Tag(string kind) => kind switch
    {
        "until" => ("Any time", "Info"),
        "due" => ("Due", "Warn"),
        _ => ("Leaves", "Accent")
    };

    /// <summary>
    /// Appends Z without converting the time, so callers must pass UTC values.
    /// </summary>
    private static string When(DateTime t) => t.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";
}
