/*
 * Chooses a charter client's next trip by trying steps in a fixed order: a snowbird's seasonal
 * move or local hop, then a flight back to where the client lives, then a weighted motive, then a
 * trip around a world event, and last a pick from airports that suit the motive. The planner holds
 * no state of its own beyond the shared world and the random source. Every decision draws from
 * that one Random, so the order and number of draws in Plan fix which trip a seeded run produces.
 * Leisure picks go through LeisureIndex for weighting, and everything else is drawn uniformly.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Market;
using BelveRo.Core.Seed;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

/// <summary>Picks a client's next trip — the motive, the passenger count, and where to — from their own profile.
/// Business trips go to meetings, the head office and the institutions the client is tied to; leisure to second
/// homes and holiday places; sports to their teams' venues; medical to a tied hospital or the curated medical
/// airports. World events, snowbird seasons and the client's state's travel style weigh in where they are switched
/// on. A client whose archetype pins no destinations can fly to any airport an aircraft reaches.</summary>
public sealed class ClientTripPlanner
{
    /// <summary>
    /// The world supplies airports, teams, institutions, cultural data and options for every
    /// lookup; nothing here writes to it.
    /// </summary>
    private readonly ClientWorld _w;
    /// <summary>
    /// One shared random source: adding, removing or reordering a draw anywhere shifts every later
    /// outcome for the same seed.
    /// </summary>
    private readonly Random _r;

    public ClientTripPlanner(ClientWorld world, Random random) { _w = world; _r = random; }

    /// <summary>True when this client's archetype pins no destinations — they fly to any airport the aircraft
    /// reaches (subject to their state's travel style).</summary>
    public bool GoesAnywhere(Client c) => _w.Archetypes.FirstOrDefault(a => a.Id == c.ArchetypeId)?.AnyAirport ?? false;

    /// <summary>The next trip this client buys, for a departure that lands on <paramref name="departureUtc"/>.
    /// The passenger count is drawn first (1..<paramref name="maxPax"/>, and within the profile's party range)
    /// so the destination check can hold to this aircraft. <paramref name="nowUtc"/> is the current simulated
    /// time, for the picker of trips around real events; when null the planner plans without events.
    /// Null when no trip is possible.</summary>
    public ClientTrip? Plan(Client c, DateTime departureUtc, int maxPax, DateTime? nowUtc = null)
    {
        var p = c.Profile;
        // The upper bound is at least PartyMin + 1, so Next never gets an empty range; an inverted
        // range always yields PartyMin. Example: PartyMin 2, PartyMax 6, maxPax 4 draws 2..6, then
        // clamps to 2..4. A maxPax of 0 still allows one passenger.
        int pax = Math.Clamp(_r.Next(p.PartyMin, Math.Max(p.PartyMin, p.PartyMax) + 1), 1, Math.Max(1, maxPax));
        // Seasonal moves are checked before anything else, so a season-end flight home or an
        // opening move overrides every other motive.
        var snow = SnowbirdMove(c, departureUtc.Month, pax);
        if (snow.trip is not null)
            return snow.trip;
        // A local hop is tried only for a client resting at their own second home with stays on,
        // and only at LocalHopPercent. The roll is drawn only when the earlier conditions hold,
        // and a failed hop falls through to normal planning.
        if (snow.resting && WorldRhythm.StaysOn(_w.Rhythm) && _r.NextDouble() * 100 < _w.Rhythm.Seasons.Stays.LocalHopPercent)
        {
            var hop = LocalHop(c, departureUtc.Month, pax);
            if (hop is not null) return hop;
        }
        // The flight back below needs a client who is not resting and is away from both their
        // registered home and this month's living place. That leg is leisure when they live at a
        // second home this month or are now at one of their second homes or holiday places.
        string? living = LivingAt(c, departureUtc.Month);
        string stayed = living ?? c.HomeIcao;              // where the client lives this month
        // A client away from where they live now and then flies back there; a trip back from a second or holiday home is leisure.
        if (!snow.resting && c.CurrentIcao != c.HomeIcao && c.CurrentIcao != stayed && _r.NextDouble() * 100 < _w.Options.ReturnHomePercent
            && _w.Airports.TryGetValue(stayed, out var home))
            return new ClientTrip(living is not null || p.SecondHomes.Any(h => h.Icao == c.CurrentIcao) || p.HolidayIcaos.Contains(c.CurrentIcao)
                ? TripType.Leisure : TripType.Executive, home, pax, IsLivingBack: living is not null);

        // The motive is drawn only after the return check, so a trip back home consumes no motive
        // draw.
        var motive = PickMotive(c, departureUtc);
        // A null destination leaves the airport choice to the caller; such clients skip events and
        // the place lists entirely.
        if (GoesAnywhere(c))
            return new ClientTrip(motive, null, pax);

        // The world's events, where one makes people want to meet at a place: that motive's places get a weight.
        if (nowUtc is { } events && _w.Events is { Count: > 0 } evs && _w.EventOptions is { } eo)
        {
            // Events are weighed only when nowUtc is given, events exist and event options are
            // loaded. Interests are passed only when the lives' interests are switched on. A null
            // pick falls through to the client's own places.
            var lives = _w.Lives;
            var picked = EventTrips.Pick(c, motive, events, evs, _w.Airports, _w.Teams, _w.Options.EventTrips, eo,
                _w.Options.PlaceMaxNm, _r, lives is { InterestsOn: true } ? lives.Interests : null, _w.Options.LeisureInterests.Enabled);
            if (picked is not null)
                return new ClientTrip(picked.Type, picked.Destination, pax, picked);
        }

        int month = departureUtc.Month;                 // the trip departs in this month — its season reads here, not at arrival
        // Materialised once because the list is read for Count and concatenated into more than one
        // branch.
        var tied = TiedPlaces(p, motive)
            .ToList();
        // The filter drops empty entries (including a missing HQ), the airport the client is at
        // and unknown airports. Distinct keeps first occurrences in order, which matters because
        // the later pick works by index. A second home with no months listed counts as open all
        // year. Medical prefers the client's own tied hospitals over curated medical airports.
        var options = (motive switch
        {   // An executive usually stays here — their work is a destination — but now and then flies to a hospital or a
            // board their own institution ties them to, or to where a colleague is speaking (an arts performance).
            TripType.Executive => p.MeetingIcaos.Append(p.HqIcao ?? "").Append(c.HomeIcao).Concat(tied),
            TripType.Leisure => p.SecondHomes.Where(h => h.Months.Count == 0 || h.Months.Contains(month))  // own second homes open this month
                .Select(h => h.Icao).Concat(p.HolidayIcaos)    // plus its holidays, and its own institutions' ties
                .Concat(tied),
            TripType.Sports => SportsPlaces(c),
            TripType.Medical => tied.Count > 0
                ? tied                                          // your own Hospital? go there instead
                : _w.Curated.Where(d => d.TripTypes.Contains(TripType.Medical)).Select(d => d.Icao),
            _ => [],
        }).Where(i => !string.IsNullOrEmpty(i) && i != c.CurrentIcao && _w.Airports.ContainsKey(i)).Distinct().ToList();
        // For example, a sports fan whose team keys match no loaded team ends up here.
        if (options.Count == 0)
            return null;   // no trip is possible

        // The client's travel band: the leg is at least their state's minimum flight, where the options hold places that far.
        double shortest = ClientStates.MinTripNm(c, _w.Options.Styles.States, departureUtc);
        // Narrowing happens only when at least one option meets the minimum. With a minimum of 300
        // nm and options at 120 and 450 nm, only the 450 nm one stays; if both were under 300,
        // both would stay.
        if (shortest > 0 && _w.Airports.TryGetValue(c.CurrentIcao, out var here))
            if (options.Where(i => GeoMath.DistanceNm(here.Latitude, here.Longitude, _w.Airports[i].Latitude, _w.Airports[i].Longitude) >= shortest).ToList() is { Count: > 0 } far)
                options = far;

        // The uniform fallback draw happens only when LeisureIndex returns null, so a weighted
        // pick uses one fewer draw here.
        string icao = options[LeisureIndex(c, motive, options, month, departureUtc) ?? _r.Next(options.Count)];
        // The trip is marked as going back to where the client lives only when the pick is this
        // month's living home.
        return new ClientTrip(motive, _w.Airports[icao], pax, IsLivingBack: living is not null && icao == living);
    }

    /// <summary>Weights a leisure pick across its options: the client's own interests (<see cref="LeisureInterests"/>),
    /// the places abroad that are in season (or any season on a festival day at home), and, where the states' style is
    /// on, how much the client's state likes each place's coast. Null with nothing to say (no lean, nothing abroad, no
    /// coast pull, or all weights equal), so the caller draws uniformly.</summary>
    private int? LeisureIndex(Client c, TripType motive, IReadOnlyList<string> options, int month, DateTime? departureUtc = null)
    {
        // With a single option the pick is forced, so no weighting is needed.
        if (motive != TripType.Leisure || options.Count < 2)
            return null;
        var lean = LeisureInterests.For(_w, c);
        // An unknown home airport gives an empty country, which still matches abroad lists that
        // name no countries.
        string country = _w.Airports.TryGetValue(c.HomeIcao, out var here) ? here.Country : "";
        // The day is the client's, on their home's clock
        DateOnly? day = departureUtc is { } local ? DateOnly.FromDateTime(local.AddHours((_w.Airports.TryGetValue(c.HomeIcao, out var o) ? o.Longitude : 0) / 15.0)) : null;
        // The day comes from shifting departure time by longitude / 15 hours: a home at longitude
        // -75 shifts by -5 hours, so a 03:00 UTC departure falls on the previous local day. A
        // festival needs that day, cultural data and FestivalsOn, and it is looked up for that
        // single day in the home country.
        bool festival = day is { } on && _w.Culture is { } czHome && _w.CultureOptions is { FestivalsOn: true } && czHome.Festivals(country, on, on).Any();
        // Abroad places come from the home's zone. A list counts when it names no countries or
        // names the home country (case-insensitive), and when it is in season this month or any
        // month on a festival day.
        var abroad = _w.CultureOptions is { AbroadOn: true } && _w.ZoneOf(c.HomeIcao) is { } cz
            ? cz.Abroad.Where(p => p.Countries is not { Count: > 0 } || p.Countries.Contains(country, StringComparer.OrdinalIgnoreCase))
                .Where(p => festival || p.Months.Count == 0 || p.Months.Contains(month))    // in season, or any season on a festival day
                .SelectMany(p => p.Places).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        // Places line up with options by index, so every weight list below keeps that order and
        // the returned index fits options.
        var places = options.Select(i => _w.Airports[i]).ToList();
        // The coast pull rides the states' switch
        var coast = departureUtc is { } when && _w.Options.Styles.States.Enabled ? places.Select(d => ClientStates.LeisureTo(c, _w.Options.Styles.States, when, (d.Latitude, d.Longitude),
            icao => _w.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : null)).ToList() : null;
        // Coast factors that are all 1 change nothing, so they are dropped and cannot alone
        // trigger a weighted draw.
        if (coast is { } fs && fs.All(f => f == 1))
            coast = null;                                // no style read a coast differently — no spread, no draw
        // With no interests, nothing abroad and no coast spread, the caller draws uniformly.
        if (lean is null && (abroad is not { Count: > 0 }) && coast is null)
            return null;
        // Without interests every place starts at weight 1; with them, each place gets its trip
        // weight for this month.
        var warm = places.Select(d => lean?.TripWeight(d, month) ?? 1).ToList();
        // With interests, places the interests read are marked 2 and others 1, and Floored
        // combines these with the weather weights. Without interests, the weather weights are used
        // as they are.
        var weights = lean is not null ? lean.Floored(places.Select(d => lean.Reads(d) ? 2d : 1d).ToList(), warm) : warm;   // the weather factor rides under the interests
        // Only places in this season's abroad set are scaled. For example, a factor of 3 turns a
        // weight of 2 into 6.
        if (abroad is { Count: > 0 })
            weights = weights.Select((w, i) => abroad.Contains(places[i].Icao) ? w * _w.CultureOptions!.AbroadInSeasonFactor : w).ToList();
        if (coast is not null)
            weights = weights.Select((w, i) => w * coast[i]).ToList();
        // Equal weights, such as [1, 1, 1], return null rather than a weighted draw, so the
        // caller's single uniform draw decides.
        if (weights.All(w => w == weights[0]))
            return null;                                 // nothing to say — the uniform arithmetic, so nothing is re-drawn
        // The share cap is passed as a fraction: a MaxPlaceSharePercent of 40 becomes 0.4.
        return LeisureInterests.CappedIndex(_r, weights, _w.Options.LeisureInterests.MaxPlaceSharePercent / 100d);
    }

    /// <summary>Whether this month is the client's own holiday season: December, the summer of their home's
    /// hemisphere, or a month one of their second homes is open.</summary>
    private static bool OwnSeason(ClientProfile p, int month, double homeLatitude) =>
        month == 12 || (homeLatitude >= 0 ? month is >= 6 and <= 8 : month is 1 or 2 or 12)
            || p.SecondHomes.Any(h => h.Months.Contains(month));

    /// <summary>The airports of this client's own institutions that fit the motive. Ties to institutions the index
    /// does not find are skipped.</summary>
    private IEnumerable<string> TiedPlaces(ClientProfile p, TripType motive)
    {
        var institutions = _w.Institutions;
        // No institutions loaded means no tied places for any motive.
        if (institutions is not { Count: > 0 })
            yield break;
        // The index is built on every call, and it is enumerated lazily when the caller
        // materialises the list.
        var index = InstitutionIndex.Of(institutions);
        foreach (var tie in p.Ties)
        {
            // Ties the index does not find yield nothing; the rest are kept only where TieFits
            // accepts the kind and role for the motive.
            var i = index.Find(tie.Id);
            if (i is not null && TieFits(i.Kind, tie.Role, motive))
                yield return i.AirportIcao;
        }
    }

    /// <summary>Whether a tied institution kind and role fit a motive: a patient or surgeon with a Hospital for medical;
    /// an Arts or Club place for leisure unless the client performs there; a University, Finance, Government, Convention,
    /// Research or Studio institution for business, as well as a Hospital's board member, donor or surgeon and an
    /// Arts place's performer.</summary>
    public static bool TieFits(string kind, string role, TripType motive) => motive switch
    {
        TripType.Medical => kind is "Hospital" && (role is "patient" or "surgeon"),
        TripType.Leisure => kind is "Arts" or "Club" && role != "performer",   // the tie is the reason to go
        TripType.Executive => kind is "University" or "Finance" or "Government" or "Convention" or "Research" or "Studio"
                              || (kind is "Hospital" && role is "board" or "donor" or "surgeon")
                              || (kind is "Arts" && role == "performer"),   // a named performer is the engagement — a trip, not a day out
        _ => false,
    };

    /// <summary>Where a sports client's trips go. An executive's: the other franchises in their own team's league.
    /// A fan's: their own teams' venues; no own team seeded, no trip. Keys not in the loaded teams set are skipped.</summary>
    private IEnumerable<string> SportsPlaces(Client c)
    {
        // Team keys are matched by Key, and OfType drops the nulls from keys that match no loaded
        // team.
        var own = c.Profile.Teams.Select(k => _w.Teams.FirstOrDefault(t => t.Key == k))
                                 .OfType<Team>().ToList();
        if (own.Count == 0)
            return [];
        // A sports executive flies to the league's other franchises; only the first matched team
        // is used.
        if (c.ArchetypeId == "sports-executive")
        {
            var ownTeam = own[0];   // this exec can own at most one
            // Teams without another club in the same league give an empty list, which leads Plan
            // to return null.
            return _w.Teams.Where(t => t.League == ownTeam.League && t.Key != ownTeam.Key)
                           .Select(t => t.AirportIcao);
        }
        return own.Select(t => t.AirportIcao);
    }

    /// <summary>The snowbird's seasons. A client away at a place whose season is closed or ending flies home, unless
    /// stays are on and they are at someone else's place while one of their own season homes is open; a client at one
    /// of their own second homes is resting there (<c>resting</c>) and plans no move here. At home, a second home
    /// whose season opens (or, with stays on, is already in) draws the move down at the move percentage.
    /// Snowbird-class only; off when seasons are off.</summary>
    private (ClientTrip? trip, bool resting) SnowbirdMove(Client c, int month, int pax)
    {
        var r = _w.Rhythm;
        // The default result (null, false) lets Plan continue as if no season applied.
        if (r is not { SeasonsOn: true } || !WorldRhythm.IsSnowbird(c.Id, r))
            return default;
        var s = r.Seasons;
        SeasonPhase? SeasonOf(string icao)
        {   // only a place whose season covers some months but not all has a phase
            // Only places whose season covers between 1 and 11 months have a phase, so year-round
            // or unseasoned places never trigger a move.
            if (_w.Airports.TryGetValue(icao, out var ap) && ap.SeasonMonths.Count is > 0 and < 12)
                return WorldRhythm.PhaseOf(ap.SeasonMonths, month, s.SnowbirdOpeningMonths);
            return default;
        }
        // This applies only to a client away from home at a place with a phase; places without one
        // skip to the at-home check.
        if (c.CurrentIcao != c.HomeIcao && SeasonOf(c.CurrentIcao) is { } phase)
        {   // someone else's place stays a destination while one of the client's own season homes is open
            // The client flies home when the place's season is closed or ending. The exception is
            // a client with stays on who is at someone else's place while one of their own season
            // homes is open. The flight home is marked as going back to where they live.
            if (!(WorldRhythm.StaysOn(r) && c.Profile.SecondHomes.All(h => h.Icao != c.CurrentIcao) && SeasonHome(c, month) is not null)
                && phase is SeasonPhase.Off or SeasonPhase.Ending && _w.Airports.TryGetValue(c.HomeIcao, out var home))
                return (new ClientTrip(TripType.Leisure, home, pax, IsLivingBack: true), false);   // the leg back home at the season's end
            // A client at their own second home whose season is not ending is resting, so Plan
            // plans no seasonal move and may try a local hop.
            if (c.Profile.SecondHomes.Any(h => h.Icao == c.CurrentIcao))
                return (null, true);
        }
        // With stays on, a home already in season also draws the move, not just one that is
        // opening.
        bool cold = WorldRhythm.StaysOn(r);
        // Each eligible second home gets its own roll in profile order, and the first success
        // wins. With a 30% move chance and two eligible homes, the chance of moving is 1 - 0.7 ×
        // 0.7 = 51%.
        if (c.CurrentIcao == c.HomeIcao)
            foreach (var home in c.Profile.SecondHomes)
            {
                var ps = SeasonOf(home.Icao);
                if (ps is not SeasonPhase.Opening
                    && !(cold && ps is SeasonPhase.InSeason))   // the Opening leg proper; or, with stays on, once the season is already in
                    continue;
                if (_w.Airports.TryGetValue(home.Icao, out var dest) && _r.NextDouble() * 100 < s.SnowbirdMovePercent)
                    return (new ClientTrip(TripType.Leisure, dest, pax, IsLivingBack: true), false);
            }
        return default;
    }

    /// <summary>The second home the client lives at this month when stays are on; null otherwise.</summary>
    public string? LivingAt(Client c, int month) => WorldRhythm.StaysOn(_w.Rhythm) ? SeasonHome(c, month) : null;

    /// <summary>The first of the client's second homes whose airport season is opening or in season this month;
    /// null for a client who is not a snowbird.</summary>
    private string? SeasonHome(Client c, int month)
    {
        var r = _w.Rhythm;
        // The same snowbird and seasons test as SnowbirdMove, so LivingAt is null for anyone that
        // method ignores.
        if (r is not { SeasonsOn: true } || !WorldRhythm.IsSnowbird(c.Id, r))
            return null;
        // The first matching home in profile order wins when several are open.
        foreach (var h in c.Profile.SecondHomes)
            if (_w.Airports.TryGetValue(h.Icao, out var ap) && ap.SeasonMonths.Count is > 0 and < 12
                && WorldRhythm.PhaseOf(ap.SeasonMonths, month, r.Seasons.SnowbirdOpeningMonths) is SeasonPhase.Opening or SeasonPhase.InSeason)
                return h.Icao;
        return null;
    }

    /// <summary>A short local trip: a curated Leisure airport open this month, or one of the client's own second homes
    /// (open this month) or holiday places, within the local reach of where the client is.</summary>
    private ClientTrip? LocalHop(Client c, int month, int pax)
    {
        // An unknown current airport has no position to measure reach from.
        if (!_w.Airports.TryGetValue(c.CurrentIcao, out var here))
            return null;
        // Reach is in nautical miles and bounds every candidate, curated or the client's own.
        double reach = _w.Rhythm.Seasons.Stays.LocalHopNm;
        // Own places are second homes open this month (no months listed means always) plus holiday
        // places, limited to known airports.
        var homes = c.Profile.SecondHomes.Where(h => h.Months.Count == 0 || h.Months.Contains(month))
                        .Select(h => h.Icao).Concat(c.Profile.HolidayIcaos)
                        .Where(_w.Airports.ContainsKey).Select(i => _w.Airports[i]);
        var lean = LeisureInterests.For(_w, c);
        // curated places at their own weight, the client's own places at one; each place once, the first entry wins
        var entries = _w.Curated.Where(d => d.TripTypes.Contains(TripType.Leisure) && (d.SeasonMonths.Count == 0 || d.SeasonMonths.Contains(month)))
            .Select(d => (d, weight: d.Weight))
            .Concat(homes.Select(d => (d, weight: 1d)))
            .Where(x => x.d.Icao != here.Icao && GeoMath.DistanceNm(here.Latitude, here.Longitude, x.d.Latitude, x.d.Longitude) <= reach && x.weight > 0)
            .GroupBy(x => x.d.Icao).Select(g => g.First())
            .Select(x => (x.d, x.weight, factor: lean?.HopFactor(x.d, month) ?? 1))
            .ToList();
        // The base score is the entry's weight times its interest factor, or its plain weight
        // without interests.
        var plain = entries.Select(x => x.weight * x.factor).ToList();
        var floored = lean?.Floored([.. entries.Select(x => x.factor)], plain) ?? plain;   // the interests' floor keeps no place at nothing
        var scored = entries.Select((e, i) => (e.d, weight: floored[i])).ToList();
        // Nothing within reach returns null, and Plan goes on to its normal planning.
        if (scored.Count == 0)
            return null;
        // A roulette pick: with weights 2, 1 and 1 and a roll of 2.5, subtracting 2 leaves 0.5,
        // and subtracting 1 reaches -0.5, so the second place is chosen.
        double roll = _r.NextDouble() * scored.Sum(x => x.weight);
        foreach (var (d, weight) in scored)
            if ((roll -= weight) <= 0)
                return new ClientTrip(TripType.Leisure, d, pax, null, false, true);
        // This covers a roll left just above zero after floating-point subtraction.
        return new ClientTrip(TripType.Leisure, scored[^1].d, pax, null, false, true);
    }

    /// <summary>The motive, weighted over the style's motive mix. With seasons on, business scales by the home's
    /// weather read and leisure rises in the client's own holiday season; the state's travel style scales both;
    /// with cultural periods on, the home country's period (term, tourist season) scales them again. Sports and
    /// medical keep their own weight. Executive when nothing is left to weigh.</summary>
    private TripType PickMotive(Client c, DateTime departureUtc)
    {
        var p = c.Profile;
        int month = departureUtc.Month;
        // With seasons on and a known home, the business weight takes the home's weather factor.
        // In the client's own season, leisure rises by ClientLeisurePercent: 25 gives 1.25.
        // Otherwise both weights stay 1.
        var rh = _w.Rhythm;
        (double wx, double lf) = rh is { SeasonsOn: true } && _w.Airports.TryGetValue(c.HomeIcao, out var here)
            ? (WorldRhythm.BusinessFactor(month, here.Latitude, here.Country, rh),
               OwnSeason(p, month, here.Latitude) ? 1 + rh.Seasons.ClientLeisurePercent / 100d : 1)   // in their own season the client flies for fun more often
            : (1, 1);
        // The state's business and leisure factors multiply the seasonal ones.
        var (bs, ls, _, _) = ClientStates.Factors(c, _w.Options.Styles.States, departureUtc, null);  // the state's travel desire scaling the same two
        (wx, lf) = (wx * bs, lf * ls);
        // Cultural periods use the home country and the departure day on the home's clock, shifted
        // by longitude / 15 hours as in LeisureIndex.
        if (_w.CultureOptions is { PeriodsOn: true } && _w.Culture is { } cz && _w.Airports.TryGetValue(c.HomeIcao, out var home))
        {   // studies go in term and stay at home in the holidays; a tourist season sends white-collar workers away
            var (bz, lz, _) = cz.PeriodOn(home.Country, DateOnly.FromDateTime(departureUtc.AddHours(home.Longitude / 15.0)));
            (wx, lf) = (wx * bz, lf * lz);
        }

        // Motive keys that do not parse, or whose weight ends at zero or below, are dropped. Only
        // Leisure and Executive are scaled.
        var motives = ClientStyles.Motives(c, _w.Options.Styles)
            .Select(kv => { bool known = EnumNames.TryParse<TripType>(kv.Key, out var t);
                            double mult = t switch { TripType.Leisure => lf, TripType.Executive => wx, _ => 1 };
                            return (known, t, w: kv.Value * mult); })
            .Where(m => m.known && m.w > 0).ToList();
        // This happens when no motive keeps a positive weight after scaling.
        if (motives.Count == 0)
            return TripType.Executive;   // nothing to weigh
        // For example, Executive 2 and Leisure 1.5 give a total of 3.5. A roll of 2.8 minus 2
        // leaves 0.8, and minus 1.5 goes below zero, so Leisure is chosen.
        double roll = _r.NextDouble() * motives.Sum(m => m.w);
        foreach (var m in motives)
            if ((roll -= m.w) < 0)
                return m.t;
        // Floating-point rounding can leave the roll unspent, so the last motive is the fallback.
        return motives[^1].t;
    }
}
