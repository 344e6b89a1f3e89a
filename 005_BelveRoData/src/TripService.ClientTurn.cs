/*
 * Loads every unanswered plan or preference card and every unsettled quote or day-before contact
 * for one company, then walks them once and writes replies, results and lines onto the tracked
 * rows. Client names and the set of trips still in Ask status are fetched up front. Inside the
 * loop, only state lines, quote answers and loyalty changes need further queries. Day-before
 * requests are sent after the loop, and their notes come last. Nothing is saved here, so the edits
 * stay in the context until it is saved.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>The trips and their crews.</summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Run the due client contacts: reply to plan and preference cards, answer the quotes
    /// that are due, set aside or lapse the asks that are overdue, then send the day-before
    /// asks. Returns the notes of the turn.
    /// </summary>
    public async Task<IReadOnlyList<string>> ClientTurnAsync(
        SaveDbContext db, Guid companyId, DateTime now, CancellationToken ct)
    {
        List<string> notes = [];
        AssistantOptions settings = AssistantSettings;

        // Cards count as due while Reply is null, and quotes and day-before contacts while Result
        // is null. Whether a row is ripe for action is decided later, in the loop.
        List<ClientContact> dues = await db.ClientContacts
            .Where(c =>
                c.CompanyId == companyId
                && ((c.Kind == "plans" || c.Kind == "prefers") && c.Reply == null
                    || (c.Kind == "quote" || c.Kind == "day-before") && c.Result == null))
            .ToListAsync(ct);

        Dictionary<Guid, string> names = await ClientNamesAsync(
            db, dues.Select(d => d.ClientId), ct);

        List<Guid> askTrips = [.. dues
            .Where(d => d.Kind == "day-before" && d.TripId is not null)
            .Select(d => d.TripId!.Value).Distinct()];

        // Which ones are still asks, settled at once.
        HashSet<Guid> openTrips = askTrips.Count == 0
            ? []
            : (await db.Trips.AsNoTracking()
                .Where(t => askTrips.Contains(t.Id) && t.Status == TripStatus.Open)
                .Select(t => t.Id)
                .ToListAsync(ct)).ToHashSet();

        foreach (ClientContact d in dues)
        {
            // When Read yields null, a default record takes its place, so the checks below never
            // meet a null data object.
            AssistantData data = Core.Clients.AssistantActions.Read(d.DataJson)
                ?? new AssistantData(null, null, null, null, null, false, null, null, null, null,
                    0, 0, null, 0, false, null, null, 0, 0);
            string who = names.GetValueOrDefault(d.ClientId, "The client");

            if (d.Kind is "plans" or "prefers")
            {
                // A card waits until its ReplyUtc has passed. A card with no ReplyUtc is never
                // answered here.
                if (d.Reply is not null || d.ReplyUtc is null || d.ReplyUtc > now)
                {
                    continue;
                }
                d.Reply = d.Kind == "plans"
                    ? Core.Clients.AssistantActions.PlansReply(d.ToName, who, data,
                        !d.ToAssistant, await StateLineAsync(db, d.ClientId, now, ct))
                    : Core.Clients.AssistantActions.PrefersReply(d.ToName, who,
                        data.Request is null ? null
                        : new KeptPreference(data.Request, data.Always), !d.ToAssistant);
                d.UpdatedUtc = now;
                notes.Add(d.Reply + $" ({who}'s card, Clients page)");
                continue;
            }

            // A quote with no QuotedUsd skips this branch, and the set-aside check is only for
            // day-before rows, so such a quote can only lapse below.
            if (d.Kind == "quote" && data.QuotedUsd is decimal quote)
            {
                if (d.ReplyUtc is not { } since || since > now)
                {
                    continue;
                }
                notes.Add(await ActOnClientContactAsync(db, companyId, d, data, quote, who,
                    settings, now, ct));
                continue;
            }

            // An ask whose trip is no longer an ask is set aside.
            if (d.Kind == "day-before" && d.TripId is { } dueTrip && !openTrips.Contains(dueTrip))
            {
                d.Result = "set-aside";
                d.JudgedUtc = now;
                d.UpdatedUtc = now;
                d.Line = "The ask is set aside: it isn't a booking any more.";
                continue;
            }

            // A row lapses once AnswerByUtc is at or before now. With AnswerByUtc at 09:00, a turn
            // at 09:00 or 10:00 lapses the row, while a turn at 08:59 leaves it open.
            if (data.AnswerByUtc is not { } askBy || askBy > now)
            {
                continue;
            }

            d.Result = "lapsed";
            string result = d.Kind == "quote"
                ? $"You didn't quote {data.Route} for {d.ToName} in time: they asked another operator."
                : $"You didn't answer {d.ToName} about {data.Route} in time: it stays as booked, {Signed(settings.DayBefore.DeclineLoyalty)} loyalty.";
            d.Line = d.Kind == "quote"
                ? "Not quoted in time: they asked another operator."
                : $"Not answered in time: it stays as booked, {Signed(settings.DayBefore.DeclineLoyalty)} loyalty.";
            // Only a negative DeclineLoyalty moves the relation and is recorded on the contact. A
            // zero or positive value still appears in the lines but changes nothing.
            if (d.Kind == "day-before" && settings.DayBefore.DeclineLoyalty < 0)
            {
                ClientRelation rel = await ClientRelations.RelationAsync(
                    db, d.ClientId, companyId, ct);
                rel.Loyalty = ReputationRules.Move(rel.Loyalty,
                    settings.DayBefore.DeclineLoyalty,
                    _reputation?.GainBands ?? []);
                d.Loyalty = settings.DayBefore.DeclineLoyalty;
            }
            d.JudgedUtc = now;
            d.UpdatedUtc = now;
            notes.Add(result);
        }

        // Runs after the loop, so its notes follow all of this turn's replies and results.
        notes.AddRange(await WaitingAsync(db, companyId, settings, now, ct));

        return notes;
    }
}
