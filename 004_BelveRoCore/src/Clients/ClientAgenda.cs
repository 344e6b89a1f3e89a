/*
 * Builds one client's dated trips for a window, then spaces and chains them against the client's
 * recent entries. Each source adds entries through a local factory in a fixed order: team games,
 * interest events, seasonal moves, firm dates, household trips, check-ups, ordinary trips and
 * states. Randomness comes from a fresh generator per key, so a repeated window draws the same
 * entries. Draw then removes keys already on the agenda and runs Spaced before Chain. Both rewrite
 * entries in place, Spaced the start and Chain the origin, so region and posting window are set
 * only after both.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Finance;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

/// <summary>
/// A client's scheduled trips over a window. These are games of the teams they follow, events of their
/// interests, moves to and from seasonal homes, board meetings, firm offsites and network visits, school
/// breaks, university visits, check-ups and ordinary trips. Every draw is seeded by client and key, so the
/// same window always draws the same agenda.
/// </summary>
public static class ClientAgenda
{
    /// <summary>
    /// A new Random is built for every key, so a draw's outcome depends only on the client and its
    /// key, not on how many other draws came before it.
    /// </summary>
    private static Random Roll(Guid client, string key) => LivesRoll.Mixed(client, "agenda:" + key);

    /// <summary>
    /// Chains dates that fall close together. A date that leaves from home right after a trip away, and
    /// within the prior event's stay, leaves from that trip's place instead. <c>fixedDates</c> take part in
    /// the ordering, but they are never moved and are not returned.
    /// </summary>
    public static List<ClientAgendaEntry> Chain(IEnumerable<ClientAgendaEntry> dates, string homeIcao,
        EventTripOptions events, double chainDays, IReadOnlyCollection<ClientAgendaEntry>? fixedDates = null)
    {
        // A null fixed set behaves as an empty one, and then every date can be rewritten.
        var held = fixedDates ?? Array.Empty<ClientAgendaEntry>();
        // Equal start times are ordered by key with ordinal comparison, so the chain comes out the
        // same on every run.
        var ordered = dates.Concat(held).OrderBy(d => d.StartUtc).ThenBy(d => d.Key, StringComparer.Ordinal).ToList();
        // Each date is compared only with the one just before it, which may be a fixed date; only
        // the origin is rewritten, and the test reads only the prior place, so a rewrite does not
        // spread further.
        for (var i = 1; i < ordered.Count; i++)
        {
            var prior = ordered[i - 1];
            var d = ordered[i];
            // Fixed dates still serve as the prior for the next date, but are skipped as
            // candidates.
            if (held.Contains(d)) continue;
            // The end of the prior event's stay: the low end of its range, 12 hours without one.
            var priorEnd = prior.EventId != null
                ? prior.StartUtc.AddHours(events.ArriveBeforeHours + events.EventHours
                    + (events.StayAfterHours is [var f, ..] ? f : 12))
                : (DateTime?)null;
            // Example: prior event at X starting 10:00 with ArriveBeforeHours 2, EventHours 3 and
            // a stay range starting at 12 ends at 15:00 and stays to 03:00; a home departure to Y
            // at 20:00 within chainDays then leaves from X. After a non-event prior, Ends is its
            // start and priorEnd is null, so only the chainDays limit applies.
            if (d.OriginIcao == homeIcao && prior.PlaceIcao != homeIcao && d.StartUtc > Ends(prior, events)
                && (priorEnd == null || d.StartUtc <= priorEnd)
                && (d.StartUtc - prior.StartUtc).TotalDays <= chainDays
                && d.PlaceIcao != prior.PlaceIcao)
                d.OriginIcao = prior.PlaceIcao;
        }
        // Without fixed dates the ordered list itself is returned; otherwise fixed dates are
        // removed with the same Contains test used above.
        return held.Count == 0 ? ordered : ordered.Where(d => !held.Contains(d)).ToList();
    }

    /// <summary>When a dated trip's moment runs out — the event's end, or the leg itself.</summary>
    public static DateTime Ends(ClientAgendaEntry d, EventTripOptions events) =>
        d.EventId == null ? d.StartUtc : d.StartUtc.AddHours(events.ArriveBeforeHours + events.EventHours);

    /// <summary>A date's way home — a leg to home from somewhere else.</summary>
    public static bool IsWayHome(ClientAgendaEntry d, string homeIcao) => d.PlaceIcao == homeIcao && d.OriginIcao != homeIcao;

    /// <summary>A moment on the local clock, shifted by the longitude in quarter-hour steps (15° per hour). Without a longitude it stays as it is.</summary>
    public static DateTime AtLocalHour(DateTime clock, double? longitude) =>
        longitude is not { } lon ? clock : clock.AddHours(-Math.Round(lon / 15d * 4d) / 4d);

    /// <summary>A date that is kept whatever the spacing: important enough, an event, or a way home.</summary>
    public static bool MustGo(ClientAgendaEntry d, string homeIcao, int mustGoImportance) =>
        d.Importance >= mustGoImportance || d.EventId != null || IsWayHome(d, homeIcao);

    /// <summary>
    /// Keeps a day's trips at least <paramref name="minHours"/> apart. Dates that must go are always kept,
    /// moved later within their flex days where that clears them. Other dates are kept by importance, and
    /// only where nothing is near. A way home whose outbound was left out goes too.
    /// </summary>
    public static List<ClientAgendaEntry> Spaced(IReadOnlyList<ClientAgendaEntry> drawn, double minHours,
        Func<ClientAgendaEntry, bool> mustGo, string homeIcao, IReadOnlyCollection<ClientAgendaEntry>? fixedDates = null)
    {
        // A zero or negative spacing returns a plain copy: nothing is moved and no way home is
        // pruned.
        if (minHours <= 0) return drawn.ToList();
        // Fixed dates block times but are never moved or returned; kept records each date's drawn
        // index so the result can keep drawn order.
        var held = new List<ClientAgendaEntry>(fixedDates ?? Array.Empty<ClientAgendaEntry>());
        var kept = new List<(int order, ClientAgendaEntry e)>();
        // near reads the kept list when called, so each test sees the dates kept so far; "near" is
        // strictly under minHours either side.
        IEnumerable<ClientAgendaEntry> near(DateTime t) => held.Concat(kept.Select(k => k.e)).Where(k => Math.Abs((k.StartUtc - t).TotalHours) < minHours);
        // mustGo is called once per date, and the index is the date's position in drawn.
        var ordered = drawn.Select((d, i) => (d, i, must: mustGo(d))).ToList();
        // Must-go dates go first, in time order, so a later one is pushed past the earlier ones
        // already placed.
        foreach (var (d, i, must) in ordered.Where(x => x.must).OrderBy(x => x.d.StartUtc).ThenBy(x => x.i))
        {
            // Negative flex counts as zero days, so such a date can only keep its time.
            var limit = d.StartUtc.AddDays(Math.Max(0, d.FlexDays));
            // The loop jumps to minHours after the latest near date until nothing is near or the
            // limit is passed. Example: minHours 6, a date at 10:00, a kept date at 08:00 and one
            // flex day: t becomes 14:00, and if nothing is near that, the date moves there.
            var t = d.StartUtc;
            while (near(t).Any() && t <= limit) t = near(t).Max(k => k.StartUtc).AddHours(minHours);
            // When no clear time lies within the flex days, the date keeps its drawn start even
            // though it sits near another.
            if (t <= limit) d.StartUtc = t;
            // Must-go dates are kept in every case.
            kept.Add((i, d));
        }
        // Other dates are tried by importance, highest first, ties in drawn order, at their drawn
        // start only; one near anything already kept or fixed is dropped, never moved.
        foreach (var (d, i, _) in ordered.Where(x => !x.must).OrderByDescending(x => x.d.Importance).ThenBy(x => x.i))
            if (!near(d.StartUtc).Any()) kept.Add((i, d));
        // The object cast forces reference comparison. A kept way home is then removed when the
        // latest date before it, drawn or fixed, with its outbound key was dropped; fixed dates
        // are never in dropped, so a fixed outbound keeps its way home.
        var dropped = drawn.Where(d => !kept.Any(k => (object)k.e == d)).ToList();
        // The way home belongs to the latest outbound of its own kind before it.
        kept.RemoveAll(k => IsWayHome(k.e, homeIcao)
            && ClientAgenda.OutboundOf(k.e.Key) is var part && part is not null
            && (part.Value.prefix
                ? drawn.Concat(held).Where(o => o.StartUtc < k.e.StartUtc && o.Key.StartsWith(part.Value.key, StringComparison.Ordinal))
                : drawn.Concat(held).Where(o => o.StartUtc < k.e.StartUtc && o.Key == part.Value.key))
                .MaxBy(o => o.StartUtc) is { } part_ && dropped.Contains(part_));
        // Results come back in drawn order, not time order, and without the fixed dates.
        return kept.OrderBy(k => k.order).Select(k => k.e).ToList();
    }

    /// <summary>The key of the outbound that a way home belongs to, and whether that key is a prefix.</summary>
    public static (string key, bool prefix)? OutboundOf(string wayHomeKey)
    {
        // A school way home pairs with exactly one outbound: school-back:{id} gives the key
        // school:{id}.
        if (wayHomeKey.StartsWith("school-back:", StringComparison.Ordinal))
            return ("school:" + wayHomeKey.Substring("school-back:".Length), false);
        // For back:{icao}:{month} the result is the prefix home:{icao}:, which matches that home's
        // move of any month, and Spaced takes the latest one before the way home.
        if (wayHomeKey.StartsWith("back:", StringComparison.Ordinal) && wayHomeKey.Split(':') is [_, var iata, ..])
            return ("home:" + iata + ":", true);
        // Other keys have no outbound, so such a way home is never removed for a dropped outbound.
        return null;
    }

    /// <summary>Draws a client's agenda for the window after <paramref name="fromUtc"/> up to <paramref name="toUtc"/>.</summary>
    /// <param name="kept">Entries already on the agenda. This client's recent ones are held fixed for spacing and chaining,
    /// and their keys are not drawn again.</param>
    public static List<ClientAgendaEntry> Draw(Client c, DateTime fromUtc, DateTime toUtc, AgendaInputs x,
        ClientLivesOptions o, IReadOnlyCollection<ClientAgendaEntry>? kept = null)
    {
        // Every section below adds to this list; nothing is spaced or chained until the end.
        var dates = new List<ClientAgendaEntry>();
        // An empty agenda comes back when the agenda is off, the home position is unknown, or a
        // client booking for a group follows no team and has no meeting places. The home latitude
        // and longitude feed distances and the home clock.
        if (!o.AgendaOn || x.Position(c.HomeIcao) is not (var lat, var lon) || (c.Profile.BooksForGroup && c.Profile.Teams.Count == 0 && c.Profile.MeetingIcaos.Count == 0)) return dates;
        var a = o.Agenda;
        // With interests off, strengths is null: every team counts at strength 1 with the pool's
        // radius and percent, and interest events are not drawn.
        var strengths = o.InterestsOn ? o.Interests : null;

        // The window excludes fromUtc and includes toUtc, so two windows meeting at one moment
        // never both take it.
        bool InWindow(DateTime t) => t > fromUtc && t <= toUtc;
        // Without a place the home longitude is used; a place with no known position gives a null
        // longitude, and the clock stays unshifted.
        DateTime Local(DateTime clock, string? from = null) => AtLocalHour(clock, from == null ? lon : x.Position(from)?.Lon);
        // Next excludes its upper bound, so the +1 makes PartyMax reachable; a PartyMax below
        // PartyMin collapses to PartyMin, and the result is at least 1. Example: PartyMin 2,
        // PartyMax 4 draws 2, 3 or 4.
        int PartyOf(string key) => Math.Max(1, Roll(c.Id, "party:" + key).Next(c.Profile.PartyMin, Math.Max(c.Profile.PartyMin, c.Profile.PartyMax) + 1));
        // Every drawn entry goes through here: importance is clamped to 1 to 4, origin defaults to
        // home and party to a draw keyed by the entry's key.
        ClientAgendaEntry Dated(AgendaKind kind, string keyed, string title, string place, DateTime start, int importance, double flex,
            TripType tripType, string? origin = null, string? eventId = null, int? party = null) =>
            new ClientAgendaEntry
            {
                ClientId = c.Id, Kind = kind, Key = keyed, Title = title, OriginIcao = origin ?? c.HomeIcao, PlaceIcao = place,
                StartUtc = start, Importance = Math.Clamp(importance, 1, 4), FlexDays = flex, TripType = tripType, EventId = eventId,
                Party = party ?? PartyOf(keyed),
            };

        // 1. Games of a team they follow, where a fan would fly to see them play.
        var teamGames = TeamGames.Of(x.Events, x.Teams);
        // Followed keys with no matching team give null, which OfType drops.
        foreach (var t in c.Profile.Teams.Select(k => x.Teams.FirstOrDefault(team => team.Key == k)).OfType<Team>())
        {
            // A stronger interest widens the radius and raises the chance per game, both derived
            // from the same strength.
            var strength = strengths == null ? 1 : InterestStrength.Of(c, t.Key, strengths);
            var radius = strengths == null ? x.Pool.PlaceMaxNm : InterestStrength.At(strengths.RadiusNm, strength, x.Pool.PlaceMaxNm);
            var gamePct = strengths == null ? x.Pool.EventTrips.FanGamePercent : InterestStrength.At(strengths.GamePercent, strength, x.Pool.EventTrips.FanGamePercent);
            foreach (var (e, local) in teamGames.GamesOf(t.Key))
            {
                // A game needs an airport, and its arrive-by moment, not its start, must fall in
                // the window.
                if (e.AirportIcao is not { } ap || !InWindow(EventTrips.ArriveBy(e, x.Pool.EventTrips))) continue;
                if (x.Position(ap) is not (var elat, var elon)) continue;
                var en = GeoMath.DistanceNm(lat, lon, elat, elon);
                // Skipped are games beyond the radius, games at the home airport, and games
                // flagged local that are within LocalTeamMaxNm of home.
                if (en > radius || (local && en <= x.Pool.LocalTeamMaxNm) || ap == c.HomeIcao) continue;
                if (dates.Any(d => d.Key == "event:" + e.Id)) continue; // a game already drawn for another followed team books it once
                // Each game is rolled on its own key; it is drawn when the roll times 100 is under
                // gamePct, so a 30 percent game is taken on rolls below 0.30.
                if (Roll(c.Id, "game:" + e.Id).NextDouble() * 100 >= gamePct) continue;
                var settled = ClientLife.IsFinal(e.Stage);
                // Importance is strength plus one, plus one more for a final stage. Example:
                // strength 2 in a final gives 4, and Dated clamps anything higher.
                dates.Add(Dated(AgendaKind.Game, keyed: "event:" + e.Id, e.Name, ap, EventTrips.ArriveBy(e, x.Pool.EventTrips), importance: strength + 1 + (settled ? 1 : 0),
                    flex: 0, tripType: TripType.Sports, eventId: e.Id));
            }
        }
        // 2. Events of their interests, within reach and inside the window.
        if (strengths != null)
          foreach (var e in x.Events.Where(e => e.AirportIcao != null && e.AirportIcao != c.HomeIcao && InWindow(EventTrips.ArriveBy(e, x.Pool.EventTrips))))
          {
            if (dates.Any(d => d.Key == "event:" + e.Id)) continue; // a game already drawn for this event books it once
            if (x.Position(e.AirportIcao!) is not (var elat, var elon)) continue;
            // i is the highest strength among followed interests that this event matches, or -1
            // when none matches.
            var i = ClientInterests.Followed(c.Profile, x.Pool.LeisureInterests.Enabled)
                .Where(interest => EventRules.IsOfInterest(e, interest, x.EventOptions))
                .Select(interest => InterestStrength.Of(c, interest, strengths)).DefaultIfEmpty(-1).Max();
            // The event is skipped with no matching interest, beyond the radius for that strength,
            // or on a failed roll keyed by the event.
            if (i < 0 ||
                GeoMath.DistanceNm(lat, lon, elat, elon) > InterestStrength.At(strengths.RadiusNm, i, x.Pool.PlaceMaxNm) ||
                Roll(c.Id, "event:" + e.Id).NextDouble() * 100 >= InterestStrength.At(strengths.EventPercent, i, 0)) continue;
            // A tier named "S" adds one to the importance, as a final does for games.
            var settled = EventRules.Tier(e, x.EventOptions)?.Name == "S";
            dates.Add(Dated(AgendaKind.Event, $"event:{e.Id}", e.Name, e.AirportIcao!, EventTrips.ArriveBy(e, x.Pool.EventTrips), importance: i + 1 + (settled ? 1 : 0), flex: 0, tripType: EventTrips.TypeFor(e), eventId: e.Id));
        }
        // 3. Second homes: the move there as their months begin, and the move back as they end.
        foreach (var h in c.Profile.SecondHomes.Where(h => { var n = h.Months.Count; return n > 0 && n < 12 && h.Icao.Length > 0 && h.Icao != c.HomeIcao; }))
            for (var month = new DateTime(fromUtc.Year, fromUtc.Month, 1, 15, 0, 0, DateTimeKind.Utc); month <= toUtc; month = month.AddMonths(1))
            {
                // Each month is taken on its 15th at 15:00 UTC. Only homes with 1 to 11 months,
                // away from home, are walked. Example: months 6, 7 and 8 give the move there in
                // June and back in September; January's previous month is December.
                var m = month.Month; var prev = month.AddMonths(-1).Month;
                // The move there is on the home clock, the move back on the second home's clock,
                // since each leaves from that place.
                var arrive = Local(month); var leave = Local(month, h.Icao);
                // The home:{icao}:{month} key is what OutboundOf matches the back key to.
                if (h.Months.Contains(m) && !h.Months.Contains(prev) && InWindow(arrive))
                    dates.Add(Dated(AgendaKind.Season, FormattableString.Invariant($"home:{h.Icao}:{month:yyyy-MM}"), "To their home at " + h.Icao + " for the season", h.Icao, arrive, importance: 2, flex: a.SeasonMoveDays, tripType: TripType.Leisure, party: Family(c, o)));
                // Origin is the second home and place is home, so this is a way home and must go.
                if (!h.Months.Contains(m) && h.Months.Contains(prev) && InWindow(leave))
                    dates.Add(Dated(AgendaKind.Season, FormattableString.Invariant($"back:{h.Icao}:{month:yyyy-MM}"), "Home from " + h.Icao + " as the season ends", c.HomeIcao, leave, importance: 2, flex: a.SeasonMoveDays, tripType: TripType.Leisure, origin: h.Icao, party: Family(c, o)));
            }
        // 4. Board meetings at their firm's HQ, but not once retired.
        if (c.Profile.HqIcao is { Length: > 0 } hq && hq != c.HomeIcao && a.BoardMeetingsPerYear > 0 && c.RetiredUtc is null)
        {
            // Integer division sets the gap in months. Example: 4 a year gives 3, 5 gives 2, and
            // more than 12 gives 0, which is raised to 1, a meeting every month.
            var spacing = Math.Max(1, 12 / a.BoardMeetingsPerYear);
            // Months start on the first at midnight UTC, from fromUtc's month up to toUtc.
            for (var month = new DateTime(fromUtc.Year, fromUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc); month <= toUtc; month = month.AddMonths(1))
            {
                // A month counts when its distance from February divides by the spacing: with 3,
                // February, May, August and November; the +12 keeps January non-negative.
                if ((month.Month - 2 + 12) % spacing != 0) continue; // spaced through the year
                // When the firm shares its dates, the firm owns the meeting: one date for every traveller aboard.
                if (x.Firm is { Accounts: { SharedDates: true } } shared && shared.TravellerIds.Contains(c.Id) && shared.HqIcao.Length > 0)
                {
                    var date = Local(Firms.BoardStart(shared.FirmId, month), shared.HqIcao);
                    var key = Firms.BoardKey(shared.FirmId, month);
                    var aboard = Firms.Aboard(shared.FirmId, key, shared.TravellerIds, shared.Accounts);
                    // With nobody aboard, the shared date is not used and the client's own board
                    // date below is drawn.
                    if (aboard.Count > 0)
                    {
                        // This continue also skips the client's own date, so a shared meeting
                        // without this client gives no board meeting that month.
                        if (!aboard.Contains(c.Id) || !InWindow(date)) continue;
                        // The party is everyone aboard, and the shared key in FirmDateKey ties the
                        // travellers' entries together.
                        var meeting = Dated(AgendaKind.Business, key, "Board meeting at " + shared.HqIcao, shared.HqIcao, date, 3, 0, TripType.Executive, party: aboard.Count);
                        meeting.FirmDateKey = key;
                        dates.Add(meeting);
                        continue;
                    }
                }
                // The day is drawn straight from LivesRoll.Mixed, not Roll, with key
                // board:{month}: 5 + 0..19 - 1 days from the first gives the 5th to the 24th.
                var day = month.AddDays(5 + LivesRoll.Mixed(c.Id, FormattableString.Invariant($"board:{month:yyyy-MM}")).Next(0, 20) - 1);
                // The meeting is set at 13:00 on the home clock, not the HQ's.
                var at = Local(day.AddHours(13));
                if (InWindow(at)) dates.Add(Dated(AgendaKind.Business, FormattableString.Invariant($"board:{month:yyyy-MM}"), "Board meeting at " + hq, hq, at, importance: 3, flex: 0, tripType: TripType.Executive));
            }
        }
        // 4b. The firm's yearly offsite, for the travellers aboard.
        if (x.Firm is { Accounts: { SharedDates: true } } fo && fo.TravellerIds.Contains(c.Id) && c.RetiredUtc is null)
            for (var y = fromUtc.Year; y <= toUtc.Year; y++)
            {
                // Each year touched by the window may have one offsite; a null start means none
                // that year.
                if (Firms.OffsiteStart(fo.FirmId, y, fo.Accounts) is not { } start) continue;
                // Offsite time is read on the HQ's clock, even when the offsite is elsewhere.
                var bday = Local(start, fo.HqIcao);
                if (!InWindow(bday)) continue;
                var okey = Firms.OffsiteKey(fo.FirmId, y);
                // Only the travellers that Firms.Aboard returns for this key go, and the party is
                // their count.
                var crowd = Firms.Aboard(fo.FirmId, okey, fo.TravellerIds, fo.Accounts);
                if (!crowd.Contains(c.Id)) continue;
                // Without an offsite airport the offsite is held at the HQ.
                var where = fo.OffsiteIcao is { Length: > 0 } s ? s : fo.HqIcao;
                var offsite = Dated(AgendaKind.Business, okey, "The firm's offsite at " + where, where, bday, 3, 0, TripType.Executive, party: crowd.Count);
                offsite.FirmDateKey = okey;
                dates.Add(offsite);
            }
        // 5. Firm-network visits for the network's delegates, and the network's global meeting at its head office.
        if (x.Firm is { Accounts: { SharedDates: true }, Network: { } net } fn && fn.NetworkTravellers.Contains(c.Id) && c.RetiredUtc is null)
        {
            for (var month = new DateTime(fromUtc.Year, fromUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc); month <= toUtc; month = month.AddMonths(1))
            {
                // Months without a visit and visits without a place are skipped before delegates
                // are drawn.
                if (!FirmNetworks.VisitsIn(fn.FirmId, month, net.Options)) continue;
                if (FirmNetworks.VisitPlace(fn.FirmId, month, net) is not { } bCtx) continue;
                // The visit's time is read on the HQ's clock, while the place is the visit's.
                var bday = Local(FirmNetworks.VisitStart(fn.FirmId, month), fn.HqIcao);
                var bkey = FirmNetworks.VisitKey(fn.FirmId, month);
                var delegates = FirmNetworks.Delegates(fn.FirmId, bkey, fn.NetworkTravellers, fn.Accounts);
                // Only delegates for this visit's key get the date, and the party is their count.
                if (!delegates.Contains(c.Id) || !InWindow(bday)) continue;
                var visit = Dated(AgendaKind.Business, bkey, FirmNetworks.VisitTitle(bCtx), bCtx, bday, 3, 0, TripType.Executive, party: delegates.Count);
                visit.FirmDateKey = bkey;
                dates.Add(visit);
            }
            // The global meeting is drawn only for a member that is not itself the head office,
            // timed on the head office's clock.
            if (net.Options.GlobalMeeting && !net.IsHeadOffice)
                for (var y = fromUtc.Year; y <= toUtc.Year; y++)
                {
                    var gday = Local(FirmNetworks.GlobalStart(net.NetworkId, y), net.HeadOfficeIcao);
                    // The start is seeded by the network id and the key by the firm id, so each
                    // firm's delegates share one key.
                    var gkey = FirmNetworks.GlobalKey(fn.FirmId, y);
                    var delegates = FirmNetworks.Delegates(fn.FirmId, gkey, fn.NetworkTravellers, fn.Accounts);
                    if (!delegates.Contains(c.Id) || !InWindow(gday)) continue;
                    var global = Dated(AgendaKind.Business, gkey, FirmNetworks.GlobalTitle(net.HeadOfficeIcao), net.HeadOfficeIcao, gday, 3, 0, TripType.Executive, party: delegates.Count);
                    global.FirmDateKey = gkey;
                    dates.Add(global);
                }
        }
        // 6. Household: with a child at school, the family travels over a school break to one of their spots and back.
        if (o.HouseholdOn && c.Household is { } hh && hh.Children.Any(ch => ch.Stage == "School"))
        {
            // Spots are second homes and holiday airports other than home; a place listed in both
            // appears twice and so is drawn more often.
            var spots = c.Profile.SecondHomes.Select(h => h.Icao).Concat(c.Profile.HolidayIcaos).Where(i => i.Length > 0 && i != c.HomeIcao).ToList();
            foreach (var brk in x.Breaks)
            {
                // The break is left for at 10:00 on the home clock on its first day.
                var breakStart = Local(brk.Start.ToDateTime(new TimeOnly(10, 0), DateTimeKind.Utc));
                if (!InWindow(breakStart) || spots.Count == 0) continue;
                // One generator per break draws the chance and then the spot, so the spot for a
                // break never changes.
                var sr = Roll(c.Id, "school:" + brk.Id);
                if (sr.NextDouble() * 100 >= o.Household.SchoolBreakTripPercent) continue;
                var sp = spots[sr.Next(spots.Count)];
                // The household's party is used for both legs.
                var party = ClientHousehold.FamilyParty(hh);
                dates.Add(Dated(AgendaKind.Family, keyed: $"school:{brk.Id}", "The school break at " + sp, sp, breakStart, importance: 2, flex: a.FamilyFlexDays, tripType: TripType.Leisure, party: party));
                // The way back is at 14:00 on the spot's clock on the break's last day, and is
                // added only when it falls after the outbound; its key pairs with the outbound
                // through OutboundOf.
                var breakEnd = brk.End.ToDateTime(new TimeOnly(14, 0), DateTimeKind.Utc);
                if (breakEnd > breakStart) dates.Add(Dated(AgendaKind.Family, keyed: $"school-back:{brk.Id}", "Home as the school break ends", c.HomeIcao, Local(breakEnd, sp), importance: 2, flex: a.FamilyFlexDays, tripType: TripType.Leisure, origin: sp, party: party));
            }
        }
        // Visits to a child at university: moving in, a parents' weekend each autumn, and the graduation. The client travels with their partner, if any.
        if (o.HouseholdOn && c.Household is { } house)
        {
            // The client travels alone or with the partner, so the party is 1 or 2.
            var couple = 1 + (house.Partner != null ? 1 : 0);
            // Only teens or students with a university airport get visits; StartedUtc is taken as
            // set for them.
            foreach (var kid in house.Children.Where(ch => ch.Stage is "Teens" or "Uni" && ch.UniversityIcao is { Length: > 0 }))
            {
                var uni = kid.UniversityIcao!; var start = kid.StartedUtc!.Value;
                var name = kid.UniversityName is { Length: > 0 } un ? un : uni;
                // The given name is used when PersonName.Split yields one, else the whole name.
                var first = PersonName.Split(kid.Name).Item1 is { Length: > 0 } g ? g : kid.Name;
                DateTime graduation = ClientLifeEvents.GraduationUtc(start, o.LifeEvents);
                void UniVisit(string key, string title, DateTime t, int importance)
                {
                    t = Local(t);
                    // Each visit is rolled on its own key by child name and visit, so one missed
                    // visit does not change the others.
                    if (!InWindow(t) || Roll(c.Id, "uni:" + kid.Name + ":" + key).NextDouble() * 100 >= o.Household.UniversityVisitPercent) return;
                    dates.Add(Dated(AgendaKind.Family, keyed: "uni:" + kid.Name + ":" + key, title,
                        uni, t, importance, flex: a.FamilyFlexDays, tripType: TripType.Leisure, party: couple));
                }
                // Moving in is five days after the start, at 10:00 on the home clock.
                UniVisit("in", first + " moves in at " + name, start.Date.AddDays(5).AddHours(10), 2);
                // A parents' weekend is tried on a fixed autumn day in each year from the start's
                // year to the year before graduation, and only when it falls after the start.
                for (var yr = start.Year; yr < graduation.Year; yr++)
                {
                    var weekend = new DateTime(yr, 10, 10, 10, 0, 0, DateTimeKind.Utc);
                    if (weekend > start) UniVisit($"weekend:{yr}", "Parents' weekend at " + name, weekend, 2);
                }
                // The graduation visit is the day before graduation and ranks higher, at 3.
                UniVisit("graduation", first + "'s graduation at " + name, graduation.AddDays(-1), 3);
            }
        }
        // Check-ups at the hospital: offered every few months on average, on a day within the window.
        if (x.Hospital is { Length: > 0 } hob && hob != c.HomeIcao && a.CheckUpMonths is [var cuA, var cuB])
        {
            // The seed is the window's start day, so each window rolls anew and a rerun of the
            // same window rolls the same.
            var cr = Roll(c.Id, FormattableString.Invariant($"checkup:{fromUtc:yyyy-MM-dd}"));
            // The mean of the two month counts, in days. Example: 3 and 9 give 182.4 days, so a
            // 30-day window offers a check-up with chance about 0.16.
            var offered = (cuA + cuB) / 2.0 * 30.4;
            if (cr.NextDouble() < (toUtc - fromUtc).TotalDays / offered)
            {
                // The day falls 1 to totalDays-1 days after the start date, at 10:00; a window
                // under two days still gives day 1.
                var day0 = fromUtc.Date.AddDays(1 + cr.Next(0, Math.Max(1, (int)(toUtc - fromUtc).TotalDays - 1))).AddHours(10);
                var at0 = Local(day0);
                if (InWindow(at0)) dates.Add(Dated(AgendaKind.Medical, FormattableString.Invariant($"checkup:{day0:yyyy-MM-dd}"), "A private appointment",
                    hob, at0, importance: 2, flex: a.CheckUpFlexDays, tripType: TripType.Medical));
            }
        }
        // Ordinary trips up to the client's yearly rate, less the trips away already drawn.
        var totalDays = (toUtc - fromUtc).TotalDays;
        // Only trips away count, so ways home do not use up ordinary trips.
        var drawn = dates.Count(d => d.PlaceIcao != c.HomeIcao);
        // The fraction is rounded up by chance. Example: 12 trips a year over 100 days wants 3.29,
        // giving 3 trips, or 4 on a roll under 0.29.
        var wanted = Math.Max(0, c.TripsPerYear * totalDays / 365.0); var trips = (int)Math.Floor(wanted) + (Roll(c.Id, FormattableString.Invariant($"count:{fromUtc:yyyy-MM-dd}")).NextDouble() < wanted - Math.Floor(wanted) ? 1 : 0);
        // Ordinary trips fill only what the dated trips leave; a trip skipped below is not
        // replaced.
        for (var n = 0; n < Math.Max(0, trips - drawn); n++)
        {
            // Each trip number has its own seed, so trip n draws the same motive, place and day on
            // every run.
            var r = Roll(c.Id, FormattableString.Invariant($"trip:{fromUtc:yyyy-MM-dd}:{n}"));
            var motive = Motive(c, r, x.Pool.Styles);
            // Each motive maps to its places; a motive with no places, or none left after
            // filtering, gives no trip.
            var weightDest = motive switch
            {
                TripType.Executive => c.Profile.MeetingIcaos.Append(c.Profile.HqIcao ?? "").ToList(),
                TripType.Leisure => c.Profile.SecondHomes.Select(h => h.Icao).Concat(c.Profile.HolidayIcaos).ToList(),
                TripType.Medical => x.Hospital == null ? new List<string>() : new List<string> { x.Hospital },
                _ => new List<string>(),
            };
            // Empty names and the home airport are removed, including the empty HQ added when
            // HqIcao is null.
            weightDest = weightDest.Where(d => d.Length > 0 && d != c.HomeIcao).ToList();
            if (weightDest.Count == 0) continue;
            var where = weightDest[r.Next(weightDest.Count)];
            // The day falls 1 to totalDays-1 days after the start, at an hour from 8 to 17.
            var day = fromUtc.Date.AddDays(1 + r.Next(0, Math.Max(1, (int)totalDays - 1))).AddHours(8 + r.Next(0, 10));
            var at = Local(day);
            if (!InWindow(at)) continue;
            // Medical trips take the medical kind and all others the business kind, including
            // leisure; importance is 1 or 2 on an even roll, and only leisure travels as the
            // family.
            dates.Add(Dated(motive == TripType.Medical ? AgendaKind.Medical : AgendaKind.Business, keyed: FormattableString.Invariant($"trip:{day:yyyy-MM-dd}:{n}"),
                title: motive switch { TripType.Executive => "Meetings at " + where, TripType.Medical => "A private appointment", _ => "A few days at " + where },
                place: where, at, importance: r.NextDouble() < 0.5 ? 1 : 2, flex: a.VisitFlexDays, tripType: motive,
                party: motive == TripType.Leisure ? Family(c, o) : null));
        }
        // States with a date and a place of their own become dated trips.
        if (x.Pool.Styles.States.Enabled)
            foreach (var s in c.Profile.States ?? new List<ClientState>())
                if (InWindow(s.DateUtc ?? DateTime.MinValue) && StateDate(c, s, x.Position, o, x.Pool.Styles.States) is { } t) dates.Add(t);
        // A tight run keeps only the dates that matter.
        if (x.Tight) dates.RemoveAll(d => d.Importance <= 1);
        // The client's recent entries are held in the spacing and chaining; keys already on the agenda are not drawn again.
        var carried = (kept ?? Array.Empty<ClientAgendaEntry>()).Where(k => k.ClientId == c.Id && k.Status != AgendaStatus.Dropped && k.StartUtc > fromUtc.AddDays(-Math.Max(a.ChainDays, a.MinHoursBetweenDates / 24.0))).ToList();
        // Every key this client already has is removed, dropped ones too, while carried holds only
        // recent entries that are not dropped.
        if (kept is { Count: > 0 })
        {
            var keys = kept.Where(k => k.ClientId == c.Id).Select(k => k.Key).ToHashSet(StringComparer.Ordinal);
            dates.RemoveAll(d => keys.Contains(d.Key));
        }
        // Spacing runs first so chaining sees the final starts; carried entries block times but
        // are not returned.
        dates = ClientAgenda.Spaced(dates, a.MinHoursBetweenDates,
            d => ClientAgenda.MustGo(d, c.HomeIcao, o.LifeEvents.MustGoImportance), c.HomeIcao, carried);
        // Chaining can then pick up a carried entry as the prior, so a date right after a recent
        // trip away may leave from there.
        dates = ClientAgenda.Chain(dates, c.HomeIcao, x.Pool.EventTrips, a.ChainDays, carried);
        // Region follows the chained origin, falling back to the client's; the posting window is
        // set from the final start.
        foreach (var d in dates)
        {
            d.RegionId = x.RegionOf(d.OriginIcao) ?? c.RegionId;
            (d.PostAtUtc, d.LastMomentUtc) = PostingWindow(c, d, x);
        }
        // Entries leaving from their own place are dropped last.
        return dates.Where(d => d.OriginIcao != d.PlaceIcao).ToList();
    }

    /// <summary>A client state's dated trip from home to the state's place, at its date on the home clock. The result is
    /// null without a place away from home, without a date, or without known positions.</summary>
    public static ClientAgendaEntry? StateDate(Client c, ClientState s, Func<string, (double lat, double lon)?> position, ClientLivesOptions o, ClientStatesOptions states)
    {
        // A home position is needed too, since its longitude sets the clock the state's date is
        // read on.
        if (s is not { PlaceIcao: { Length: > 0 } place, DateUtc: { } at }
            || place == c.HomeIcao
            || position(place) is not (var plat, var plon) || position(c.HomeIcao) is not (double homeLat, double homeLon))
            return null;
        // Recovering makes the trip a follow-up appointment.
        var toTie = s.Key == "Recovering";
        // The key holds the state and its day, so Draw's key check stops the same state date from
        // being drawn twice.
        var key = FormattableString.Invariant($"state:{s.Key}:{at:yyyy-MM-dd}");
        // Importance is at least MustGoImportance, so MustGo keeps it unless the clamp to 4 brings
        // it lower. A follow-up uses a drawn party; otherwise the household party, or a drawn one
        // without it.
        return new ClientAgendaEntry
        {
            ClientId = c.Id,
            Kind = toTie ? AgendaKind.Medical : AgendaKind.Family,
            Key = key,
            Title = toTie ? "A follow-up appointment" : s.Words,
            OriginIcao = c.HomeIcao,
            PlaceIcao = place,
            StartUtc = AtLocalHour(at, homeLon),
            Importance = Math.Clamp(Math.Max(states.DateImportance, o.LifeEvents.MustGoImportance), 1, 4),
            FlexDays = states.DateFlexDays,
            TripType = toTie ? TripType.Medical : TripType.Leisure,
            Party = (toTie ? null : Family(c, o)) ?? Math.Max(1, Roll(c.Id, "party:" + key).Next(c.Profile.PartyMin, Math.Max(c.Profile.PartyMin, c.Profile.PartyMax) + 1)),
        };
    }

    /// <summary>A date's posting window from the run's inputs.</summary>
    public static (DateTime postAt, DateTime lastMoment) PostingWindow(Client c, ClientAgendaEntry d, AgendaInputs x) =>
        PostingWindow(c, d, x.Pool.EventTrips, x.WeekMaxDays, x.Pool.Styles);

    /// <summary>
    /// When a date is posted, and the last moment it can be booked. The date is posted the client's lead ahead, capped by
    /// the event window for an event and otherwise by the week (4 days when unset). The post comes no later than an hour
    /// before the last moment, which is the minimum notice plus three hours before the start.
    /// </summary>
    public static (DateTime postAt, DateTime lastMoment) PostingWindow(Client c, ClientAgendaEntry d, EventTripOptions eventTrips, double weekMaxDays, ClientStylesOptions? styles = null)
    {
        // The client's middle lead, in days, sets how far ahead the date is posted.
        var leadMid = ClientStyles.LeadMid(c, styles);
        // Events use the event window; other dates use the week length, or 4 days when it is zero
        // or less.
        var window = d.EventId != null ? eventTrips.WindowDays : weekMaxDays > 0 ? weekMaxDays : 4;
        // The lead is capped by the window. Example: lead 10 days, window 4 posts 4 days before
        // the start.
        var offerAt = d.StartUtc.AddDays(-Math.Min(leadMid, window));
        // Example: MinNoticeHours 12 makes the last moment 15 hours before the start.
        var runOut = d.StartUtc.AddHours(-(eventTrips.MinNoticeHours + 3));
        // A post after the last moment is pulled to an hour before it. Example: a half-day lead
        // would post 12 hours ahead, after the 15-hour mark, so it posts 16 hours ahead.
        return (offerAt < runOut ? offerAt : runOut.AddHours(-1), runOut);
    }

    /// <summary>The party a household travels as, for a client who does not book for a group; otherwise none.</summary>
    private static int? Family(Client c, ClientLivesOptions o) =>
        !o.HouseholdOn || c.Household is not { } h || c.Profile.BooksForGroup ? null : ClientHousehold.FamilyParty(h);

    /// <summary>A trip's motive, drawn from the client's weighted motives. Sports trips are left out, and the motive is executive when none is left.</summary>
    private static TripType Motive(Client c, Random roll, ClientStylesOptions styles)
    {
        // Motive names that do not parse to a trip type, weights of zero or less and sports are
        // dropped.
        var usual = ClientStyles.Motives(c, styles).Select(kv => WeightedPick.TryName<TripType>(kv.Key, out var t) ? (ok: true, t, weight: kv.Value) : (ok: false, t: TripType.Executive, weight: kv.Value))
            .Where(m => m.ok && m.weight > 0 && m.t != TripType.Sports).ToList();
        // With nothing left the motive is executive; otherwise the roll picks one by weight.
        return usual.Count == 0 ? TripType.Executive : WeightedPick.Pick(roll, usual.Select(m => (m.t, m.weight)));
    }

    /// <summary>An importance's words.</summary>
    public static string Importance(int importance) => importance switch { >= 3 => "won't miss it", 2 => "plans to", _ => "might go" };
}
