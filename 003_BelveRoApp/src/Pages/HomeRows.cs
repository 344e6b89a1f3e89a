/*
 * The home desk's rows. A NextRow is one thing to do: its icon, words and countdown, the page (and
 * view) its button opens, and whether it is a warning; its WhenTone is set once the rows are
 * sorted. An ActivityRow is one line of the recent activity feed, with its amount, whether it is
 * new since the player last looked, and the day heading it starts, if any.
 */
namespace BelveRo.App.Pages;

/// <summary>One thing to do next, opening <see cref="Page"/> (on <see cref="View"/>) from its button.</summary>
public sealed record NextRow(
    string Icon,
    string Title,
    string Detail,
    string When,
    Type Page,
    string Button,
    bool IsWarning,
    string WhenTone = "Later",
    string? View = null);

/// <summary>One line of the recent activity, opening <see cref="Page"/> (on <see cref="View"/>).</summary>
public sealed record ActivityRow(
    string When,
    string Icon,
    string Text,
    string Amount,
    bool IsPositive,
    bool IsNew,
    Type Page,
    string Section,
    bool IsSynthetic,
    string? View = null)
{
    /// <summary>Whether the row starts a new day, so the feed shows its heading.</summary>
    public bool HasSection => Section.Length > 0;

    /// <summary>Whether the row carries an amount.</summary>
    public bool HasAmount => Amount.Length > 0;
}
