/*
 * Re-checks a queued trip's booked captain, optional first officer and aircraft, clearing it from
 * the queue and telling its company when any is gone, and builds the reason a trip can't be queued
 * yet.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
 /// <summary>
 /// Keeps a queued trip only while its booked pilots are active and its aircraft still exists.
 /// Returns false when the trip stays queued.
 /// </summary>
 public async Task<bool> LaunchAsync(Guid tripId, CancellationToken ct = default)
 {
  using (await _game.EnterAsync(ct))
  {
   await using var db = await saveFactory.CreateDbContextAsync(ct);
   var t = await db.Trips.FirstOrDefaultAsync(t => t.Id == tripId && t.Status == TripStatus.Booked, ct);
   // A missing or non-Booked trip, or one with no booked captain, only loses its retry entry and
   // reports true.
   if (t is null || t.BookedCaptainId is not Guid cap)
   {
    _queueTries.TryRemove(tripId, out _);
    return true;
   }
   // OfType drops a null first officer, so crew holds one or two ids.
   var crew = new Guid?[] { cap, t.BookedFirstOfficerId }.OfType<Guid>().ToList();

   // An active captain with an inactive first officer counts 1 against 2, so the trip is cleared.
   var own = await db.Crew.CountAsync(c => crew.Contains(c.Id) && c.Status == CrewStatus.Hired, ct);
   var has = t.BookedAircraftId is Guid air && await db.Aircraft.AnyAsync(a => a.Id == air, ct);
   if (own == crew.Count && has)
    return false;
   await CrewQueues.ClearAsync(db, t, ct);
   await db.SaveChangesAsync(ct);
   _queueTries.TryRemove(tripId, out _);
   if (t.CompanyId is Guid co) Tell(co, $"{Itinerary.Route(t, " → ")}: its crew or aircraft is gone, so it's off the queue. Give it to a crew again, or fly it.", Now);
   return true;
  }
 }

 async Task<string?> QueueBusyAsync(Trip trip, SaveDbContext db, Guid aircraftId, Guid captainId, Guid? foId, CancellationToken ct)
 {
  var a = SpanOf(trip, Now).Item1;
  // Too early while departure minus the lead hours is still after Now; otherwise the busy check
  // decides.
  if (a.AddHours(-Ai.QueueLeadHours) > Now)
   return string.Create(Inv, $"it leaves {a:ddd dd MMM HH:mm}Z");
  return await CrewClashAsync(db, trip, aircraftId, captainId, foId, ct);
 }
}
