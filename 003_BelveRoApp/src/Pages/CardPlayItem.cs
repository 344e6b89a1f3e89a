/*
 * Wraps one card row for display, turning its play kind and odds into button text and a chip. The
 * answer is the only changing state; setting it re-raises CanPlay and HasAnswer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Clients;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One card player should play, its odds as the menu shows them, and the lines left to play it.</summary>
public sealed partial class CardPlayItem(CardPlayRow row) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPlay), nameof(HasAnswer))]
    private string _answer = "";
    [ObservableProperty]
    private string _answerTone = "Muted";

    public CardPlayRow Row { get; } = row;
    public string Title => Row.Title;
    public string Line => Row.Line;
    public string Blocked => Row.Blocked ?? "";
    /// <summary>
    /// A blocked row or any non-empty answer makes the card unplayable.
    /// </summary>
    public bool CanPlay => Row.Blocked is null && Answer.Length == 0;
    /// <summary>
    /// Any play kind other than OfferTrip or Introduction gets the vouch text.
    /// </summary>
    public string Button => Row.Play switch {
        CardPlay.OfferTrip => "Offer the trip",
        CardPlay.Introduction => "Ask",
        _ => "Ask to vouch" };

    /// <summary>The same word and tone the game gave this choice on the menu.</summary>
    public Chip? OddsChip => Row.Odds switch {
        CardOdds.Likely => new("Likely", "Good", "", "A yes is likely: their loyalty and their temperament"),
        CardOdds.Maybe => new("Maybe", "Muted", "", "It could go either way"),
        CardOdds.Unlikely => new("Unlikely", "Warn", "", "A yes is unlikely: more loyalty helps"),
        _ => null };

    public bool HasAnswer => Answer.Length > 0;
}
