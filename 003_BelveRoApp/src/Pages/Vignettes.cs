/*
 * Defines immutable display records that screens bind to: business cards, order-book lines, tie
 * notes, client trip rows and rival offers. Only RivalOfferRow does work of its own: its From
 * factory reads a RivalOfferInfo once and turns it into ready-to-print strings, so the view shows
 * text and computes nothing. The other records carry values as given, with KnownLine adding two
 * flags the view can test instead of checking strings itself.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

using BelveRo.Core;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// One persistent upon yourself, as a business card. A run never throws one away, and the title
/// is the player's own read of what it did to them rather than the scoring's judgement of it.
/// A card that applies nothing the run feels is still a card: the play chip is then left out.
public sealed record BusinessCard(
    Guid Id,
    CardDesign Design,
    string Name,
    string Title,
    string Based,
    Chip GroupChip,
    Chip Standing,
    string Words,
    string Received,
    Chip? PlayChip = null);

/// One line out of the order book: what it is, what to hand over when it is asked for, and the room
/// it will make. The Goes rider is the answer to what refusing the line costs.
public sealed record KnownLine(
    string Label,
    string Text,
    bool Codes = false,
    string Swatch = "",
    bool Unknown = false,
    string How = "",
    /// What refusing it costs, where what the book says alone settles it. Null when the line has no
    /// cost beyond itself, so the card shows it only when it is true.
    string? Goes = null)
{
    /// <summary>
    /// True for any non-empty swatch; the default empty string means no swatch is shown.
    /// </summary>
    public bool HasSwatch => Swatch.Length > 0;
    /// <summary>
    /// Tests only for null, so an empty Goes string still counts as a rider.
    /// </summary>
    public bool HasGoes => Goes is not null;
}

/// The line another crew was given about you, and what answering it did to how they treat you.
public sealed record TieLine(string Text, string Note);

/// One line of a client's bookings: when, the route, the price and the chip beside it. The event
/// chip and the loyalty chip are optional and left null where there is nothing to show.
public sealed record ClientTripRow(string When, string Route, string Price, Chip Chip, Chip? EventChip = null, Chip? Loyalty = null)
{
    /// <summary>
    /// These explicit init properties stand in for the generated ones, each seeded from its
    /// positional parameter, so construction, with-expressions and deconstruction behave as for a
    /// plain positional record.
    /// </summary>
    public string When { get; init; } = When;
    public string Route { get; init; } = Route;
    public string Price { get; init; } = Price;
    public Chip Chip { get; init; } = Chip;
    public Chip? EventChip { get; init; } = EventChip;
    public Chip? Loyalty { get; init; } = Loyalty;
}

/// A standing answer another firm has laid out, in the same words the Rivals sweep says it. Both
/// halves sit here, as the sweep does, so the tent's own words print by the buttons that spend them.
public sealed class RivalOfferRow
{
    /// <summary>
    /// Every member is required, so any construction, From included, must set all six or it fails
    /// to compile.
    /// </summary>
    public required Guid Id { get; init; }
    /// The offer in one line: what moving your people would return, as the sweep words it.
    public required string Text { get; init; }
    /// The answer by line, if you do not act, the same clock the sweep shows.
    public required string Expires { get; init; }
    /// In your own numbers, the rebate it takes to match the offer.
    public required string MatchLabel { get; init; }
    /// In your own numbers, the rebate and the loyalty gained by sweetening the deal.
    public required string SweetenLabel { get; init; }
    /// In your own numbers, the loyalty lost by letting the client go, per person when a firm's
    /// people are involved.
    public required string LetGoLabel { get; init; }

    /// The single reading of an offer: for a firm it names the number of people with you and who
    /// booked them, for a single client the client and their company.
    public static RivalOfferRow From(RivalOfferInfo o)
    {
        // The firm wording is chosen whenever Firm is non-empty; otherwise the client wording is
        // used, adding the company in brackets only when it is non-empty. Numbers use invariant
        // culture with format 0.#, so 12.5 prints as 12.5 and 12.0 as 12. The Expires line is not
        // built with an explicit culture, so its day and month names follow the current culture. "
        // each" is appended to the let-go label only for a firm with more than one person: 3
        // people and 4 loyalty gives "Let go: -4 loyalty each".
        return new RivalOfferRow
        {
            Id = o.Id,
            Text = o.Firm is { Length: > 0 }
                ? string.Create(CultureInfo.InvariantCulture, $"{o.OperatorName} offers {o.Firm} {o.Percent:0.#}% off to move its people's flights ({o.People} with you, booked by {o.ClientName})")
                : string.Create(CultureInfo.InvariantCulture, $"{o.OperatorName} offers {o.ClientName}{(o.ClientCompany is { Length: > 0 } ? $" ({o.ClientCompany})" : "")} {o.Percent:0.#}% off to move their flights"),
            Expires = $"Answer by {o.ExpiresUtc:ddd d MMM HH:mm}Z",
            MatchLabel = "Match: " + Usd.Text(o.MatchRebate) + " rebate",
            SweetenLabel = string.Create(CultureInfo.InvariantCulture, $"Sweeten: {Usd.Text(o.SweetenRebate)} and +{o.SweetenLoyalty:0.#} loyalty"),
            LetGoLabel = string.Create(CultureInfo.InvariantCulture, $"Let go: -{o.LetGoLoyalty:0.#} loyalty") + (o.Firm is { Length: > 0 } && o.People > 1 ? " each" : ""),
        };
    }
}

/// The mark a crew rides and makes, as the firm badge draws it. A boundary value rather than a colour, the
/// same way Chip is, so the tent's records stay WPF-free.
public sealed record FirmMark(CardDesign Design);
