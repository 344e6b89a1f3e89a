using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>What the dispatcher needs to know about a planned trip (X-b/X-d/X-e/X-f/X-k) - server reads with the shared vocabulary (market, route, weather,
/// approved schedule); client needs beyond the cached vocabulary are explicit remote reads from savepoint sources.
///
/// The abstraction carries only what the host has; anything a device decides about its own savepoint without the host's live server truth is its own ordinary
/// derivation, not a service default. A Local member still declares its capability and stays listed under its service.</summary>
public interface ITripDossierService
{
    /// <summary>Read one trip's dossier cross the host - freshness-prioritised by what the dispatcher does with its answer: one named-fields GET, opt-in
    /// (the widget looks no further than the trip opened in it - circle joins through airports/open, freight through the loads board - without a shell pull:
    /// what the host owes is a read path that joins only what it is asked, never pruned everywhere). Server-only; distance/duration fall back to the savepoint
    /// great-circle estimate so the request never dies on a stale read.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<Dossier?> DossierAsync(Trip trip, CancellationToken ct = default);

    /// <summary>Read one trip's dossier by id - the deep-link WHEN it has nothing in hand (a saved Rebook, a trip agreed with
    /// notice): circle and freight both, the two joins, and the same fallbacks as <see cref="DossierAsync"/> - for a trip opened on its afternoon
    /// the host joined is yesterday's, and the dossier is what told the truth there. Server-only; never pruned, never warmed - the
    /// faraway-tender lesson, opt-in costs nothing left standing.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<Dossier?> DossierForAsync(Guid tripId, CancellationToken ct = default);

    /// <summary>Per-trip motive, flown so far (why charter): who is asking and the company's
    /// reputation there - the dispatcher's word when a requested move would cost the client their hours. It is read from the pilot's own savepoint
    /// (<c>MotiveContext</c>); the read joins one flight log and one row.</summary>
    [Online(OnlineRun.Local)]
    Task<MotiveContext?> MotiveContextAsync(CancellationToken ct = default);

    /// <summary>For each trip listed, how it came about: a rival's offer working, or its own asking. Home work is deliberately absent - it speaks each
    /// new trip's own word. Server-only join; the reads outlive the offer they were built from, and nothing here is meant against any other independent company - and the forward
    /// doctrine holds: names repeat across independent companies, so a name alone maps to no company at all.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyDictionary<Guid, TripMotive>> MotivesAsync(IReadOnlyList<Guid> tripIds,
        CancellationToken ct = default);

    /// <summary>Forget the remembered airports - the pilot's own bookkeeping rather than a read, so there is nothing for the host to say.</summary>
    [Online(OnlineRun.Local)]
    void ForgetAirports();

    /// <summary>The shown trip's visit briefing for the leg being planned - the host joins the one airport lookup against the parking
    /// it can see, and the server adds the fuel quote and the ARINC 424 companion rows end to end: the same shape here, one
    /// GET, nothing local.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<CharterBriefing?> BriefingAsync(Trip trip, TripLeg leg, OfpDetails? plan,
        CancellationToken ct = default);

    /// <summary>The briefing for a trip by id - a rebook's reads, and any deep link that holds no Trip to hand.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<CharterBriefing?> BriefingForAsync(Guid tripId, Guid legId, OfpDetails? plan,
        CancellationToken ct = default);

    /// <summary>One airport's display name ("EGGW - London Luton") from the host's airports seed.</summary>
    [Online(OnlineRun.Server, ReadOnly = true, Keep = true)]
    Task<string> NameAsync(string icao, CancellationToken ct = default);

    /// <summary>How many came about this Client reads the timetable card beside its repeat - what there is to remember:
    /// null is not a Client at all, so no router idle and no page counts to zero (departures only, one SQL pass on the host).
    /// Server-only: one count across
    /// the Operator's whole completed rows (counterparty equals this company's Operator id) - the same count the retired local client card announced.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<int> TripsFlownAsync(Guid? clientId, CancellationToken ct = default);

    /// <summary>Weather for several airports at once, for the route sidebar, allowing early an order-stamped anonymous sweep
    /// during a server-owned enrichment cooldown (the load handlers measured a FRESH dial per airport;
    /// the cache's old copies are not measurements). The cooldown is the server's to answer:
    /// nothing is stamped when a sweep is refused. Local overlap is application-singleflighted; WAN singleflight is a future transport/cost decision.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<AirportsWeather?> WeatherAsync(IReadOnlyList<string> icaos, CancellationToken ct = default);
}
