/*
 * Draws, builds and describes multi-trip client projects. Draw rolls a month per client from a
 * seed made of the client id and month, tries the eligible kinds in weighted order, and then rolls
 * university tours for each school-age child. Make turns the winning kind into a place or a set of
 * events and spreads dated agenda entries over the drawn weeks. It passes them through Finish for
 * spacing, chaining and posting windows, and rejects the draft if too few dates survive or the
 * cost exceeds the budget. FirmOffice and SpacedForTravellers do the same for a whole firm,
 * sharing one key per date. The remaining members turn a project into progress, lapse tests and
 * news lines.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.News;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>The project kind names, one place to spell them.</summary>
public static class ClientProjects
{
    /// <summary>
    /// These strings are the keys looked up in the configured Kinds dictionary and matched in every
    /// kind switch below, so renaming one breaks the config lookups.
    /// </summary>
    public const string Office = "office", Racing = "racing",
        Property = "property", Film = "film", University = "university";

    /// <summary>Retired: a retirement date, the retired-couple archetype or a retired industry.</summary>
    public static bool Retired(Client c) =>
        c.RetiredUtc is not null || c.ArchetypeId == "retired-couple" || c.Profile.Industry == "Retired";

    /// <summary>The kinds a client's weights can suit: named archetypes and devoted interests both qualify, and the later filters apply to every door equally. A client booking for a group takes on no racing season or property deal, and an office presupposes work and a company.</summary>
    public static IReadOnlyList<string> KindsFor(Client c, ClientLivesOptions lives)
    {
        // Kinds are tried only from ArchetypeKinds, which leaves out University; Draw rolls
        // university tours separately, once per child.
        var o = lives.Projects;
        var retired = Retired(c);
        var kinds = new List<string>();
        foreach (var kind in ArchetypeKinds)
        {
            // A kind missing from config or weighted zero is never offered, because a zero weight
            // could never win the draw in Ordered.
            if (!o.Kinds.TryGetValue(kind, out var k) || k.Weight <= 0) continue;
            // A retired client, by any of the three tests in Retired, keeps only the kinds flagged
            // ForRetired.
            if (retired && !k.ForRetired) continue;
            // An archetype match counts only when the kind lists no industries or the client's
            // industry is among them.
            var named = k.Archetypes.Contains(c.ArchetypeId)
                        && (k.Industries.Count == 0 || k.Industries.Contains(c.Profile.Industry));
            // An empty or null DevotedTo never qualifies; otherwise the client needs that interest
            // at top strength.
            var devoted = k.DevotedTo is { Length: > 0 } it && Devoted(c, it, lives);
            if (!named && !devoted) continue;
            // Office needs both a working client and a non-empty company name, whichever way the
            // kind was reached.
            if (kind == Office && (!ClientLifeEvents.InWork(c) || c.Company is not { Length: > 0 })) continue;
            if ((kind == Racing || kind == Property) && c.Profile.BooksForGroup) continue;
            // The list keeps the ArchetypeKinds order; the weighting is applied later in Ordered.
            kinds.Add(kind);
        }
        return kinds;
    }

    /// <summary>Devoted to a pursuit: it's one of their interests, and it's at its top strength (others are tendencies, not a life's work).</summary>
    public static bool Devoted(Client c, string interest, ClientLivesOptions lives) =>
        lives.InterestsOn && c.Profile.Interests.Contains(interest) && InterestStrength.Of(c, interest, lives.Interests) == 2;

    /// <summary>
    /// Yearly project chance in percent: zero when the client suits no kind, else the per-archetype
    /// figure, falling back to the shared default.
    /// </summary>
    public static double PerYearPercent(Client c, IReadOnlyList<string> kinds, ProjectOptions o)
    {
        if (kinds.Count == 0) return 0;
        return o.PerYearByArchetype.TryGetValue(c.ArchetypeId, out var x) ? x : o.OtherPerYearPercent;
    }

    /// <summary>The chance that the yearly university step falls within the configured last school years.</summary>
    public static double InLastSchoolYears(ClientLivesOptions lives)
    {
        // The configured University percent is turned into a fraction; a missing key gives 0 and
        // so no tours at all.
        var uni = lives.LifeEvents.PerYearPercent.GetValueOrDefault("University") / 100;
        // Chance of the step landing at least once over N years: 1 - (1 - p)^N. For example, 20% a
        // year over 3 years gives 1 - 0.8^3 = 0.488. p is capped at 1 and N is at least 1.
        return uni <= 0 ? 0 : 1 - Math.Pow(1 - Math.Min(1, uni), Math.Max(1, lives.Projects.UniversityTourLastYears));
    }

    /// <summary>The monthly chance of a university tour, scaled by the chance of being in the last school years.</summary>
    public static double TourMonthChance(ClientLivesOptions lives) =>
        ClientLifeEvents.MonthChance(lives.Projects.UniversityTourPerYearPercent) * InLastSchoolYears(lives);

    /// <summary>One month's project for a client, or null. Each due month (the latest few) rolls for a project, trying the client's kinds in weighted order until one fits, and then for a university tour of each school-age child at home.</summary>
    public static ProjectDraft? Draw(Client c, IReadOnlyList<DateTime> monthsDue, DateTime nowUtc, ProjectInputs x, ClientLivesOptions lives)
    {
        // No project at all when projects are off, the client has no archetype, or no month is
        // due.
        if (!lives.ProjectsOn || c.ArchetypeId.Length == 0 || monthsDue.Count == 0) return null;
        var o = lives.Projects;
        var kinds = KindsFor(c, lives);
        var chance = ClientLifeEvents.MonthChance(PerYearPercent(c, kinds, o));
        // Children are tour candidates only when households are on, the client is not booking for
        // a group, and University is configured; otherwise the list is empty.
        var dependants = lives.HouseholdOn && !c.Profile.BooksForGroup && c.Household is not null && o.Kinds.ContainsKey(University)
            ? c.Household.Children.Where(k => k.Stage == "School").ToList() : [];
        var tour = TourMonthChance(lives);
        // Only the latest MaxCatchUpMonths due months are rolled, at least one, so a long gap does
        // not pile up projects.
        foreach (var month in monthsDue.TakeLast(Math.Max(1, o.MaxCatchUpMonths)))
        {
            // The month's generator depends only on client id and month. Re-running the same month
            // replays the same roll, the same kind order and the same tour rolls.
            var rng = MonthRoll(c.Id, month);
            var roll = rng.NextDouble();
            // Project details come from a second generator seeded off the month roll, so building
            // drafts does not shift the later tour rolls on rng.
            var draws = new Random(rng.Next());
            // Kinds are tried in weighted order without replacement; the first kind whose draft
            // fits place, dates and budget wins and ends the whole draw.
            if (kinds.Count > 0 && roll < chance)
                foreach (var kind in Ordered(kinds, o, draws))
                {
                    var draft = Make(kind, c, nowUtc, draws, x, lives);
                    if (draft is not null) return draft;
                }
            // Each child gets its own tour roll on rng. A tour is only tried when no project was
            // returned for this month.
            foreach (var child in dependants)
                if (rng.NextDouble() < tour)
                {
                    var draft = Make(University, c, nowUtc, draws, x, lives, child);
                    if (draft is not null) return draft;
                }
        }
        // Null when every due month passed without a draft that fit.
        return null;
    }

    /// <summary>One project of a kind: an office or a property deal at a place within reach of home (never home, HQ, a meeting place or a second home), a film shoot at a curated place, racing at a league's events within reach, a university tour of a dependant at several campuses. Dates spread over the drawn weeks; the whole run is spaced, priced and checked against the budget, or null when it doesn't fit.</summary>
    public static ProjectDraft? Make(string kind, Client c, DateTime nowUtc, Random r, ProjectInputs x, ClientLivesOptions lives,
        HouseholdChild? child = null)
    {
        // All kinds share these options: the first date offset, the week span and the date count,
        // each drawn inclusively from config.
        var o = lives.Projects;
        // The client's home airport must be known; every distance check below measures from it.
        if (!o.Kinds.TryGetValue(kind, out var k) || !x.World.Airports.TryGetValue(c.HomeIcao, out var home)) return null;
        // Draw order from r (offset, weeks, count, then the place) is fixed, so the same seed
        // yields the same project.
        var first = nowUtc.Date.AddDays(Between(r, o.FirstDateRange));
        var weeks = Between(r, k.WeeksIn(o));
        var count = Between(r, k.DatesIn(o));
        var p = new ClientProject { ClientId = c.Id, Kind = kind, Status = ProjectStatus.Planned };
        // reach is a two-element [min, max] range in nautical miles, inclusive at both ends,
        // checked in Pick, ReachesIt and the university filter.
        var reach = k.PlaceRange(x.World.Options.PlaceMaxNm);
        var dates = new List<ClientAgendaEntry>();
        DestinationAirport? place;
        if (kind == Office || kind == Property)
        {
            // Home, HQ, meeting places and second homes are excluded, so the project always takes
            // the client somewhere new.
            var except = Places(c);
            // An office needs an Executive destination; a property deal accepts Leisure or
            // Executive.
            Func<DestinationAirport, bool> suits = kind == Office
                ? d => d.TripTypes.Contains(TripType.Executive)
                : d => d.TripTypes.Contains(TripType.Leisure) || d.TripTypes.Contains(TripType.Executive);
            place = Pick(home, x.World.Curated.Where(d => !except.Contains(d.Icao) && suits(d)), reach, r);
            if (place is null) return null;
            var name = PlaceName(place, x);
            p.PlaceIcao = place.Icao;
            p.PlaceName = name;
            p.Title = kind == Office ? $"Opening an office in {name}" : $"A property deal in {name}";
            // Dates are spread evenly from first over the whole span. For example, weeks = 4 and
            // count = 3 give offsets 0, 14 and 28 days, since Round(28 * 1 / 2) = 14. A single
            // date falls on first itself.
            for (var i = 0; i < count; i++)
            {
                var last = i == count - 1;
                // Only the last date is the opening or the closing; every earlier one is a visit.
                var title = kind == Office ? last ? $"The office opening in {name}" : $"A site visit in {name}"
                    : last ? $"The closing in {name}" : $"A property visit in {name}";
                dates.Add(Date(i, title, place.Icao, Day(first.AddDays(count == 1 ? 0 : Math.Round(7.0 * weeks * i / (count - 1)))), last,
                    TripType.Executive));
            }
        }
        else if (kind == Film)
        {
            // A film shoot may use any curated place within reach except home, without the office
            // exclusions.
            place = Pick(home, x.World.Curated.Where(d => d.Icao != c.HomeIcao), reach, r);
            if (place is null) return null;
            var name = PlaceName(place, x);
            p.PlaceIcao = place.Icao;
            p.PlaceName = name;
            p.Title = $"A film shoot at {name}";
            // Visits are placed at random gaps drawn from EveryRange, and no new visit starts
            // within three days of the wrap at span.
            var span = 7.0 * weeks;
            var days = new List<double> { 0.0 };
            var half = Between(r, k.EveryRange);
            // For example, weeks = 2 gives span 14. Gaps of 4, 4 and 4 give days 0, 4 and 8, and
            // the next day, 12, is not below 11, so the loop stops.
            while (half < span - 3) { days.Add(half); half += Between(r, k.EveryRange); }
            // The visits are cut to count - 1, keeping at least the day-0 arrival, so that adding
            // the wrap brings the total to about count. In the example, count = 3 keeps 0 and 4,
            // and the wrap makes 0, 4 and 14.
            if (days.Count > count - 1) days = [.. days.Take(Math.Max(1, count - 1))];
            days.Add(span);
            for (var i = 0; i < days.Count; i++)
            {
                var last = i == days.Count - 1;
                var title = i == 0 ? $"Out to the shoot at {name}" : last ? $"The wrap at {name}" : $"On set at {name}";
                dates.Add(Date(i, title, place.Icao, Day(first.AddDays(days[i])), last, TripType.Executive));
            }
        }
        else if (kind == Racing)
        {
            // A league with at least two distinct events at fields within reach, arriving inside the window.
            var windowTo = first.AddDays(7.0 * weeks);
            // Races qualify when they are motorsport, at a known airport other than home, within
            // reach, and their arrive-by time falls after first and no later than the window end.
            var races = x.Races.Where(e => e.Category == EventCategory.Motorsport && e.AirportIcao is { } icao && icao != c.HomeIcao
                           && ReachesIt(icao) && EventTrips.ArriveBy(e, x.EventTrips) is var arrive && arrive > first && arrive <= windowTo)
                .GroupBy(e => e.League).Where(g => g.Key.Length > 0 && g.Select(e => e.Id).Distinct().Count() >= 2)
                .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            if (races.Count == 0) return null;
            var pick = races[r.Next(races.Count)];
            // An event listed twice is kept once. Stops run in start order with id as tie-break,
            // and there are at least two even when count is lower.
            var stops = pick.DistinctBy(e => e.Id).OrderBy(e => e.StartUtc).ThenBy(e => e.Id, StringComparer.Ordinal)
                .Take(Math.Max(2, count)).ToList();
            // The project's place is the last stop's airport, and its name is the league.
            p.PlaceIcao = stops[^1].AirportIcao;
            p.PlaceName = pick.Key;
            p.Title = $"The {pick.Key} season";
            // Event dates start at the event's arrive-by time rather than a drawn hour, and carry
            // the event id, so their key is shared by event rather than by project.
            for (var i = 0; i < stops.Count; i++)
                dates.Add(Date(i, stops[i].Name, stops[i].AirportIcao, EventTrips.ArriveBy(stops[i], x.EventTrips),
                    i == stops.Count - 1, EventTrips.TypeFor(stops[i]), null, stops[i].Id));
        }
        else if (kind == University)
        {
            // A tour needs a child and a non-empty institution list.
            if (child is null || x.World.Institutions is null || x.World.Institutions.Count == 0) return null;
            // Campuses must be universities in the home country, at a known airport other than
            // home and within reach. The nearest eight are kept, with id breaking distance ties.
            var nearby = x.World.Institutions.Where(u => string.Equals(u.Kind, "University", StringComparison.OrdinalIgnoreCase)
                && u.AirportIcao != c.HomeIcao && string.Equals(u.Country, home.Country, StringComparison.OrdinalIgnoreCase)
                && x.World.Airports.ContainsKey(u.AirportIcao)).Select(u => (u, d: GeoMath.DistanceNm(home.Latitude, home.Longitude,
                    x.World.Airports[u.AirportIcao].Latitude, x.World.Airports[u.AirportIcao].Longitude)))
                .Where(u => u.d >= reach[0] && u.d <= reach[1]).OrderBy(u => u.d).ThenBy(u => u.u.Id, StringComparer.Ordinal)
                .Take(8).Select(u => u.u).ToList();
            // At least two campuses are required, or one when count is one.
            if (nearby.Count < Math.Min(2, count)) return null;
            // Campuses are shuffled by random sort keys and then capped at count, so the tour is
            // not always the nearest few.
            var visits = nearby.OrderBy(_ => r.Next()).Take(Math.Min(count, nearby.Count)).ToList();
            // The child's first name from PersonName.Split is used when it is non-empty, else the
            // whole name.
            var who = PersonName.Split(child.Name).Item1 is { Length: > 0 } g ? g : child.Name;
            p.PlaceIcao = visits[0].AirportIcao;
            p.PlaceName = who;
            p.Title = $"{who}'s university tour";
            // Tour dates are spread evenly like office dates, are Leisure trips and are fixed at a
            // party of two.
            for (var i = 0; i < visits.Count; i++)
                dates.Add(Date(i, $"{who} visits {visits[i].Name}", visits[i].AirportIcao,
                    Day(first.AddDays(visits.Count == 1 ? 0 : Math.Round(7.0 * weeks * i / (visits.Count - 1)))),
                    i == visits.Count - 1, TripType.Leisure, 2));
        }
        else return null;
        // Finish may drop or move dates, so the survivors, not the drawn count, decide whether the
        // draft stands.
        dates = Finish(c, dates, x, lives);
        // Surviving dates must number at least the smaller of two and the configured minimum
        // count.
        if (dates.Count < Math.Min(2, o.DatesRange[0])) return null;
        var estimate = Estimate(dates, x);
        // A project the client cannot afford is discarded whole, and the caller then tries the
        // next kind.
        if (!FitsBudget(estimate, x.Money, c, nowUtc, o)) return null;
        p.StartUtc = dates[0].StartUtc;
        // The end is the day after the latest date, not after the last in list order.
        p.EndUtc = EndOf(dates);
        p.Dates = dates.Count;
        return new ProjectDraft(p, dates, estimate);

        // One project date, built the same way for a place and for an event.
        ClientAgendaEntry Date(int i, string title, string place, DateTime start, bool last, TripType type, int? party = null, string? eventId = null) =>
            new()
            {
                ClientId = c.Id,
                ProjectId = p.Id,
                Kind = type == TripType.Executive ? AgendaKind.Business : eventId != null ? AgendaKind.Event : AgendaKind.Family,
                Key = eventId != null ? "event:" + eventId : $"project:{p.Id:N}:{i}",
                Title = title,
                OriginIcao = c.HomeIcao,
                PlaceIcao = place,
                StartUtc = start,
                Importance = Math.Clamp(last ? k.LastImportance : k.Importance, 1, 4),
                FlexDays = last || eventId != null ? 0 : k.FlexDays,
                TripType = type,
                EventId = eventId,
                Party = party ?? Party(c, $"{p.Id:N}:{i}"),
            };

        // A local start between 8:00 and 17:00 on the day, converted by the agenda's own logic.
        DateTime Day(DateTime day) => ClientAgenda.AtLocalHour(day.Date.AddHours(8 + r.Next(0, 10)), home.Longitude);

        // An unknown airport never reaches; the distance must sit inside the inclusive reach
        // range.
        bool ReachesIt(string icao) => x.World.Airports.TryGetValue(icao, out var airport)
            && GeoMath.DistanceNm(home.Latitude, home.Longitude, airport.Latitude, airport.Longitude) is var d
            && d >= reach[0] && d <= reach[1];
    }

    /// <summary>A firm's office project in one of its cities: every staffer not based there gets the same dates, sharing one key per date. The first traveller by id leads and holds the project; the dates are posted as the lead's would be.</summary>
    public static ProjectDraft? FirmOffice(Firm firm, IReadOnlyList<FirmTraveller> aboard, string officeIcao, string officeName,
        DateTime nowUtc, Func<string, string?> regionOf, EventTripOptions eventTrips, double weekMaxDays, ClientLivesOptions lives,
        Func<string, double?>? longitudeOf = null)
    {
        // A firm project uses the Office kind's config only; with no travellers or no Office kind
        // there is nothing to draw.
        var o = lives.Projects;
        if (aboard.Count == 0 || !o.Kinds.TryGetValue(Office, out var k)) return null;
        // Staff already based at the office city do not travel. Ordering by id makes the lead the
        // lowest id.
        var travellers = aboard.Where(w => w.HomeIcao != officeIcao).OrderBy(t => t.Id).ToList();
        if (travellers.Count == 0) return null;
        var lead = travellers[0];
        // The roll is seeded from firm id and month start with its own salt, so firm draws stay
        // stable within a month and differ from client rolls for the same id.
        var rng = MonthRoll(firm.Id, ClientLifeEvents.MonthStart(nowUtc), salt: 407704170958UL);
        var first = nowUtc.Date.AddDays(Between(rng, o.FirstDateRange));
        var weeks = Between(rng, k.WeeksIn(o));
        var count = Between(rng, k.DatesIn(o));
        var name = officeName.Length > 0 ? officeName : officeIcao;
        var p = new ClientProject
        {
            ClientId = lead.Id, FirmId = firm.Id, Kind = Office, Status = ProjectStatus.Planned,
            PlaceIcao = officeIcao, PlaceName = name, Title = $"Opening {firm.Name}'s office in {name}",
        };
        var dates = new List<ClientAgendaEntry>();
        // Spacing matches Make's even spread: offsets Round(7 * weeks * i / (count - 1)), or day 0
        // for a single date.
        for (var i = 0; i < count; i++)
        {
            var last = i == count - 1;
            var day = first.AddDays(count == 1 ? 0 : Math.Round(7.0 * weeks * i / (count - 1)));
            // One hour is drawn per date and shared by all travellers. The UTC start is converted
            // using the lead's home longitude, when longitudeOf supplies one.
            var startLocal = day.Date.AddHours(8 + rng.Next(0, 10));
            var start = ClientAgenda.AtLocalHour(startLocal, longitudeOf?.Invoke(lead.HomeIcao));
            // The stamp is the shared key for this date across travellers. FirmDateKey is set only
            // when more than one person shares it.
            var stamp = $"firm:{firm.Id:N}:office:{officeIcao}:{i}";
            // Each traveller gets their own entry with their origin and region, the same time and
            // the traveller count as party. FlexDays is 0, so nobody drifts apart.
            foreach (var t in travellers)
                dates.Add(new ClientAgendaEntry
                {
                    ClientId = t.Id,
                    ProjectId = p.Id,
                    RegionId = regionOf(t.HomeIcao) ?? t.RegionId,
                    Kind = AgendaKind.Business,
                    Key = stamp,
                    FirmDateKey = travellers.Count > 1 ? stamp : null,
                    Title = last ? $"The office opening in {name}" : $"A site visit in {name}",
                    OriginIcao = t.HomeIcao,
                    PlaceIcao = officeIcao,
                    StartUtc = start,
                    Importance = Math.Clamp(last ? k.LastImportance : k.Importance, 1, 4),
                    FlexDays = 0,
                    TripType = TripType.Executive,
                    Party = travellers.Count,
                });
        }
        // Posting windows come from a minimal Client holding the entry's client id and a lead time
        // of 2 to 5 days, so every traveller's date is posted on the same terms.
        foreach (var d in dates) (d.PostAtUtc, d.LastMomentUtc) = ClientAgenda.PostingWindow(Lead(d), d, eventTrips, weekMaxDays);
        // The project's span and count come from the lead's entries only; every traveller has the
        // same set.
        var got = dates.Where(d => d.ClientId == lead.Id).OrderBy(d => d.StartUtc).ToList();
        p.StartUtc = got[0].StartUtc;
        p.EndUtc = EndOf(got);
        p.Dates = got.Count;
        // A firm draft carries no cost estimate and is not checked against any budget.
        return new ProjectDraft(p, dates, 0m);
        Client Lead(ClientAgendaEntry d) => new() { Id = d.ClientId, Name = "", Profile = new ClientProfile { LeadTimeDaysMin = 2, LeadTimeDaysMax = 5 } };
    }

    /// <summary>Spaces a firm draft's dates per traveller around the dates each already keeps, then re-counts each date's party and shared key. The lead's remaining dates set the project's span; null when the lead has none left.</summary>
    public static ProjectDraft? SpacedForTravellers(ProjectDraft draft, IReadOnlyDictionary<Guid, List<ClientAgendaEntry>> keptBy, ClientLivesOptions lives)
    {
        // Each traveller's entries are spaced separately, around that traveller's non-dropped kept
        // dates. A traveller with nothing kept passes null.
        var dates = draft.Dates.GroupBy(d => d.ClientId).SelectMany(theirs =>
        {
            var order = new List<ClientAgendaEntry>();
            order.AddRange(theirs.OrderBy(d => d.StartUtc));
            return ClientAgenda.Spaced(
                order,
                lives.Agenda.MinHoursBetweenDates,
                d => ClientAgenda.MustGo(d, d.OriginIcao, lives.LifeEvents.MustGoImportance),
                theirs.First().OriginIcao,
                !keptBy.TryGetValue(theirs.Key, out var kept)
                    ? null
                    : (from k in kept where k.Status != AgendaStatus.Dropped select k).ToList());
        }).ToList();
        // Spacing can drop a traveller's copy of a date, so party sizes and the shared key are
        // recounted from what survived under each key. A date left to one traveller loses its
        // FirmDateKey.
        foreach (var g in dates.GroupBy(d => d.Key)) foreach (var d in g) { d.Party = g.Count(); d.FirmDateKey = g.Count() > 1 ? g.Key : null; }
        var p = draft.Project;
        var got = dates.Where(d => d.ClientId == p.ClientId).OrderBy(d => d.StartUtc).ToList();
        // When the lead has no dates left, the whole firm draft is abandoned, even if others kept
        // theirs.
        if (got.Count == 0) return null;
        p.StartUtc = got[0].StartUtc;
        p.EndUtc = EndOf(got);
        p.Dates = got.Count;
        // Returns a copy of the record with the spaced dates; the project object is updated in
        // place.
        return draft with { Dates = dates };
    }

    private static List<ClientAgendaEntry> Finish(Client c, List<ClientAgendaEntry> dates, ProjectInputs x, ClientLivesOptions lives)
    {
        // The client's kept dates carrying one of this draft's keys are left out, so a redrawn
        // date is not spaced against itself.
        var keys = dates.Select(d => d.Key).ToHashSet(StringComparer.Ordinal);
        var keptByClient = (x.Kept ?? [])
            .Where(k => k.ClientId == c.Id && k.Status != AgendaStatus.Dropped && !keys.Contains(k.Key))
            .ToList();
        // Spacing sees the draft dates alongside the client's other live dates and uses the
        // must-go importance rule with home as the default origin.
        dates = ClientAgenda.Spaced(dates, lives.Agenda.MinHoursBetweenDates, d => ClientAgenda.MustGo(d, c.HomeIcao, lives.LifeEvents.MustGoImportance), c.HomeIcao, keptByClient);
        // Sorting by start, then key, gives a fixed order for the chaining pass and for EndOf.
        dates = [.. dates.OrderBy(d => d.StartUtc).ThenBy(d => d.Key, StringComparer.Ordinal)];
        // Chaining: a date that would leave from home instead leaves from the previous date's
        // place, when that place is not home, the two are within ChainDays and the destinations
        // differ. For example, an office visit in X on day 0 then a closing in Y on day 2 becomes
        // a flight X to Y.
        for (var i = 1; i < dates.Count; i++)
        {
            var prev = dates[i - 1];
            var next = dates[i];
            var currentAtHome = prev;
            if (next.OriginIcao == c.HomeIcao && currentAtHome.PlaceIcao != c.HomeIcao &&
                (next.StartUtc - currentAtHome.StartUtc).TotalDays <= lives.Agenda.ChainDays && next.PlaceIcao != currentAtHome.PlaceIcao)
                next.OriginIcao = currentAtHome.PlaceIcao;
        }
        foreach (var d in dates)
        {
            // Region follows the possibly chained origin, falling back to the client's own region;
            // posting windows use the final origins and times.
            d.RegionId = x.RegionOf(d.OriginIcao) ?? c.RegionId;
            (d.PostAtUtc, d.LastMomentUtc) = ClientAgenda.PostingWindow(c, d, x.EventTrips, x.WeekMaxDays);
        }
        // A date whose origin equals its place is dropped, since it would be a trip to where the
        // client already is.
        return [.. dates.Where(d => d.OriginIcao != d.PlaceIcao)];
    }

    /// <summary>The day after the last date.</summary>
    private static DateTime EndOf(IReadOnlyList<ClientAgendaEntry> dates) => dates.Max(d => d.StartUtc).AddDays(1);

    /// <summary>What a project is estimated to cost — the dated trips' legs, those flown out and back counted twice and those followed by a leg from the same place once, priced at the hourly rate and rounded.</summary>
    public static decimal Estimate(IReadOnlyList<ClientAgendaEntry> dates, ProjectInputs x)
    {
        // Legs are costed in time order, because the repositioning test looks at the next date.
        var ordered = dates.OrderBy(d => d.StartUtc).ToList();
        decimal hours = 0;
        for (var i = 0; i < ordered.Count; i++)
        {
            var leg = ordered[i];
            // A leg is counted once when the next date leaves from its place, because the aircraft
            // flies on rather than home; otherwise it is counted out and back. For example, 2 h
            // chained into 1.5 h and then 3 h gives 2 + 3 + 6 = 11 hours.
            var repositioning = i + 1 < ordered.Count && ordered[i + 1].OriginIcao == leg.PlaceIcao;
            // Pairs with no known block time cost nothing.
            hours += (decimal)(x.BlockHours(leg.OriginIcao, leg.PlaceIcao) ?? 0) * (repositioning ? 1 : 2);
        }
        // Rounded to whole currency units.
        return Math.Round(hours * x.HourlyRate, 0);
    }

    /// <summary>Whether a spend fits the client's room in their life: the year's remaining pot is their trip budget less what this year's flights already cost, times a headroom the config sets as a percent.</summary>
    public static bool FitsBudget(decimal estimate, ClientMoneyTraits? money, Client c, DateTime nowUtc, ProjectOptions o)
    {
        // A client without money traits fits any budget.
        if (money is null) return true;
        // Spending counts only when it was recorded for the current year.
        var spent = c.TripYear == nowUtc.Year ? c.SpentThisYear : 0;
        var available = Math.Max(0, money.Budget - spent);
        // For example, a budget of 100000, 40000 spent and 10% headroom allow up to 66000.
        return estimate <= available * (1 + (decimal)o.BudgetHeadroomPercent / 100);
    }

    /// <summary>
    /// Planned and Running projects are still in hand; every other status is not.
    /// </summary>
    public static bool InHand(ClientProject p) => p.Status is ProjectStatus.Planned or ProjectStatus.Running;

    /// <summary>Whether a project winds down on retirement: unknown kinds and kinds not marked for retired clients do.</summary>
    public static bool LapsesOnRetirement(ClientProject p, ProjectOptions o) =>
        !o.Kinds.TryGetValue(p.Kind, out var k) || !k.ForRetired;

    /// <summary>Whether enough of a project's dates were flown elsewhere, in percent of the dates set, to reach the configured share.</summary>
    public static bool HalfElsewhere(int elsewhere, int dates, ProjectOptions o) =>
        dates > 0 && elsewhere > 0 && 100.0 * elsewhere / dates >= o.LapseFlownElsewherePercent;

    /// <summary>How many of a project's dates have come round, and out of how many.</summary>
    public static (int Done, int Of) Progress(ClientProject p, IReadOnlyList<ClientAgendaEntry> dates, DateTime nowUtc) =>
        (dates.Count(d => d.StartUtc <= nowUtc && d.Status != AgendaStatus.Dropped), Math.Max(p.Dates, dates.Count(d => d.Status != AgendaStatus.Dropped)));

    /// <summary>When a date's stay away ends instead of flying home like a day trip: a per-date draw in the configured range, kept at least a day before the next leg; null when the next leg leaves from there or the stay would be too short.</summary>
    public static DateTime? ReturnUtc(ClientAgendaEntry date, ClientAgendaEntry? next, string homeIcao, ProjectOptions o)
    {
        // No stay when the date is at home, or when the next leg departs from this place, since
        // the client simply waits there.
        if (date.PlaceIcao == homeIcao || next is not null && next.OriginIcao == date.PlaceIcao) return null;
        var stay = o.StayRange;
        // The stay length is drawn from a roll seeded by the date id, so it never changes between
        // calls, and is then rounded up with TimeRounding.
        var stayUntil = TimeRounding.Up(date.StartUtc.AddDays(stay[0] + LivesRoll.Mixed(date.Id, "project:stay").NextDouble() * (stay[1] - stay[0])),
            TimeRounding.Quarter);
        // A stay is cut back so that it ends at least one day before the next leg, rounded down.
        if (next is not null && stayUntil > next.StartUtc.AddDays(-1))
            stayUntil = TimeRounding.Down(next.StartUtc.AddDays(-1), TimeRounding.Quarter);
        // A stay of six hours or less is treated as none.
        return stayUntil > date.StartUtc.AddHours(6) ? stayUntil : null;
    }

    /// <summary>The present phrase for what the client is doing; a firm's office names its ICAO, and any other kind stands in with its own title.</summary>
    public static string Doing(ClientProject p) => p.Kind switch
    {
        Office => p.FirmId is not null ? $"is opening an office in {p.PlaceName} ({p.PlaceIcao})" : $"is opening an office in {p.PlaceName}",
        Racing => $"is going to the {p.PlaceName} season's races",
        Property => $"is closing a property deal in {p.PlaceName}",
        Film => $"is shooting at {p.PlaceName}",
        University => $"is touring universities with {p.PlaceName}",
        _ => $"has a project: {Lower(p.Title)}"
    };

    /// <summary>The past phrase of the same; an office names the company when one is given.</summary>
    public static string Done(ClientProject p, string? company) => p.Kind switch
    {
        Office => company is { Length: > 0 } c
            ? $"opened {c}'s office in {p.PlaceName}"
            : $"opened an office in {p.PlaceName}",
        Racing => $"saw the {p.PlaceName} season's races through",
        Property => $"closed a property deal in {p.PlaceName}",
        Film => $"wrapped the shoot at {p.PlaceName}",
        University => $"toured universities with {p.PlaceName}",
        _ => $"finished {Lower(p.Title)}"
    };

    /// <summary>A project in one line: who, what they are doing, and how many trips over how many weeks.</summary>
    public static string TellLine(string who, ClientProject p) =>
        who + " " + Doing(p) + ": about " + NewsText.Count(p.Dates, "trip") + " over " + NewsText.Count(Weeks(p), "week");

    /// <summary>A project's start in one line.</summary>
    public static string StartedLine(string who, ClientProject p) =>
        who + " " + Doing(p);

    /// <summary>
    /// The completion line; a company, when given, is named in the office phrase.
    /// </summary>
    public static string CompletedLine(string who, ClientProject p, string? company = null) =>
        who + " " + Done(p, company);

    /// <summary>
    /// The lapse line for each kind, with the client name made possessive where the sentence needs
    /// it.
    /// </summary>
    public static string LapsedLine(string who, ClientProject p) => p.Kind switch
    {
        Office => $"{Possessive(who)} office in {p.PlaceName} didn't go ahead",
        Racing => $"{who} gave up on the {p.PlaceName} season's races",
        Property => $"{Possessive(who)} property deal in {p.PlaceName} fell through",
        Film => $"{Possessive(who)} shoot at {p.PlaceName} was called off",
        University => $"{Possessive(who)} university tour with {p.PlaceName} was called off",
        _ => $"{Possessive(who)} project didn't go ahead"
    };

    /// <summary>The title the player sees: an office, property deal or film shoot gets its place's ICAO appended unless the title already holds it.</summary>
    public static string ShownTitle(ClientProject p) =>
        p.Kind is Office or Property or Film && p.PlaceIcao.Length > 0 && !p.Title.Contains(p.PlaceIcao, StringComparison.Ordinal)
            ? $"{p.Title} ({p.PlaceIcao})"
            : p.Title;

    /// <summary>A project's title with how many of its trips were flown.</summary>
    public static string CardLine(string title, int flown, int dates) => $"{title}: {flown} of {dates} trip{(dates == 1 ? "" : "s")} flown";

    /// <summary>The project's span in whole weeks, at least one.</summary>
    public static int Weeks(ClientProject p) =>
        Math.Max(1, (int)Math.Round((p.EndUtc.AddDays(-1) - p.StartUtc).TotalDays / 7));

    /// <summary>
    /// A name ending in a lowercase s gets only an apostrophe, as in Jones'; any other gets an
    /// apostrophe and s.
    /// </summary>
    public static string Possessive(string name) => name.EndsWith('s') ? name + "'" : name + "'s";

    /// <summary>
    /// Blank entries are removed and comparison ignores case, so an empty HQ never excludes
    /// anything.
    /// </summary>
    private static HashSet<string> Places(Client c) => new[] { c.HomeIcao, c.Profile.HqIcao ?? "" }
        .Concat(c.Profile.MeetingIcaos).Concat(c.Profile.SecondHomes.Select(h => h.Icao)).Where(i => i.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>A place within the given range of home. Sorted by ICAO before the draw so the same pick comes up whatever order the sources listed them in.</summary>
    private static DestinationAirport? Pick(DestinationAirport home, IEnumerable<DestinationAirport> places, double[] reach, Random r)
    {
        // The range check is inclusive. Ordinal ICAO order makes r's pick stable across source
        // orders.
        var pool = places.Where(d => GeoMath.DistanceNm(home.Latitude, home.Longitude, d.Latitude, d.Longitude) is var dist
            && dist >= reach[0] && dist <= reach[1]).OrderBy(d => d.Icao, StringComparer.Ordinal).ToList();
        // Null when nothing lies in range, which makes the caller give up that kind.
        return pool.Count == 0 ? null : pool[r.Next(pool.Count)];
    }

    /// <summary>The place's city, else the airport's own name, else the ICAO.</summary>
    private static string PlaceName(DestinationAirport d, ProjectInputs x) =>
        x.CityOf?.Invoke(d.Icao) is { Length: > 0 } city ? city
        : d.Name is { Length: > 0 } name && !string.Equals(name, d.Icao, StringComparison.Ordinal) ? name : d.Icao;

    /// <summary>
    /// A weighted draw without replacement. Being lazy, it consumes a draw from r only for each
    /// kind actually tried, so an early success leaves r further back.
    /// </summary>
    private static IEnumerable<string> Ordered(IReadOnlyList<string> kinds, ProjectOptions o, Random r)
    {
        var left = kinds.ToList();
        while (left.Count > 0)
        {
            // o.Kinds[kind] is safe here because KindsFor only returns kinds present in config.
            var i = LivesRoll.Weighted(r, left.Select(kind => o.Kinds[kind].Weight).ToList());
            yield return left[i];
            left.RemoveAt(i);
        }
    }

    /// <summary>
    /// Drawn from a seed made of client id and key, inclusive of PartyMax. A max below the min
    /// collapses to the min, and the result is at least one.
    /// </summary>
    private static int Party(Client c, string key) => Math.Max(1, LivesRoll.Mixed(c.Id, $"project:party:{key}").Next(c.Profile.PartyMin, Math.Max(c.Profile.PartyMin, c.Profile.PartyMax) + 1));
    /// <summary>
    /// Inclusive at both ends: [2, 4] yields 2, 3 or 4.
    /// </summary>
    private static int Between(Random r, int[] range) => r.Next(range[0], range[1] + 1);

    /// <summary>A per-month roll for an owner, a month and a salt.</summary>
    private static Random MonthRoll(Guid id, DateTime month, ulong salt = 54324595622158023UL)
    {
        // The id's two 64-bit halves, the month index (year * 12 + month) and the salt are mixed
        // and folded to 32 bits, so an owner, month and salt always seed the same sequence.
        var g = id.ToByteArray();
        var h = BitConverter.ToUInt64(g, 0) ^ BitConverter.ToUInt64(g, 8) ^ (ulong)((long)month.Year * 12 + month.Month) * 0x9E3779B97F4A7C15UL ^ salt;
        h ^= h >>> 30; h *= 0xBF58476D1CE4E5B9UL; h ^= h >>> 27; h *= 0x94D049BB133111EBUL; h ^= h >>> 31;
        return new((int)h ^ (int)(h >>> 32));
    }

    /// <summary>
    /// Lowercases the first letter only when the second is not uppercase, so a leading acronym is
    /// kept.
    /// </summary>
    private static string Lower(string s) =>
        s.Length <= 1 || !char.IsUpper(s[0]) || char.IsUpper(s[1]) ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// The kinds eligible by archetype or interest; University is left out because it is drawn per
    /// child in Draw.
    /// </summary>
    public static IReadOnlyList<string> ArchetypeKinds { get; } = [Office, Racing, Property, Film];
}
