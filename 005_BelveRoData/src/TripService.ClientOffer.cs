#nullable disable
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Answer a card's offer: post that client's already-committed date as a Tell-me-later job.</summary>
    /// <remarks>
    /// The card may point at a date that cannot be booked, or at an entry that is gone:
    /// the answer is refused and nothing moves.
    /// </remarks>
    public async Task<(bool Success, string Reply)> AnswerClientOfferAsync(SaveDbContext db, AssistantCard card,
        Guid companyId, DateTime now, CancellationToken ct)
    {
        var told = card.Date;
        if (told is not { CanBook: true })
            return (false, card.Date?.Why ?? "They haven't told you a date yet: ask for their plans.");
        if (_boardTime is null) return (false, "The job market isn't here.");

        var entry = await db.ClientAgendaEntries.FirstOrDefaultAsync(e => e.Id == told.EntryId, ct);
        if (entry is null) return (false, "That date is gone.");

        // The exchange's own first-call wait, named in the answer.
        var plans = AssistantSettings.Plans;
        var (trip, why) = await _boardTime.PostDateAsync(db, entry, companyId, null, "Told by " + card.Name + ": " + entry.Title,
            plans.FirstCallHours, now, ct);
        return trip is null
            ? (false, why ?? "No job can be made for that date.")
            : (true, string.Create(CultureInfo.InvariantCulture,
                $"Posted to your Charter board at {Usd.Text(trip.Price)}, yours alone for {plans.FirstCallHours:0.#} h."));
    }
}
