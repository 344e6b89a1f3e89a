/*
 * Turns the planner's description of a queued charter into the line its tile shows, and flags
 * whether that description opens with one of the known warning phrases. Only the text before the
 * first colon is kept.
 */
namespace BelveRo.App.Pages;

/// <summary>
/// The line a queued charter's tile shows, made from the planner's description of the queued flight, and whether that
/// description carries a warning.
/// </summary>
internal static class QueuedLines
{
    /// <summary>Openings of the planner's descriptions that mark a warning.</summary>
    private static readonly string[] Warnings =
        ["Won't make it", "Clash", "The crew couldn't take it", "AI crews are off"];

    /// <summary>The plain line for a queued flight.</summary>
    /// <param name="queueLine">The planner's description of the queued flight (null when it has none).</param>
    /// <returns>The line a captain reads, and whether the planner wrote a warning in it.</returns>
    public static (string Line, bool Warns) Of(string? queueLine)
    {
        // With no description, a fixed line is shown and no warning is raised.
        if (queueLine is null)
            return ("Its crew takes it once free. See the Charter board, Booked.", false);

        // Only the part before the colon is shown.
        var head = queueLine.Split(':', 2)[0].Trim();
        // For example, "Clash: overlapping booking" gives "Clash. See the Charter board, Booked."
        // with Warns true. The match is an ordinal prefix match, so it is case-sensitive.
        return (
            head + ". See the Charter board, Booked.",
            Warnings.Any(w => head.StartsWith(w, StringComparison.Ordinal)));
    }
}
