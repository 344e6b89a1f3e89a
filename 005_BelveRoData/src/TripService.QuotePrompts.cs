/*
 * Builds quote prompts for a company's loyal, non-dormant clients. It narrows client ids in steps:
 * loyalty and OwedALook first, then it drops anyone sent a quote contact in the past seven days.
 * It then loads their future open agenda entries in one query and groups them by client. For each
 * remaining client it picks a date, prices a trip through charterer, stages a quote ClientContact
 * and adds a player-facing line. Nothing is saved here, so the staged contacts persist only when
 * the caller saves the context.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<IReadOnlyList<string>> ProactiveAsync(
        SaveDbContext db, Guid companyId, AssistantOptions o, DateTime now, CancellationToken ct = default)
    {
        var lines = new List<string>();
        if (_boardTime is null || _lifeRules is not { AgendaOn: true }) return lines;

        // The regulars we still hold whom we owe a look …
        var due = (await db.ClientRelations.AsNoTracking()
            .Where(r => r.CompanyId == companyId && r.Loyalty >= o.Quote.LoyaltyFrom && !r.IsDormant)
            .Select(r => r.ClientId).ToListAsync(ct)).Where(id => AssistantActions.QuoteAskUtc(id, now, o.Quote) <= now).ToList();
        if (due.Count == 0) return lines;

        // … minus any still awaiting a first quote: no double-asking.
        var since = now.AddDays(-7);
        // Quotes sent seven or more days ago no longer block, so a client can be asked again once
        // a week; the ids go into a HashSet so RemoveAll checks each one quickly.
        due.RemoveAll((await db.ClientContacts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.Kind == "quote" && c.SentUtc >= since
                        && due.Contains(c.ClientId)).Select(c => c.ClientId).ToListAsync(ct)).ToHashSet().Contains);
        if (due.Count == 0) return lines;

        // Their open, unbooked non-trip agenda dates still ahead.
        var entries = await db.ClientAgendaEntries.Where(e => due.Contains(e.ClientId)
            && e.Status == AgendaStatus.Planned
            && e.FirmDateKey == null && e.ProjectId == null && e.StartUtc > now).ToListAsync(ct);
        // The lookup returns an empty sequence for a client with no entries, so QuoteDate gets
        // that and may return null.
        var byClient = entries.ToLookup(e => e.ClientId);

        // Awaits stay sequential because every call shares the one DbContext.
        foreach (var clientId in due)
        {
            var date = AssistantActions.QuoteDate(byClient[clientId], now, o.Quote);
            if (date is null) continue;
            var (trip, _) = await _boardTime.DateJobAsync(db, date, now, ct);
            if (trip is null || trip.Price <= 0m) continue;
            // FirstAsync throws if the client row is missing.
            var client = await db.Clients.AsNoTracking().FirstAsync(c => c.Id == clientId, ct);
            var (name, assistant) = await TellAsync(db, client, client.Name, ct);
            var route = Itinerary.Route(trip, " → ");
            // A trip with a deadline is timed at the end of its departure window; otherwise it
            // uses the start of leg 1.
            var at = trip.DeadlineUtc is not null ? trip.DepartureWindowEndUtc : TripRules.LegStartUtc(trip, 1);

            var data = new AssistantData(
                EntryId: date.Id,
                Title: date.Title,
                StartUtc: at,
                Route: route,
                Pax: trip.Pax, MarketUsd: trip.Price,
                AnswerByUtc: now.AddHours(o.Quote.AnswerHours));

            var contact = new ClientContact
            {
                CompanyId = companyId, ClientId = clientId, Kind = "quote",
                ToName = name, ToAssistant = assistant, Channel = "dispatch",
                SentUtc = now, CreatedUtc = now, UpdatedUtc = now,
                DataJson = AssistantActions.Write(data),
                Reply = AssistantActions.QuoteAskWords(name, route, at, trip.Pax),
            };
            db.ClientContacts.Add(contact);
            // AnswerByUtc was set just above, so the null-forgiving access holds.
            lines.Add($"{contact.Reply} "
                      + $"The market's about {Usd.Text(trip.Price)}: quote it on {client.Name}'s card (Clients page) " +
                      $"by {AssistantActions.Time(data.AnswerByUtc!.Value)}.");
        }
        return lines;
    }
}
