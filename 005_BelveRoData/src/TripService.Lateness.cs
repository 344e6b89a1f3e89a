/*
 * Runs one lateness pass over forecast trips and collects a line for each action taken. All steps
 * share one database context and the current time. Late stops are checked first, and only when
 * _contacts.LateOn is set. Replies and assistants run next. Open late contacts are then judged against
 * their trips and saved in one batch. Quote asking runs last under WorkTally.Quiet and saves
 * again. The run's lines are told to the company's news log.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The worker's late scan of every forecast trip. A late stop on a crew trip gets an automatic notice when
    /// that is switched on; for any other trip the operator is prompted to tell the client. Replies and assistants
    /// run next, then the open late notices are judged. Returns the non-empty lines of what the run did.
    /// </summary>
    public async Task<IReadOnlyList<string>> ScanTripLatenessAsync(CancellationToken ct)
    {
        List<string> done = [];

        // When _contacts is null or disabled, the empty list returns before _game is entered or a
        // context is opened.
        if (_contacts is not { Enabled: true })
        {
            return done;
        }

        // The handle from _game.EnterAsync is held for the whole run, and the finally block
        // disposes it on every exit path, including early returns and exceptions.
        IDisposable game = await _game.EnterAsync(ct);
        try
        {
            await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
            Guid? companyId = await ScopedCompanyAsync(db, ct);
            // Without a scoped company nothing is read or saved, and the result is empty.
            if (companyId is not Guid company)
            {
                return done;
            }

            LateNoticeOptions late = LateOptions;
            DateTime now = Now;

            if (_contacts.LateOn)
            {
                List<Trip> forecast = await ForecastTripsAsync(db, ct);
                // Holds (trip, stop) pairs that already have a notice, so the same late stop is
                // never reported twice.
                HashSet<(Guid Trip, int Stop)> told = await FollowedUpAsync(forecast, db, ct);
                List<(Trip Trip, IReadOnlyList<StopForecast> Forecast)> forecasts = await ForecastAllAsync(db, forecast, ct);
                foreach (var (trip, items) in forecasts)
                {
                    StopForecast sf = LateForecast.FirstLate(items);
                    // Only the first late stop counts. For example, with PromptFromMinutes 15, a
                    // first late stop at 10 minutes is skipped even if a later stop is worse.
                    if (sf == null || sf.MinutesLate < late.PromptFromMinutes || told.Contains((trip.Id, sf.Stop)))
                    {
                        continue;
                    }

                    if (trip.IsCrewTrip)
                    {
                        if (!late.CrewAutoNotice)
                        {
                            continue;
                        }
                        done.Add(await CrewNoticeAsync(db, trip, sf, ct));
                    }
                    else
                    {
                        int? latePromptedStop = trip.LatePromptedStop;
                        // The stop number works as a high-water mark. After a prompt at stop 2,
                        // forecasts at stops 1 or 2 are skipped and stop 3 prompts again.
                        if (latePromptedStop.HasValue && sf.Stop <= latePromptedStop.GetValueOrDefault())
                        {
                            continue;
                        }
                        trip.LatePromptedStop = sf.Stop;
                        trip.LatePromptedUtc = now;

                        string where = trip.Status == TripStatus.Booked ? "from the Booked tab" : "on the Trip page";
                        done.Add(string.Create(Inv, $"{trip.ClientName}'s {Itinerary.Route(trip, " → ")} is forecast {sf.MinutesLate} min late at {sf.ToIcao} ({sf.Cause}). Tell them {where}: the earlier, the better they take it."));
                    }
                }
            }

            if (_contacts.ConfirmOn)
            {
                done.AddRange(await DeliverRepliesAsync(db, ct));
            }
            if (_contacts.AssistantOn)
            {
                done.AddRange(await ClientTurnAsync(db, company, now, ct));
            }

            // Only unresolved late contacts are judged. Contacts with no trip id, or whose trip is
            // not found, stay unjudged.
            List<ClientContact> open = await db.ClientContacts.Where(c => c.Kind == "late" && c.Result == null).ToListAsync(ct);
            List<Guid> openIds = open.Select(n => n.TripId).OfType<Guid>().Distinct().ToList();
            // An empty id list skips the trip query.
            Dictionary<Guid, Trip> byId = openIds.Count == 0
                ? new Dictionary<Guid, Trip>()
                : await db.Trips.Include(t => t.Legs).Where(t => openIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
            foreach (ClientContact contact in open)
            {
                if (contact.TripId is Guid tripId && byId.TryGetValue(tripId, out Trip owner))
                {
                    JudgeNotice(contact, owner, late, now);
                }
            }
            // Persists the prompt marks set above together with the judgements.
            await db.SaveChangesAsync(ct);

            if (_contacts.AssistantOn)
            {
                using (WorkTally.Quiet())
                {
                    done.AddRange(await ProactiveAsync(db, company, AssistantSettings, now, ct));
                    await db.SaveChangesAsync(ct);
                }
            }

            // Blank lines from the helpers are dropped; the rest are told to the company like its
            // other lines.
            var lines = done.Where(n => n.Length > 0).ToList();
            _news?.Add(company, lines, now);
            return lines;
        }
        finally
        {
            game.Dispose();
        }
    }
}
