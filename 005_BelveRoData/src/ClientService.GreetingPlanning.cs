/*
 * Builds the list of gesture offers for one client. It first checks that gestures are switched on
 * and reads the gestures already sent. It then collects offers from four sources: recent life
 * events in the client's history, must-go trips tied to agenda entries, the trip milestone and the
 * anniversaries of the first settled trip. Every offer goes into one list and is keyed by source.
 * The result drops only the offers whose Blocked text says they are too long ago to mark.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ClientService
{
    /// <summary>
    /// The gestures still worth offering this client: life events, trips that
    /// had to go, the trip milestone just reached, and the anniversaries of the
    /// first settled trip.
    /// </summary>
    private async Task<IReadOnlyList<GestureOffer>> GestureOffersAsync(
        SaveDbContext db, Client client, Guid companyId, ClientRelation? relation,
        IReadOnlyList<Trip> trips, DateTime now, CancellationToken ct)
    {
        // A null options object or GesturesOn false both fail the pattern, so the method returns
        // an empty list before running any query.
        if (_contacts is not { GesturesOn: true } contacts) return [];
        var gestures = contacts.Gestures;

        // Rows are sorted newest first so that FirstOrDefault below yields the latest send time,
        // or null when nothing was sent.
        var sent = await db.ClientContacts.AsNoTracking()
            .Where(x => x.ClientId == client.Id && x.CompanyId == companyId && x.Kind == "gesture")
            .OrderByDescending(x => x.SentUtc)
            .ToListAsync(ct);
        // Rows with null DataJson, or whose data has no Key, become null and are removed by
        // OfType, so the set holds only real keys.
        var marked = sent
            .Select(x => x.DataJson is null ? null : JsonSerializer.Deserialize<GestureData>(x.DataJson)?.Key)
            .OfType<string>()
            .ToHashSet();
        DateTime? last = sent.FirstOrDefault()?.SentUtc;
        var gift = Gestures.GiftUsd(ClientMoney.Traits(client, _clientMoney)?.Item1, gestures);
        var owed = new List<GestureOffer>();
        var giftLoyalty = Gestures.Loyalty(
            "gift", _stories?.DiscretionOf(client) == Discretion.Attention, gestures);
        // For example, a WindowDays of 30 with now on 31 March gives 1 March, and only history at
        // or after that instant is read.
        var since = now.AddDays(-gestures.WindowDays);
        if (_clientLives is { LifeEventsOn: true } lifeEvents)
        {
            // A null relation, or no collection time, leaves this false.
            var collected = relation?.CardCollectedUtc.HasValue == true;
            // The latest departure among the trips flown or under way.
            var lastDeparture = trips
                .Where(t => t.Status is TripStatus.Accepted or TripStatus.Completed)
                .Select(t => (DateTime?)t.DepartureWindowStartUtc)
                .Max();
            // Only history rows with no company attached are read.
            var history = await db.ClientHistories.AsNoTracking()
                .Where(h => h.ClientId == client.Id && h.CompanyId == null && h.AtUtc >= since)
                .OrderByDescending(h => h.AtUtc)
                .ToListAsync(ct);
            // When no trip has departed, lastDeparture is null and the comparison is false, so an
            // uncollected client gets no life-event offers.
            foreach (var happened in history)
            {
                // Until the card is collected, only what came before a departure counts.
                if (Gestures.Marks(happened.Kind) && (collected || happened.AtUtc < lastDeparture))
                {
                    owed.Add(Offer(
                        $"life:{happened.Id}",
                        (Gestures.What(happened.Kind), Gestures.Said(happened.Kind)),
                        happened.AtUtc));
                }
            }

            // The trips the morning and the agenda both know - the process-level
            // settle the morning ran, still in force (KnownAt's note).
            var due = trips.Where(KnownAt).ToList();
            // Ids are deduplicated and trips without an agenda entry are skipped, so one query
            // fetches all the entries; with no ids the query is not run.
            var entryIds = due
                .Select(t => t.AgendaEntryId)
                .OfType<Guid>()
                .Distinct()
                .ToList();
            // The agenda entries behind those trips - their title and importance.
            var living = entryIds.Count == 0
                ? []
                : await db.ClientAgendaEntries.AsNoTracking()
                    .Where(entry => entryIds.Contains(entry.Id))
                    .Select(entry => new { entry.Id, entry.Title, entry.Importance })
                    .ToListAsync(ct);
            foreach (var trip in due)
            {
                // Entry is null when the trip has no agenda entry or it wasn't found, and MustGo
                // then receives a null importance.
                var entry = living.FirstOrDefault(x => x.Id == trip.AgendaEntryId);
                if (ClientLifeEvents.MustGo(trip, entry?.Importance, lifeEvents.LifeEvents))
                {
                    // Fallback order: agenda title, then event name, then destination code, then
                    // empty text; an empty title with event name "Gala" gives "Gala".
                    var name = entry?.Title is { Length: > 0 } title
                        ? title
                        : trip.EventName is { Length: > 0 } evento
                            ? evento
                            : trip.DestinationIcao ?? "";
                    owed.Add(Offer(
                        $"mustgo:{trip.Id}",
                        Gestures.MustGo(name),
                        trip.SettledUtc!.Value));
                }
            }
        }
        // Needs a relation with a last-trip time; the offer is keyed by the trip count and dated
        // at that last trip.
        if (relation?.LastTripUtc is { } lastTrip &&
            Gestures.Milestones(relation.TripsFlown, gestures).Where(Reached).Any())
        {
            owed.Add(Offer(
                $"trips:{relation.TripsFlown}",
                Gestures.Trips(relation.TripsFlown),
                lastTrip));
        }
        // Only completed trips that ended on time, diverted or delayed start the anniversary
        // count; with none, the nullable minimum is null.
        var firstSettled = await db.Trips.AsNoTracking()
            .Where(t => t.ClientId == client.Id && t.CompanyId == companyId &&
                        t.Status == TripStatus.Completed && t.SettledUtc != null &&
                        (t.Outcome == TripOutcome.Delivered ||
                         t.Outcome == TripOutcome.Diverted ||
                         t.Outcome == TripOutcome.DeliveredLate))
            .MinAsync(t => t.SettledUtc, ct);
        // Each anniversary yields its own offer keyed by its year count, so every year stays
        // distinct.
        foreach (var (years, date) in Gestures.Anniversaries(firstSettled, now, gestures))
        {
            owed.Add(Offer($"years:{years}", Gestures.Years(years), date));
        }
        // The morning never blocks a gesture outright - the beat counts the
        // same however late it runs - so what can't be marked is only marked
        // late. But two years late is not the record - it tells nothing about
        // the day, so it would only crowd out what still could be marked.
        return owed.Where(x => x.Blocked != "Too long ago to mark now.").ToList();

        // One gesture worth offering, keyed so a sent one is known again, with
        // what would stop it going now.
        GestureOffer Offer(string key, (string What, string Said) about, DateTime atUtc) =>
            new(key, about.What, atUtc, atUtc.AddDays(gestures.WindowDays), gift,
                Gestures.Loyalty(Gestures.Note, _stories?.DiscretionOf(client) == Discretion.Attention, gestures),
                giftLoyalty, Gestures.Blocker(atUtc, marked.Contains(key), last, now, gestures), about.Said);

        // A trip settled inside the window and no later than now.
        bool KnownAt(Trip t) => t.SettledUtc is { } at && at >= since && at <= now;

        // The milestone this trip count has just reached.
        bool Reached(int milestone) => milestone == relation!.TripsFlown;
    }
}
