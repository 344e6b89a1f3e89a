/*
 * Turns the game's records into map layers: points, lines, circles and tooltip markup that the map
 * control draws. Each method takes data already fetched, often with a dictionary of airport
 * positions keyed by code, and returns map records such as spots, traffic, areas or whole scenes.
 * RegionPicksAsync is the only method that fetches: it loads positions once and then hands each
 * region to RegionPick. Airports missing from the positions dictionary are left off the map rather
 * than guessed at. Text taken from data passes through Html before it goes into tooltip markup,
 * and click targets are "kind:value" strings such as "trip:", "company:" or "aircraft:". Leg and
 * Flight share LegLayers, so a planned route is drawn the same way whether it is being browsed or
 * flown.
 */
using Serilog;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Controls;

internal static class MapScenes
{
    /// <summary>
    /// Null becomes an empty string, so a missing value leaves a blank in a tooltip rather than
    /// failing; every value from data that goes into markup here passes through this.
    /// </summary>
    internal static string Html(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");

    // From many clients on an airport, list the first six rather than the lot.
    internal const int ClientsListed = 6;

    /// <summary>The clients by airport: one spot per airport listing its clients, most loyal first.</summary>
    public static IReadOnlyList<MapClientSpot> Clients(IReadOnlyList<ClientWhereabouts> rows) =>
        [.. rows.GroupBy(r => r.Icao).Select(g =>
        {
            // Each airport's people, the most loyal first, then by name.
            var people = g.OrderByDescending(r => r.Loyalty)
                          .ThenBy(r => r.Name, StringComparer.CurrentCulture)
                          .ToList();
            // A group is never empty, so people[0] always exists; it is the most loyal client, and
            // its coordinates, city and client id stand for the whole airport. For example, with
            // loyalties 5, 9 and 9, the two 9s are ordered by name and the first of them leads.
            var first = people[0];
            // The card's heading uses the first client's city and code; every row in the group
            // shares the code because the grouping is by it.
            var card = new System.Text.StringBuilder($"<b>{Html(first.City)}</b> ({Html(first.Icao)})");
            foreach (var person in people.Take(ClientsListed))
            {
                card.Append("<br/><b>").Append(Html(person.Name)).Append("</b>: ")
                    .Append(Html(person.Why));
                // Optional parts are added only when present, so a client with no span or home
                // gets no empty separator.
                if (person.Since is { } span) card.Append(" · ").Append(Html(span));
                if (person.Home is { } place) card.Append("<br/>Home: ").Append(Html(place));
                foreach (var line in person.Holds)
                    card.Append("<br/>").Append(Html(line));
            }
            if (people.Count > ClientsListed)
                card.Append($"<br/>and {people.Count - ClientsListed} more");
            // The link holds only the first client's id, so with several clients the hint names
            // whose card the click opens.
            card.Append(people.Count == 1 ? "<br/>Click for their card"
                                          : $"<br/>Click for {Html(first.Name)}'s card");
            // The label is the client's name when there is one client and a count otherwise; the
            // final argument carries the same count.
            return new MapClientSpot(
                first.Lat, first.Lon,
                people.Count == 1 ? first.Name : $"{people.Count} clients",
                card.ToString(), "client:" + first.ClientId, people.Count);
        })];

    /// <summary>Another player's flight, as the shared world reports it.</summary>
    public static MapTraffic Player(PlayerFlight f)
    {
        // A space goes between each lowercase letter and the uppercase letter after it, then
        // everything is lowercased, so "TakeoffRoll" reads "takeoff roll". A null phase gives an
        // empty string.
        var phase = System.Text.RegularExpressions
            .Regex.Replace(f.Phase ?? "", "([a-z])([A-Z])", "$1 $2").ToLowerInvariant();
        // The route line appears only when an origin is known; a missing destination prints as
        // "?".
        var ownCompany = f.FromIcao is { Length: > 0 } ? Html(f.FromIcao) + " → " + Html(f.ToIcao ?? "?") + "<br/>" : "";
        // Players' traffic always uses the "other" kind, passes the suspended flag on, and links
        // to the company page only when a company code exists; it never has a trip link.
        return new(f.Lat, f.Lon, f.HeadingDeg, f.Company,
            $"<b>{Html(f.Company)}</b><br/>{ownCompany}{f.AltitudeFt:N0} ft · {f.GroundSpeedKt:N0} kt · {Html(phase)}"
                + (f.Suspended ? "<br/>suspended: it waits where it was" : "")
                + (f.CompanyCode is null ? "" : "<br/>click for its public page"), "other", f.Suspended,
            f.CompanyCode is null ? null : "company:" + f.CompanyCode, null);
    }

    /// <summary>Another carrier's machine as the shared world places it: the player's own crew's flight,
    /// a flight flown by another player's crew, or an operator's charter.</summary>
    public static MapTraffic Airborne(AirborneFlight f, IReadOnlySet<Guid> ownCrewTrips)
    {
        // Built with the invariant culture, so the landing time reads like "14:05z" whatever the
        // machine's settings.
        var route = string.Create(CultureInfo.InvariantCulture,
            $"{Html(f.FromIcao)} → {Html(f.ToIcao)}, {f.Pax} pax<br/>lands {f.LandsUtc:HH:mm}z");
        // The own-crew check comes first, so a trip of the player's own crew is shown as theirs
        // and linked to its trip even when the flight is also marked as crew-flown.
        if (ownCrewTrips.Contains(f.TripId))
            return new MapTraffic(f.Lat, f.Lon, f.HeadingDeg, "Your crew",
                "<b>Your crew's flight</b><br/>" + route + "<br/>Click for its trip",
                "crew", false, null, "trip:" + f.TripId);
        // A machine flown by another player's crew links to its company's public page.
        if (f.Crew)
            return new MapTraffic(f.Lat, f.Lon, f.HeadingDeg, f.Operator,
                "<b>" + Html(f.Operator) + "</b><br/>flown by its crew<br/>" + route
                    + (f.CompanyCode is null ? "" : "<br/>click for its public page"), "other", false,
                f.CompanyCode is { } code ? "company:" + code : null, null);
        // An operator's story line is added only when it has text.
        var story = f.Story is { Length: > 0 } text ? Html(text) + "<br/>" : "";
        // Operator charters use the "npc" kind and link by operator name rather than by a code.
        return new MapTraffic(f.Lat, f.Lon, f.HeadingDeg, f.Operator,
            $"<b>{Html(f.Operator)}</b><br/>{story}{route}<br/>Click for the operator's page", "npc", false,
            null, "operator:" + f.Operator);
    }

    /// <summary>The FBO lines by airport ready to print under the code.</summary>
    public static IReadOnlyDictionary<string, string> FboLines(IEnumerable<FboArrivalStats> fbos) =>
        fbos.GroupBy(f => f.AirportIcao, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key,
                g => string.Join("<br/>",
                    g.Select(f => $"<b>{Html(f.Name)}</b> · {f.Today:N0} arrival{(f.Today == 1 ? "" : "s")} today")), StringComparer.OrdinalIgnoreCase);

    /// <summary>The sky-wide live tally the map sky strip prints.</summary>
    public static string InTheAir(int operators, int players)
    {
        // Each part is added only when its count is above zero, so a zero or negative count leaves
        // that part out.
        var parts = new List<string>();
        if (operators > 0) parts.Add($"{operators:N0} operator charter{(operators == 1 ? "" : "s")}");
        if (players > 0) parts.Add(players == 1 ? "1 other player's flight" : $"{players:N0} other players' flights");
        // For example, 3 operators and 1 player give "3 operator charters and 1 other player's
        // flight in the air now"; with both zero the fixed sentence is returned.
        return parts.Count == 0 ? "No operator charters or other players in the air right now"
            : string.Join(" and ", parts) + " in the air now";
    }

    /// <summary>The public page behind a map point's link: only a short company code of letters and digits goes in the address.</summary>
    public static string? LinkUrl(string? link) =>
        link is { } l && l.StartsWith("company:", StringComparison.Ordinal) && l["company:".Length..] is { Length: >= 1 and <= 8 } code
        && code.All(char.IsAsciiLetterOrDigit) ? SharedWorld.CompanyPageUrl(code.ToUpperInvariant()) : null;

    /// <summary>A region as one map circle, centred at the mean of its airports.</summary>
    public static MapArea? Region(Region region, IReadOnlyDictionary<string, (double Lat, double Lon)> at)
    {
        // Only placed airports count, kept in region order; an airport listed twice in the region
        // is counted twice in the averages.
        var points = region.Airports.Where(at.ContainsKey).Select(i => at[i]).ToList();
        // A region with no placed airport yields null, and RegionPicksAsync drops it.
        if (points.Count == 0) return null;
        // Longitudes unwrapped around the first airport's, so a region that straddles the 180° meridian
        // doesn't centre on the far side of the world.
        var reference = points[0].Lon;
        // Latitude is a plain average, which needs no unwrapping.
        var lat = points.Average(p => p.Lat);
        // Each longitude is shifted by whole turns to lie within 180° of the reference. With a
        // reference of 179 and an airport at -177, the shift gives 183, and the average of 179 and
        // 183 is 181.
        var lon = points.Average(p => p.Lon - 360.0 * Math.Round((p.Lon - reference) / 360.0));
        // The average is brought back into the usual range, so 181 becomes -179.
        lon -= 360.0 * Math.Round(lon / 360.0);
        // Wide enough to reach the furthest airport plus a margin, never less than 25 NM.
        var radius = Math.Max(25, points.Max(p => GeoMath.DistanceNm(lat, lon, p.Lat, p.Lon)) + 10);
        // Any size that is neither Major nor Mid is labelled a small market.
        var size = region.Size is RegionSize.Major ? "Major market" : region.Size is RegionSize.Mid ? "Mid-size market" : "Small market";
        var detail = $"<b>{Html(region.Name)}</b><br/>{size} · {points.Count} airport{(points.Count == 1 ? "" : "s")}"
                     + (region.Country.Length > 0 ? " · " + Html(region.Country) : "")
                     + "<br/>Click to show its jobs";
        // Major regions get their own kind so they can be styled apart; centre and radius are
        // rounded, and the region's id is the click target.
        return new MapArea(region.Size == RegionSize.Major ? "regionMajor" : "region", null, Math.Round(lat, 4), Math.Round(lon, 4), Math.Round(radius, 1), region.Name, detail, region.Id);
    }

    /// <summary>Every region's pick, with the airports' positions fetched once for all of them.</summary>
    public static async Task<IReadOnlyList<MapRegionPick>> RegionPicksAsync(
        ICharterBoardService board, IReadOnlyList<Region> regions)
    {
        // Airports shared by several regions are asked for once because the combined list is made
        // distinct before the single fetch.
        var at = await board.PositionsAsync(regions.SelectMany(r => r.Airports).Distinct());
        // Regions with no placed airport come back null from RegionPick and are dropped here.
        return [.. regions.Select(r => RegionPick(r, at)).OfType<MapRegionPick>()];
    }

    /// <summary>One region's pick: its centre, name, details and placed airports, or null when none
    /// of its airports is placed.</summary>
    public static MapRegionPick? RegionPick(Region region, IReadOnlyDictionary<string, (double Lat, double Lon)> at)
    {
        // Region supplies the centre and radius; the pattern also makes sure both coordinates are
        // present before they are used.
        if (Region(region, at) is not { Lat: { } lat, Lon: { } lon } left) return null;
        // Airport positions are rounded the same way as the centre, so they line up with it.
        var airports = region.Airports.Where(at.ContainsKey)
            .Select(i => new[] { Math.Round(at[i].Lat, 4), Math.Round(at[i].Lon, 4) }).ToList();
        // The pick's details are the region's tooltip without its click hint, found by exact text;
        // if the hint's wording in Region changes, this replacement no longer removes it.
        var name = left.Detail.Replace("<br/>Click to show its jobs", "", StringComparison.Ordinal);
        return new MapRegionPick(region.Id, region.Name, name, lat, lon, left.RadiusNm, airports);
    }

    /// <summary>The company on the map: every aircraft where it is (flown by its crew, flown by the
    /// player, or at its airport), and every hired pilot not flying, grouped by airport.</summary>
    public static (IReadOnlyList<MapOwn> Own, IReadOnlyList<MapCrewSpot> Crew) Company(
        IReadOnlyList<FleetAircraft> fleet, IReadOnlyList<CrewTripView> crewTrips,
        IReadOnlyList<CrewView> hired, IReadOnlyDictionary<string, (double Lat, double Lon)> at,
        SimSample? live, DateTime nowUtc)
    {
        // Collects both airborne markers and one marker per airport for aircraft on the ground.
        var own = new List<MapOwn>();
        // Aircraft shown at their airport: each with its line of detail and its status.
        var stranded = new List<(Aircraft Plane, string Detail, string Status)>();
        // Pilots on a trip that is being flown, so they are not also listed as crew waiting at an
        // airport.
        var flyingCrew = new HashSet<Guid>();
        foreach (var f in fleet)
        {
            var plane = f.Aircraft;
            // Only an active crew trip counts, and the first one for this aircraft is used.
            var onTrip = crewTrips.FirstOrDefault(t => t.AircraftId == plane.Id && t.Status == TripStatus.Accepted);
            // The leg with a live position is the one being flown right now.
            var leg = onTrip?.Legs.FirstOrDefault(l => l.Position is not null);
            var head = $"<b>{Html(plane.Registration)}</b> {TypeName(plane)}";
            // Both a trip and a positioned leg are needed; an active trip with no positioned leg
            // falls through and shows the aircraft at its airport with status "crew".
            if (onTrip is { } how && leg?.Position is { } position)
            {
                flyingCrew.Add(how.CaptainId);
                if (how.FirstOfficerId is { } second) flyingCrew.Add(second);
                var who = Html(how.CaptainName) + (how.FirstOfficerName is { } co ? " and " + Html(co) : "");
                // From the leg's origin airport to where they are, then on to its destination.
                var track = new List<double[]>();
                // The leg's origin and the position's destination are added only when placed, so
                // the track can be a single segment or just the current point.
                if (at.TryGetValue(leg.FromIcao, out var from)) track.Add(new[] { from.Lat, from.Lon });
                track.Add(new[] { position.Latitude, position.Longitude });
                if (at.TryGetValue(position.ToIcao, out var to)) track.Add(new[] { to.Lat, to.Lon });
                own.Add(new MapOwn(position.Latitude, position.Longitude, position.HeadingDeg,
                    plane.Registration, $"{head}<br/>Flown by {who}<br/>{Html(leg.FromIcao)} → {Html(position.ToIcao)} · {Html(position.Phase)} · lands {When(position.LandsUtc)}<br/>{Html(how.Route)} for {Html(how.ClientName)}<br/>Click for its trip", "crewFlying", "trip:" + how.TripId, track));
                // Skipping the rest keeps a flown aircraft from also appearing at its home
                // airport.
                continue;
            }
            // The game's own machine airborne with no crew on it: the only time its point sits away from
            // its airport, the one the player flies.
            if (live is not null && f.IsActive && plane.InFlightSinceUtc is not null && onTrip is null)
            {
                // Uses the simulator's live position and true heading instead of any airport, and
                // links to the aircraft on the Fleet page.
                own.Add(new MapOwn(live.Latitude, live.Longitude, live.HeadingTrueDeg,
                    plane.Registration, $"{head}<br/>You're flying it: {live.AltitudeFt:N0} ft · {live.GroundSpeedKt:N0} kt<br/>Click for it on the Fleet page", "flying", Pick(plane), null));
                continue;
            }
            string status;
            string detail;
            // Here an active crew trip exists but none of its legs has a position yet.
            if (onTrip is not null)
            {
                detail = $"with {Html(onTrip.CaptainName)}'s crew: {Html(onTrip.State)}";
                status = "crew";
            }
            else if (plane.DeliveryDueUtc is { } arriving && arriving > nowUtc)
            {
                detail = "on its way to you, delivered " + When(arriving);
                status = "delivery";
            }
            else if (plane.InMaintenanceUntilUtc is { } fixIt && fixIt > nowUtc)
            {
                detail = "in the shop until " + When(fixIt);
                status = "shop";
            }
            else if (plane.RentedOutTo is { Length: > 0 } lessee)
            {
                detail = "rented out to " + Html(lessee);
                status = "rented";
            }
            else
            {
                // An aircraft in flight without a live sample still counts as "parked" for its
                // marker colour and is drawn at its airport.
                detail = plane.InFlightSinceUtc is not null ? "in flight"
                    : f.OnTrip ? "on your trip" : "parked";
                status = "parked";
            }
            // Each grounded aircraft keeps its own detail line for the airport's combined tooltip.
            stranded.Add((plane, head + " · " + detail, status));
        }
        // One marker per airport for the aircraft standing there.
        foreach (var airport in stranded.Where(s => at.ContainsKey(s.Plane.LocationIcao))
                                        .GroupBy(s => s.Plane.LocationIcao, StringComparer.OrdinalIgnoreCase))
        {
            var all = airport.ToList();
            var (x, y) = at[airport.Key];
            // A parked aircraft is preferred for the label and the click target; otherwise the
            // first in fleet order is used, since OrderBy keeps ties in order.
            var first = all.OrderBy(s => s.Status == "parked" ? 0 : 1).First();
            // One at an airport needs no count: its registration is readable on its own.
            var many = all.Count == 1 ? first.Plane.Registration : $"{first.Plane.Registration} +{all.Count - 1}";
            var chooser = $"At {Html(airport.Key)}<br/>" + string.Join("<br/>", all.Select(s => s.Detail)) +
                                $"<br/>Click for {(all.Count == 1 ? "it" : "them")} on the Fleet page";
            // The marker keeps the shared status when every aircraft there has the same one and
            // falls back to "parked" when they differ; the click always goes to the chosen first
            // aircraft.
            own.Add(new MapOwn(x, y, 0, many, chooser, all.All(s => s.Status == first.Status) ? first.Status : "parked", Pick(first.Plane), null));
        }

        var crews = new List<MapCrewSpot>();
        // Only hired pilots who are not flying and whose airport is placed are shown, grouped by
        // airport without regard to case.
        foreach (var airport in hired.Where(c => c.Pilot.Status is CrewStatus.Hired && !flyingCrew.Contains(c.Pilot.Id) && at.ContainsKey(c.Pilot.LocationIcao)).GroupBy(c => c.Pilot.LocationIcao, StringComparer.OrdinalIgnoreCase))
        {
            var (x, y) = at[airport.Key];
            var people = airport.ToList();
            // Several of them on one airport are counted; one of them is named.
            var many = people.Count == 1 ? people[0].Pilot.Name : $"{people.Count} crew";
            var chooser = $"At {Html(airport.Key)}<br/>" + string.Join(
                "<br/>", people.Select(c =>
                {
                    // A pilot with no role, or a role other than captain or first officer, is
                    // shown as "pilot".
                    var status = c.Pilot.Role is { } r
                        ? (r is CrewRole.Captain ? "captain" : r is CrewRole.FirstOfficer ? "first officer" : "pilot")
                        : "pilot";
                    // A pending airline arrival takes precedence; once its time has passed the
                    // pilot is described as at home or away by comparing codes without regard to
                    // case.
                    var location = c.Pilot.ArrivesUtc is { } flying && flying > nowUtc
                        ? "flying in by airline, lands " + When(flying)
                        : string.Equals(
                            c.Pilot.LocationIcao, c.Pilot.HomeIcao, StringComparison.OrdinalIgnoreCase)
                            ? "at home" : "away from home";
                    return $"<b>{Html(c.Pilot.Name)}</b> · {status} · {location}";
                })) + "<br/>Click for the Crew page";
            // The click goes to the first pilot listed at that airport.
            crews.Add(new(x, y, many, chooser, "crew:" + people[0].Pilot.Id));
        }
        return (own, crews);
    }

    private static string Pick(Aircraft a) => "aircraft:" + a.Registration;

    /// <summary>A region's circle shaded by how busy its month is, with the reasons in its details.</summary>
    public static MapArea Busy(MapArea ring, RegionBusy busy, string name)
    {
        // Shade 2 always reads as a usual month, and so does any factor within 0.02 of 1; for
        // example a factor of 1.015 reads as usual, while 1.3 reads as busy.
        var verdict = busy.Shade == 2 || Math.Abs(busy.Factor - 1) < 0.02 ? "A usual month"
            : busy.Factor > 1 ? "Busy this month: " + BusyMonth.Signed(busy.Factor)
            : "Quiet this month: " + BusyMonth.Signed(busy.Factor);
        var detail = "<b>" + Html(name) + "</b><br/>" + Html(verdict)
                     + string.Concat(busy.Reasons.Select(r => "<br/>" + Html(r)))
                     + "<br/>Click to show its jobs";
        // The ring's position and radius are kept; only its kind and details change. The shade is
        // clamped to 0 to 4, so a shade of 7 gives "busy4", and major regions keep their "Major"
        // suffix.
        return ring with
        {
            Kind = $"busy{Math.Clamp(busy.Shade, 0, 4)}" + (ring.Kind == "regionMajor" ? "Major" : ""),
            Detail = detail,
        };
    }

    /// <summary>The fleet's aircraft grouped by airport with each airport's FBO line from the shared
    /// world, airports with an FBO but no aircraft, and the active and booked trips' tracks.</summary>
    public static MapScene World(IEnumerable<(string Reg, string Type, string At)> aircraft,
        Trip? active, IEnumerable<Trip> booked, IReadOnlyDictionary<string, (double Lat, double Lon)> at,
        IReadOnlyDictionary<string, string>? fbos = null)
    {
        var points = new List<MapPoint>();
        // Aircraft at unplaced airports are left off.
        foreach (var g in aircraft.Where(a => at.ContainsKey(a.At)).GroupBy(a => a.At))
        {
            var (lat, lon) = at[g.Key];
            var count = g.Count();
            // Several aircraft at one airport show the code with the count in brackets; a single
            // aircraft shows the code alone.
            var label = count > 1 ? $"{g.Key} ({count})" : g.Key;
            // Every machine there on its own line, each one's type beside it, and the FBO's line
            // underneath when the shared world names one.
            points.Add(new(lat, lon, label, "jet",
                string.Join("<br/>", g.Select(a => $"<b>{Html(a.Reg)}</b> {Html(a.Type)} at {Html(a.At)}"))
                + (fbos is not null && fbos.TryGetValue(g.Key, out var line) ? "<br/>" + line : "")));
        }
        // Other airports with an FBO but no machine here: the line is always there to read.
        foreach (var (icao, line) in fbos ?? new Dictionary<string, string>())
            if (at.TryGetValue(icao, out var spot)
                && !aircraft.Any(a => string.Equals(a.At, icao, StringComparison.OrdinalIgnoreCase)))
                points.Add(new(spot.Lat, spot.Lon, icao, "airport", line));

        // The active job first, then every booked one.
        var trips = new List<(Trip Job, string Kind)>();
        // The active trip is listed first with its own kind, then every booked trip.
        if (active is not null) trips.Add((active, "jobSelected"));
        trips.AddRange(booked.Select(t => (t, "job")));
        var tracks = new List<MapLine>();
        // Stops whose airport is unplaced are skipped, which joins their neighbours directly.
        foreach (var (j, kind) in trips)
        {
            // The legs' airports joined up.
            var track = Itinerary.Of(j).Select(l => l.FromIcao).Append(j.DestinationIcao).Where(at.ContainsKey)
                    .Select(i => new[] { at[i].Lat, at[i].Lon }).ToList();
            // A line needs at least two placed stops; the trip's id is its click target.
            if (track.Count >= 2) tracks.Add(new(track, kind, j.Id.ToString()));
        }
        return new([.. points], tracks, null, false, true, null, null, null);
    }

    /// <summary>The job board's map: one marker per airport with jobs, the selected trip's legs with
    /// their distances, optionally every other job's legs, and the player's aircraft with range rings.</summary>
    public static MapScene Board(IEnumerable<Trip> jobs, Guid? selectedId,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, (string Airport, double Lat, double Lon)? jet,
        bool allRoutes = false, IReadOnlyDictionary<string, string>? fbos = null)
    {
        // Each job is paired once with its placed stops in flying order, the final destination
        // included.
        var positioned = jobs.Select(j => (Job: j, Stops: Itinerary.Of(j).Select(l => l.FromIcao)
            .Append(j.DestinationIcao).Where(at.ContainsKey).ToList())).ToList();
        // When no job matches, this is the default tuple whose Job is null, which is why the code
        // below tests Job rather than the tuple.
        var selected = positioned.FirstOrDefault(s => s.Job.Id == selectedId);
        // An airport's position as a map point.
        double[] Coords(string i) => [at[i].Lat, at[i].Lon];
        // A job's repositioning leg, when it has one and both ends are placed.
        bool Repositions(Trip job, out string from)
        {
            // A job with no repositioning airport gets an empty one and returns false; both ends
            // must be placed to draw the leg.
            from = job.RepositionFromIcao ?? "";
            return from.Length > 0 && at.ContainsKey(from) && at.ContainsKey(job.OriginIcao);
        }
        string FboLine(string icao) => fbos is not null && fbos.TryGetValue(icao, out var line) ? "<br/>" + line : "";

        // The set is shared by the selected trip and every other job, so another job never redraws
        // a pair the selected trip already has.
        var drawn = new HashSet<(string, string)>();
        // Each airport pair is drawn once, whichever way it is flown.
        bool Draw(string a, string b) => drawn.Add(string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a));
        var routes = new List<MapLine>();
        if (selected.Job is { } sj)
        {
            foreach (var (a, b) in selected.Stops.Zip(selected.Stops.Skip(1)))
            {
                // Only the first drawing of a pair carries a distance, so on an out-and-back trip
                // from A to B and back, only the first leg is labelled.
                routes.Add(new MapLine([Coords(a), Coords(b)], "jobSelected", sj.Id.ToString(),
                    Draw(a, b)
                        ? $"{GeoMath.DistanceNm(at[a].Lat, at[a].Lon, at[b].Lat, at[b].Lon):N0} NM" : null));
            }
            // The repositioning leg: ferrying the aircraft to the origin.
            if (Repositions(sj, out var from))
            {
                // The selected trip's repositioning line is always added, then its pair is marked
                // so other jobs skip it.
                routes.Add(new MapLine([Coords(from), Coords(sj.OriginIcao)], "reposition", sj.Id.ToString()));
                Draw(from, sj.OriginIcao);
            }
        }
        // Every other job's legs, each airport pair once, drawn beneath the selected trip's.
        var legs = new List<MapLine>();
        if (allRoutes)
        {
            // Other jobs' legs are all drawn before any of their repositioning lines, so a pair
            // that is a leg for one job and a reposition for another shows as a job leg.
            var others = positioned.Where(s => s.Job.Id != selectedId).ToList();
            foreach (var (job, stops) in others)
            {
                foreach (var (a, b) in stops.Zip(stops.Skip(1)))
                    if (Draw(a, b))
                        legs.Add(new MapLine([Coords(a), Coords(b)], "job", job.Id.ToString()));
            }
            foreach (var (job, _) in others)
                if (Repositions(job, out var from) && Draw(from, job.OriginIcao))
                    legs.Add(new MapLine([Coords(from), Coords(job.OriginIcao)], "reposition", job.Id.ToString()));
        }
        // The selected trip's lines are appended last, after the other jobs' lines.
        legs.AddRange(routes);

        // Jobs by the airport they leave from, and by every other airport they reach.
        var byAirport = positioned.ToLookup(s => s.Job.OriginIcao, s => s.Job);
        // A stop visited twice counts once per job, and the origin is left out, so a round trip is
        // not listed as arriving at its own origin.
        var byDestination = positioned.SelectMany(s => s.Stops.Where(i => i != s.Job.OriginIcao).Distinct()
            .Select(i => (Icao: i, s.Job))).ToLookup(x => x.Icao, x => x.Job);
        var points = new List<MapPoint>();
        // Every airport that is an origin or a later stop of some job, once each, and only when
        // placed.
        foreach (var icao in byAirport.Select(g => g.Key).Concat(byDestination.Select(g => g.Key)).Distinct()
                     .Where(at.ContainsKey))
        {
            var isOrigin = selected.Job?.OriginIcao == icao;
            var isDestination = selected.Job is not null && selected.Stops.Contains(icao);
            // The aircraft's own point stands in for its airport unless the selected trip uses it.
            // The tooltip: what leaves from this airport and what comes to it.
            string summary = AirportJobs(icao, byAirport[icao], byDestination[icao]) + FboLine(icao);
            // The aircraft's airport is skipped here unless the selected trip uses it; the
            // aircraft's own point below carries its jobs instead.
            if (jet is { Airport: var jetAt } && jetAt == icao && !isOrigin && !isDestination) continue;
            // Selected origin beats selected destination, then any airport with departing jobs,
            // then airports that only receive jobs.
            var kind = isOrigin ? "jobSelected" : isDestination ? "destination"
                : byAirport[icao].Any() ? "job" : "jobTo";
            // Only the selected trip's airports get a printed code; the last argument is the
            // number of jobs leaving from there.
            points.Add(new(at[icao].Lat, at[icao].Lon, isOrigin || isDestination ? icao : "",
                kind, summary, icao, byAirport[icao].Count()));
        }
        if (jet is { } j)
        {
            // A lookup returns an empty sequence for a missing key, so an airport with no jobs
            // simply gives false.
            var hasJobs = byAirport[j.Airport].Any() || byDestination[j.Airport].Any();
            points.Add(new(j.Lat, j.Lon, "", "jet",
                "Your aircraft at " + Html(j.Airport) + (hasJobs ? "<br/>" + AirportJobs(j.Airport, byAirport[j.Airport], byDestination[j.Airport]) : "") + FboLine(j.Airport),
                // Open the board on that airport when there is one among the places.
                hasJobs ? j.Airport : null, byAirport[j.Airport].Count()));
        }

        // Every job with at least two placed stops is also passed as a route with its stop codes
        // and coordinates.
        var tracks = positioned
            .Where(s => s.Stops.Count >= 2)
            .Select(s => new MapRoute(
                s.Job.Id.ToString(), s.Stops,
                [.. s.Stops.Select(Coords)]))
            .ToList();
        // Range rings at 200 and 400 are centred on the aircraft only when there is one.
        return new([.. points], [.. legs], null, true, false,
            jet is { } ring ? new MapRings(ring.Lat, ring.Lon, [200, 400]) : null, tracks, null);
    }

