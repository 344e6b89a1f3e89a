/*
 * Decides whether a client's next trip heads to a catalog event and, if it does, when the stay
 * starts and ends. Pick first narrows the events to candidates reachable from the client's current
 * airport whose arrival time falls inside the notice window and which lie at least the minimum
 * trip distance away. It then tries three routes in turn: a favourite team's game, the earliest
 * conference for a tech speaker, and a weighted draw among events matching the client's interests.
 * Every route ends in Plan, which builds the times with ArriveBy and LastDayStart. The shared
 * Random is drawn from in a fixed order, so reordering the checks changes which trips a given seed
 * produces.
 */
namespace BelveRo.Core.Events
{
    using BelveRo.Core.Charters;
    using BelveRo.Core.Clients;
    using BelveRo.Core.Domain;
    using BelveRo.Core.Tracking;

    /// <summary>
    /// Picks a real event for a client's next trip to head for (GDD 2.8), and plans the stay around it.
    /// Only events whose arrival time falls between the minimum notice and the look-ahead window are considered.
    /// </summary>
    public static class EventTrips
    {
        public static EventPlan? Pick(
            Client c,
            TripType motive,
            DateTime nowUtc,
            IReadOnlyList<RealEvent> events,
            IReadOnlyDictionary<string, DestinationAirport> airports,
            IReadOnlyList<Team> teams,
            EventTripOptions o,
            EventOptions eventOptions,
            double placeMaxNm,
            Random random,
            InterestStrengthOptions? strengths = null,
            bool leisureInterests = false)
        {
            /*
             * Effective interests — what the client follows, plus the niche leisure catalog when roleplaying
             * opts in. The interest pull below reads `interests`, not c.Profile.Interests, so the client's
             * breadth drives that pull.
             */
            var interests = ClientInterests.Followed(c.Profile, leisureInterests);
            // Without the client's own airport there are no coordinates to measure from, so no
            // event can be chosen.
            if (events.Count == 0 || !airports.TryGetValue(c.CurrentIcao, out var here))
            {
                return null;
            }

            /* Charter radius: cap how far from this client an event's venue may be. 0 = no limit. */
            var reach = placeMaxNm > 0 ? placeMaxNm : double.MaxValue;

            // An event survives only if it has a known airport other than the client's and its
            // arrival time lies between now plus MinNoticeHours and now plus WindowDays, both
            // inclusive. For example, with MinNoticeHours 24 and ArriveBeforeHours 3, an event
            // starting in 26 hours must be reached in 23 hours and is dropped. The distance is
            // then measured from the client's airport, and venues closer than MinTripNm are
            // removed. The charter radius is not applied here; each route below applies it in its
            // own way.
            var candidates = events
                .Where(e => e.AirportIcao != null && e.AirportIcao != c.CurrentIcao
                                                  && airports.TryGetValue(e.AirportIcao, out _)
                                                  && ArriveBy(e, o) >= nowUtc.AddHours(o.MinNoticeHours)
                                                  && ArriveBy(e, o) <= nowUtc.AddDays(o.WindowDays))
                .Select(e => (Event: e, Venue: airports[e.AirportIcao!], Nm: GeoMath.DistanceNm(here.Latitude, here.Longitude, airports[e.AirportIcao!].Latitude, airports[e.AirportIcao!].Longitude)))
                .Where(x => x.Nm >= o.MinTripNm)
                .ToList();
            // Every route below draws only from these candidates, so an empty list ends the
            // search.
            if (candidates.Count == 0)
            {
                return null;
            }

            /* A client's favourite team(s): all of them, checked as a home or away side. A team has no
             * fixed venue, so "near the team" means near where their games are played. */
            var followed = c.Profile.Teams.Select(k => teams.FirstOrDefault(t => t.Key == k)).OfType<Team>().ToList();
            // One strength per distinct team key, so a team listed twice in the profile cannot
            // make ToDictionary throw; without strengths every team counts as 2.
            var teamStrength = followed.DistinctBy(t => t.Key).ToDictionary(t => t.Key, t => strengths == null ? 2 : InterestStrength.Of(c, t.Key, strengths));
            // The fan chance is FanGamePercent when no strengths are configured or no profile team
            // resolved; otherwise it is the highest chance any followed team's strength gives.
            var team = strengths == null || followed.Count == 0 ? o.FanGamePercent : followed.Max(t => InterestStrength.At(strengths!.GamePercent, teamStrength[t.Key], o.FanGamePercent));
            // The check reads the profile's team keys, not the resolved teams, so a profile with
            // only unknown keys still uses up a random draw, finds an empty pool and falls
            // through.
            if (motive == TripType.Sports && c.Profile.Teams.Count > 0 && random.NextDouble() * 100 < team)
            {
                var index = TeamGames.Of(events, teams); // each game's home/away sides — see TeamGames
                // A game counts for a team when that team is either the home or the away side.
                bool Plays(RealEvent e, Team t) => index.KeysOf(e) is var (home, away) && (home == t.Key || away == t.Key);
                // For the sports-executive archetype, only games where the first followed team
                // plays away are kept, with no radius cap. Every other client keeps games of any
                // followed team within the charter radius, narrowed further by that team's
                // strength radius when strengths are set.
                var pool = c.ArchetypeId == "sports-executive" && followed.Count > 0
                    ? candidates.Where(x => index.KeysOf(x.Event).Away == followed[0].Key).ToList()
                    : candidates.Where(x => followed.Any(t => Plays(x.Event, t) && x.Nm <= (strengths == null ? reach : Math.Min(reach, InterestStrength.At(strengths.RadiusNm, teamStrength[t.Key], reach))))).ToList();
                if (pool.Count > 0)
                {
                    // There is no random choice within the pool: the soonest game wins.
                    var pick = pool.MinBy(x => x.Event.StartUtc);
                    return Plan(pick.Event, pick.Venue, o, eventOptions, random);
                }
            }

            /* Tech Speaker (GDD 2.8.3): a client who speaks at conferences may be drawn to the earliest
             * conference within the radius above.
             */
            if (motive == TripType.Executive && c.Profile.Interests.Contains("tech-speaker") && random.NextDouble() * 100 < o.SpeakerPercent)
            {
                // Conferences are capped by the plain charter radius; interest strength plays no
                // part here.
                var conferences = candidates.Where(x => x.Nm <= reach && EventRules.IsOfInterest(x.Event, "tech-speaker", eventOptions)).ToList();
                if (conferences.Count > 0)
                {
                    // The earliest-starting conference is taken, as with team games.
                    var pick = conferences.MinBy(x => x.Event.StartUtc);
                    return Plan(pick.Event, pick.Venue, o, eventOptions, random);
                }
            }

            // Built only when strengths are configured, with ordinal keys; Distinct keeps repeated
            // interests from breaking ToDictionary.
            var interestStrength = strengths == null ? null : interests.Distinct(StringComparer.Ordinal).ToDictionary(i => i, i => InterestStrength.Of(c, i, strengths), StringComparer.Ordinal);
            // A PullScale of zero or less is treated as 1, so it can never switch pulls off.
            var scale = o.PullScale > 0 ? o.PullScale : 1.0;

            /* Others of interest — GDD 2.8.3's fan method already draws a fan towards their team; this gives
             * every other followed interest (golf, tennis, formula-1, ...) a chance too.
             * Strength-aware (when configured): each matched interest's tier sets how strongly the event
             * pulls; without strengths every match pulls at InterestTiersUp. */
            int InterestStrengthOf(RealEvent e)
            {
                // Each matched interest's strength indexes TiersUp, and InterestTiersUp is used
                // where the array is too short; the strongest result wins. With TiersUp [0,1,2]
                // and matched strengths 1 and 4, the values are 1 and InterestTiersUp. If nothing
                // matches, DefaultIfEmpty yields 0.
                if (strengths != null && interestStrength != null)
                {
                    /* The strongest tier among the matched interests, falling back to InterestTiersUp where
                     * the configured tiers run short. */
                    return interests.Where(i => EventRules.IsOfInterest(e, i, eventOptions)).Select(i => strengths.TiersUp.Length > interestStrength[i] ? strengths.TiersUp[interestStrength[i]] : o.InterestTiersUp).DefaultIfEmpty(0).Max();
                }
                // Without strengths, a single match pulls at InterestTiersUp and no match pulls at
                // 0.
                return interests.Any(i => EventRules.IsOfInterest(e, i, eventOptions)) ? o.InterestTiersUp : 0;
            }
            // Each candidate within the charter radius gets a pull percent from EventRules using its
            // distance and tiers-up, times the scale; events with no positive pull are dropped.
            var interestPool = candidates
                .Where(x => x.Nm <= reach)
                .Select(x => (x.Event, x.Venue, Pct: scale * EventRules.PullPercent(x.Event, x.Nm, eventOptions, InterestStrengthOf(x.Event))))
                .Where(x => x.Pct > 0)
                .ToList();
            if (interestPool.Count == 0)
            {
                return null;
            }

            // The summed pull, capped at MaxPullPercent, is the chance that any event trip happens
            // at all. Pulls of 10, 15 and 20 total 45, so with a cap of 30 the trip goes ahead 30%
            // of the time.
            var total = interestPool.Sum(x => x.Pct);
            if (random.NextDouble() * 100 >= Math.Min(o.MaxPullPercent, total))
            {
                return null;
            }

            /* Weighted pick between the events that pull. */
            var pick2 = random.NextDouble() * interestPool.Sum(x => x.Pct);
            // This is a roulette pick over the same total. With total 45 and a draw of 27, the
            // steps are 27−10=17, then 17−15=2, then 2−20<0, so the third event wins.
            foreach (var (e, venue, pct) in interestPool)
            {
                pick2 -= pct;
                if (pick2 < 0)
                {
                    return Plan(e, venue, o, eventOptions, random);
                }
            }
            // Reached only if rounding leaves the draw non-negative after every subtraction; in
            // that case the last event is taken.
            return Plan(interestPool[^1].Event, interestPool[^1].Venue, o, eventOptions, random);
        }

