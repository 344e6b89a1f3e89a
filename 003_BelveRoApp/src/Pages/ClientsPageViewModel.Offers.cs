/*
 * Drives the client screen's jet card, managed-aircraft and regular-client panels. JetCardAsync
 * first clears the jet card state. It then reads every card, picks this client's active card or
 * else an offered one, and fills the bound text and facts. The take and pass commands act on the
 * card id it stores. The take, end and buy managed commands share ManagedCallAsync, which runs one
 * management call on the stored aircraft id and counts an empty note list as success. Every
 * command catches its own exceptions and puts the message in the matching note.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.JetCards;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// Clients: the businesses of the setting and the people at the desks of the charter firms.
/// </summary>
public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>
    /// The jet card view's facts for a card the client holds: its hours, its rate and
    /// its calls.
    /// </summary>
    internal static IReadOnlyList<Fact> HeldFacts(JetCardRow card, JetCardTerms terms)
    {
        // The Missed fact gets a fourth value, "Warn", once at least one call has been missed. For
        // example, 1 missed against MissesToEnd of 3 is flagged, and 0 missed is not.
        List<Fact> facts =
        [
            new("Hours left", $"{card.HoursLeft.ToString("0.#", Inv)} h",
                $"of {card.Hours.ToString("0.#", Inv)}"),
            new("Rate", Usd.Text(card.RatePerHour), "an hour"),
            new("Calls", string.Create(Inv, $"{card.CallsFlown}"), "flown"),
            new("Missed", string.Create(Inv, $"{card.CallsMissed}"),
                string.Create(Inv, $"card ends at {terms.MissesToEnd}"), card.CallsMissed > 0 ? "Warn" : ""),
        ];
        // The end-date row is added only when the card has an expiry, so a card without one shows
        // four facts.
        if (card.ExpiresUtc is { } expires)
        {
            facts.Add(new Fact("Runs until", expires.ToString("dd MMM yyyy", Inv),
                "rest refunded"));
        }
        // The list is wrapped read-only so that callers of the returned facts cannot add to them.
        return new ReadOnlyCollection<Fact>(facts);
    }

    /// <summary>The card's name on the list and on the client's card.</summary>
    internal static string Headline(JetCardRow card)
    {
        var name = ClassProfiles.DisplayName(card.CardClass);
        // A blank or whitespace home ICAO ends the headline with a bare period; otherwise the base
        // clause is appended.
        var base_ = string.IsNullOrWhiteSpace(card.HomeIcao) ? "." : $", based at {card.HomeIcao}.";
        // Any status other than Offered reads as a card the client holds, not just Active.
        return card.Status != JetCardStatus.Offered
            ? $"Their jet card: {name}{base_}"
            : $"They'd buy a jet card: {name}{base_}";
    }

    /// <summary>
    /// Reads the client's jet card, or the one offered to them if they hold none.
    /// </summary>
    private async Task JetCardAsync(Guid clientId, int show)
    {
        // Everything is reset before reading. A client with no card, a missing service or a failed
        // read then shows an empty panel rather than the previous client's card.
        IReadOnlyList<Fact> none = [];
        HasJetCard = false;
        JetCardOffered = false;
        JetCardText = "";
        JetCardNote = "";
        JetCardFacts = none;
        _jetCardId = null;
        _offer = null;
        if (_jetCards is null)
        {
            return;
        }
        try
        {
            var view = await _jetCards.ListAsync();
            var cards = view.Cards;
            // If the show token no longer matches _showing, another client was shown while the
            // list loaded. These results are dropped so they cannot overwrite the newer client's
            // panel.
            if (show != _showing)
            {
                return;
            }
            // A card the client holds comes first; one offered is only a fallback for
            // a client who holds none.
            var card = cards.FirstOrDefault(c =>
                c.ClientId == clientId && c.Status == JetCardStatus.Active)
                ?? cards.FirstOrDefault(c =>
                    c.ClientId == clientId && c.Status == JetCardStatus.Offered);
            if (card is null)
            {
                return;
            }
            _jetCardId = card.Id;
            // The service's terms are used when present; otherwise terms are built from default
            // JetCardOptions.
            var terms = view.Terms ?? JetCardTerms.Of(new JetCardOptions());
            JetCardText = Headline(card);
            if (card.Status == JetCardStatus.Offered)
            {
                // The offered card and its terms are kept so that TakeJetCardAsync can redraw the
                // facts after a sale.
                _offer = (card, terms);
                JetCardFacts = OfferFacts(card, terms);
                JetCardOffered = true;
            }
            else
            {
                JetCardFacts = HeldFacts(card, terms);
            }
            HasJetCard = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the client's jet card failed");
        }
    }

    [RelayCommand]
    private async Task TakeJetCardAsync()
    {
        if (_jetCards is null || _jetCardId is not { } id)
        {
            return;
        }
        try
        {
            var notes = await _jetCards.AcceptOfferAsync(id);
            // Returned notes are shown as they are and leave the offer standing; only an empty
            // list counts as sold.
            JetCardNote = notes.Count > 0
                ? string.Join(" ", notes)
                : "Sold: its price is held as its balance. Covered trips are calls.";
            if (notes.Count == 0)
            {
                JetCardOffered = false;
                if (_offer is (var offer, var terms))
                {
                    // The facts are rebuilt from the kept offer with OfferExpiresUtc cleared
                    // before it goes to OfferFacts.
                    JetCardFacts = OfferFacts(offer with { OfferExpiresUtc = null }, terms);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Taking the jet card failed");
            JetCardNote = $"Couldn't take it: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task PassJetCardAsync()
    {
        if (_jetCards is null || _jetCardId is not { } id)
        {
            return;
        }
        try
        {
            // On success the panel is hidden, but JetCardText and JetCardFacts keep their old
            // values.
            await _jetCards.ReleaseOfferAsync(id);
            HasJetCard = false;
            JetCardOffered = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Passing on the jet card failed");
            JetCardNote = $"Couldn't pass on it: {ex.Message}";
        }
    }

    /// <summary>
    /// Decline does not go through ManagedCallAsync because on success it clears only
    /// ManagedOffered, not the held and for-sale flags.
    /// </summary>
    [RelayCommand]
    private Task TakeManagedAsync() => ManagedCallAsync((s, id) => s.AcceptOfferAsync(id, null),
        "Taken on: it's in your fleet at its owner's home, the first month's fee paid (Fleet).",
        "Couldn't take it on");

    [RelayCommand]
    private async Task DeclineManagedAsync()
    {
        if (_managedAircraft is null || _managedId is not { } id)
        {
            return;
        }
        try
        {
            await _managedAircraft.ReleaseOfferAsync(id);
            ManagedOffered = false;
            ManagedNote = "Declined: they won't offer it again for a while.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Declining the managed aircraft failed");
            ManagedNote = $"Couldn't decline it: {ex.Message}";
        }
    }

    [RelayCommand]
    private Task EndManagedAsync() => ManagedCallAsync((s, id) => s.EndAsync(id),
        "Notice given: it leaves the fleet in 30 days, and they take it to heart.",
        "Couldn't give notice");

    [RelayCommand]
    private Task BuyManagedAsync() => ManagedCallAsync((s, id) => s.BuyAsync(id),
        "Bought: it's the company's own now (Fleet).", "Couldn't buy it");

    /// <summary>Does one management call and reports what it got or why it failed.</summary>
    private async Task ManagedCallAsync(
        Func<IManagementService, Guid, Task<IReadOnlyList<string>>> call,
        string done, string failed)
    {
        if (_managedAircraft is null || _managedId is not { } id)
        {
            return;
        }
        try
        {
            var notes = await call(_managedAircraft, id);
            // An empty note list means success, and all three managed flags are cleared, hiding
            // every managed action. Returned notes leave the flags as they were.
            ManagedNote = notes.Count > 0 ? string.Join(" ", notes) : done;
            if (notes.Count == 0)
            {
                ManagedOffered = false;
                ManagedHeld = false;
                ManagedForSale = false;
            }
        }
        catch (Exception ex)
        {
            // The failed text serves as both the logged What value and the prefix of the note.
            _logger.LogError(ex, "{What} failed", failed);
            ManagedNote = $"{failed}: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task OfferRegularAsync()
    {
        if (_undercut is null || _shown is not { } id)
        {
            return;
        }
        try
        {
            // The offer goes to the client in _shown with the stored _regularDiscount.
            var result = await _undercut.OfferRegularAsync(id, _regularDiscount);
            RegularNote = result.Message;
            // A finished offer turns the command off, while an unfinished one leaves
            // CanOfferRegular as it was, so this line never turns it back on.
            CanOfferRegular = !result.Done && CanOfferRegular;
        }
        catch (Exception ex)
        {
            // This failure is shown only in the note and is not logged.
            RegularNote = $"Couldn't make the offer: {ex.Message}";
        }
    }
}