    // One airport's jobs for its point's tooltip: those leaving, then those arriving.
    private static string AirportJobs(string icao, IEnumerable<Trip> leaving, IEnumerable<Trip> arriving)
    {
        // Example: two leaving and one arriving gives "2 jobs from here, 1 to here"; with only
        // arrivals it reads like "1 job to here".
        static string Jobs(int n) => $"{n} job{(n == 1 ? "" : "s")}";
        var from = leaving.ToList();
        var to = arriving.ToList();
        var split = from.Count > 0 && to.Count > 0
            ? $"{Jobs(from.Count)} from here, {to.Count} to here"
            : from.Count > 0 ? Jobs(from.Count) + " from here" : Jobs(to.Count) + " to here";
        // A job cannot appear in both lists, because arrivals exclude each job's own origin;
        // departures are listed first.
        var lines = from.Concat(to)
            .Select(t => $"{Html(Itinerary.Route(t, " → "))}: {Html(t.ClientName)}, {t.Pax} pax").ToList();
        // At most eight job lines are shown, with the rest counted, so twelve jobs end with "and 4
        // more".
        return $"<b>{Html(icao)}</b> · {split}<br/>" + string.Join("<br/>", lines.Take(8))
               + (lines.Count > 8 ? $"<br/>and {lines.Count - 8} more" : "");
    }