        /// <summary>
        /// The start of the last day a multi-day event's trip covers — the event's last day (GDD 2.8.1), capped
        /// at MaxDays. A single-day event keeps its start.
        /// </summary>
        public static DateTime LastDayStart(RealEvent e, EventTripOptions o)
        {
            // Counts the event's days inclusively: day numbers 100 to 102 give 3, and a single-day
            // event gives 1, which returns StartUtc unchanged.
            var offset = e.LastDay.DayNumber - e.LocalDate.DayNumber + 1;
            // A MaxDays of 0 means no cap. With offset 30 and MaxDays 5, the result is StartUtc
            // plus 4 days, keeping the start's time of day.
            if (o.MaxDays > 0 && offset > o.MaxDays)
            {
                offset = o.MaxDays; // a season-long stop lands on the last game day it can manage
            }
            return e.StartUtc.AddDays(offset - 1);
        }

        /// <summary>When the traveller must be at the venue — ArriveBeforeHours ahead of the event's start (GDD 2.8.1).</summary>
        public static DateTime ArriveBy(RealEvent e, EventTripOptions o) => e.StartUtc.AddHours(-o.ArriveBeforeHours);

        /// <summary>
        /// The motive a topical event suggests. Sports events are the Sports motive; politics and economy
        /// are Executive (the client wants to be there for them), whatever the event's own character;
        /// everything else (conferences, festivals, launches, ...) stays Leisure.
        /// </summary>
        public static TripType TypeFor(RealEvent e) => e.Category switch
        {
            EventCategory.Sports => TripType.Sports,
            EventCategory.Summit => TripType.Executive,
            _ => TripType.Leisure,
        };

