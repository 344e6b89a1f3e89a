/*
 * Carries out one assistant-card action for the calling company and saves it in a single step.
 * SendToAssistantAsync checks the world setting and the calling company, loads the client's card,
 * and sends the action to its handler. The handler only changes tracked rows and reports whether
 * anything should be stored. The caller then saves once, turns a concurrency conflict into a "look
 * again" answer, and returns a freshly read card. SendQuoteAsync is the handler for quotes: it
 * prices an open request and rolls both the client's answer and the time of their reply.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using Microsoft.Extensions.Options;
using BelveRo.Core.Trips;
using BelveRo.Core.Clients;
using BelveRo.Core.Inflight;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // --- assistant actions -------------------------------------------------

    /// <summary>Carry out an action standing on one of a company's offered cards: plain
    /// words in, a plain answer out. Each read-and-act runs in one saving step.</summary>
    public async Task<AssistantResult> SendToAssistantAsync(
        Guid clientId, string action, string? answer = null, decimal? price = null, Guid? tripId = null,
        CancellationToken ct = default)
    {
        // In a world without the actions the card shouldn't have been offered; say so
        // plainly if a tab left behind asks anyway.
        if (_contacts is not { AssistantOn: true })
            return new AssistantResult(false, "The assistants' actions are off in this world.", null);

        // The game scope is held until the method returns, so the read, the handler and the save
        // all run inside it.
        using var scope = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // One moment is taken here and passed to the handler, so every check and timestamp in the
        // action agrees.
        var now = Now;

        // The company that called: an agent, its customer, or this one.
        var companyId = await ScopedCompanyAsync(db, ct) is { } current ? current : (Guid?)null;
        // Without a calling company there is nothing to act for, so nothing is read or saved.
        if (companyId is not { } acting)
            return new AssistantResult(false, "There's no company here.", null);

        // A null card means this client has no card with this company, so no action is allowed.
        var card = await AssistantCardAsync(db, clientId, tripId, now, ct);
        if (card is null)
            return new AssistantResult(false,
                "Their assistant deals with a company once it has booked them.", null);

        // This is null when the card doesn't offer the action; the booking and quote handlers
        // don't take it.
        var asking = card.Actions.FirstOrDefault(a => a.Id == action);
        bool stored;
        string message;
        if (action is "plans" or "prefers")
        {
            // These only ask: the trip itself doesn't move yet.
            (stored, message) = await AskCardAsync(
                db, acting, clientId, action, card, asking, now, ct);
        }
        else if (action == "thanks")
        {
            (stored, message) = await UseThanksCardAsync(
                db, clientId, card, asking, acting, now, ct);
        }
        else if (action == "book")
        {
            (stored, message) = await AnswerClientOfferAsync(
                db, card, acting, now, ct);
        }
        else if (action == "day-before")
        {
            (stored, message) = await AnswerAssistantCardAsync(
                db, card, acting, clientId, now, answer, ct);
        }
        else if (action == "quote")
        {
            (stored, message) = await SendQuoteAsync(
                db, card, price, now, ct);
        }
        else
        {
            (stored, message) = (false, "There's no such action.");
        }

        // Nothing a handler changed is written unless it reports stored, and then it is written in
        // one save.
        if (stored)
        {
            try
            {
                // A conflict here means a row the card was built from has changed since it was
                // read.
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateConcurrencyException)
            {
                // Another client of the same world answered the request, or slipped
                // those seats, while the card was open. Read the request again rather
                // than trying to merge: the stale card is exactly what was wrong.
                return new AssistantResult(false,
                    "Their booking changed while you were looking: look at it again.",
                    await AssistantCardAsync(db, clientId, tripId, Now, ct));
            }
            // The answer is shown in brackets only when one was given.
            _log.LogInformation("Assistant card: {Action}{Answer} for client {Client}: {Message}",
                action, answer is null ? "" : $" ({answer})", clientId, message);
        }
        var storedResult = stored;
        var storedText = message;
        // The card is read again after the save, so the caller sees the action's effect.
        card = await AssistantCardAsync(db, clientId, tripId, Now, ct);
        return new AssistantResult(storedResult, storedText, card);
    }

    /// <summary>Answer an open quote request with a price, rolling whether the client
    /// says yes and when the reply comes.</summary>
    private async Task<(bool Stored, string Message)> SendQuoteAsync(
        SaveDbContext db, AssistantCard card, decimal? price, DateTime now,
        CancellationToken ct)
    {
        // Passes only when there is a quote request and no price has been put on it yet.
        if (card.Quote is not { QuotedUsd: null } quote)
            return (false, card.Quote is null
                ? "There's no quote of theirs to answer now."
                : "You've quoted it already.");

        // A missing, zero or negative price is refused before anything is read.
        if (price is not { } usd || usd <= 0m)
            return (false, "Quote a price.");

        // Read again with no result set, because the card may be stale; a request answered
        // meanwhile isn't found.
        var contact = await db.ClientContacts
            .FirstOrDefaultAsync(x => x.Id == quote.Id && x.Result == null, ct);
        if (contact is null || AssistantActions.Read(contact.DataJson) is not { } data)
            return (false, "That request was answered already.");

        // The deadline must be strictly later than now; at exactly the deadline it is already too
        // late.
        if (!(data.AnswerByUtc > now))
            return (false, "Too late: they've asked elsewhere.");

        var settings = AssistantSettings;
        // Whole dollars only, with halves rounded up: 1234.50 becomes 1235 and 1234.49 becomes
        // 1234. The checks below see the rounded price.
        usd = Math.Round(usd, 0, MidpointRounding.AwayFromZero);
        if (AssistantActions.QuoteBlocker(usd, data.MarketUsd, settings.Quote) is { } blocker)
            return (false, blocker);

        // The odds depend on how the price compares with the market price stored in the request.
        var odds = AssistantActions.Odds(AssistantActions.Percent(usd, data.MarketUsd), settings.Quote);
        contact.DataJson = AssistantActions.Write(data with
        {
            QuotedUsd = usd,
            OddsPercent = odds,
            Yes = _rolls.Percent() < odds,
        });
        // The yes or no is settled now by a roll against the odds and kept in the request. A
        // second roll, scaled to a fraction, picks when the reply arrives.
        contact.ReplyUtc = AssistantActions.ReplyAt(now, _rolls.Percent() / 100d, settings);
        contact.UpdatedUtc = now;

        // Invariant culture keeps the message's wording the same on every machine.
        return (true, string.Create(CultureInfo.InvariantCulture,
            $"You quoted {Usd.Text(usd)} for {data.Route}: a yes is {AssistantActions.OddsWord(odds, settings.Quote)}."));
    }
}
