/*
 * Reads one client's Assistant card from the trip service and spreads it over bindable properties
 * for a window. Show is the only method that copies a card into those properties, and both
 * LoadAsync and ActAsync feed it. Every button command goes through ActAsync, which sends an
 * action id, shows the returned message and redraws the card if one comes back. Busy makes
 * ActAsync drop a press that arrives while an earlier send is still awaiting. QuotePrice is text
 * the user edits, so a refresh keeps it while a quote stays open.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The Assistant card on a client window: the card itself, whole from the
/// trip service, and the few button presses that act through it.
/// </summary>
public sealed partial class AssistantCardViewModel : ObservableObject
{
    private readonly ITripService trips;
    private readonly Guid clientId;
    private readonly Guid? tripId;
    private readonly ILogger logger;

    /// <summary>Whose card this is: the home window's client, or a trip's.</summary>
    public Guid ClientId => clientId;
    /// <summary>The trip the card opens on, or null for the home's own client.</summary>
    public Guid? TripId => tripId;

    public AssistantCardViewModel(ITripService trips, Guid clientId, Guid? tripId, ILogger logger)
    {
        // The constructor assigns backing fields rather than the generated properties, so the
        // non-nullable strings and lists start empty without raising change notifications.
        this.trips = trips; this.clientId = clientId; this.tripId = tripId; this.logger = logger;
        who = ""; rapport = "";
        actions = new ActionStatus[0];
        message = "";
        dateLine = dateWhy = ""; askLine = askBlocked = ""; quoteLine = "";
        quoteFacts = new Fact[0];
        quoteOdds = quotePrice = "";
    }

    /// <summary>Read the card from the record again, and show it.</summary>
    /// <param name="ct">Cancels the reads.</param>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            // A failed read is logged only at debug level, and the card is hidden through
            // Show(null).
            Show(await trips.AssistantAsync(clientId, tripId, ct));
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Reading the Assistant card failed");
            Show(null);
        }
    }

    /// <summary>Show a card on the window (null hides it).</summary>
    /// <param name="card">The card, already read.</param>
    internal void Show(AssistantCard? card)
    {
        // On null only HasCard changes, and every other property keeps its last value.
        HasCard = card is not null;
        if (card is null) return;

        Who = card.ToAssistant
            ? "Their assistant, " + card.Name
            : card.Name + " books for themselves: you deal with them directly.";

        Rapport = card.Rapport ?? "";
        HasRapport = card.Rapport is { Length: > 0 };
        Actions = card.Actions;

        HasDate = card.Date is not null;
        CanBookDate = card.Date is { CanBook: true };
        // The line is the title, then the day text, then " at " and the ICAO code, but only when
        // that code is non-empty.
        DateLine = card.Date is { } d
            ? $"{d.Title}, {AssistantActions.Day(d.StartUtc)}"
              + (d.PlaceIcao is { Length: > 0 } ? " at " + d.PlaceIcao : "")
            : "";
        DateWhy = card.Date?.Why ?? "";

        HasAsk = card.Ask is not null;
        // An empty Blocked string still turns agreeing off, but it shows no reason, because
        // AskBlocked needs at least one character.
        CanAgree = card.Ask is { Blocked: null };
        AskLine = card.Ask is { } a ? (a.Change ?? a.What) : "";
        // The reason's first letter is lowercased to fit the sentence, so "Too late" becomes
        // "Can't agree now: too late".
        AskBlocked = card.Ask?.Blocked is { Length: > 0 } b
            ? $"Can't agree now: {char.ToLowerInvariant(b[0])}{b[1..]}"
            : "";

        // A quote can be sent only while QuotedUsd is null. Once a quote has been sent, its fields
        // are cleared below.
        CanQuote = card.Quote is { QuotedUsd: null };
        if (card.Quote is { QuotedUsd: null } q)
        {
            QuoteLine = string.Create(CultureInfo.InvariantCulture, $"{q.Route}, {AssistantActions.Time(q.DepartsUtc)}, {q.Pax} aboard");
            QuoteFacts =
            [
                new Fact("Market", Usd.Text(q.MarketUsd), "", "", false),
                new Fact("Quote from", Usd.Text(q.MinUsd), "", "", false),
                new Fact("Quote up to", Usd.Text(q.MaxUsd), "", "", false)
            ];
            QuoteOdds = q.OddsLine ?? "";
            // CanQuote is always true inside this branch, so only an empty price box gets the
            // market price pre-filled as whole dollars, for example 1234.4 as "1234". A price the
            // user typed survives reloads.
            if (CanQuote && QuotePrice.Length == 0)
                QuotePrice = q.MarketUsd.ToString("0", CultureInfo.InvariantCulture);
        }
        else { QuoteLine = ""; QuoteFacts = new Fact[0]; QuoteOdds = ""; }
        // Clearing the price when no quote is open lets the next open quote get a fresh market
        // pre-fill.
        if (!CanQuote) QuotePrice = "";
    }

    private void Say(string text)
    {
        Message = text;
        HasMessage = text.Length > 0;
    }

    /// <summary>
    /// Only the three listed ids are sent, and only when the action can be pressed. Any other press
    /// does nothing.
    /// </summary>
    [RelayCommand]
    private Task PressAsync(ActionStatus? action)
        => action is { CanPress: true } && action.Id is "plans" or "prefers" or "thanks"
            ? ActAsync(action.Id) : Task.CompletedTask;

    [RelayCommand]
    private Task BookDateAsync() => ActAsync("book");

    /// <summary>
    /// Agree and Decline send the same action id and differ only in the answer.
    /// </summary>
    [RelayCommand]
    private Task AgreeAsync() => ActAsync("day-before", answer: "agree");

    [RelayCommand]
    private Task DeclineAsync() => ActAsync("day-before", answer: "decline");

    [RelayCommand]
    private Task SendQuoteAsync()
    {
        // Dollar signs and commas are removed before an invariant parse, so "$1,250.50" becomes
        // 1250.50. Text that doesn't parse, and any price of zero or below, show a prompt and send
        // nothing.
        if (!decimal.TryParse(QuotePrice.Replace("$", "").Replace(",", "").Trim(),
                NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price) || price <= 0)
        {
            Say("Quote a price in dollars.");
            return Task.CompletedTask;
        }
        return ActAsync("quote", answer: "send", price: price);
    }

    private async Task ActAsync(string action, string? answer = null, decimal? price = null)
    {
        // Busy is set before the await, so a second press during a send is ignored and never
        // queued.
        if (Busy) return;
        Busy = true;
        try
        {
            var result = await trips.SendToAssistantAsync(clientId, action, answer, price, tripId);
            Say(result.Message);
            // The message is always shown, and a null card leaves the current card on screen.
            if (result.Card is not null) Show(result.Card);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The Assistant card's {Action} failed", action);
            // The exception's own message goes to the user, and the full error is logged.
            Say("That didn't go through: " + ex.Message);
        }
        finally { Busy = false; }
    }

    [ObservableProperty] private string who;
    [ObservableProperty] private string rapport;
    [ObservableProperty] private bool hasRapport;
    [ObservableProperty] private IReadOnlyList<ActionStatus> actions;
    [ObservableProperty] private string message;
    [ObservableProperty] private bool hasMessage;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool hasDate;
    [ObservableProperty] private string dateLine;
    [ObservableProperty] private string dateWhy;
    [ObservableProperty] private bool canBookDate;
    [ObservableProperty] private bool hasAsk;
    [ObservableProperty] private string askLine;
    [ObservableProperty] private string askBlocked;
    [ObservableProperty] private bool canAgree;
    [ObservableProperty] private bool canQuote;
    [ObservableProperty] private string quoteLine;
    [ObservableProperty] private IReadOnlyList<Fact> quoteFacts;
    [ObservableProperty] private string quoteOdds;
    [ObservableProperty] private string quotePrice;
    [ObservableProperty] private bool hasCard;
}