        /// <summary>An event plan for one — the tier, and the type the event itself suggests (GDD 2.8).</summary>
        public static EventPlan Plan(RealEvent e, DestinationAirport at, EventTripOptions o, EventOptions eventOptions, Random random)
        {
            var stayTo = LastDayStart(e, o); // the start of the last event day the trip covers
            // A uniform draw between the two configured bounds, so [6,18] with a draw of 0.5 gives
            // 12. Any other array length uses a fixed 12 hours and leaves Random untouched.
            var stayAfter = o.StayAfterHours is { Length: 2 } s ? s[0] + (random.NextDouble() * (s[1] - s[0])) : 12;
            // Departure is the last covered day's start plus EventHours plus the stay-after hours.
            // Arrival is ArriveBy, the same time that was checked against the candidate window.
            return new EventPlan(e, TypeFor(e), at, ArriveBy(e, o), stayTo.AddHours(o.EventHours + stayAfter), EventRules.Tier(e, eventOptions));
        }
    }

    /// <summary>How the world's real events pull at client trip generation — GDD 2.8.1.</summary>
    public sealed class EventTripOptions
    {
        /// <summary>Chance (percent) that a trip targets the city of one of a client's favourite teams' games (GDD 2.8.1). 0 disables.</summary>
        public double FanGamePercent { get; set; }

        /// <summary>Most a client could be pulled towards an event (GDD 2.8.3).</summary>
        public double MaxPullPercent { get; set; }

        /// <summary>Tiers-up an event of interest pulls with when no configured strength tier applies (GDD 2.8.3).</summary>
        public int InterestTiersUp { get; set; }

        /// <summary>A tech-speaker client's pull towards conferences within the charter radius (GDD 2.8.3).</summary>
        public double SpeakerPercent { get; set; }

        /// <summary>
        /// The shortest distance in nautical miles between the client's airport and an event's
        /// venue for the event to count as a candidate.
        /// </summary>
        public double MinTripNm { get; set; }
        /// <summary>
        /// Lower bound, in hours from now, on an event's arrival time.
        /// </summary>
        public double MinNoticeHours { get; set; }
        /// <summary>
        /// Upper bound, in days from now, on an event's arrival time.
        /// </summary>
        public double WindowDays { get; set; }

        /// <summary>
        /// Scales every interest pull — "how often clients ask for events".
        /// 1 is as specified; 0 or less counts as 1.
        /// </summary>
        public double PullScale { get; set; }

        public bool ReturnAsOwnJob { get; set; }
        public double BoostWindowDays { get; set; }
        /// <summary>
        /// Used only when it holds exactly two values, read as the low and high bounds; the empty
        /// default means a fixed 12 hours.
        /// </summary>
        public double[] StayAfterHours { get; set; } = Array.Empty<double>();
        /// <summary>
        /// Moves arrival ahead of StartUtc, and with it the time tested against the notice window.
        /// </summary>
        public double ArriveBeforeHours { get; set; }
        /// <summary>
        /// Hours added after the last covered day's start, before the stay-after time, to set
        /// departure.
        /// </summary>
        public double EventHours { get; set; }

        /// <summary>
        /// Longest a multi-day event's trip is allowed to last, in days — 0 means no limit (travel back on
        /// the event's final day, as GDD 2.8.1 says).
        /// </summary>
        public int MaxDays { get; set; }

        public double RegionBoostPerImportance { get; set; }
        public double MaxRegionBoost { get; set; }
    }
}
