/*
 * Starts and settles client contacts. AskCardAsync adds a ClientContact carrying serialized
 * AssistantData and a scheduled ReplyUtc. ActOnClientContactAsync later acts on that data: for a
 * yes that names an agenda entry, it re-reads the entry and asks the scheduler to post it as a
 * firm date, then writes the result, reply and line onto the card. Neither method calls
 * SaveChanges, so persisting the tracked changes is left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>A client's answer to a quote. A yes on a still-open agenda entry books it
    /// as a firm date at the quoted figure. Anything else closes the contact as declined.</summary>
    public async Task<string> ActOnClientContactAsync(
        SaveDbContext db, Guid companyId, ClientContact card, AssistantData d,
        decimal quoted, string client, AssistantOptions o, DateTime now,
        CancellationToken ct = default)
    {
        card.JudgedUtc = now;
        card.UpdatedUtc = now;

        // blocked carries the reason a yes could not be booked. firm stays null unless the
        // scheduler returns a trip, so a yes with no entry id or no scheduler falls through to the
        // declined path with no reason.
        string? blocked = null;
        Trip? firm = null;
        if (d.Yes && d.EntryId is { } entryId
            && _boardTime is { } scheduler)
        {
            // When the client was asked the entry may have moved on: re-read it.
            var entry = await db.ClientAgendaEntries.FirstOrDefaultAsync(
                e => e.Id == entryId, ct);
            if (entry is { })
            {
                (firm, blocked) = await scheduler.PostDateAsync(db, entry, companyId,
                    quoted,
                    $"Your quote, taken by {card.ToName}",
                    o.Quote.FirstCallHours,
                    now, ct,
                    (d.Route ?? "", d.Pax, d.MarketUsd));
            }
            else blocked = "their plans changed";
        }

        // Only a returned Trip counts as acceptance; a reason from the scheduler alone never books
        // anything.
        if (firm is { })
        {
            card.Result = "accepted";
            // Records the new trip's id in the card's data alongside the original answer.
            card.DataJson = AssistantActions.Write(d with { JobId = firm.Id });
            // If the trip has no first-call limit, the text shows the current time instead.
            var until = AssistantActions.Time(firm.FirstCallUntilUtc ?? now);
            card.Line = $"Taken at {Usd.Text(quoted)}: yours alone " +
                $"until {until}.";
            card.Reply = $"{card.ToName}: \"That works for us. Please go ahead.\"";
            return $"{client} took your {Usd.Text(quoted)} quote for " +
                $"{d.Route}: it's on your Charter board, yours alone until " +
                $"{until}.";
        }

        card.Result = "declined";
        card.Reply = d.Yes
            ? $"{card.ToName}: \"Plans have changed, I'm afraid.\""
            : $"{card.ToName}: \"Thank you, but we've gone with another quote.\"";
        card.Line = d.Yes
            ? "Plans changed: they won't need the quote."
            : $"They went with another operator: {Usd.Text(quoted)} didn't win it.";
        // Trailing periods are trimmed so the sentence ends with one. For example, "their plans
        // changed" gives "…after all: their plans changed."; a null or empty reason gives "…after
        // all."
        return d.Yes
            ? $"{client}'s {d.Route} won't need your quote " +
              $"after all{(blocked is { Length: > 0 } why ? ": " + why.TrimEnd('.') : "")}."
            : $"{client} went with another operator for {d.Route}: " +
              $"{Usd.Text(quoted)} didn't win it.";
    }

    /// <summary>An ask card picks what to ask: for plans, the best upcoming open agenda
    /// entry within the horizon; otherwise a preference not yet known. It leaves a
    /// contact whose answer arrives a little later.</summary>
    public async Task<(bool Ok, string Text)> AskCardAsync(
        SaveDbContext db, Guid companyId, Guid clientId, string kind, AssistantCard card,
        ActionStatus? row, DateTime now,
        CancellationToken ct = default)
    {
        // A missing row refuses with "Not now."; a row that cannot be pressed refuses with its own
        // note.
        if (row is null || !row.CanPress)
            return (false, row?.Note ?? "Not now.");

        var o = AssistantSettings;
        // FirstAsync throws if the client is missing, so an unknown clientId never creates a
        // contact.
        var c = await db.Clients.AsNoTracking().FirstAsync(x => x.Id == clientId, ct);
        AssistantData data;
        if (kind == "plans")
        {
            // When the agenda feature is not on, the query is skipped. Otherwise it keeps planned,
            // non-private entries that are not already firm or tied to a project, start strictly
            // after now, and start no later than now plus HorizonDays; with 14 days, an entry
            // starting exactly fourteen days ahead still counts.
            var upcoming = _lifeRules?.AgendaOn != true
                ? new List<ClientAgendaEntry>()
                : await db.ClientAgendaEntries
                    .AsNoTracking()
                    .Where(e => e.ClientId == clientId
                        && e.Status == AgendaStatus.Planned && e.Kind != AgendaKind.Family
                        && e.FirmDateKey == null && e.ProjectId == null
                        && e.StartUtc > now
                        && e.StartUtc <= now.AddDays(o.Plans.HorizonDays))
                    .ToListAsync(ct);
            // When nothing is picked, an empty AssistantData is stored and the contact is still
            // created.
            data = AssistantActions.PickDate(upcoming, now, o.Plans) is { } pick
                ? new AssistantData(EntryId: pick.Id, Title: pick.Title,
                    PlaceIcao: pick.PlaceIcao, StartUtc: pick.StartUtc)
                : new AssistantData();
        }
        else
        {
            data = await UnknownPreferenceAsync(db, c, companyId, ct) is { } ask
                ? new AssistantData(Request: ask.Request, Always: ask.Always)
                : new AssistantData();
        }
        var contact = NewContact(companyId, clientId, kind, card, now);
        // The random percent is divided by 100 before ReplyAt uses it to spread the reply time.
        contact.ReplyUtc = AssistantActions.ReplyAt(
            now, _rolls.Percent() / 100.0, o);
        contact.DataJson = AssistantActions.Write(data);
        db.ClientContacts.Add(contact);
        return (true, kind == "plans"
            ? $"Asked {card.Name} about their next {o.Plans.HorizonDays} days: an answer comes shortly."
            : $"Asked {card.Name} what {(card.ToAssistant ? FirstName(c.Name) + " likes" : "they like")} aboard: an answer comes shortly.");
    }
}
