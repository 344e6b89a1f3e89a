/*
 * Handles the queue side of crew flights: it finds companies whose queued trips have a captain and
 * aircraft booked, rechecks a queued trip's crew after its aircraft changes, refreshes held
 * relief, and stores short queue notes on trips. Each write path enters _game, opens its own
 * context from saveFactory, reloads the trip and saves before telling the company anything. RecheckAsync
 * and QueueNoteAsync share one marker sentence in QueueProblem: while it is set, a note cannot
 * replace it, and only the recheck clears it. WaysOutAsync gathers options for a clashing booking
 * and for the trip it clashes with, and returns them ranked.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly WeatherOptions FallbackWeather = new()
    {
        RefreshMinutePastHour = 5,
        RefreshEveryMinutes = 15,
        StrongGustKt = 35
    };

    private static readonly CultureInfo QueueInv = CultureInfo.InvariantCulture;

    public async Task<IReadOnlyList<Guid>> QueuedCompaniesAsync(CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // The "Company" filter is ignored, so trips of every company are scanned. Each company
        // appears once, however many qualifying trips it has, and only trips with a captain, an
        // aircraft and a company count.
        return await db.Trips.IgnoreQueryFilters(["Company"])
            .Where(t => t.Status == TripStatus.Booked && t.BookedCaptainId != null && t.BookedAircraftId != null && t.CompanyId != null)
            .Select(t => t.CompanyId!.Value)
            .Distinct()
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns the first of the known prefixes that the line starts with, using an ordinal
    /// comparison. It returns null for a null line or for a line that matches none of them.
    /// </summary>
    private static string? LineKind(string? line)
    {
        if (line == null) return null;
        return new[] { LateLine, CouldntTakeLine, ClashLine, AiOffKind }
            .FirstOrDefault(k => line.StartsWith(k, StringComparison.Ordinal));
    }

    /// <summary>
    /// A null company is ignored. Repeated calls for the same company overwrite one entry, so there
    /// is never a duplicate.
    /// </summary>
    private void QueueChanged(Guid? companyId)
    {
        if (companyId is { } id)
            _queueChanged[id] = 0;
    }

    private async Task RefreshReliefAsync(Trip looked, IReadOnlyList<Guid> relief, CancellationToken ct)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // The trip is reloaded in this context, and nothing happens if it has since left the
        // queue.
        var trip = await db.Trips.FirstOrDefaultAsync(x => x.Id == looked.Id && x.Status == TripStatus.Booked, ct);
        if (trip == null) return;
        // Only while it is still booked to the aircraft and crew that were looked at.
        if (trip.BookedAircraftId != looked.BookedAircraftId ||
            trip.BookedCaptainId != looked.BookedCaptainId ||
            trip.BookedFirstOfficerId != looked.BookedFirstOfficerId)
            return;
        await HoldReliefAsync(db, trip, relief, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
    }

    private async Task RecheckAsync(Guid tripId, CancellationToken ct)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == tripId && t.Status == TripStatus.Booked, ct);
        // A trip needs both a captain and an aircraft to be rechecked.
        if (trip?.BookedCaptainId is not { } cap || trip.BookedAircraftId is not { } jetId) return;
        // It acts only while the marker sentence is still there, so a trip that was already
        // rechecked, or given another note since, is left alone.
        if (trip.QueueProblem != "Its aircraft changed: its crew is checked for it again.") return;

        var jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == jetId, ct);
        List<string> problems;
        IReadOnlyList<Guid> relief;
        // A missing aircraft, or one without a type, counts as a single problem with no relief.
        if (jet?.Type == null)
        {
            problems = new List<string> { "That aircraft isn't in the fleet." };
            relief = Array.Empty<Guid>();
        }
        else
            (problems, var _, relief) = await QueueFitAsync(db, trip, jet, cap, trip.BookedFirstOfficerId, ct);

        var crewNames = await db.Crew.AsNoTracking()
            .Where(c => c.Id == cap || c.Id == trip.BookedFirstOfficerId)
            .OrderBy(c => c.Id == cap ? 0 : 1)
            .Select(c => c.Name)
            .ToListAsync(ct);
        var names = string.Join(" and ", crewNames);

        // The marker is cleared in every case, so the recheck runs only once for each marker.
        trip.QueueProblem = null;
        if (problems.Count > 0)
            await CrewQueues.ClearAsync(db, trip, ct);
        else
            await HoldReliefAsync(db, trip, relief, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        // The tries entry is dropped only after the save succeeds.
        _queueTries.TryRemove(tripId, out var dropped);

        if (problems.Count > 0 && trip.CompanyId is { } companyId)
            Tell(companyId, $"{BelveRo.Core.Trips.Itinerary.Route(trip, " → ")} moved to {jet?.Registration ?? "another aircraft"}, and {names} can't fly it there, so it's off their queue: {string.Join(" ", problems)} Give it to a crew again, or fly it.", Now);
    }

    private async Task QueueNoteAsync(Guid tripId, string? line, bool tell, CancellationToken ct)
    {
        // A line longer than QueueLineMax keeps QueueLineMax−3 characters plus a one-character
        // ellipsis, so it ends up QueueLineMax−2 characters long.
        if (line != null && line.Length > QueueLineMax)
            line = line[..(QueueLineMax - 3)] + "…";
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var t = await db.Trips.FirstOrDefaultAsync(x => x.Id == tripId, ct);
        // An unchanged note, or the pending aircraft-change marker, is left as it is.
        if (t == null || t.QueueProblem == line || t.QueueProblem == "Its aircraft changed: its crew is checked for it again.") return;
        // If the old note has the same kind as the new one, the text is updated without telling
        // the company again. This stops repeat messages for one ongoing condition.
        if (LineKind(line) is { } kind && t.QueueProblem?.StartsWith(kind, StringComparison.Ordinal) == true) tell = false;
        t.QueueProblem = line;
        await ((DbContext)db).SaveChangesAsync(ct);
        if (tell && line != null && t.CompanyId is { } co)
            Tell(co, $"{BelveRo.Core.Trips.Itinerary.Route(t, " → ")}: {line}", Now);
    }

    public async Task<IReadOnlyList<WayOut>> WaysOutAsync(Guid bookingId, CancellationToken ct = default)
    {
        var views = await trips.BookingsAsync(ct);
        var picked = views.FirstOrDefault(v => v.Trip.Id == bookingId);
        // A booking that can't be found, or one with no clash, gets no ways out.
        if (picked == null || picked.Clash == null)
            return Array.Empty<WayOut>();

        // Giving the flight to a crew is always offered. Cancelling is left out for owner trips,
        // and subcharter is offered only when subcharters is set.
        var ways = new List<WayOut>
        {
            await HireWayOutAsync(picked.Trip.Id, "crew", "Give this flight to a crew", ct)
        };
        if (!picked.Trip.IsOwnerTrip)
            ways.Add(new WayOut("cancel", picked.Trip.Id, "Cancel this booking", picked.CancelFee,
                picked.CancelCost + "; the client's loyalty and your reputation with their group drop."));
        if (subcharters != null)
            ways.Add(await SubcharterWayAsync(picked.Trip.Id, picked.Trip.Price, "subcharter", "Hand this flight to an operator", ct));

        if (picked.ClashWithId is { } otherId && views.FirstOrDefault(v => v.Trip.Id == otherId) is { } other)
        {
            ways.Add(await HireWayOutAsync(other.Trip.Id, "crew-other",
                "Give " + BelveRo.Core.Trips.Itinerary.Route(other.Trip, " → ") + " to a crew", ct));
            if (subcharters != null)
                ways.Add(await SubcharterWayAsync(other.Trip.Id, other.Trip.Price, "subcharter-other",
                    "Hand " + BelveRo.Core.Trips.Itinerary.Route(other.Trip, " → ") + " to an operator", ct));
            // The other trip also can't be cancelled when it is a contract.
            if (!other.Trip.IsContract && !other.Trip.IsOwnerTrip)
                ways.Add(new WayOut("cancel-other", other.Trip.Id,
                    "Cancel " + BelveRo.Core.Trips.Itinerary.Route(other.Trip, " → "), other.CancelFee,
                    other.CancelCost + "; that client's loyalty and your reputation with their group drop."));
        }

        // A time move is offered only if services can supply a TimeTalksService and that service
        // proposes a move.
        if (picked.ClashWithId is { } withId &&
            services?.GetService(typeof(TimeTalksService)) is TimeTalksService talks &&
            await talks.MoveThisAsync(picked.Trip.Id, withId, ct) is { } move)
            ways.Add(move);

        // WaysOut.Rank decides the final order, not the order in which the ways were added.
        return WaysOut.Rank(ways);
    }

    private async Task<WayOut> SubcharterWayAsync(Guid tripId, decimal price, string action, string title, CancellationToken ct)
    {
        var terms = await subcharters.OffersAsync(tripId, ct);
        if (terms == null)
            return new WayOut(action, tripId, title, null, "That booking isn't yours.");
        if (terms.Blocker is { } blocker)
            return new WayOut(action, tripId, title, null, blocker);
        // The first offer is taken as the best one.
        var best = terms.Offers.FirstOrDefault();
        if (best == null)
            return new WayOut(action, tripId, title, null, terms.Note ?? "No operator nearby can fly it.");
        // The cost is the amount by which the quote exceeds the trip price, floored at zero. A
        // quote of 12000 on a 10000 trip costs 2000, and a quote of 9000 costs 0.
        return new WayOut(action, tripId, title, Math.Max(0m, best.Quote - price),
            $"{best.OperatorName} in {best.Registration}, at {best.AtIcao} in time{(best.ClassUp ? ", a class up" : "")}, {best.Punctuality.ToLowerInvariant()}; your client is told.");
    }

    internal static double Median(IEnumerable<double> xs)
    {
        var s = xs.OrderBy(x => x).ToList();
        // An empty input gives 0. For {3,1,2}, the sorted count is odd, so the result is s[1],
        // which is 2. For {4,1,3,2}, the count is even, so the result is (2+3)/2, which is 2.5.
        return s.Count == 0 ? 0 : s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }

    private sealed record CrewClash(string Text, bool Waits);
}
