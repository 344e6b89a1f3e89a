/*
 * Turns trip results into debrief rows: figures carry their own label, value and flags, while a
 * scored request becomes a RequestMark through Of, which takes its wording from CabinRequests.Text
 * and its chip from ChipOf.
 */
using BelveRo.Core.Cabin;

namespace BelveRo.Data.Views;

/// <summary>One figure on the debrief, with a note beneath when there's something worth reading there.</summary>
public sealed record DebriefFigure(string Label, string Value, string Note = "", bool IsGood = false, bool IsBad = false);

/// <summary>One request, in the words the player asked it in, with how it came out.</summary>
public sealed record RequestMark(string Request, string Why, Chip Mark)
{
    /// <summary>A scored request, shaped for one row of one band.</summary>
    public static RequestMark Of(ScoredRequest r) => new(CabinRequests.Text(r.Request), r.Why, ChipOf(r.Result));

    /// <summary>
    /// Any result other than Met, Partial or Missed falls to the discard arm and shows as Excused,
    /// the only chip with no icon and with an explanatory fourth argument.
    /// </summary>
    public static Chip ChipOf(RequestResult result) => result switch
    {
        RequestResult.Met      => new Chip("Met",               "Good",  "IconCheck"),
        RequestResult.Part  => new Chip("Part",              "Warn",  "IconAlertCircleOutline"),
        RequestResult.Missed   => new Chip("Missed",            "Bad",   "IconClose"),
        _                      => new Chip("Excused",           "Muted", "", "It couldn't be had on this trip, so it counts neither way"),
    };
}
