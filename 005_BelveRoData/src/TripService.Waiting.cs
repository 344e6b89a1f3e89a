using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.Trips;


using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>The trips the charter is waiting on for the caller's company: still on the books, within the
    /// whole lead of the day-before window (the TIMING D4 window as a query).</summary>
    private async Task<IReadOnlyList<string>> WaitingAsync(SaveDbContext db, Guid companyId, AssistantOptions o, DateTime now, CancellationToken ct)
    {
        var until = now.AddHours(o.DayBefore.FromHours + 1);
        var waiting = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
            .Where(t => t.CompanyId == companyId && t.Status == TripStatus.Booked && t.ClientId != null && t.SubcharterId == null
                && t.FirstBlockOutUtc == null && t.Pax > 0 && !t.IsFerry && !t.IsFreelance && t.DepartureWindowStartUtc <= until
                && t.ContractId == null && t.JetCardId == null && t.CaptainId == null)
            .ToListAsync(ct);
        if (waiting.Count == 0) return [];

        var ids = waiting.Select(t => (Guid?)t.Id).ToList();
        var asked = (await db.ClientContacts.AsNoTracking()
            .Where(c => c.Kind == "day-before" && ids.Contains(c.TripId))
            .Select(c => c.TripId!.Value).ToListAsync(ct)).ToHashSet();

        var speak = new List<string>();
        foreach (var trip in waiting.Where(t => !asked.Contains(t.Id)))
        {
            var firstOut = TripRules.LegStartUtc(trip, 1);
            var draw = AssistantActions.Draw(trip.Id, firstOut, o.DayBefore);
            if (draw is null || draw.AskUtc > now || draw.AnswerByUtc <= now.AddMinutes(30)) continue;

            // A requested move the firm cannot take — it doesn't fit, something blocks it, it falls inside the
            // booking lead or it crosses the firm's own trips — is not asked, nor is a party change that would
            // leave nobody aboard.
            if (draw.ToUtc is DateTime to && (!ClientMoves.Fits(trip)
                || TripRules.MoveBlocker(trip, 1, to, now, _contacts?.LateNotice.MoveTime.TurnMinutes ?? 45) is not null
                || to < now.AddHours(_charter.Bookings.MinLeadHours) || await CrossesOwnAsync(db, trip, firstOut, to, ct))) continue;
            if (draw.PartyChange is int change && trip.Pax + change < 1) continue;

            var (whom, assistant) = await TellAsync(db, trip.Client, trip.ClientName, ct);
            var route = Itinerary.Route(trip, " → ");
            var data = new AssistantData(
                null, FromUtc: firstOut, ToUtc: draw.ToUtc, PartyChange: draw.PartyChange,
                Route: route, AnswerByUtc: draw.AnswerByUtc);
            var contact = new ClientContact
            {
                CompanyId = companyId, ClientId = trip.ClientId!.Value, TripId = trip.Id, Kind = "day-before",
                ToName = whom, ToAssistant = assistant, Channel = "dispatch", SentUtc = now,
                CreatedUtc = now, UpdatedUtc = now,
                DataJson = AssistantActions.Write(data),
                Reply = AssistantActions.DayBeforeWords(whom, route, firstOut, data),
            };
            db.ClientContacts.Add(contact);
            speak.Add($"{contact.Reply} Answer on {trip.ClientName}'s card (Clients page) "
                + $"by {AssistantActions.Time(draw.AnswerByUtc)}, or they keep it as booked.");
        }
        return speak;
    }
}
