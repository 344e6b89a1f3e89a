/*
 * Holds one chip ready for binding. Plain and IsLink both follow from whether Goes is set, and
 * Spoken joins the word and the text.
 */
using BelveRo.App.Controls;
using BelveRo.Core.Airports;

namespace BelveRo.App.Pages;

/// <summary>One chip as the page shows it: word, icon, tone and where a click goes.</summary>
public sealed record DrawChipView(
    string Kind,
    string Word,
    string Icon,
    string Tone,
    string Text,
    string Detail,
    string? Goes,
    string? Interest = null,
    string Note = "")
{
    public bool Plain => Goes is null;

    public bool IsLink => Goes is not null;

    public string Spoken => Word + ": " + Text;

    public bool HasDetail => Detail.Length > 0;

    /// <summary>
    /// A muted chip puts the DrawKinds.Feeds word for its kind and interest in place of the tone
    /// word, then adds the season note, the link target's own tip when AppLinks resolves one, and
    /// any note.
    /// </summary>
    public string Tip =>
        (Tone == "Muted" ? DrawKinds.Feeds(Kind, Interest) : Tone) + " trips"
        + (Tone == "Muted" ? ", out of season now" : "")
        + (Goes is null ? "" : AppLinks.Current?.TargetOf(Goes) is { } target ? " · " + target.Tip : "")
        + (Note.Length > 0 ? ". " + Note : "");
}
