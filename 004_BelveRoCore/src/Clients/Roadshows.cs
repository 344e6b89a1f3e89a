/*
 * Reads the financial-centre list and turns a firm's industry, listing state and last raise into a
 * roadshow that is due or not. Draw then builds one seeded itinerary from the firm's key and the
 * world seed. It samples reachable centres by tier, orders them nearest first, spreads them over
 * days, picks the smallest fitting jet, and times each leg and meeting in solar local time. Price,
 * ToTrip, PostUtc and OfferTimes then take that plan and produce the priced open trip, when it is
 * posted and how long offers run. The text helpers build the title and headline words.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.News;
using BelveRo.Core.Randomness;
using BelveRo.Core.Seed;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>Roadshows: which firms qualify and when, the itinerary drawn for one, its price, the trip it is offered as and the words it is announced with.</summary>
public static class Roadshows
{
    public const string LockLine = "A roadshow's meetings are fixed";

    public static IReadOnlyList<FinancialCentre> ParseCentres(TextReader reader)
    {
        // The enumerator is disposed with the method, so the reader's rows are walked exactly
        // once.
        using var rows = CsvReader.ReadRows(reader).GetEnumerator();
        if (!rows.MoveNext())
            throw new FormatException("Financial centres CSV is empty.");
        // The first header may carry a byte-order mark, so it is stripped before names are
        // matched.
        var header = rows.Current.Select((h, i) => (Name: h.Trim().TrimStart('\uFEFF'), Index: i))
                         .ToDictionary(x => x.Name, x => x.Index);
        string Cell(string[] cells, string column)
        {
            if (!header.TryGetValue(column, out var at))
                throw new FormatException($"Financial centres CSV has no \"{column}\" column.");
            // A short row reads its missing trailing cells as empty, so only a blank required
            // value fails later.
            return at < cells.Length ? cells[at].Trim() : "";
        }

        var centres = new List<FinancialCentre>();
        // Blank rows are skipped below but still counted, so later line numbers stay true to the
        // file.
        var line = 1;
        while (rows.MoveNext())
        {
            line++;
            var cells = rows.Current;
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            if (!int.TryParse(Cell(cells, "GfciRank"), NumberStyles.Integer, Us, out var rank)
                || !int.TryParse(Cell(cells, "Tier"), NumberStyles.Integer, Us, out var tier))
                throw new FormatException($"Financial centres CSV line {line}: GfciRank and Tier must be whole numbers.");
            // Codes are upper-cased so that DistinctBy and the home-city match in Draw compare
            // alike.
            var icao = Cell(cells, "Icao").ToUpperInvariant();
            if (icao.Length == 0)
                throw new FormatException($"Financial centres CSV line {line}: Icao is blank.");
            centres.Add(new FinancialCentre(Cell(cells, "City"), Cell(cells, "Country"), rank, tier, icao));
        }
        return centres;
    }

    /// <summary>The roadshow a firm's industry qualifies for, or null: listing is checked first.</summary>
    public static RoadshowKind? KindFor(string industry, RoadshowOptions o)
    {
        var kind = Firms.KindOf(industry);
        // An industry in both lists gets Listing, because this check comes first.
        if (o.ListingKinds.Contains(kind)) return RoadshowKind.Listing;
        return o.FundraisingKinds.Contains(kind) ? RoadshowKind.Fundraising : null;
    }

    /// <summary>True when the firm is due a roadshow this minute. Turned off, or a Struggling firm cannot raise one, and nothing is owed.</summary>
    public static bool Due(RoadshowKind kind, bool listed, DateTime? lastRaiseUtc, DateTime nowUtc, RoadshowOptions o, string? health = null)
    {
        if (!o.Enabled || health == "Struggling") return false;
        // A listing is owed only while the firm is unlisted. A fundraise is owed when there was
        // none before, or once RaiseEveryYears years of 365.25 days have passed; for example 2
        // years waits 730.5 days.
        return kind == RoadshowKind.Listing
            ? !listed
            : lastRaiseUtc is not { } last || nowUtc >= last.AddDays(o.RaiseEveryYears * 365.25);
    }

    /// <summary>A firm's health multiplier on the roll.</summary>
    public static double PickWeight(string? health, RoadshowOptions o) => health switch
    {
        "Growing" => o.GrowingFactor,
        "Struggling" => 0,
        _ => 1,
    };

    /// <summary>The key one (firm, month) draws from, so the same roadshow is the same itinerary in every world built.</summary>
    public static string Key(Guid firmId, DateTime startUtc)
        => FormattableString.Invariant($"firm:{firmId:N}:roadshow:{startUtc:yyyy-MM}");

    /// <summary>How many bankers join the party: a whole number between the configured bounds, drawn from the seed; 0 without bounds.</summary>
    public static int Bankers(string key, RoadshowOptions o, long seed)
    {
        // Without a two-element bounds array no bankers are added.
        var bankers = o.PartyBankers;
        if (bankers is not { Length: 2 }) return 0;
        return Between(WorldRoll.Of(seed, key, "bankers"), bankers[0], bankers[1]);
    }

    /// <summary>
    /// For a roll below 1 this gives a whole number from lo to the larger of lo and hi. For
    /// example, roll 0.5 with bounds 2 and 4 gives 2 + floor(0.5 × 3) = 3.
    /// </summary>
    private static int Between(double roll, int lo, int hi)
        => lo + (int)Math.Floor(roll * (Math.Max(lo, hi) - lo + 1));

    /// <summary>
    /// Fifteen degrees of longitude is one hour. For example, longitude 15 gives +1, so 09:00 local
    /// is 08:00 UTC.
    /// </summary>
    private static double SolarOffsetHours(double lon) => lon / 15.0;

    /// <summary>A local hour on this day, as the UTC instant the city sees it: solar time, so a stop's meeting is awake in the city that gave it.</summary>
    private static DateTime LocalUtc(DateTime dayUtc, double localHours, double lon)
        => dayUtc.Date.AddHours(localHours - SolarOffsetHours(lon));

    /// <summary>
    /// Invariant culture is used for parsing numbers and for the briefing's day names, so the
    /// machine's locale changes neither.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;

    /// <summary>
    /// These are kept smallest to largest, because Draw takes the first class at or above the drawn
    /// one that fits.
    /// </summary>
    private static readonly AircraftClass[] Classes =
        [AircraftClass.MidsizeJet, AircraftClass.SuperMidsizeJet,
         AircraftClass.LargeJet, AircraftClass.UltraLongRangeJet];

    /// <summary>Draw a roadshow's itinerary — its shape, dates and aircraft — from `seed`; null when nothing allowed can be drawn.</summary>
    public static RoadshowPlan? Draw(string key, string hqIcao, IReadOnlyList<FinancialCentre> centres,
        Func<string, (double Lat, double Lon)?> position, DateTime firstDayUtc, int party,
        Func<AircraftClass, ClassProfile?> profiles, CharterOptions charters, EconomyOptions economy,
        RoadshowOptions o, long seed, string? country = null)
    {
        // Returns null unless HQ has a position and every range option is a two-element pair.
        if (position(hqIcao) is not { } home || o.Cities is not { Length: 2 } c
            || o.Days is not { Length: 2 } dr || o.CitiesPerDay is not { Length: 2 }
            || o.MeetingHours is not { Length: 2 } hr || o.DayLocalHours is not { Length: 2 } dl)
            return null;
        var (minCities, maxCities) = (c[0], c[1]);
        var (minDays, maxDays) = (dr[0], dr[1]);
        var cap = o.CitiesPerDay[1];
        var (meetFrom, meetFor) = (hr[0], hr[1]);
        var (from, to) = (dl[0], dl[1]);

        // One seeded stream drives the city count, the sample, the day count, the class and each
        // meeting length, in that order. Reordering these draws changes every itinerary for the
        // same seed.
        var shape = WorldRoll.Rng(seed, key, "shape");
        // Distinct airports (one can serve two centres) with a known position, within reach of home.
        var reachable = centres.DistinctBy(c => c.Icao)
            .Select(c => (City: c, At: position(c.Icao)))
            .Where(x => x.At is not null)
            .Select(x => (x.City, At: x.At!.Value))
            .Where(x => Distance(home, x.At) <= o.MaxNmFromHome)
            .ToList();
        // Too few centres within reach for the smallest shape.
        if (reachable.Count < minCities) return null;
        // The home city first when one lies within 30 nm, then a sample weighted by tier,
        // then the legs flown nearest first.
        var own = reachable.Where(x => Distance(home, x.At) <= 30)
            .OrderBy(x => Distance(home, x.At)).Cast<(FinancialCentre City, (double Lat, double Lon) At)?>().FirstOrDefault();
        // The count includes the home city when there is one, and is capped at what is reachable.
        var cities = Math.Min(reachable.Count, shape.Next(minCities, maxCities + 1));
        var picked = new List<(FinancialCentre City, (double Lat, double Lon) At)>();
        if (own is { } startingPick) picked.Add(startingPick);
        var rest = reachable.Where(x => own is not { } l || x.City.Icao != l.City.Icao).ToList();
        // A weighted sample without replacement.
        while (picked.Count < cities && rest.Count > 0)
        {
            // A tier-1 centre takes TierWeights[0]. A tier outside the array weighs zero and can
            // never be sampled.
            var w = rest.Select(x => o.TierWeights.ElementAtOrDefault(x.City.Tier - 1)).ToList();
            var total = w.Sum();
            // If every remaining weight is zero, sampling stops; the count check below then
            // decides.
            if (total <= 0) break;
            var l = shape.NextDouble() * total;
            var i = 0;
            // The walk stops at the last candidate, so a rounding remainder can never run past the
            // list.
            for (; i < rest.Count - 1; i++) { l -= w[i]; if (l < 0) break; }
            picked.Add(rest[i]);
            rest.RemoveAt(i);
        }
        // Zero weights can leave fewer picks than the smallest shape allows.
        if (picked.Count < minCities) return null;

        var ordered = new List<(FinancialCentre City, (double Lat, double Lon) At)>();
        var route = picked.ToList();
        var from_ = home;
        // Ordering is greedy nearest-neighbour, starting from the home-city centre if present,
        // else from HQ.
        if (own is { } first) { ordered.Add(first); route.RemoveAll(x => x.City.Icao == first.City.Icao); from_ = first.At; }
        while (route.Count > 0)
        {
            var next = route.MinBy(x => Distance(from_, x.At))!;
            ordered.Add(next);
            route.Remove(next);
            from_ = next.At;
        }

        // The day count is raised until the per-day cap can hold every city. For example, 4 cities
        // with a cap of 2 and 1 drawn day becomes 2 days.
        var days = Math.Clamp(shape.Next(minDays, maxDays + 1), (int)Math.Ceiling((double)ordered.Count / Math.Max(1, cap)), Math.Max(minDays, maxDays));
        var onDay = new List<int>();
        // Cities are spread evenly, with earlier days taking the remainder. For example, 5 cities
        // over 3 days gives days 0,0,1,1,2.
        for (var i = 0; i < days; i++) onDay.AddRange(Enumerable.Repeat(i, ordered.Count / days + (i < ordered.Count % days ? 1 : 0)));

        var legNm = new List<double>();
        var route2 = new List<(string Icao, (double Lat, double Lon) At)> { (hqIcao, home) };
        // The home-city centre is met without flying, so it is left out of the route. This gives
        // one leg per flown stop plus the return.
        route2.AddRange(ordered.Skip(own is not null ? 1 : 0).Select(t => (t.City.Icao, t.At)));
        route2.Add((hqIcao, home));
        foreach (var (a, b) in route2.Zip(route2.Skip(1))) legNm.Add(Distance(a.At, b.At));
        var drawn = DrawClass(o, shape);
        // The chosen class must seat the party and cover every leg, stretched by
        // RangeDistanceFactor, within its range.
        var profile = Classes.Where(c => c >= drawn).Select(c => (Class: c, Profile: profiles(c)))
            .FirstOrDefault(x => x.Profile is { } p && p.MaxPax >= party
                && legNm.All(nm => nm * charters.RangeDistanceFactor <= p.RangeNm));
        if (profile.Profile is not { } p2) return null;

        var ground = TimeSpan.FromMinutes(o.GroundMinutes);
        var startDay = firstDayUtc.Date;
        var stops = new List<RoadshowStop>();
        var legs = new List<ItineraryLeg>();
        var quotes = new List<CharterQuote>();

        double BlockHours(double nm) => CharterPricing.EstimateBlockHours(nm, p2.CruiseKtas, economy.BlockTime);
        ItineraryLeg Leg(string a, string b, DateTime leaves, double nm)
        {
            // The quote is passed through CharterPricing.WithoutLongRange before its block hours
            // and total are used.
            var q = CharterPricing.WithoutLongRange(CharterPricing.Quote(p2.Class, nm, p2, leaves, economy, country, party));
            // Each quote is kept so that the plan's base, fees and surcharges can be summed
            // afterwards.
            quotes.Add(q);
            return new ItineraryLeg(a, b, leaves, leaves.AddHours(o.WindowHours), Math.Round(nm), q.EstimatedBlockHours, q.Total);
        }

        var legOut = 0;
        DateTime? prevEnd = null;
        var prevDay = 0;
        // This counts stops per day. Its length is the largest allowed day count, so stops may
        // spill past the drawn days but never beyond it.
        var hi = new int[Math.Max(minDays, maxDays)];
        for (var i = 0; i < ordered.Count; i++)
        {
            var (city, at) = ordered[i];
            // The meeting length in hours is drawn between the two MeetingHours bounds. The lower
            // bound is also the shortest meeting a day will accept.
            var begin = meetFrom + shape.NextDouble() * (meetFor - meetFrom);
            DateTime? leaves = null;
            // A first stop in the home city needs no flight; every other stop is reached by the
            // next leg.
            if (i > 0 || own is null)
            {
                var nm = legNm[legOut];
                // A later leg leaves ground time after the last meeting. The first leg is set back
                // from the city's opening hour by ground and block time, so it lands in time.
                var depart = prevEnd is { } after
                    ? TimeRounding.Up(after + ground, TimeRounding.Quarter)
                    : TimeRounding.Down(LocalUtc(startDay, from, at.Lon) - ground - TimeSpan.FromHours(BlockHours(nm)), TimeRounding.Quarter);
                var leg = Leg(i == 0 || (i == 1 && own is not null) ? hqIcao : ordered[i - 1].City.Icao, city.Icao, depart, nm);
                legs.Add(leg);
                legOut++;
                // This is the arrival: the window start plus estimated block hours.
                leaves = leg.WindowStartUtc.AddHours(leg.BlockHours);
            }
            RoadshowStop? placed = null;
            // The search never starts before the previous stop's day, so the days never run
            // backwards.
            for (var day = Math.Max(onDay[i], prevDay); day < hi.Length && placed is null; day++)
            {
                if (hi[day] >= cap) continue;
                var date = startDay.AddDays(day);
                var opens = LocalUtc(date, from, at.Lon);
                var last = LocalUtc(date, to, at.Lon);
                // A meeting starts at the city's opening hour, or ground time after landing,
                // whichever is later.
                var earliest = leaves is { } l ? (l + ground > opens ? l + ground : opens) : opens;
                var start = TimeRounding.Up(earliest, TimeRounding.Quarter);
                var end = TimeRounding.Up(start.AddHours(begin), TimeRounding.Quarter);
                if (end > last) end = last;
                // A day whose closing hour cuts the meeting below the minimum is skipped. The
                // small tolerance absorbs floating-point error.
                if ((end - start).TotalHours < meetFrom - 0.01)
                {
                    continue;
                }
                placed = new RoadshowStop(city.Icao, city.City, start, end, day);
            }
            // If any stop fits no remaining day, no plan is returned.
            if (placed is null) return null;
            stops.Add(placed);
            hi[placed.Day]++;
            prevEnd = placed.MeetingEndUtc;
            prevDay = placed.Day;
        }
        // The return leg leaves ground time after the last meeting, on the last remaining
        // distance.
        legs.Add(Leg(ordered[^1].City.Icao, hqIcao,
            TimeRounding.Up(prevEnd!.Value + ground, TimeRounding.Quarter), legNm[legOut]));

        // The day count covers any stop that spilled past the drawn days. The total comes from
        // Price, which adds standby.
        return new RoadshowPlan(p2.Class, Math.Max(days, prevDay + 1), stops, legs, Price(legs, p2, charters, economy, country, party))
        {
            BaseAmount = quotes.Sum(q => q.BaseAmount), Fees = quotes.Sum(q => q.Fees),
            PeakSurcharge = quotes.Sum(q => q.PeakSurcharge), PeakName = quotes.Select(q => q.PeakName).FirstOrDefault(n => n is not null),
            LongRangeSurcharge = quotes.Sum(q => q.LongRangeSurcharge), HourlyRate = quotes[0].HourlyRate,
        };
    }

    /// <summary>
    /// Classes with positive weight are walked smallest first, and the roll lands where the running
    /// weight goes below zero. With no weight the midsize jet is returned; the last entry catches
    /// rounding.
    /// </summary>
    private static AircraftClass DrawClass(RoadshowOptions o, Random random)
    {
        var mix = o.ClassWeights.Where(w => w.Value > 0)
            .OrderBy(w => ClassProfiles.FromRateKey(w.Key)).ToList();
        var total = mix.Sum(w => w.Value);
        if (total <= 0) return AircraftClass.MidsizeJet;
        var left = random.NextDouble() * total;
        foreach (var (rateKey, weight) in mix) { left -= weight; if (left < 0) return ClassProfiles.FromRateKey(rateKey); }
        return ClassProfiles.FromRateKey(mix[^1].Key);
    }

    /// <summary>The total the itinerary is priced at: every quoted leg, plus standby for the waits between legs at the class's hourly rate.</summary>
    public static decimal Price(IReadOnlyList<ItineraryLeg> legs, ClassProfile profile, CharterOptions charters,
        EconomyOptions economy, string? country = null, int pax = 0)
    {
        // Standby is charged for each gap between one leg's arrival and the next departure window.
        // The waited days come from Itinerary.WaitedDays, capped by MaxWaitHours. A class with no
        // configured rate is charged zero.
        var total = legs.Sum(l => l.Price);
        var rate = economy.CharterRatesPerHour.GetValueOrDefault(ClassProfiles.RateKey(profile.Class));
        for (var i = 0; i + 1 < legs.Count; i++)
        {
            var ended = legs[i].WindowStartUtc.AddHours(legs[i].BlockHours);
            total += CharterPricing.Standby(Itinerary.WaitedDays(ended, legs[i + 1].WindowStartUtc, charters.Itineraries.MaxWaitHours), rate, economy);
        }
        return total;
    }

    /// <summary>True when every leg's great-circle distance, stretched as a generated flight is, fits the aircraft's nonstop envelope.</summary>
    public static bool Nonstop(IEnumerable<ItineraryLeg> legs, double rangeNm, CharterOptions charters)
        => legs.All(l => l.DistanceNm * charters.RangeDistanceFactor <= rangeNm);

    /// <summary>The roadshow as an open Executive trip from and back to the HQ, priced and dated by the itinerary already drawn.</summary>
    public static Trip ToTrip(RoadshowPlan plan, Guid roadshowId, string title, Guid? clientId, string? clientName,
        string firmName, string? regionId, string hqIcao, int party, string? aboardNames, DateTime postedUtc,
        DateTime expiresUtc, CharterOptions charters)
    {
        // The trip's departure window is the first leg's. Its distance is the longest leg, and its
        // block hours are the sum of all legs rounded to one decimal.
        var first = plan.Legs[0];
        var trip = new Trip
        {
            Type = TripType.Executive, Status = TripStatus.Open,
            OriginIcao = hqIcao, DestinationIcao = hqIcao, Pax = party,
            DepartureWindowStartUtc = first.WindowStartUtc,
            DepartureWindowEndUtc = first.WindowEndUtc,
            EarliestDepartureUtc = charters.EarliestFor(first.WindowStartUtc),
            ExpiresUtc = expiresUtc, PostedUtc = postedUtc, DatedBy = DateTie.Calendar,
            MinClass = plan.Class, DistanceNm = plan.Legs.Max(l => l.DistanceNm),
            EstimatedBlockHours = Math.Round(plan.Legs.Sum(l => l.BlockHours), 1),
            HourlyRate = plan.HourlyRate, BaseAmount = plan.BaseAmount, Fees = plan.Fees,
            PeakSurcharge = plan.PeakSurcharge, PeakName = plan.PeakName,
            LongRangeSurcharge = plan.LongRangeSurcharge, StandbyAmount = plan.StandbyAmount,
            ClientId = clientId, ClientName = clientName, ClientCompany = firmName, ClientGroup = ClientGroup.Corporate,
            RegionId = regionId, RoadshowId = roadshowId, AboardNames = aboardNames,
            EventName = title, Briefing = title + ". " + string.Join("; ", plan.Stops.Select(s =>
                string.Create(Us, $"{s.City} ({s.Icao}) {s.MeetingStartUtc:ddd HH:mm}Z to {s.MeetingEndUtc:HH:mm}Z"))) + ".",
            Price = plan.Price, MarketPrice = plan.Price,
        };
        // The legs are attached after the trip is built, so the trip carries the whole itinerary.
        Itinerary.Set(trip, plan.Legs);
        return trip;
    }

    /// <summary>When the itinerary goes up: a drawn number of days ahead of the first departure, 14 without bounds.</summary>
    public static DateTime PostUtc(string key, DateTime firstDepartsUtc, RoadshowOptions o, long seed)
    {
        // For example, bounds of 7 and 21 post 7 to 21 days before the first departure.
        var ahead = o.PostDaysAhead is not { Length: 2 } d ? 14 : Between(WorldRoll.Of(seed, key, "post"), d[0], d[1]);
        return firstDepartsUtc.AddDays(-ahead);
    }

    /// <summary>The offers' life from the posting: the first call, and the tender's end, cut short at the close before the first departure.</summary>
    public static (DateTime FirstCallUtc, DateTime TenderEndsUtc) OfferTimes(DateTime postedUtc, DateTime firstDepartsUtc, RoadshowOptions o)
    {
        // For example, a post at Monday 09:00 with 6 first-call hours calls at 15:00, and 48
        // tender hours end Wednesday 15:00. With a Wednesday 12:00 departure and 24 close hours,
        // the tender instead ends Tuesday 12:00.
        var firstCall = postedUtc.AddHours(o.FirstCallHours);
        var close = firstDepartsUtc.AddHours(-o.CloseBeforeHours);
        var tenderEnds = firstCall.AddHours(o.TenderHours);
        return (firstCall, tenderEnds < close ? tenderEnds : close);
    }

    /// <summary>The shape words as the wire sets them: "four cities in eight days".</summary>
    public static string ShapeText(int cities, int days)
        => $"{NewsText.Number(cities)} cities in {NewsText.Number(days)} days";

    /// <summary>"listing" / "fundraising", the word the two headlines and the title share.</summary>
    public static string KindText(RoadshowKind kind) => kind == RoadshowKind.Listing ? "listing" : "fundraising";

    /// <summary>The title the roadshow carries, bid upon and flown under.</summary>
    public static string Title(string firm, RoadshowKind kind, int cities, int days)
        => $"Roadshow: {firm}{(firm.EndsWith('s') ? "'" : "'s")} {KindText(kind)}, {ShapeText(cities, days)}";

    /// <summary>The headline a completed listing roadshow posts.</summary>
    public static string ListingLine(string firm, int cities, int days, string operatorName)
        => $"{firm} completes its listing roadshow: {ShapeText(cities, days)} with {operatorName}";

    /// <summary>
    /// This is the great-circle distance in nautical miles that Draw uses for reach, the home-city
    /// test, ordering and leg lengths.
    /// </summary>
    private static double Distance((double Lat, double Lon) a, (double Lat, double Lon) b) => GeoMath.DistanceNm(a.Lat, a.Lon, b.Lat, b.Lon);
}