    /// <summary>Places to browse rather than choose: one point per placed airport listing its places,
    /// and the player's own point when its airport is placed.</summary>
    public static MapScene Places(IEnumerable<MapPlace> places,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, string? youIcao, string youLabel = "You")
    {
        // Places at unplaced airports are dropped, and the rest are grouped by exact airport code.
        var points = places.Where(p => at.ContainsKey(p.Icao)).GroupBy(p => p.Icao).Select(g =>
            {
                var (lat, lon) = at[g.Key];
                // Each place's line is encoded once; the count is used for both the label and the
                // eight-line cap.
                var lines = g.Select(p => Html(p.Line)).ToList();
                var detail = "<b>" + Html(g.Key) + "</b><br/>"
                    + string.Join("<br/>", lines.Take(8))
                    + (lines.Count > 8 ? $"<br/>and {lines.Count - 8} more" : "");
                // An airport with a selected place gets the selected colour.
                return new MapPoint(lat, lon, lines.Count > 1 ? $"{g.Key} ({lines.Count})" : g.Key,
                    g.Any(p => p.Selected) ? "placeSelected" : "place", detail);
            }).ToList();
        // The player's own point, when its airport is placed.
        if (youIcao is not null && at.TryGetValue(youIcao, out var spot))
            points.Add(new MapPoint(spot.Lat, spot.Lon, youLabel, "you", Html(youLabel) + " · " + Html(youIcao)));
        // This scene has no lines, aircraft, rings or routes.
        return new(points, Array.Empty<MapLine>(), null, true, false, null, null, null);
    }

