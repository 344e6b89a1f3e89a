/*
 * Decides whether AI crews can take a trip, and readies the inputs for a crew quote: the reasons
 * for refusal, the candidate aircraft, each pilot's problems, the rest airports in a plan, and the
 * timed hops of pending legs. Trip and pilot checks are pure functions of the entities and a
 * clock, so they can be reused outside a request. The database helpers read with no tracking,
 * except CancelOpenAsync, which edits tracked legs and leaves the saving to its caller.
 * QueuedNextAsync loads candidate trips first and then filters them in memory.
 */
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Weather;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace BelveRo.Data;

/// <summary>Putting <see cref="CrewMember"/>s on a job and taking them off, and the prices of a trip's crew.</summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>Adds a line to a company's news log, where there is one.</summary>
    void Tell(Guid companyId, string line, DateTime atUtc) => news?.Add(companyId, line, atUtc);

    /// <summary>The crew legs neither done nor cancelled.</summary>
    static IQueryable<CrewLeg> OpenLegs(SaveDbContext db) =>
        db.CrewLegs.Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled);

    /// <summary>Cancels a trip's open crew legs: one not flying is cancelled, one flying is finished off.</summary>
    internal static async Task CancelOpenAsync(SaveDbContext db, Guid tripId, CancellationToken ct)
    {
        // Legs that have not yet flown are cancelled outright, and their next moment is cleared so
        // nothing wakes them again. Nothing is saved here.
        foreach (CrewLeg leg in await OpenLegs(db).Where(l => l.TripId == tripId && l.Phase != CrewLegPhase.Airborne).ToListAsync(ct))
        {
            leg.Phase = CrewLegPhase.Cancelled;
            leg.NextMomentUtc = null;
        }
        // Flying legs are never in the first set, so no leg is touched twice. A leg in the air is
        // closed as done rather than cancelled.
        foreach (CrewLeg leg in await db.CrewLegs.Where(l => l.TripId == tripId && l.Phase == CrewLegPhase.Airborne).ToListAsync(ct))
        {
            leg.Phase = CrewLegPhase.Done;
            leg.NextMomentUtc = null;
            // A done time that is already set is kept; otherwise the block-in time is used, and
            // that may itself be null.
            leg.DoneUtc = leg.DoneUtc ?? leg.BlockInUtc;
        }
    }

    /// <summary>The reasons this company can't put a crew on a trip now.</summary>
    private List<string> TripProblems(Trip trip, Company company) => TripRefusals(trip, company.Id, Ai.Enabled, Now);

    /// <summary>The reasons a crew can't be put on a trip: the AI off, freelance, crewed already, diverted,
    /// gone, or already departed.</summary>
    internal static List<string> TripRefusals(Trip trip, Guid companyId, bool aiEnabled, DateTime now)
    {
        // The checks run in order, and the first one that fails returns its single reason, so the
        // list holds at most one entry. An empty list means the crew may be put on.
        if (!aiEnabled) return ["AI crews are off on this server."];
        if (trip.IsFreelance) return ["A freelance job flies in the operator's aircraft with you: it isn't a crew's."];
        // An in-progress trip without a captain goes on to the status switch below.
        if (trip.CaptainId != null && trip.Status == TripStatus.Accepted) return ["It's with a crew already."];
        if (trip.DivertedAtIcao != null) return ["Decide what happens after the diversion first."];

        switch (trip.Status)
        {
            // An offer counts only until it expires. A direct offer counts only for the company it
            // names, or for any company when it names none; a direct offer to company B, asked
            // about by company A, falls to the default reason.
            case TripStatus.Open when trip.ExpiresUtc > now && (!trip.DirectToPlayer || trip.OfferedToCompanyId is not { } o || o == companyId):
            case TripStatus.Booked when trip.CompanyId == companyId:
                return [];
            case TripStatus.Accepted:
                // An in-progress trip still counts as free when it is this company's, it has no
                // first block-out, and none of its legs has blocked out or been cancelled. A trip
                // with no legs passes the All test.
                if (trip.CompanyId == companyId && trip.FirstBlockOutUtc is null
                    && trip.Legs.All(l => l.BlockOutUtc is null && l.Status != LegStatus.Voided))
                    return [];
                return ["It has left: the trip is yours to finish."];
            default:
                return ["That job is no longer there."];
        }
    }

    /// <summary>The aircraft worth being able to take this job with: for a trip under way, the one already flying
    /// it (else the active aircraft); otherwise the whole fleet, by registration.</summary>
    private static async Task<IReadOnlyList<Aircraft>> CandidateAircraftAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        IIncludableQueryable<Aircraft, AircraftType> query = db.Aircraft.AsNoTracking().Include(a => a.Type);
        if (trip.Status == TripStatus.Accepted)
        {
            // Takes the first leg that carries an aircraft id; a null from FirstOrDefault fails
            // the pattern and falls through.
            if (trip.Legs.Select(l => l.AircraftId).FirstOrDefault(x => x.HasValue) is { } own)
                return await query.Where(a => a.Id == own).ToListAsync(ct);
            // When no active aircraft is found, the list is empty, so there is nothing to offer.
            Aircraft? active = await FleetQueries.ActiveAircraftAsync(db, ct, false);
            return active is null ? [] : [active];
        }
        return await query.OrderBy(a => a.Registration).ToListAsync(ct);
    }

    /// <summary>Why a pilot won't do: the aircraft's rating, a course, hours up, the role, and flying with the player.</summary>
    private List<string> PilotProblems(CrewMember c, AircraftType type, bool asCaptain,
        IReadOnlySet<Guid>? withPlayer, IReadOnlyList<AircraftType> types, DateTime now)
    {
        var why = new List<string>();
        // Unlike TripRefusals, every problem found is added, so the caller can show them all at
        // once.
        if (!CrewRules.Rated(c.Ratings, pilot?.InfoFor(type.JetCardName)))
            why.Add($"Not rated on the {type.DisplayName}.");
        // A pilot on a course is not also checked for used-up hours, because the branches are
        // exclusive.
        if (CrewRules.InTraining(c, now))
            why.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"On a course at {c.LocationIcao} until {c.TrainingUntilUtc:ddd dd MMM HH:mm}Z."));
        else if (!CrewRules.Available(c, crew, now))
            why.Add("A quick hire whose hours are up.");
        if (asCaptain)
        {
            // A day hire is judged by the role stored on the crew member. Any other contract is
            // judged by crews.RoleOf over the known types.
            if (c.Contract == CrewContract.QuickHire)
            {
                if (c.Role != CrewRole.Captain)
                    why.Add("A day pilot hired as first officer flies as one.");
            }
            else if (crews.RoleOf(c, types) != CrewRole.Captain)
                why.Add("Hired as a first officer: make them a captain on the Crew page.");
        }
        // A null set skips this check entirely.
        if (withPlayer is not null && withPlayer.Contains(c.Id))
            why.Add("Flying with you on your trip.");
        return why;
    }

    /// <summary>Whether a trip's cabin requests are scored and it has any.</summary>
    static bool CabinRequestsAsked(Trip trip) => CabinRequests.IsScored(trip) && CabinRequests.Of(trip).Count > 0;

    /// <summary>A quote's shell when it can't be flown: the reasons, and nothing priced.</summary>
    static CrewQuote Quote(Guid tripId, IReadOnlyList<string> problems) => new(tripId, [], problems, 0m, 0m, 0m, 0m, 0m, 0m, 0m, []);

    /// <summary>The airports where a crew plan rests its crew between two occupied legs of the same stop (or the
    /// same trip leg) that meet there and start a new duty.</summary>
    internal static IReadOnlyList<string> RestStopsIn(Trip trip, IReadOnlyList<CrewLegPlanned> legs)
    {
        // Null when the id matches no leg of the trip, or when that leg has no stop.
        int? StopOf(Guid id) => trip.Legs.FirstOrDefault(l => l.Id == id)?.Stop;

        List<string> rests = [];
        for (int i = 1; i < legs.Count; i++)
        {
            CrewLegInput before = legs[i - 1].Leg;
            CrewLegInput leg = legs[i].Leg;
            // A rest needs a new duty that starts where the previous occupied leg ended. For
            // example, KJFK→KBOS followed by a new-duty leg KBOS→KPWM gives KBOS.
            if (!legs[i].NewDuty || !leg.Occupied || !before.Occupied || before.ToIcao != leg.FromIcao) continue;
            // Legs from different trip legs count only when both belong to the same non-null stop;
            // legs of the same trip leg always pass.
            if (before.TripLegId != leg.TripLegId
                && (StopOf(before.TripLegId) is not { } stop || StopOf(leg.TripLegId) != stop)) continue;
            rests.Add(leg.FromIcao);
        }
        return rests;
    }

    /// <summary>The hops of the pending legs, through each leg's stops, with their block hours at the cruise;
    /// a hop with an airport that has no known position is left out.</summary>
    private async Task<List<(string From, string To, double Hours)>> HopsAsync(IReadOnlyList<TripLeg> pending,
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> stops, double cruise, CancellationToken ct)
    {
        List<(string, string)> pairs = [];
        foreach (TripLeg leg in pending)
        {
            string from = leg.FromIcao;
            // With no stops listed, the leg is a single hop. A leg A→B with stops [X, Y] gives
            // A→X, X→Y and Y→B.
            foreach (string via in stops.TryGetValue(leg.Id, out IReadOnlyList<string>? vias) ? vias : [])
            {
                pairs.Add((from, via));
                from = via;
            }
            pairs.Add((from, leg.ToIcao));
        }
        // Positions are fetched once for every airport code in all the hops, rather than once per
        // hop.
        IReadOnlyDictionary<string, AirportPoint> points = await PointsAsync(pairs.SelectMany(p => new[] { p.Item1, p.Item2 }), ct);
        // Each hop is timed as if it left at the Unix epoch, and only its block hours are kept.
        return pairs.Where(p => points.ContainsKey(p.Item1) && points.ContainsKey(p.Item2))
            .Select(p => (p.Item1, p.Item2, CrewLegPlanner.Times(Nm(points[p.Item1], points[p.Item2]), cruise,
                DateTime.UnixEpoch, economy.BlockTime, Ai, 0d).BlockHours))
            .ToList();
    }

    /// <summary>The next crewed, booked trip queued on the same aircraft after this one, if any.</summary>
    private async Task<Guid?> QueuedNextAsync(SaveDbContext db, Trip trip, Guid aircraftId, DateTime now, CancellationToken ct)
    {
        List<Trip> queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Id != trip.Id && t.Status == TripStatus.Booked && t.BookedCaptainId != null && t.BookedAircraftId == aircraftId)
            .ToListAsync(ct);
        // Filtering happens in memory because Stuck, QueuedBefore and SpanOf are ordinary methods.
        // The trip with the earliest span start wins, or null when none qualifies.
        return queued
            .Where(q => !Stuck(q) && QueuedBefore(trip, q, SpanOf(q, now).Item1, now))
            .OrderBy(q => SpanOf(q, now).Item1)
            .Select(q => (Guid?)q.Id)
            .FirstOrDefault();
    }
}
