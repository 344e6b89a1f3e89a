/*
 * Assembles the assistant card for one client: it first checks the scoped company, the client and
 * a qualifying trip, returning null at the first check that fails. It then gathers rapport,
 * loyalty and the client's recent contacts into one AssistantFacts record, which both
 * AssistantActions.Rows and the view helpers read from.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>The assistant's card for one client of the scoped company. It is only
    /// built for a client with a trip in a qualifying state. It gathers what is known
    /// about the client: the rapport record, their loyalty, the latest plans,
    /// preference, day-before and quote contacts, and the thanks amount. These facts
    /// become the card's rows. No company in scope, no client, or no such trip: null.</summary>
    async Task<AssistantCard?> AssistantCardAsync(SaveDbContext db, Guid clientId, Guid? tripId, DateTime now, CancellationToken ct)
    {
        // Every later query filters by this company, so nothing is read before it is known.
        if (await ScopedCompanyAsync(db, ct) is not { } companyId)
        {
            return null;
        }

        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, ct);
        if (client is null)
        {
            return null;
        }

        // Any one trip in these states is enough; tripId is not checked here.
        var hasTrip = await db.Trips.AsNoTracking()
            .AnyAsync(t => t.ClientId == clientId && t.CompanyId == companyId &&
                (t.Status == TripStatus.Booked || t.Status == TripStatus.Completed || t.Status == TripStatus.Accepted), ct);
        if (!hasTrip)
        {
            return null;
        }

        var options = AssistantSettings;
        var (name, guest) = await TellAsync(db, client, client.Name, ct);
        var firm = AssistantFirm(client, name, guest);
        // With no contact options, rapport is off, so the later non-null assertion only runs when
        // options exist.
        var rapportOn = _contacts?.RapportOn ?? false;
        var rapport = guest && rapportOn
            ? Rapport.Of(await RapportRecordAsync(db, client, firm, companyId, _contacts!.Rapport.Window, ct), _contacts.Rapport)
            : null;

        // A client with no relation row gets the loyalty type's default value.
        var loyalty = (await db.ClientRelations.AsNoTracking()
            .Where(r => r.ClientId == clientId && r.CompanyId == companyId)
            .Select(r => r.Loyalty)
            .FirstOrDefaultAsync(ct));

        // Copied into a list first, so the query captures a plain list.
        var kinds = AssistantActions.Kinds.ToList();
        // Sorted newest first, so Latest returns the most recent contact of each kind.
        var mine = await db.ClientContacts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.ClientId == clientId &&
                   kinds.Contains(c.Kind))
            .OrderByDescending(c => c.SentUtc)
            .ToListAsync(ct);

        ClientContact? Latest(string kind) => mine.FirstOrDefault(c => c.Kind == kind);

        // With a trip given, only that trip's day-before contact counts, even if none exists.
        // Otherwise the newest unanswered one wins: for newest-first contacts A (answered) and B
        // (unanswered), B is picked.
        var dayBefore = tripId is { } trip
            ? mine.FirstOrDefault(c => c.Kind == "day-before" && c.TripId == trip)
            : mine.FirstOrDefault(c => c.Kind == "day-before" && c.Result == null) ?? Latest("day-before");

        var traits = ClientMoney.Traits(client, _moneyRules);
        // Traits may be null, in which case ThanksUsd receives a null first item.
        var thanksUsd = AssistantActions.ThanksUsd(traits?.Item1, options.Thanks);

        // Thanks-sent is looked up only for guests, and the unknown preference is reduced to a
        // flag.
        var facts = new AssistantFacts(name, guest, rapport, rapportOn, loyalty, thanksUsd,
            Latest("plans"), Latest("prefers"), dayBefore, Latest("quote"),
            guest ? await ThanksSentAsync(db, client, firm, companyId, ct) : null,
            await UnknownPreferenceAsync(db, client, companyId, ct) != null, now);

        return new AssistantCard(
            clientId,
            name,
            guest,
            rapport == null ? null : Rapport.Words(rapport),
            AssistantActions.Rows(facts, options),
            await ToldDateAsync(db, facts.Plans, now, ct),
            QuoteView(facts.Quote, now, options),
            await AskViewAsync(db, dayBefore, now, ct),
            thanksUsd);
    }
}