    /// <summary>A filed leg on the map: its origin, the briefing's fixes, its destination, the planned
    /// track, and the filed alternate with its routing.</summary>
    public static MapScene Leg(TripLeg leg, OfpDetails? details, IReadOnlyDictionary<string, (double Lat, double Lon)> at, bool fit = true)
    {
        // The planned points and lines come straight from LegLayers.
        var (primary, layers) = LegLayers(leg, details, at);
        return new(primary, layers, null, fit, false, null, null, null);
    }

    /// <summary>The map while a leg is flown: the leg's planned layers when there is a leg, the track
    /// flown so far up to the live position, and the aircraft itself.</summary>
    public static MapScene Flight(TripLeg? leg, OfpDetails? details,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at,
        IReadOnlyList<RoutePoint> flown, SimSample? now, bool fit)
    {
        // Without a leg the lists start empty, so only the flown track and the aircraft are shown.
        var (primary, layers) = leg is null
            ? (new List<MapPoint>(), new List<MapLine>())
            : LegLayers(leg, details, at);
        // The recorded track in order, from the first sample on.
        var track = flown.Select(p => new[] { p.Latitude, p.Longitude }).ToList();
        // The live position is appended so the flown line reaches the aircraft marker.
        if (now is not null) track.Add([now.Latitude, now.Longitude]);
        // A single point makes no line, so a track is drawn only from two points on.
        if (track.Count >= 2) layers.Add(new MapLine(track, "flown"));
        // With no live sample there is no aircraft marker.
        var aircraft = now is null ? null : new MapAircraft(
            now.Latitude, now.Longitude, now.HeadingTrueDeg,
            $"{now.AltitudeFt:N0} ft · {now.GroundSpeedKt:N0} kt");
        return new(primary, layers, aircraft, fit, false, null, null, null);
    }

