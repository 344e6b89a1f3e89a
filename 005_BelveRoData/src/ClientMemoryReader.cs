/*
 * Reads what one charter client remembers of past trips with one company and turns it into text.
 * RecallAsync gates on the options and calls RecallTripsAsync, which loads up to twenty settled
 * trips and then fetches services, flight logs, fleet, aircraft types, crew and late notices in
 * batched queries. It builds a PastTrip for each trip in memory and hands them to
 * ClientMemories.Recall, after which RecallAsync may add up to two recent life-history lines.
 * TripAsync describes the trip being judged, and Lines and DossierAsync render the memory through
 * ClientMemories.Line and LastTimeLine. Every query is a no-tracking read.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>A client's memory reassembled from the facts the system keeps.</summary>
internal static class ClientMemoryReader
{
    /// <summary>
    /// Upper bound on settled trips that feed one memory, applied after ordering newest-settled
    /// first.
    /// </summary>
    private const int MostTrips = 20;

    // ── the reassembly ──────────────────────────────────────────────────

    /// <summary>A client's memory — the trips behind them and, when the dial
    /// allows, the facts of their life.</summary>
    public static async Task<ClientMemory> RecallAsync(SaveDbContext db, Guid clientId,
        Guid companyId, Guid? exceptTripId,
        ClientMemoryOptions o, CancellationToken ct,
        ClientLivesOptions? lives = null, DateTime? nowUtc = null, LateNoticeOptions? late = null)
    {
        // A disabled dial returns the empty memory before any database query runs.
        if (!o.Enabled) return ClientMemory.None;

        var memory = await RecallTripsAsync(db, clientId, companyId, exceptTripId, o, ct, late);

        // The facts of a life — only when the facts are on, only within the
        // dial's window, only the two most recent.
        if (lives is not { LifeEventsOn: true } || nowUtc is not { } now) return memory;
        // The window counts back in average-length years, so MemoryYears of 2 gives now minus
        // 730.5 days.
        var since = now.AddDays(-365.25 * lives.LifeEvents.MemoryYears);

        // Take(2) runs after the newest-first ordering, so only the two most recent life events
        // (the kinds ClientLifeEvents draws) inside the window survive.
        var lasting = await db.ClientHistories.AsNoTracking()
            .Where(h => h.ClientId == clientId && h.CompanyId == companyId
                     && (h.Kind == ClientHistoryKind.Promotion || h.Kind == ClientHistoryKind.SecondHome
                         || h.Kind == ClientHistoryKind.Move || h.Kind == ClientHistoryKind.Child
                         || h.Kind == ClientHistoryKind.Retirement)
                     && h.AtUtc >= since)
            .OrderByDescending(h => h.AtUtc)
            .Select(h => h.Line)
            .Take(2)
            .ToListAsync(ct);

        // With no history lines the trip memory is returned as it is; otherwise a copy carries
        // them as Lasting.
        return lasting.Count == 0 ? memory : memory with { Lasting = lasting };
    }

    /// <summary>The trips behind the memory — the same reassembly, placed with
    /// the facts the system keeps.</summary>
    private static async Task<ClientMemory> RecallTripsAsync(SaveDbContext db, Guid clientId,
        Guid companyId, Guid? exceptTripId,
        ClientMemoryOptions o, CancellationToken ct, LateNoticeOptions? late = null)
    {
        // Only settled trips count, excluding the trip being judged as well as ferry, freelance
        // and contract trips; a null exceptTripId excludes nothing.
        var trips = await db.Trips.AsNoTracking()
            .Include(t => t.Legs)            // children loaded with their parent
            .Where(t => t.ClientId == clientId && t.CompanyId == companyId
                     && t.SettledUtc != null && t.Id != exceptTripId
                     && !t.IsFerry && !t.IsFreelance && t.ContractId == null)
            .OrderByDescending(t => t.SettledUtc)
            .Take(MostTrips)
            .ToListAsync(ct);
        // No qualifying trips means an empty memory, and none of the later queries run.
        if (trips.Count == 0) return ClientMemory.None;

        var ids = trips.Select(t => t.Id).ToList();
        // Occupied legs across every loaded trip, gathered only to collect their flight log ids
        // for a single query.
        var legIdsForLogs = trips.SelectMany(t => t.Legs.Where(l => l.IsOccupied)).ToList();

        // Services for all trips come in one query; Past later keeps only those on each trip's own
        // occupied legs.
        var services = await db.LegServices.AsNoTracking()
            .Where(s => ids.Contains(s.TripId))
            .Select(s => new { s.TripId, s.LegId, s.Kind })
            .ToListAsync(ct);

        // Flown evidence behind them — keyed by log id; one round trip.
        var logIds = legIdsForLogs.Where(l => l.FlightLogId != null)
            .Select(l => l.FlightLogId!.Value).ToList();
        // Keyed by log id so Past can look logs up; the ContainsKey checks there cover leg log ids
        // that found no row.
        var logs = await db.FlightLogs.AsNoTracking().Where(f => logIds.Contains(f.Id))
            .Select(f => new { f.Id, f.AircraftId, f.AircraftTypeName,
                 f.TouchdownVerticalSpeedFpm, f.Bounces, f.DrinksSpilled, f.MealSpilled })
            .ToDictionaryAsync(f => f.Id, ct);

        // A tail's identity, while it's still in the fleet; once it's gone it
        // isn't, and the type name carries the memory.
        var fleet = await db.Aircraft.AsNoTracking().Include(a => a.Type).ToListAsync(ct);
        // All types are loaded so Tail can match a logged type name when the aircraft is no longer
        // in the fleet.
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);

        // The crew behind the trips and the company's own. One round trip.
        var captainIds = trips
            .Where(t => t.CaptainId != null).Select(t => t.CaptainId!.Value).Distinct().ToList();
        // Captains of these trips are included even from another company so their names resolve;
        // activeCrew below narrows to this company's active members.
        var crew = await db.Crew.AsNoTracking()
            .Where(c => captainIds.Contains(c.Id) || c.CompanyId == companyId)
            .ToListAsync(ct);

        // The notices behind the trips — only when the late-notice options are
        // given; otherwise the past keeps quiet about them.
        var tripIds = ids.Select(id => (Guid?)id).ToList();
        // Without late-notice options the list stays empty and Notice yields null for every trip.
        var notices = late is null
            ? []
            : await db.ClientContacts.AsNoTracking()
                .Where(c => c.Kind == "late" && tripIds.Contains(c.TripId)
                    && (c.Result == "kept" || c.Result == "broken"))
                .Select(c => new { c.TripId, c.Stop, c.Result, c.AnnouncedUtc, c.LeadMinutes })
                .ToListAsync(ct);

        // ── one pass, judged into PastTrips ──
        PastNotice? Notice(Trip t)
        {
            // A leg broke late → the memory of a broken wait. Else a kept notice
            // given early enough → a kept arrival.
            var mine = notices.Where(n => n.TripId == t.Id).ToList();
            // A broken notice outranks any kept one on the same trip.
            var broken = mine.FirstOrDefault(n => n.Result == "broken");
            if (broken != null)
            {
                // The arrival time is the latest completion among occupied, completed legs at the
                // broken notice's stop.
                var completed = t.Legs.Where(l => l.IsOccupied && l.Stop == broken.Stop
                    && l.Status == LegStatus.Flown).Max(l => l.CompletedUtc);
                return new PastNotice(true, broken.AnnouncedUtc, completed, false);
            }
            // After the broken check every remaining notice is kept; one counts only if IsEarly
            // accepts its lead time.
            var kept = mine.FirstOrDefault(n =>
                late is not null && LateNotices.IsEarly(n.LeadMinutes, late));
            return kept is null ? null : new PastNotice(false, kept.AnnouncedUtc, null, true);
        }

        PastTail Tail(Guid id, string? loggedType)
        {
            // A tail still in the fleet keeps its registration; otherwise the registration is
            // empty and the name comes from the type whose JetCardName matches the logged name,
            // then the logged name itself, then empty.
            var ac = fleet.FirstOrDefault(a => a.Id == id);
            if (ac is not null)
                return new PastTail(id, ac.Registration, ac.Type?.DisplayName ?? "");
            var type = types.FirstOrDefault(t => t.JetCardName == loggedType);
            return new PastTail(id, "", type?.DisplayName ?? loggedType ?? "");
        }

        PastTrip Past(Trip t)
        {
            // Ordering by Sequence makes LastOrDefault below pick the last flown leg in the trip's
            // own order.
            var occupied = t.Legs.Where(l => l.IsOccupied).OrderBy(l => l.Sequence).ToList();
            var flown = occupied.Where(l => l.Status == LegStatus.Flown).ToList();
            // One tail per distinct aircraft on completed legs, each given the type name from the
            // first of its legs whose log was loaded.
            var tails = flown.Where(l => l.AircraftId != null)
                .Select(l => l.AircraftId!.Value).Distinct()
                .Select(id => Tail(id, flown.Where(l => l.AircraftId == id &&
                        l.FlightLogId is { } lid && logs.ContainsKey(lid))
                    .Select(l => logs[l.FlightLogId!.Value].AircraftTypeName).FirstOrDefault()))
                .ToList();

            var legIds = occupied.Select(l => l.Id).ToHashSet();
            var serviceKinds = services
                .Where(s => s.TripId == t.Id && legIds.Contains(s.LegId))
                .Select(s => s.Kind).Distinct().ToList();

            // Touchdown, bounces and spills come only from the last completed leg with a loaded
            // log; with none, bounces are 0 and there is no spill.
            var last = flown.LastOrDefault(l => l.FlightLogId != null && logs.ContainsKey(l.FlightLogId!.Value));
            var f = last == null ? null : logs[last.FlightLogId!.Value];

            // Only the requests that were served.
            var requests = CabinRequests.FromJson(t.RequestResultsJson)
                .Where(r => r.Result == RequestResult.Met)
                .Select(r => r.Request).ToList();

            // SettledUtc is non-null here because the trip query required it; the captain's name
            // is null when the id matches no loaded crew member.
            return new PastTrip(t.Id, t.SettledUtc!.Value, t.Outcome,
                TripRules.LateWithoutReason(t), tails, t.CaptainId,
                t.CaptainId is { } cid ? crew.FirstOrDefault(c => c.Id == cid)?.Name : null,
                serviceKinds,
                f?.TouchdownVerticalSpeedFpm,
                f?.Bounces ?? 0,
                f?.DrinksSpilled == true || f?.MealSpilled == true,
                requests,
                t.DivertedAtIcao,
                Notice(t));
        }

        // Past trips keep the newest-settled-first order of the query.
        var past = trips.Select(Past).ToList();
        // Fleet ids and active crew ids let Recall tell which remembered tails and captains are
        // still with the company.
        var activeCrew = crew.Where(c => c.CompanyId == companyId && c.Status == CrewStatus.Hired)
            .Select(c => c.Id).ToHashSet();
        return ClientMemories.Recall(past,
            fleet.Select(a => a.Id).ToHashSet(), activeCrew, o);
    }

    /// <summary>The trip being judged — its tails, its captain and the
    /// services on its occupied legs.</summary>
    public static async Task<MemoryTrip> TripAsync(SaveDbContext db, Trip trip, Aircraft? jet,
        CancellationToken ct)
    {
        // Only occupied legs describe the trip, matching how past trips are judged.
        var legs = trip.Legs.Where(l => l.IsOccupied).ToList();
        var ids = legs.Where(l => l.AircraftId != null).Select(l => l.AircraftId!.Value)
            .Distinct().ToList();
        // With no aircraft on any occupied leg, the passed jet stands in, then the booked
        // aircraft; with neither, tails stay empty.
        if (ids.Count == 0 && (jet?.Id ?? trip.BookedAircraftId) is { } booked) ids.Add(booked);
        var fleet = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => ids.Contains(a.Id)).ToListAsync(ct);
        var tails = ids.Select(id =>
        {
            // The passed jet covers an id the database query did not return.
            var ac = fleet.FirstOrDefault(a => a.Id == id)
                ?? (jet is not null && jet.Id == id ? jet : null);
            // An aircraft found nowhere still yields a tail, with empty registration and name.
            return ac == null ? new PastTail(id, "", "")
                              : new PastTail(id, ac.Registration, ac.Type?.DisplayName ?? "");
        }).ToList();

        var legIds = legs.Select(l => l.Id).ToList();
        // No occupied legs means no service query and an empty list.
        var landing = legIds.Count == 0 ? new List<LegServiceKind>() :
            await db.LegServices.AsNoTracking()
                .Where(s => s.TripId == trip.Id && legIds.Contains(s.LegId))
                .Select(s => s.Kind).Distinct().ToListAsync(ct);
        return new MemoryTrip(tails, trip.CaptainId, landing);
    }

    // ── lines ───────────────────────────────────────────────────────────

    /// <summary>Lines for the stream, the kit, and the dossier — the memory in
    /// the requester's own voice.</summary>
    public static IReadOnlyList<string> Lines(ClientMemory memory, string clientName,
        MemoryTrip? trip, ClientMemoryOptions o)
    {
        // Order is fixed: remembered asks first, then the last-time line, then life-history lines.
        var lines = memory.Asks.Select(a => ClientMemories.Line(a, trip, o)).ToList();
        if (memory.LastTime is not null) lines.Add(LastTimeLine(clientName, memory.LastTime));
        lines.AddRange((memory.Lasting ?? []).Select(kept => LastTimeLine(clientName, kept)));
        return lines;
    }

    /// <summary>The dossier's memory entries for a trip.</summary>
    public static async Task<IReadOnlyList<DossierReason>> DossierAsync(SaveDbContext db,
        Trip trip, ClientMemoryOptions o, CancellationToken ct,
        ClientLivesOptions? lives = null, DateTime? nowUtc = null, LateNoticeOptions? late = null)
    {
        // A disabled dial, a trip without a client or one ClientMemories.Takes rejects gets no
        // entries.
        if (!o.Enabled || trip.ClientId is not { } cid || !ClientMemories.Takes(trip))
            return [];
        // The first Companies row is taken with no filter or ordering, and its id scopes the
        // recall.
        var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(ct);
        if (company is null) return [];

        // The trip's own id is excluded so it never appears in its own memory.
        var memory = await RecallAsync(db, cid, company.Id, trip.Id, o, ct, lives, nowUtc, late);
        if (memory.IsEmpty) return [];

        // The company's active aircraft is loaded only when the trip has no occupied legs and no
        // booked aircraft, giving TripAsync a tail to judge by.
        var jet = !trip.Legs.Any(l => l.IsOccupied) && trip.BookedAircraftId is null
            ? await db.Aircraft.AsNoTracking()
                .Include(a => a.Type).FirstOrDefaultAsync(
                    a => a.Id == company.ActiveAircraftId, ct)
            : null;
        MemoryTrip? judged = await TripAsync(db, trip, jet, ct);

        // Each ask becomes a Memory entry labelled Remembers, phrased against the judged trip.
        var reasons = memory.Asks.Select(a =>
            new DossierReason(DossierKind.Memory, "Remembers",
                              ClientMemories.Line(a, judged, o))).ToList();
        // LastTimeLine falls back to a generic name, so an empty client name with a line "Same
        // seat please" gives The client: “Same seat please”.
        if (memory.LastTime is { } last)
            reasons.Add(new DossierReason(DossierKind.Memory, "Last time",
                                          LastTimeLine(trip.ClientName, last)));
        // Life-history lines reuse the Remembers label and the same quoted format.
        foreach (var kept in memory.Lasting ?? [])
            reasons.Add(new DossierReason(DossierKind.Memory, "Remembers",
                                          LastTimeLine(trip.ClientName, kept)));
        return reasons;
    }

    /// <summary>A remembered line in the client's own voice, under the client's
    /// name.</summary>
    public static string LastTimeLine(string clientName, string last) =>
        $"{(clientName.Length > 0 ? clientName : "The client")}: “{last}”";
}
