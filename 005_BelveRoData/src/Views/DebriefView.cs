/*
 * Records for the end-of-day debrief rows; most carry preformatted strings, while check rows
 * derive their tone and icon from whether the check was met.
 */
namespace BelveRo.Data.Views;

/// <summary>A debrief figure row.</summary>
public sealed record DebriefMoneyRow(string Label, string Detail, string Amount, string Tone, bool IsTotal = false);

/// <summary>One check on the debrief, pass or fail.</summary>
public sealed record DebriefCheckRow(string Name, string Detail, string Effect, bool Met)
{
    /// <summary>
    /// Met maps to Good and IconCheck, unmet to Bad and IconClose, using the same tone names as the
    /// comfort chips.
    /// </summary>
    public string Tone => Met ? "Good" : "Bad";

    public string Icon => Met ? "IconCheck" : "IconClose";
}

/// <summary>One gauge on the debrief, with where it has been all day.</summary>
public sealed record DebriefComfortRow(string Name, string Reached, string Limit, Chip Past);

/// <summary>A standing line on the debrief, by how wide it moved.</summary>
public sealed record DebriefStandingRow(string Who, string Note, Chip Change, string Now, double Percent, string Tone);

public sealed record WhileRow(string Text, string Tone);