    /// <summary>The marker kind for a briefing fix: top of climb or descent, procedure fix,
    /// navaid type, lat/long point, or plain waypoint.</summary>
    internal static string FixKind(OfpFix fix) =>
        fix.Ident.StartsWith("TOC", StringComparison.Ordinal) ? "toc"
        : fix.Ident.StartsWith("TOD", StringComparison.Ordinal) ? "tod"
        : fix.IsSidStar ? "sidstar"
        : fix.Type is "vor" ? "vor" : fix.Type is "ndb" ? "ndb" : fix.Type is "ltlg" ? "ltlg" : "wpt";

    /// <summary>One fix's details box: ident and name, navaid frequency, airway, procedure,
    /// filed level, forecast wind, elapsed time, each only when the briefing carried it.</summary>
    internal static string FixDetail(OfpFix fix)
    {
        var parts = new List<string>();
        // The name is shown only when it adds something to the ident.
        var head = fix.Name.Length > 0 && fix.Name != fix.Ident
            ? "<b>" + Html(fix.Ident) + "</b> " + Html(fix.Name) : "<b>" + Html(fix.Ident) + "</b>";
        // Only VOR, NDB and waypoint get a type label; lat/long points and other types show none,
        // and a frequency appears only after a type label.
        var kind = fix.Type switch { "vor" => "VOR", "ndb" => "NDB", "wpt" => "waypoint", _ => null };
        if (kind is not null)
            head += " · " + kind + (fix.Frequency is { Length: > 0 } ? " " + Html(fix.Frequency) : "");
        // An airway is shown unless it is absent, empty or "DCT".
        if (fix.Airway is { Length: > 0 } and not "DCT")
            parts.Add("via " + Html(fix.Airway));
        if (fix.IsSidStar)
            parts.Add(fix.Stage == "CLB" ? "departure procedure" : "arrival procedure");
        if (fix.AltitudeFt is { } level)
            parts.Add(level >= 18000 ? $"FL{level / 100.0:000}" : $"{level:N0} ft");
        if (fix.WindDirDeg is { } dir && fix.WindKt is { } knots)
            parts.Add($"wind {dir:000}°/{knots:0} kt");
        // Elapsed minutes become hours and minutes, so 135.4 reads "+2:15".
        if (fix.TimeTotalMinutes is { } minutes)
            parts.Add($"+{(int)(minutes / 60)}:{(int)(minutes % 60):00}");
        // Without extra parts the box is just its heading line.
        return parts.Count == 0 ? head : head + "<br/>" + string.Join(" · ", parts);
    }

