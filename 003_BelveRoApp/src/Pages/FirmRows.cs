/*
 * Four immutable records carry a firm's display data to the page: the firm's headline, one row for
 * each figure at the firm, headed groups of cards, and gestures you can send. Each record is built
 * from finished text and values. Its read-only properties only derive flags or fallback text from
 * those values, so nothing is stored twice and no call order matters. An empty string stands for
 * absence: an empty Risk or Heading turns its flag off. A null Blocked marks a gesture as
 * sendable, and its Note is then composed from NoteEffect, Gift and GiftEffect.
 */
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// A firm's headline — its coat of arms, name, the money and menace of it, the standing that opens and closes rooms,
/// and where it's headed.
/// </summary>
public sealed record FirmRow(Guid Id, string Name, string What, string People, string Standing,
    double StandingValue, string StandingTone, string NextMark, IReadOnlyList<Chip> Tags, string Risk,
    FirmMark? Mark = null)
{
    /// <summary>
    /// A firm has a risk to show only when Risk holds at least one character, so an empty string
    /// gives false and any text, even a single space, gives true.
    /// </summary>
    public bool HasRisk => Risk.Length > 0;

    /// <summary>Whether this firm is the one picked in the table; a fresh row never is.</summary>
    public bool IsSelected => false;
}

/// <summary>
/// A row for one figure at a firm — who it is, what they serve there, what they'll do for you, with their named card behind a curtain, and
/// their loyalty.
/// </summary>
// Cards that help you find and keep this firm's own people: a figure's name, role, what their ear is worth, their named card behind a
// curtain — and, once you've met them, how you stand with them.
public sealed record FirmPersonRow(Guid Id, string Name, string Role, string Figures, string Note, string Tone,
    BusinessCard? Card = null, double LoyaltyValue = 0, bool Met = true)
{
    /// <summary>
    /// HasCard looks only at Card, not at Met. A met figure without a card therefore has HasCard
    /// false and HasLoyalty true, and its Slot reads "No card". Met defaults to true, so a row
    /// built without naming it shows loyalty, and Slot reads "Not met" only when Met is passed as
    /// false.
    /// </summary>
    public bool HasCard => Card is not null;

    /// <summary>Whether you have met this figure, and so have a standing with them to show.</summary>
    public bool HasLoyalty => Met;

    /// <summary>What the card's place says when there is no card to show — a figure not yet met, or one met without a card.</summary>
    public string Slot => Met ? "No card" : "Not met";
}

/// <summary>A named group of cards with a heading the juncture can print once before them — "Board", "Executives".</summary>
// A named group of cards the juncture mounts under a heading it can print once — "Board", "Executives".
public sealed record CardGroup(string Heading, IReadOnlyList<BusinessCard> Cards)
{
    /// <summary>Whether the group was given a heading — a nameless group has none to print.</summary>
    public bool HasHeading => Heading.Length > 0;
}

/// <summary>
/// A gesture: a line of your loyalty with a figure — your <em>standing</em> with them, what it would cost to raise it,
/// how doing so moves it — and what the figure is in turn shown: to the room (the formalities) or with one case left in
/// (their loyalty). Acting follows.
/// </summary>
// One gesture: a line of your loyalty with a figure — how you stand with them, what a gift costs and how doing so moves that, and what the figure
// shows you in return — to the room (the formalities) or with one case left in (their loyalty). A failed send says why.
public sealed record GestureRow(string Key, string What, string When, string Gift, string NoteEffect, string GiftEffect,
    string? Blocked)
{
    /// <summary>Whether you can send this one. A gesture you can't carries the reason <see cref="Blocked"/>; one you can does not.</summary>
    public bool CanSend => Blocked is null;

    /// <summary>This gesture's line of what a send would bring — concrete when you can send it, else the reason it's blocked.</summary>
    public string Note => Blocked ?? $"A note: {NoteEffect} · a gift ({Gift}): {GiftEffect}";
}
