/*
 * Builds charter contract drafts for three client shapes: a weekday shuttle to a plant, a sports
 * team's season of road trips, and a project taken from a client's agenda. It also builds the
 * later pieces of those contracts: more season legs, the next shuttle term and a renewal offer.
 * Each builder lays out planned legs with their distances, fills a Contract, and hands both to
 * Priced. Priced quotes every leg through Market, numbers the legs from one, and spreads the offer
 * over them. Random choices such as times, days, term length and soft requests all come from the
 * caller's Random, so a seeded Random repeats the same offer. AsRenewal rewrites a draft that
 * NextShuttleTerm has already priced, and it links the new contract and the previous one to each
 * other.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Tracking;
using BelveRo.Core.Clients;
using BelveRo.Core.Cabin;

namespace BelveRo.Core.Contracts;

/// <summary>
/// What a client is offered. There are three shapes: an exclusive shuttle, a
/// sports season and a project. Each becomes the same kind of
/// <see cref="ContractDraft"/>, with every leg priced at market and the offer
/// split over the legs.
/// </summary>
public static class ContractOffers
{
    /// <summary>
    /// An exclusive shuttle between HQ and one plant. It runs either as a day
    /// return on one or two working days a week, or out early in the week and
    /// back late in the week. It needs the out and back local hour windows from
    /// <see cref="ShuttleOptions"/>.
    /// </summary>
    public static ContractDraft? Shuttle(Client client,
                                         DestinationAirport hq,
                                         IReadOnlyList<DestinationAirport> places,
                                         ClassProfile profile,
                                         DateTime nowUtc,
                                         ContractOptions o,
                                         CharterOptions charters,
                                         EconomyOptions economy,
                                         Random random,
                                         string? country = null,
                                         CabinOptions? cabin = null)
    {
        // The shuttle settings give the distance cap, the day-return odds and the local hour
        // windows used below.
        var s = o.Shuttle;

        // The first plant that is far enough for a trip, close enough for a
        // shuttle and within the class's range.
        var plant = places
                    .Where(p => p.Icao != hq.Icao)
                    .Select(p => (Airport: p, Nm: GeoMath.DistanceNm(hq.Latitude, hq.Longitude, p.Latitude, p.Longitude)))
                    .Where(x => x.Nm >= charters.MinTripDistanceNm
                             && x.Nm <= s.MaxNm
                             && x.Nm * charters.RangeDistanceFactor <= profile.RangeNm)
                    .FirstOrDefault();

        // FirstOrDefault on a value tuple returns a default tuple whose Airport is null, so that
        // null means no plant qualified. The out and back windows must each be a two-element array
        // of start and end hour, or there is no offer.
        if (plant.Airport is null || s.OutLocalHours is not { Length: 2 } outHours
                                  || s.BackLocalHours is not { Length: 2 } backHours)
            return null;

        // The chosen plant is the far end of every leg, and nm serves for both directions.
        var from = plant.Airport;
        var nm = plant.Nm;

        // This block time is used only for the day-return check. Priced computes it again for each
        // leg.
        var block = CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime);
        // The term is laid from a Monday at or after the offer clock plus FirstLegAfterDays. That
        // Monday also goes into the contract key, so the same client and start week always produce
        // the same key.
        var monday = ContractSchedule.MondayOnOrAfter(DateOnly.FromDateTime(nowUtc.AddDays(o.FirstLegAfterDays)));

        // Times in each airport's own wall clock, to the quarter hour.
        var outMinutes = Quarter(outHours[0], outHours[1], random);
        // One out time and one back time are drawn for the whole term, and every week's slots
        // reuse them.
        var backMinutes = Quarter(backHours[0], backHours[1], random);

        // A day return needs enough time on the ground at the plant between
        // the morning arrival and the evening departure back.
        var dayReturn = random.NextDouble() * 100 < s.DayReturnPercent
                     && (ContractSchedule.ToUtc(monday, backMinutes, from.Longitude)
                         - ContractSchedule.ToUtc(monday, outMinutes, hq.Longitude).AddHours(block)).TotalHours >= s.DayReturnMinHoursThere;

        // A day return flies out and back on the same day, once or twice a week. Otherwise there
        // is one out leg early in the week and one back leg late in the week.
        List<ContractSlot> slots;
        if (dayReturn)
        {
            // One working day a week, sometimes a second one at least two
            // days apart from the first.
            var days = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
            // The first day is drawn uniformly from the five working days.
            var first = days[random.Next(days.Length)];

            // The list always holds at least the first day, so every week has at least one out and
            // back pair.
            var chosen = new List<DayOfWeek> { first };
            if (random.NextDouble() * 100 < s.TwoDaysPercent)
            {
                // The first day never passes this filter, because its difference from itself is
                // zero. This stops a day from being picked twice.
                var apart = days.Where(d => Math.Abs(ContractSchedule.DayInWeek(d) - ContractSchedule.DayInWeek(first)) >= 2).ToList();

                // Without this guard random.Next(0) would return 0, and indexing an empty list
                // would throw.
                if (apart.Count > 0)
                    chosen.Add(apart[random.Next(apart.Count)]);
            }

            // Each chosen day yields an out slot stamped with HQ's longitude and a back slot
            // stamped with the plant's longitude. Each time is therefore read on its departure
            // airport's clock.
            slots = chosen.SelectMany(d => new[]
            {
                new ContractSlot(d, outMinutes, hq.Icao, from.Icao, hq.Longitude),
                new ContractSlot(d, backMinutes, from.Icao, hq.Icao, from.Longitude),
            }).ToList();
        }
        else
        {
            // Out on Monday or Tuesday, back on Thursday or Friday.
            var outDay = random.NextDouble() < 0.7 ? DayOfWeek.Monday : DayOfWeek.Tuesday;
            // The out day is Monday with a 70 percent chance, otherwise Tuesday. The back day is
            // Thursday with a 60 percent chance, otherwise Friday.
            var backDay = random.NextDouble() < 0.6 ? DayOfWeek.Thursday : DayOfWeek.Friday;

            slots = new List<ContractSlot>
            {
                new(outDay, outMinutes, hq.Icao, from.Icao, hq.Longitude),
                new(backDay, backMinutes, from.Icao, hq.Icao, from.Longitude),
            };
        }

        // TermWeeks is an inclusive range, and random.Next excludes its upper bound, hence the
        // plus one. For example, {6, 10} gives a value from 6 to 10. Any other shape falls back to
        // 8 weeks.
        var weeks = o.TermWeeks is { Length: 2 } tw ? random.Next(tw[0], tw[1] + 1) : 8;

        // The weekly pattern is repeated for the number of weeks, starting from the chosen Monday.
        var legs = ContractSchedule.Weekly(slots, monday, weeks);

        // Math.Max(1, GroupCap) keeps the upper bound at or above the lower bound, because
        // Math.Clamp throws when min exceeds max. With PartyMax 12 and GroupCap 8 the party is 8.
        // With a zero cap it is 1.
        var party = Math.Clamp(client.Profile.PartyMax, 1, Math.Max(1, profile.GroupCap));

        var contract = new Contract
        {
            Kind = ContractKind.Shuttle,
            Status = ContractStatus.Tendered,
            ContractKey = $"{client.Id}:shuttle:{monday:yyyy-MM-dd}",
            ClientId = client.Id,
            ClientName = client.Name,
            ClientCompany = client.Company,
            ClientGroup = client.Group,
            TripType = TripType.Executive,
            RegionId = client.RegionId,
            OriginIcao = hq.Icao,
            DestinationIcao = from.Icao,
            PatternJson = ContractSchedule.ToJson(slots),
            MinClass = profile.Class,
            PaxMin = Math.Clamp(client.Profile.PartyMin, 1, party),
            PaxMax = party,
            SoftRequirements = CharterGenerator.PickRequests(TripType.Executive, profile.Class, false, cabin, random),
            Weeks = weeks,
            StartsUtc = monday.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            EndsUtc = monday.AddDays(7 * weeks).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            PostedUtc = nowUtc
        };

        // Every leg is paired with the same distance, since all legs join the same two airports.
        return Priced(contract, legs.Select(l => (l, nm)).ToList(), profile, economy, country, o,
                      charters.LongHaul.AugmentedCrew);
    }

    /// <summary>
    /// A sports season is one team's road trips to its games over several
    /// weeks. Regional is tried first, then VVIP. The first class whose range
    /// covers every leg takes the season.
    ///
    /// <paramref name="startMonday"/> is the Monday to lay the season from.
    /// When it is omitted, the first Monday on or after the offer clock is used.
    /// </summary>
    public static ContractDraft? Season(Client travelOffice,
                                        string team,
                                        DestinationAirport home,
                                        IReadOnlyList<TeamGame> games,
                                        IReadOnlyDictionary<string, DestinationAirport> airports,
                                        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles,
                                        int party,
                                        DateTime nowUtc,
                                        ContractOptions o,
                                        CharterOptions charters,
                                        EconomyOptions economy,
                                        Random random,
                                        string? country = null,
                                        CabinOptions? cabin = null,
                                        DateOnly? startMonday = null)
    {
        // A caller-given Monday lets a season start on a fixed week. Without one, the start
        // follows the same rule the shuttle uses.
        var from = startMonday ?? ContractSchedule.MondayOnOrAfter(DateOnly.FromDateTime(nowUtc.AddDays(o.FirstLegAfterDays)));
        // Same inclusive range as the shuttle term: random.Next excludes its upper bound, and the
        // default is 8 weeks.
        var weeks = o.Season.Weeks is { Length: 2 } w ? random.Next(w[0], w[1] + 1) : 8;
        // The season window runs from midnight UTC on the start Monday for exactly 7 × weeks days.
        var start = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var end = start.AddDays(7 * weeks);
        var tenders = charters.Tenders;
        // A game counts only if it starts at least TeamArriveBeforeHours plus 24 hours after the
        // season opens. For example, with 24 arrive hours the first usable game starts 48 hours
        // after Monday midnight. Games on or after the end are dropped.
        var inWindow = games.Where(g => g.StartUtc >= start.AddHours(tenders.TeamArriveBeforeHours + 24) && g.StartUtc < end).ToList();

        // Returns the great-circle distance, or null when either ICAO code is missing from the
        // airport map.
        double? offer(string fromIcao, string toIcao) => airports.TryGetValue(fromIcao, out var a) && airports.TryGetValue(toIcao, out var b)
            ? GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude)
            : null;

        // Classes are tried in this order. Regional can take the season only if every leg fits its
        // range, and otherwise VVIP is tried.
        foreach (var klass in new[] { AircraftClass.Regional, AircraftClass.Vvip })
        {
            // A class without a profile is skipped.
            if (!profiles.TryGetValue(klass, out var profile))
                continue;

            // Legs shorter than the minimum trip distance are not flown.
            double? mark(string fromIcao, string toIcao) => offer(fromIcao, toIcao) is { } nm && nm >= charters.MinTripDistanceNm
                ? CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime)
                : null;

            // Road trips are built again for each class, because block times depend on the class's
            // cruise speed.
            var legs = ContractSchedule.RoadTrips(home.Icao, inWindow, mark, tenders.TeamArriveBeforeHours, tenders.TeamLeaveAfterHours,
                                                  o.Season.RoadTripMaxGapDays);

            // Too few games make no season.
            if (legs.Count(l => l.EventId is not null) < Math.Max(1, o.Season.MinGames))
                return null;

            // Each leg is paired with its distance for range checking and pricing.
            var candidates = legs.Select(l => (Leg: l, Nm: offer(l.FromIcao, l.ToIcao).Value)).ToList();

            // A leg beyond the class's range sends the season to the next class.
            var tooFar = candidates.Any(x => x.Nm * charters.RangeDistanceFactor > profile.RangeNm);

            // Any single leg out of range rejects the whole class rather than dropping that leg.
            if (tooFar)
                continue;

            // Unlike the shuttle, the season uses one fixed party size for both PaxMin and PaxMax,
            // capped by this class's group limit.
            var pax = Math.Clamp(party, 1, Math.Max(1, profile.GroupCap));

            var season = new Contract
            {
                Kind = ContractKind.Season,
                Status = ContractStatus.Tendered,
                ContractKey = $"{team}:season:{from:yyyy-MM-dd}",
                ClientId = travelOffice.Id,
                ClientName = travelOffice.Name,
                ClientCompany = travelOffice.Company,
                ClientGroup = ClientGroup.Sports,
                TripType = TripType.Sports,
                RegionId = travelOffice.RegionId,
                OriginIcao = home.Icao,
                DestinationIcao = legs.First(l => l.EventId is not null).ToIcao,
                Team = team,
                MinClass = klass,
                PaxMin = pax,
                PaxMax = pax,
                SoftRequirements = CharterGenerator.PickRequests(TripType.Sports, klass, false, cabin, random),
                Weeks = weeks,
                StartsUtc = start,
                EndsUtc = end,
                PostedUtc = nowUtc
            };

            // The first class that passes returns at once, so VVIP is never priced when Regional
            // fits.
            return Priced(season, candidates, profile, economy, country, o, charters.LongHaul.AugmentedCrew);
        }
    
        // Reached only when no listed class has a profile or every class has a leg out of range.
        return null;
    }

    /// <summary>
    /// The further legs of a running season. These are the road trips for games
    /// after the last known leg that have not been flown yet. Each leg is
    /// priced at market and then at the contract's agreed rate, and the legs
    /// are numbered on from the last known sequence.
    /// Nothing comes back when none of the remaining games is away.
    /// </summary>
    public static IReadOnlyList<ContractOccurrence> MoreSeasonLegs(Contract c,
                                                                  IReadOnlyList<ContractOccurrence> known,
                                                                  IReadOnlyList<TeamGame> games,
                                                                  IReadOnlyDictionary<string, DestinationAirport> airports,
                                                                  ClassProfile profile,
                                                                  CharterOptions charters,
                                                                  EconomyOptions economy,
                                                                  ContractOptions o,
                                                                  string? country = null)
    {
        // New legs are searched after the latest known departure. With no legs yet, the search
        // starts at the contract's start.
        var after = known.Count == 0 ? c.StartsUtc : known.Max(k => k.DepartsUtc);
        // OfType<string> drops legs without an event, leaving the IDs of games already covered.
        var flown = known.Select(k => k.EventId).OfType<string>().ToHashSet();
        var tenders = charters.Tenders;
        var upcoming = new List<TeamGame>();

        // This uses the same lead-time rule as Season, but counted from the last known departure.
        // It also excludes games already covered and games on or after the contract end.
        foreach (var g in games.Where(g => g.StartUtc > after.AddHours(tenders.TeamArriveBeforeHours + 24) && g.StartUtc < c.EndsUtc && !flown.Contains(g.EventId)))
            upcoming.Add(g);

        // Home games alone need no flights, so the caller receives an empty list rather than null.
        if (!upcoming.Any(g => !g.Home))
            return Array.Empty<ContractOccurrence>();

        double? offer(string a, string b) => airports.TryGetValue(a, out var A) && airports.TryGetValue(b, out var B)
            ? GeoMath.DistanceNm(A.Latitude, A.Longitude, B.Latitude, B.Longitude)
            : null;

        // The class is already fixed here, so range is checked leg by leg. A leg gets a null block
        // when it is too short or too far, unlike Season, which rejects the whole class.
        double? work(string from, string to) => offer(from, to) is { } nm
                                                && nm >= charters.MinTripDistanceNm
                                                && nm * charters.RangeDistanceFactor <= profile.RangeNm
            ? CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime)
            : null;

        // Only legs departing after the last known departure are kept, so earlier road-trip legs
        // are not offered again.
        var legs = ContractSchedule.RoadTrips(c.OriginIcao, upcoming, work, tenders.TeamArriveBeforeHours, tenders.TeamLeaveAfterHours,
                                              o.Season.RoadTripMaxGapDays)
                                   .Where(l => l.DepartsUtc > after)
                                   .ToList();

        // Numbering continues from the highest known sequence. If the known maximum is 5, the new
        // legs are 6, 7 and so on.
        var sequence = known.Count == 0 ? 0 : known.Max(k => k.Sequence);

        return legs.Select(l =>
        {
            var nm = offer(l.FromIcao, l.ToIcao).Value;
            // Each leg is priced on its own at the contract's agreed rate. No offer is spread over
            // the new legs as a group.
            var market = Market(c, nm, profile, l.DepartsUtc, economy, country, charters.LongHaul.AugmentedCrew);

            return Occurrence(c, l, ++sequence, nm, CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime),
                              market, ContractRules.AtAgreedRate(market, c));
        }).ToList();
    }

    /// <summary>
    /// The next term of a shuttle. It keeps the stored pattern, airports,
    /// party and requirements and is laid from the Monday after the previous
    /// term ends. It only covers legs on airport pairs the previous term flew,
    /// and it is repriced against today's market.
    /// </summary>
    public static ContractDraft? NextShuttleTerm(Contract previous,
                                                 IReadOnlyList<ContractOccurrence> previousLegs,
                                                 ClassProfile profile,
                                                 DateTime nowUtc,
                                                 ContractOptions o,
                                                 EconomyOptions economy,
                                                 string? country = null,
                                                 AugmentedCrewPriceOptions? crew = null)
    {
        // The new term reuses the stored weekly slots, so its days and times match the previous
        // term.
        var slots = ContractSchedule.SlotsFromJson(previous.PatternJson);
        // Each airport pair keeps the distance of its first previous leg. That distance was
        // rounded to whole nautical miles when stored, so renewal pricing uses the rounded figure.
        var byPair = previousLegs.GroupBy(l => (l.FromIcao, l.ToIcao)).ToDictionary(g => g.Key, g => g.First().DistanceNm);

        // An empty pattern or a term of zero or fewer weeks yields no renewal.
        if (slots.Count == 0 || previous.Weeks <= 0)
            return null;

        var monday = ContractSchedule.MondayOnOrAfter(DateOnly.FromDateTime(previous.EndsUtc));
        // Slots on a pair with no previous leg are dropped, so their distance is never looked up.
        var legs = ContractSchedule.Weekly(slots, monday, previous.Weeks).Where(l => byPair.ContainsKey((l.FromIcao, l.ToIcao))).ToList();

        if (legs.Count == 0)
            return null;

        // The renewal starts as Offered, not Tendered. A firm-held contract takes its key from
        // Firms.ShuttleKey, and any other contract uses the client and start-Monday key.
        var next = new Contract
        {
            Kind = ContractKind.Shuttle,
            Status = ContractStatus.Offered,
            ContractKey = previous.FirmId is { } firm
                              ? Firms.ShuttleKey(firm, monday.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
                              : $"{previous.ClientId}:shuttle:{monday:yyyy-MM-dd}",
            FirmId = previous.FirmId,
            ClientId = previous.ClientId,
            ClientName = previous.ClientName,
            ClientCompany = previous.ClientCompany,
            ClientGroup = previous.ClientGroup,
            TripType = previous.TripType,
            RegionId = previous.RegionId,
            OriginIcao = previous.OriginIcao,
            DestinationIcao = previous.DestinationIcao,
            PatternJson = previous.PatternJson,
            MinClass = previous.MinClass,
            PaxMin = previous.PaxMin,
            PaxMax = previous.PaxMax,
            SoftRequirements = previous.SoftRequirements,
            Weeks = previous.Weeks,
            StartsUtc = monday.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            EndsUtc = monday.AddDays(7 * previous.Weeks).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
            PostedUtc = nowUtc
        };

        // Each leg is priced on the remembered distance for its airport pair.
        return Priced(next, legs.Select(l => (l, byPair[(l.FromIcao, l.ToIcao)])).ToList(), profile, economy, country, o, crew);
    }

    /// <summary>
    /// The least a shuttle renewal pays. That is the previous price per leg
    /// times the number of legs in the new term. Other kinds carry no floor.
    /// </summary>
    public static decimal RenewalFloor(ContractDraft next, Contract previous)
        => previous.Kind == ContractKind.Shuttle ? previous.PricePerOccurrence * next.Occurrences.Count : 0;

    /// <summary>
    /// The next term offered directly to the company that holds the previous
    /// one. The price is raised by the renewal percentage and never falls
    /// below <see cref="RenewalFloor"/>. The offer is shared over the legs and
    /// held for the direct offer hours.
    /// </summary>
    public static ContractDraft AsRenewal(ContractDraft next, Contract previous, DateTime nowUtc, ContractOptions o)
    {
        // The draft's contract is changed in place, and so is the previous contract further down.
        var c = next.Contract;
        var raise = ContractRules.RenewalRaisePercent(previous, o);
        // Today's market total is scaled by the previous contract's rate and then by the raise.
        // For example, a market of 10,000, a rate of 0.9 and a raise of 5 give 10,000 × 0.9 × 1.05
        // = 9,450 before Money.
        c.OfferPrice = ContractRules.Money(c.MarketPrice * ContractRules.Rate(previous) * (decimal)(1 + raise / 100));
        // The floor wins when it is higher. For example, 1,000 per leg over 10 new legs gives
        // 10,000, which replaces the 9,450.
        c.OfferPrice = Math.Max(c.OfferPrice, RenewalFloor(next, previous));

        // The leg prices set by Priced shared the old offer, so they are split again over the
        // raised offer.
        var shares = ContractRules.Shares(next.Occurrences.Select(l => l.MarketPrice).ToList(), c.OfferPrice);
        for (var i = 0; i < next.Occurrences.Count; i++)
            next.Occurrences[i].Price = shares[i];

        // The offer goes only to the company holding the previous contract, and it expires after
        // DirectOfferHours.
        c.Status = ContractStatus.Offered;
        c.OfferedToCompanyId = previous.CompanyId;
        c.OfferExpiresUtc = nowUtc.AddHours(o.DirectOfferHours);
        c.RenewalOfContractId = previous.Id;
        // Both contracts now point to each other, so the previous one must be saved along with the
        // new one.
        previous.RenewedByContractId = c.Id;

        return next;
    }

    /// <summary>
    /// A project turns every agenda entry of the client into one leg. A leg
    /// for an event departs early enough to land by its start, rounded down to
    /// the quarter hour. Other legs depart at the entry's start. The widest
    /// party sets PaxMax, and each leg carries its own entry's party.
    /// </summary>
    public static ContractDraft? Project(Client client,
                                         ClientProject project,
                                         IReadOnlyList<ClientAgendaEntry> dates,
                                         ClassProfile profile,
                                         Func<string, string, double?> distanceNm,
                                         DateTime nowUtc,
                                         ContractOptions o,
                                         EconomyOptions economy,
                                         Random random,
                                         string? country = null,
                                         CabinOptions? cabin = null,
                                         AugmentedCrewPriceOptions? crew = null)
    {
        // Only this client's entries count, in start order. That order sets leg numbering and the
        // index match with occurrences further down.
        var entries = dates.Where(d => d.ClientId == client.Id).OrderBy(d => d.StartUtc).ToList();

        // A client with no agenda entries gets no project.
        if (entries.Count == 0)
            return null;

        var legs = new List<(PlannedLeg Leg, double Nm)>();

        foreach (var d in entries)
        {
            // One pair with no known distance cancels the whole project rather than just that leg.
            if (distanceNm(d.OriginIcao, d.PlaceIcao) is not { } nm)
                return null;

            var block = CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime);

            var onset = d.StartUtc;
            // An event leg lands by the event start. For example, a 14:00 start with 1.7 block
            // hours gives 12:18, rounded down to 12:15. A non-event leg departs at the entry's
            // start.
            var departs = d.EventId is null
                              ? onset
                              : TimeRounding.Down(onset.AddHours(-block), TimeRounding.Quarter);

            // The entry title becomes the leg's event name only when the entry has an event.
            legs.Add((new PlannedLeg(d.OriginIcao,
                                     d.PlaceIcao,
                                     departs,
                                     d.EventId,
                                     d.EventId is null ? null : d.Title),
                      nm));
        }

        // The same cap applies to the contract party here and to each leg's party later.
        var max = Math.Max(1, profile.GroupCap);
        // The widest entry, capped at the group limit, becomes PaxMax, and Market quotes every leg
        // at that size.
        var party = Math.Clamp(entries.Max(d => d.Party), 1, max);

        // Weeks count whole days from the first entry's date to the day after the last, rounded up
        // to full weeks. For example, entries on the 3rd and the 17th give 15 days and 3 weeks. A
        // project place, when set, overrides the first entry's destination.
        var contract = new Contract
        {
            Kind = ContractKind.Project,
            Status = ContractStatus.Offered,
            ContractKey = $"{client.Id}:project:{project.Id:N}",
            ProjectId = project.Id,
            ClientId = client.Id,
            ClientName = client.Name,
            ClientCompany = client.Company,
            ClientGroup = client.Group,
            TripType = entries[0].TripType,
            RegionId = client.RegionId,
            OriginIcao = entries[0].OriginIcao,
            DestinationIcao = project.PlaceIcao.Length > 0 ? project.PlaceIcao : entries[0].PlaceIcao,
            MinClass = profile.Class,
            PaxMin = Math.Clamp(entries.Min(d => d.Party), 1, party),
            PaxMax = party,
            SoftRequirements = CharterGenerator.PickRequests(entries[0].TripType, profile.Class, false, cabin, random),
            Weeks = Math.Max(1, (int)Math.Ceiling((entries[^1].StartUtc.Date.AddDays(1) - entries[0].StartUtc.Date).TotalDays / 7.0)),
            StartsUtc = entries[0].StartUtc.Date,
            EndsUtc = entries[^1].StartUtc.Date.AddDays(1),
            PostedUtc = nowUtc
        };

        // Priced fills Pax through PaxFor. The loop below overwrites it.
        var drift = Priced(contract, legs, profile, economy, country, o, crew);

        // Priced keeps the leg order and there is one leg per entry, so occurrence i belongs to
        // entry i.
        for (var i = 0; i < drift.Occurrences.Count; i++)
            drift.Occurrences[i].Pax = Math.Clamp(entries[i].Party, 1, max);

        return drift;
    }

    /// <summary>
    /// Prices every leg at market and numbers the legs from one. The contract
    /// carries the leg count, the market total and the offer, and the offer is
    /// split over the legs by their market shares.
    /// </summary>
    private static ContractDraft Priced(Contract c,
                                        IReadOnlyList<(PlannedLeg Leg, double Nm)> legs,
                                        ClassProfile profile,
                                        EconomyOptions economy,
                                        string? country,
                                        ContractOptions o,
                                        AugmentedCrewPriceOptions? crew)
    {
        // The two lists grow in step, so index i of markets is the market price of occurrence i.
        var occurrences = new List<ContractOccurrence>();
        var markets = new List<decimal>();

        foreach (var (leg, nm) in legs)
        {
            var market = Market(c, nm, profile, leg.DepartsUtc, economy, country, crew);
            markets.Add(market);
            // The count is read before the add, so sequences run from one. The price of zero is a
            // placeholder that the shares replace below.
            occurrences.Add(Occurrence(c, leg, occurrences.Count + 1, nm,
                                       CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, economy.BlockTime),
                                       market, 0m));
        }

        // The leg count, the market sum and the derived offer are written onto the contract the
        // caller passed in.
        c.Occurrences = occurrences.Count;
        c.MarketPrice = markets.Sum();
        c.OfferPrice = ContractRules.OfferPrice(c.MarketPrice, o);

        // The offer is divided in proportion to each leg's market price and written back onto the
        // matching occurrences.
        var shares = ContractRules.Shares(markets, c.OfferPrice);
        for (var i = 0; i < occurrences.Count; i++)
            occurrences[i].Price = shares[i];

        return new ContractDraft(c, occurrences);
    }

    /// <summary>
    /// The market price of one leg is the charter quote for the contract's
    /// class and party. The long-range part is dropped when the contract comes
    /// back, and the augmented crew is added where the crew options call for it.
    /// </summary>
    public static decimal Market(Contract c,
                                 double nm,
                                 ClassProfile profile,
                                 DateTime departsUtc,
                                 EconomyOptions economy,
                                 string? country,
                                 AugmentedCrewPriceOptions? crew)
    {
        // Every leg is quoted for PaxMax, not for that leg's own party.
        var quote = CharterPricing.Quote(c.MinClass, nm, profile, departsUtc, economy, country, c.PaxMax);
        // A contract for which ComesBack holds has the long-range part removed from the quote.
        var baseQuote = ContractRules.ComesBack(c) ? CharterPricing.WithoutLongRange(quote) : quote;
        // With no crew options the augmented-crew price is skipped. WithCrewOn may also return
        // null, and then the base quote stands.
        var day = crew is null ? null : CharterPricing.WithCrewOn(baseQuote, c.MinClass, [nm], profile, crew, economy);

        return (day ?? baseQuote).Total;
    }

    /// <summary>
    /// Builds one scheduled leg of contract c. The distance is stored rounded to whole nautical
    /// miles, and Pax comes from PaxFor for the given sequence.
    /// </summary>
    private static ContractOccurrence Occurrence(Contract c,
                                                 PlannedLeg leg,
                                                 int sequence,
                                                 double nm,
                                                 double block,
                                                 decimal market,
                                                 decimal price)
        => new()
        {
            ContractId = c.Id,
            CompanyId = c.CompanyId,
            Sequence = sequence,
            FromIcao = leg.FromIcao,
            ToIcao = leg.ToIcao,
            DistanceNm = Math.Round(nm),
            BlockHours = block,
            DepartsUtc = leg.DepartsUtc,
            EventId = leg.EventId,
            EventName = leg.EventName,
            MarketPrice = market,
            Price = price,
            Pax = ContractRules.PaxFor(c, sequence),
            Status = OccurrenceStatus.Scheduled
        };

    /// <summary>A random quarter hour between two local hours, in minutes from midnight.</summary>
    private static int Quarter(double fromHour, double toHour, Random random)
    {
        // Hours are turned into quarter-hour steps, with the low end rounded up and the high end
        // rounded down. For example, 6.5 to 8 gives steps 26 to 32, so a value from 390 to 480
        // minutes. If the window holds no whole quarter, such as 7.1 to 7.2, hi 28 falls below lo
        // 29, and 435 minutes is returned.
        var lo = (int)Math.Ceiling(fromHour * 4);
        var hi = (int)Math.Floor(toHour * 4);

        return (hi < lo ? lo : random.Next(lo, hi + 1)) * 15;
    }
}