    /// <summary>
    /// Builds the planned points and lines that Leg and Flight share; it returns mutable lists so
    /// Flight can add its flown track.
    /// </summary>
    private static (List<MapPoint> Primary, List<MapLine> Layers) LegLayers(TripLeg leg, OfpDetails? details,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at)
    {
        // Take the brief's own placement, falling back to the loaded airport's.
        (double Lat, double Lon)? Locate(string? icao, double? lat, double? lon) =>
            lat is { } la && lon is { } lo ? (la, lo) : icao is not null && at.TryGetValue(icao, out var spot) ? spot : null;
        // Each endpoint is null when neither the brief nor the positions dictionary places it, and
        // it is then drawn neither as a point nor in the track.
        var origin = Locate(leg.FromIcao, details?.OriginLat, details?.OriginLon);
        var destination = Locate(leg.ToIcao, details?.DestinationLat, details?.DestinationLon);
        var alternate = Locate(leg.OfpAlternateIcao, details?.AlternateLat, details?.AlternateLon);
        var primary = new List<MapPoint>();
        var layers = new List<MapLine>();
        var track = new List<double[]>();
        // The origin opens the planned track when it is placed.
        if (origin is { } o)
        {
            primary.Add(new MapPoint(o.Lat, o.Lon, leg.FromIcao, "origin", details?.OriginName is { } name ? Html(name) : null));
            track.Add([o.Lat, o.Lon]);
        }
        // The flight plan's points in brief order: departure procedure, airway
        // intersections, arrival procedure. Airport fixes are the endpoints, drawn on their own.
        foreach (var fix in details?.Navlog ?? Array.Empty<OfpFix>())
        {
            // Every fix goes into the track, airport fixes included; only non-airport fixes get
            // their own markers.
            track.Add([fix.Lat, fix.Lon]);
            if (fix.Type is not "apt")
                primary.Add(new MapPoint(fix.Lat, fix.Lon, fix.Ident,
                    FixKind(fix), FixDetail(fix)));
        }
        if (destination is { } d)
        {
            primary.Add(new MapPoint(d.Lat, d.Lon, leg.ToIcao, "destination", details?.DestinationName is { } name ? Html(name) : null));
            track.Add([d.Lat, d.Lon]);
        }
        // The planned line needs at least two points.
        if (track.Count >= 2) layers.Add(new MapLine(track, "planned"));
        // The alternate is shown only when it has both a location and a filed code.
        if (alternate is { } a && leg.OfpAlternateIcao is { } altCode)
        {
            // The filed alternate with its own routing from the destination, and a straight line
            // between the two.
            if (destination is { } arrival
                && details?.AlternateNavlog is { Count: > 0 } detail)
            {
                // The alternate's routing starts at the destination.
                var route = new List<double[]> { new[] { arrival.Lat, arrival.Lon } };
                foreach (var fix in detail.Where(f => f.Type is not "apt"))
                {
                    route.Add([fix.Lat, fix.Lon]);
                    // Top-of-climb and top-of-descent points shape the alternate's line but get no
                    // markers.
                    if (fix.Ident.StartsWith("TOC", StringComparison.Ordinal)
                        || fix.Ident.StartsWith("TOD", StringComparison.Ordinal)) continue;
                    primary.Add(new MapPoint(fix.Lat, fix.Lon, fix.Ident, "altfix", FixDetail(fix)));
                }
                // The routing ends at the alternate itself.
                route.Add([a.Lat, a.Lon]);
                layers.Add(new MapLine(route, "alternateRoute"));
            }
            // The alternate's marker is added whenever it is located, with or without a routing.
            primary.Add(new MapPoint(a.Lat, a.Lon, altCode, "alternate", "Filed alternate"));
            // The straight line from destination to alternate uses the "reposition" kind and needs
            // a placed destination.
            if (destination is { } dest)
                layers.Add(new MapLine([[dest.Lat, dest.Lon], [a.Lat, a.Lon]], "reposition"));
        }
        // The points come in drawing order: origin, fixes, destination, then alternate fixes and
        // the alternate.
        return (primary, layers);
    }

    // A UTC time as weekday and hour.
    internal static string When(DateTime utc) => utc.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "Z";

    // The aircraft's type name, when it has a type.
    internal static string TypeName(Aircraft a) => a.Type is { } t ? Html(t.DisplayName) : "";
}
