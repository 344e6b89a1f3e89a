/*
 * Builds one snapshot of what the world map shows, for whichever layers are switched on, in a
 * background pass. ReadAsync queues the pass on the thread pool behind a one-slot semaphore.
 * MarksAsync starts every needed source at once, then awaits each in turn, turning its answer into
 * traffic, areas, pins or legs plus a legend note. Most sources go through Kept, which shares a
 * timestamped dictionary of last reads: a read under twenty seconds old is reused, and a failing
 * source falls back to a read under five minutes old, marked as last read. The region rings are
 * read once and held for the life of the feed, while VATSIM coverage is asked afresh on every
 * pass.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Controls;

/// <summary>
/// Reads the earth's layers: the company's fleet and crew, the flights in the air, the legs of
/// her bookings and the trip in hand, and the areas of the regions, the airports' alerts and
/// VATSIM's coverage. One read at a time, off the UI thread.
/// </summary>
public sealed class EarthLayersFeed(
    ICharterBoardService board,
    VatsimFeed vatsim,
    SimConnectManager sim,
    ILogger<EarthLayersFeed> logger,
    IAirportService? airports = null,
    IFleetService? fleet = null,
    ICrewService? crew = null,
    ICrewFlightService? crewFlights = null,
    IClientService? clients = null,
    IEventService? events = null,
    ITripService? trips = null)
{
    /// <summary>
    /// The company's aircraft and crew come through this helper, both for the fleet layer and, with
    /// the fleet off, for the set of trips flown by the crew.
    /// </summary>
    private readonly CompanyOnMap _company = new(board, fleet, crew, crewFlights, sim, logger);
    private readonly ClientsOnMap _clients = new(clients, logger);
    /// <summary>
    /// Set by the first successful RingsAsync and reused by every later pass with no expiry; a
    /// failed read leaves it null, so the next pass tries again.
    /// </summary>
    private IReadOnlyList<MapArea>? _rings;

    // What each source last gave, with when it was read.
    private readonly Dictionary<string, (long Read, object Value)> _kept = [];

    // How often a source was actually asked rather than answered from what was kept.
    private int _serverReads;

    // A kept read answers for KeptFor; when a new read fails, it stands in for StandsInFor,
    // and after that the legend says the read couldn't be had.
    internal static readonly TimeSpan KeptFor = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Example: a read 30 seconds old is asked again, and if that ask throws, the 30-second read
    /// comes back as stale; a read 6 minutes old lets the failure through to the caller.
    /// </summary>
    internal static readonly TimeSpan StandsInFor = TimeSpan.FromMinutes(5);

    // The legend's words for a source that couldn't be read.
    internal const string Unread = "Couldn't be read";

    // One read at a time.
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Read with Volatile because the counter is bumped with Interlocked on thread-pool threads and
    /// may be read from another thread.
    /// </summary>
    internal int ServerReads => Volatile.Read(ref _serverReads);

    /// <summary>
    /// Answers from the kept dictionary when the key's last read is under KeptFor old; otherwise it
    /// asks the source and stores the answer with a fresh timestamp. A failure becomes a stale
    /// answer only when an earlier read exists and is under StandsInFor old. With no earlier read,
    /// or an older one, the exception filter is false and the exception reaches the caller, whose
    /// catch writes Unread.
    /// </summary>
    private async Task<Got<T>> Kept<T>(string key, Func<Task<T>> read)
    {
        (long Read, object Value) last;
        bool had;
        // The lock guards only the dictionary; the source itself is asked outside it, so a slow
        // read holds no lock.
        lock (_kept) had = _kept.TryGetValue(key, out last);
        if (had && Stopwatch.GetElapsedTime(last.Read) < KeptFor)
            return new(Value: (T)last.Value, Stale: false);

        // Counted before the read, so an ask that fails still counts.
        Interlocked.Increment(ref _serverReads);
        try
        {
            var value = await read();
            // The timestamp is taken after the read finishes, so KeptFor runs from when the answer
            // arrived.
            lock (_kept) _kept[key] = (Stopwatch.GetTimestamp(), value!);
            return new(Value: value, Stale: false);
        }
        catch (Exception ex) when (had && Stopwatch.GetElapsedTime(last.Read) < StandsInFor)
        {
            // The filter is evaluated before the catch is entered, so a failure outside the window
            // is not logged here at all.
            logger.LogWarning(ex, "The earth's layers couldn't read {Key}; its last read stands in", key);
            return new(Value: (T)last.Value, Stale: true);
        }
    }

    internal TimeSpan? KeptAgeForTest(string key)
    {
        // Null when the key has never been read successfully.
        lock (_kept) return _kept.TryGetValue(key, out var last) ? Stopwatch.GetElapsedTime(last.Read) : null;
    }

    // Ages every kept read, so a test needn't sit out what it was watching.
    internal void AgeForTest(TimeSpan by)
    {
        // Stopwatch timestamps count Frequency ticks a second, so subtracting seconds times
        // Frequency makes each read look that much older; aging by 25 seconds moves a fresh read
        // past KeptFor but leaves it inside StandsInFor.
        var ticks = (long)(by.TotalSeconds * Stopwatch.Frequency);
        lock (_kept)
            foreach (var key in _kept.Keys.ToList()) _kept[key] = (_kept[key].Read - ticks, _kept[key].Value);
    }

    // What the legend says of a set as read or as last read: the same set, but the reading
    // may be minutes old, and a page should be able to say that rather than not say it.
    private static string Noted(string note, bool stale) => stale ? note + ", as last read" : note;

    // The thread the last read was built on.
    internal int BuiltOn { get; private set; }

    /// <summary>
    /// Returns Marks.None at once when no layers are on, without queueing work or touching BuiltOn.
    /// Otherwise the pass runs on the thread pool and first waits for any pass already in progress,
    /// so two passes never interleave.
    /// </summary>
    public Task<Marks> ReadAsync(EarthLayer layers)
    {
        if (layers == EarthLayer.None) return Task.FromResult(Marks.None);
        return Task.Run(async () =>
        {
            await _one.WaitAsync();
            try
            {
                var marks = await MarksAsync(layers);
                // Set after the awaits, so it records the thread the pass finished on, which may
                // differ from the one it started on.
                BuiltOn = Environment.CurrentManagedThreadId;
                return marks;
            }
            finally { _one.Release(); }
        });
    }

    private async Task<Marks> MarksAsync(EarthLayer layers)
    {
        bool On(EarthLayer layer) => layers.HasFlag(layer);

        // The fleet read carries the crew trips too, so the lighter crew-trips read is used only
        // when traffic is on and the fleet is off; with neither on, company stays
        // CompanyOnMap.None.
        var showFleet = On(EarthLayer.Fleet);
        var showTraffic = On(EarthLayer.Traffic);

        // Every source is asked at once; each is awaited in turn below.
        Task<Got<CompanyOnMap.Layer>>? companyRead = showFleet
            ? Kept<CompanyOnMap.Layer>("fleet", _company.ReadAsync)
            : showTraffic ? CrewTripsAsync() : null;
        var flightsRead = showTraffic ? Kept("flights", () => board.LiveFlightsAsync(default)) : null;
        var playersRead = On(EarthLayer.Players) ? Kept("players", () => board.PlayerFlightsAsync(default)) : null;
        // Busy shading is drawn over the region rings, so the rings are read for either layer.
        var ringsRead = On(EarthLayer.Busy) || On(EarthLayer.Regions) ? RingsAsync() : null;
        var busyRead = On(EarthLayer.Busy) ? Kept("busy", () => board.BusyAsync(default)) : null;
        var alertsRead = On(EarthLayer.Closures) && airports is not null
            ? Kept("alerts", () => airports.AlertsAsync(default))
            : null;
        // VATSIM coverage bypasses Kept and is asked on every pass.
        var vatsimRead = On(EarthLayer.Vatsim) ? vatsim.CoverageAsync(default) : null;
        var clientsRead = On(EarthLayer.Clients) ? Kept<IReadOnlyList<MapClientSpot>>("clients", _clients.ReadAsync) : null;
        var eventsRead = On(EarthLayer.Events) && events is not null ? EventsAsync(events) : null;
        // Routes are read only when a trip service was given and at least one of Bookings or Trips
        // is on.
        var routesRead = (layers & (EarthLayer.Bookings | EarthLayer.Trips)) != 0 && trips is not null
            ? RoutesAsync(layers, trips)
            : null;
        // Attached before the first await, while every read is still pending.
        Observe(companyRead, flightsRead, playersRead, ringsRead, busyRead, alertsRead, vatsimRead, clientsRead, eventsRead, routesRead);

        var notes = new Dictionary<EarthLayer, string>();
        var areas = new List<MapArea>();
        var traffic = new List<MapTraffic>();

        // If the company read fails, the traffic filter and the "You" check below work from
        // CompanyOnMap.None.
        var company = CompanyOnMap.None;
        if (companyRead != null)
        {
            try
            {
                var got = await companyRead;
                company = got.Value;
                if (showFleet)
                    notes[EarthLayer.Fleet] = Noted($"{company.Fleet.Count} aircraft, {company.Crew.Count} crew", got.Stale);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The fleet couldn't be read for the earth's layers");
                if (showFleet) notes[EarthLayer.Fleet] = Unread;
            }
        }

        if (flightsRead != null)
        {
            try
            {
                var (flights, stale) = await flightsRead;
                // With the fleet shown, flights on crew trips are left out of traffic and out of
                // the count; with it off they stay in, and Airborne is still given the crew trips
                // set.
                var inAir = flights.Where(f => !showFleet || !company.CrewTrips.Contains(f.TripId)).ToList();
                traffic.AddRange(inAir.Select(f => MapScenes.Airborne(f, company.CrewTrips)));
                notes[EarthLayer.Traffic] = Noted($"{inAir.Count} in the air", stale);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The flights in the air couldn't be read for the earth's layers");
                notes[EarthLayer.Traffic] = Unread;
            }

            // The simulator's own aircraft is added as "You" when its latest sample is airborne
            // and no fleet entry has Kind "flying"; this runs even when the flights read failed.
            var sample = sim.LatestSample;
            if (sample is { OnGround: false } && !company.Fleet.Any(f => f.Kind == "flying"))
                traffic.Add(new MapTraffic(
                    sample.Latitude, sample.Longitude, sample.HeadingTrueDeg, "You",
                    $"<b>Your flight</b><br/>{sample.AltitudeFt:N0} ft · {sample.GroundSpeedKt:N0} kt",
                    "player", false, null, null));
        }

        if (playersRead != null)
        {
            try
            {
                var (players, stale) = await playersRead;
                traffic.AddRange(players.Select(MapScenes.Player));
                notes[EarthLayer.Players] = Noted($"{players.Count} flying", stale);
            }
            catch (Exception ex)
            {
                // Logged at debug level, unlike the other sources.
                logger.LogDebug(ex, "The other players' flights couldn't be read for the earth's layers");
                notes[EarthLayer.Players] = Unread;
            }
        }

        if (ringsRead != null)
        {
            IReadOnlyList<MapArea>? rings = null;
            try
            {
                rings = await ringsRead;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The regions couldn't be read for the earth's layers");
            }

            Got<IReadOnlyList<RegionBusy>>? busy = null;
            if (busyRead != null)
            {
                try
                {
                    busy = await busyRead;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "How busy the regions are couldn't be read for the earth's layers");
                }
            }

            // Shading needs both reads; if either is missing, the else branch falls back to plain
            // rings for Regions.
            if (rings != null && busy is { } busyGot)
            {
                // Keyed by RegionId, so each ring with a matching Id is replaced by its shaded
                // form and every other ring passes through unchanged.
                var by = busyGot.Value.ToDictionary(x => x.RegionId);
                areas.AddRange(rings.Select(ring =>
                    ring.Id is { } id && by.TryGetValue(id, out var regionBusy)
                        ? MapScenes.Busy(ring, regionBusy, ring.Label)
                        : ring));
                // Shade 2 counts as usual: for shades 3, 2, 1 and 4 the note reads "2 busier than
                // usual, 1 quieter". An empty busy list gives the seasons note, and while shading
                // is in place no Regions note is written.
                notes[EarthLayer.Busy] = by.Count != 0
                    ? Noted($"{by.Values.Count(x => x.Shade > 2)} busier than usual, {by.Values.Count(x => x.Shade < 2)} quieter", busyGot.Stale)
                    : "Once the world's seasons are on";
            }
            else
            {
                // Rings still draw for Regions when only the busy read failed, while Busy says
                // Unread.
                if (On(EarthLayer.Busy)) notes[EarthLayer.Busy] = Unread;
                if (On(EarthLayer.Regions))
                {
                    if (rings != null) areas.AddRange(rings);
                    notes[EarthLayer.Regions] = rings == null ? Unread : $"{rings.Count} regions";
                }
            }
        }

        if (alertsRead != null)
        {
            try
            {
                var (alerts, stale) = await alertsRead;
                // Crowd alerts get a radius of 20 and every other kind 30; the ICAO and the text
                // are HTML-escaped before going into the label.
                areas.AddRange(alerts.Select(a => new MapArea(
                    a.Kind, null, a.Latitude, a.Longitude, a.Kind == "crowd" ? 20 : 30, a.Icao,
                    "<b>" + MapScenes.Html(a.Icao) + "</b><br/>" + MapScenes.Html(a.Text), null)));
                // Groups follow the order in which kinds first appear, and any kind other than
                // crowd or closed is named below minimums: two closed alerts then one crowd alert
                // read "2 closed, 1 crowded by an event".
                notes[EarthLayer.Closures] = Noted(
                    alerts.Count == 0
                        ? "None now"
                        : string.Join(", ", alerts.GroupBy(a => a.Kind).Select(g =>
                            $"{g.Count()} {(g.Key == "crowd" ? "crowded by an event" : g.Key == "closed" ? "closed" : "below minimums")}")),
                    stale);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Couldn't read the airports' alerts for the earth's layers");
                notes[EarthLayer.Closures] = Unread;
            }
        }

        if (vatsimRead != null)
        {
            try
            {
                var coverage = await vatsimRead;
                areas.AddRange(coverage.Areas);
                notes[EarthLayer.Vatsim] = coverage.Status;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "VATSIM's coverage couldn't be read for the earth's layers");
                notes[EarthLayer.Vatsim] = Unread;
            }
        }

        // Stays empty when the client read fails or the layer is off, so the overlay always gets a
        // list.
        IReadOnlyList<MapClientSpot> holders = [];
        if (clientsRead != null)
        {
            try
            {
                var got = await clientsRead;
                holders = got.Value;
                notes[EarthLayer.Clients] = Noted($"{holders.Count} where they are", got.Stale);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The card holders couldn't be read for the earth's layers");
                notes[EarthLayer.Clients] = Unread;
            }
        }

        // Areas, traffic, fleet, crew and client spots become pins and earth areas here; event
        // pins and route legs are added afterwards and do not go through this step.
        var (pins, earthAreas) = EarthLayers.Of(
            new MapOverlay(areas, traffic, [], [], 0, company.Fleet, company.Crew, holders), null);

        if (eventsRead != null)
        {
            try
            {
                var (eventPins, note) = await eventsRead;
                pins.AddRange(eventPins);
                notes[EarthLayer.Events] = note;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The events couldn't be read for the earth's layers");
                notes[EarthLayer.Events] = Unread;
            }
        }

        var legs = new List<EarthLeg>();
        if (routesRead != null)
        {
            // Awaited without a catch because RoutesAsync handles each of its own failures and
            // reports them as notes.
            var (routeLegs, routeNotes) = await routesRead;
            legs.AddRange(routeLegs);
            // A route note replaces any entry already held for the same layer.
            foreach (var (layer, note) in routeNotes) notes[layer] = note;
        }

        return new Marks(legs, pins, earthAreas, notes);
    }

    // With the fleet off, the traffic still needs to know which flights are the crew's.
    private async Task<Got<CompanyOnMap.Layer>> CrewTripsAsync()
    {
        // Kept under its own key, apart from "fleet", so turning the fleet on or off never answers
        // one read with the other's value.
        var (crewTrips, stale) = await Kept<IReadOnlySet<Guid>>("crew trips", _company.CrewTripsAsync);
        return new(CompanyOnMap.None with { CrewTrips = crewTrips }, stale);
    }

    // A read that isn't awaited after an earlier one threw still has its failure observed.
    private static void Observe(params Task?[] reads)
    {
        // Reading t.Exception marks the fault as observed; the continuation runs only on faults
        // and inline, so a read that succeeds costs nothing more.
        foreach (var read in reads)
            read?.ContinueWith(
                t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    private async Task<IReadOnlyList<MapArea>> RingsAsync()
    {
        // Once built, the rings are never read again; positions for every distinct airport across
        // all regions come from one call.
        if (_rings != null) return _rings;
        var regions = await board.RegionsAsync(default);
        var at = await board.PositionsAsync(regions.SelectMany(r => r.Airports).Distinct(), default);
        // Regions for which MapScenes.Region returns null are dropped by OfType.
        IReadOnlyList<MapArea> rings = [.. regions.Select(r => MapScenes.Region(r, at)).OfType<MapArea>()];
        _rings = rings;
        return rings;
    }

    private async Task<(List<EarthPin> Pins, string Note)> EventsAsync(IEventService events)
    {
        // Today is taken from AppClock in UTC, so the week's window turns at UTC midnight.
        var today = DateOnly.FromDateTime(AppClock.UtcNow);
        var (listings, stale) = await Kept("events", () => events.UpcomingAsync(default));
        // Keeps tier A or S events that are not over yet and start within seven days, with an
        // airport code of at least three characters; an event starting eight days out is left off,
        // and one ending today is kept.
        var big = listings
            .Where(e => e.Tier is "A" or "S"
                && e.LastDay >= today
                && e.FirstDay <= today.AddDays(7)
                && e.AirportIcao.Length >= 3)
            .ToList();
        var at = await board.PositionsAsync(big.Select(e => e.AirportIcao).Distinct(), default);

        var pins = new List<EarthPin>();
        foreach (var listing in big)
        {
            // Events whose airport has no position get no pin but are still counted in the note.
            if (!at.TryGetValue(listing.AirportIcao, out var spot)) continue;
            pins.Add(new EarthPin(
                new GeoPoint(spot.Item1, spot.Item2),
                EarthPinKind.Event,
                "airport:" + listing.AirportIcao,
                $"{listing.Name}\n{listing.FirstDay:ddd d MMM}{(listing.LastDay > listing.FirstDay ? $" to {listing.LastDay:ddd d MMM}" : "")} at {listing.AirportIcao}",
                0,
                null));
        }
        return (pins, Noted($"{big.Count} in the coming week", stale));
    }

    /// <summary>
    /// Reads the bookings and the active trip at once, then places every stop of every route in one
    /// positions call and joins consecutive placed stops into legs. Each failure costs only its own
    /// note or the legs, never the whole result.
    /// </summary>
    private async Task<(List<EarthLeg> Legs, List<(EarthLayer Layer, string Note)> Notes)> RoutesAsync(EarthLayer layers, ITripService trips)
    {
        var bookingsRead = layers.HasFlag(EarthLayer.Bookings)
            ? Kept("bookings", () => trips.BookingsAsync(default))
            : null;
        var tripRead = layers.HasFlag(EarthLayer.Trips)
            ? Kept("trip", () => trips.GetActiveTripAsync(default))
            : null;
        Observe(bookingsRead, tripRead);

        var routes = new List<(Trip Trip, bool Booked)>();
        var notes = new List<(EarthLayer Layer, string Note)>();

        if (bookingsRead != null)
        {
            try
            {
                var (bookings, stale) = await bookingsRead;
                routes.AddRange(bookings.Select(b => (b.Trip, true)));
                notes.Add((EarthLayer.Bookings, Noted($"{bookings.Count} booked", stale)));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The bookings couldn't be read for the earth's layers");
                notes.Add((EarthLayer.Bookings, Unread));
            }
        }

        if (tripRead != null)
        {
            try
            {
                var (trip, stale) = await tripRead;
                // A null active trip is a valid answer and is kept like any other value.
                if (trip is not null) routes.Add((trip, false));
                notes.Add((EarthLayer.Trips, Noted(trip is null ? "No trip in hand" : "Your trip in hand", stale)));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The trip in hand couldn't be read for the earth's layers");
                notes.Add((EarthLayer.Trips, Unread));
            }
        }

        var legs = new List<EarthLeg>();
        // Skips the positions call when nothing is booked or in hand.
        if (routes.Count == 0) return (legs, notes);

        try
        {
            var at = await board.PositionsAsync(routes.SelectMany(r => Stops(r.Trip)).Distinct(), default);
            foreach (var (trip, booked) in routes)
            {
                // Unplaced stops are dropped, so for stops A, B, C with B unknown the route draws
                // one leg from A to C; N placed stops give N - 1 legs, and a route with a single
                // placed stop draws nothing.
                var points = Stops(trip)
                    .Where(at.ContainsKey)
                    .Select(icao => new GeoPoint(at[icao].Item1, at[icao].Item2))
                    .ToList();
                for (var i = 1; i < points.Count; i++)
                    legs.Add(new EarthLeg(points[i - 1], points[i], booked ? EarthLegKind.Ahead : EarthLegKind.Route));
            }
        }
        catch (Exception ex)
        {
            // The notes from the reads above are still returned; only the legs are lost.
            logger.LogWarning(ex, "The bookings' airports couldn't be placed for the earth's layers");
        }
        return (legs, notes);
    }

    /// <summary>
    /// Each flown-route step's first item is the airport key that the positions lookup and the leg
    /// order both use.
    /// </summary>
    private static IEnumerable<string> Stops(Trip trip) => Itinerary.FlownRoute(trip).Select(r => r.Item1);

    /// <summary>
    /// One read of the layers' world: the legs and everything the globe is marked with, with
    /// which instrument each line rests on.
    /// </summary>
    public sealed record Marks(
        IReadOnlyList<EarthLeg> Legs,
        IReadOnlyList<EarthPin> Pins,
        IReadOnlyList<EarthArea> Areas,
        IReadOnlyDictionary<EarthLayer, string> Notes)
    {
        /// <summary>
        /// The shared empty result returned when no layers are on.
        /// </summary>
        public static readonly Marks None = new([], [], [], new Dictionary<EarthLayer, string>());
        /// <summary>
        /// Notes don't count, so a pass whose sources all failed is empty while its legend still
        /// lists them as unread.
        /// </summary>
        public bool IsEmpty => Legs.Count == 0 && Pins.Count == 0 && Areas.Count == 0;
    }

    // A source's value, and whether it is a kept read standing in for one that failed.
    private readonly record struct Got<T>(T Value, bool Stale);
}
