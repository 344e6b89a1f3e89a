/*
 * Works out which situations a client is in at a given moment and how they change his flying.
 * States come from three places: cases begun and ended on the profile through Begin and End, world
 * states that World derives from events, team schedules and budget, and the Deal state read off
 * the calendar. On merges these into one state per key, ranks them and caps how many count, and
 * the readers (Factors, Cases, HeldBack, Step, MinTripNm, Lines) all go through it. Every write
 * replaces the profile with an ordered, trimmed profile from WithStates, and Refresh rewrites
 * world states only when the stored list would change. Random choices are rolls keyed by the
 * client and a text key, so the same question gets the same answer.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
using BelveRo.Core.Clients;
using BelveRo.Core.Events;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

// Held in the profile, ended by closing their case or running out:
// A life holds only what its cases show.
public static partial class ClientStates
{
  /// <summary>
  /// Returns a key's options only when the key is configured and enabled, otherwise null. On
  /// filters by it, so every state On returns has options and the ! lookups in the readers below
  /// find them.
  /// </summary>
  private static StateOptions? Of(string key, ClientStatesOptions o)
      => o.States.TryGetValue(key, out var s) && s.Enabled ? s : null;

  /// <summary>
  /// Whether the world context decides this key, so a held copy gives way to what World derives:
  /// every world key, the money ones only where the context knows how the budget stands.
  /// </summary>
  private static bool Decides(string key, Domain.Client c, StateContext world)
      => ClientStateKey.World.Contains(key)
         && (!ClientStateKey.Money.Contains(key) || world.BudgetUsedPercent is not null);

  /// What is on now, one state per key, the longest lasting kept. The
  /// highest priority wins, then the earliest begun, up to MaxAtOnce.
  public static IReadOnlyList<ClientState> On(
      Domain.Client c, ClientStatesOptions o, DateTime at, StateContext? world = null)
  {
    // With states switched off there are no states, so every factor built on On stays at 1.
    if (o == null || !o.Enabled)
      return Array.Empty<ClientState>();
    // A profile with no states list reads as empty.
    var all = c.Profile.States ?? new List<ClientState>();
    var list = all
        .Where(s => s.On(at) && Of(s.Key, o) != null)
        .ToList();
    // With a world context, world states are recomputed for this moment and override stored
    // copies. A held state is dropped when Decides claims its key or when World produced that key
    // now, and only world states on at this moment are added.
    if (world != null)
    {
      var now = World(c, world with { Now = at }, o, all);
      list.RemoveAll(s => Decides(s.Key, c, world)
          || now.Any(n => n.Key == s.Key));
      list.AddRange(now.Where(s => s.On(at)));
    }
    // Deal is derived from the calendar, so it is added only when no stored or world state of that
    // key is already on.
    if (!list.Any(s => s.Key == "Deal"))
    {
      var deal = Deal(c, at, o);
      if (deal != null)
        list.Add(deal);
    }
    // One state per key, keeping the one that ends latest. Example: a held Circuit until the 10th
    // and one until the 14th leave only the one until the 14th.
    list = list.GroupBy(s => s.Key).Select(g => g.OrderByDescending(s => s.UntilUtc).First()).ToList();

    var pick = new List<ClientState>();
    // Ranked by configured priority, ties going to the earliest start, then cut to MaxAtOnce; a
    // MaxAtOnce of 0 or less still keeps one state.
    pick.AddRange(list.OrderByDescending(s => Of(s.Key, o)!.Priority).ThenBy(s => s.FromUtc).Take(Math.Max(1, o.MaxAtOnce)));
    return pick;
  }

  /// What is on now, as held in the profile where it is held there.
  public static IReadOnlyList<ClientState> Cases(Domain.Client c, ClientStatesOptions o, DateTime at)
  {
    var on = On(c, o, at);
    var keys = on.Select(s => s.Key).ToHashSet();
    var list = new List<ClientState>();
    // The stored instance of each key On chose is kept, with its place, company and source as
    // written. States On made up that the profile does not hold, such as Deal, are added after
    // them.
    list.AddRange((c.Profile.States ?? new List<ClientState>())
        .Where(s => keys.Contains(s.Key) && s.On(at))
        .Concat(on.Where(s => !(c.Profile.States ?? new List<ClientState>()).Contains(s))).Distinct());
    return list;
  }

  /// What is on for flying: each case's own say, multiplied together.
  public static (double Business, double Leisure, double Trips, double ShortNotice) Factors(
      Domain.Client c, ClientStatesOptions o, DateTime at, StateContext? world = null)
      => On(c, o, at, world).Select(s => Of(s.Key, o)!).Aggregate(
          (Business: 1.0, Leisure: 1.0, Trips: 1.0, ShortNotice: 1.0),
          (f, s) => (f.Business * s.Business, f.Leisure * s.Leisure, f.Trips * s.Trips, f.ShortNotice * s.ShortNotice));

  // Day keyed agenda states ----

  /// Until when a date on the agenda is held back by what is on, when its
  /// dice fall against it; null when it goes ahead.
  public static DateTime? HeldBack(Domain.Client c, string dateKey, ClientStatesOptions o, DateTime at,
      ClientAgendaEntry? date = null, Func<string, (double Lat, double Lon)?>? position = null)
  {
    // With states off, a date is never held back.
    if (o == null || !o.Enabled)
      return null;
    var on = On(c, o, at);
    // A case's say at a leisure date's place; 1 where there is no place to weigh.
    double factor(ClientState s)
        => date?.TripType == TripType.Leisure && position?.Invoke(date.PlaceIcao) is { } to
            ? PlaceFactor(s, Of(s.Key, o)!, to, position) : 1d;
    // Cases join only when their place lies within range of a leisure date's place, that is when
    // PlaceFactor is below 1. Business dates and dates with no known place give a factor of 1, so
    // no case joins.
    var cases = Cases(c, o, at)
        .Where(s => factor(s) < 1d).ToList();
    // Held states are those that cut trips (Trips below 1) plus those place cases; with none, the
    // date goes ahead.
    var held = on.Where(s => Of(s.Key, o)!.Trips < 1).Concat(cases).Distinct().ToList();
    if (held.Count == 0)
      return null;
    // x is the chance the date still goes ahead: the product of the trip factors times the lowest
    // place factor. Example: Trips 0.5 and 0.6 with a place factor of 0.8 give 0.24, so a roll of
    // 0.3 holds the date back.
    var x = on.Where(s => Of(s.Key, o)!.Trips < 1).Aggregate(1d, (f, s) => f * Of(s.Key, o)!.Trips)
        * cases.Select(factor).DefaultIfEmpty(1d).Min();
    // The roll key lists the held states in ordinal key order, each with its start hour. The same
    // date under the same states therefore rolls the same, while a new or restarted state gives a
    // fresh roll.
    var key = string.Join(",", held.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => $"{s.Key}:{s.FromUtc:yyyyMMddHH}"));
    // A held-back date waits until the latest end among the held states.
    if (LivesRoll.Mixed(c.Id, $"states:agenda:{dateKey}:{key}").NextDouble() >= x)
      return held.Max(s => s.UntilUtc);
    return null;
  }

  /// What one trip shows up as in a profile, summed over what is held.
  public static int Step(Domain.Client c, string style, ClientStatesOptions o, DateTime at)
      => On(c, o, at).Sum(s => Of(s.Key, o)!.Styles.GetValueOrDefault(style));

  // A city set is the only geography; no set means nowhere.

  private static double PlaceFactor(ClientState s, StateOptions so, (double Lat, double Lon) to,
      Func<string, (double Lat, double Lon)?>? position)
      => so.PlaceLeisure < 1 && so.PlaceNm > 0 && s.PlaceIcao is { } place
        && position?.Invoke(place) is { } p && GeoMath.DistanceNm(p.Lat, p.Lon, to.Lat, to.Lon) <= so.PlaceNm
        ? so.PlaceLeisure : 1d;

  /// What is on is kept where to fly: the least of what the cases say at that
  /// city, 1 for none. No city, no say.
  public static double LeisureTo(Domain.Client c, ClientStatesOptions o, DateTime at, (double Lat, double Lon) to,
      Func<string, (double Lat, double Lon)?> position)
      => Cases(c, o, at).Select(s => PlaceFactor(s, Of(s.Key, o)!, to, position)).DefaultIfEmpty(1d).Min();

  /// The longest minimum trip any state on now asks for, 0 for none.
  public static double MinTripNm(Domain.Client c, ClientStatesOptions o, DateTime at)
      => On(c, o, at).Select(s => Of(s.Key, o)!.MinTripNm).DefaultIfEmpty(0).Max();

  /// Deal's own state today, from earnings season or quarter-end, in UTC;
  /// null when nothing is on.
  public static ClientState? Deal(Domain.Client c, DateTime at, ClientStatesOptions o)
  {
    // Deal needs its own options enabled, even though the seasons come from the archetype lists.
    if (Of("Deal", o) == null)
      return null;
    var d = DateOnly.FromDateTime(at);
    // Earnings season is checked first, so it wins when a day falls in both seasons.
    if (o.EarningsArchetypes.Contains(c.ArchetypeId))
    {
      // Example: May 20 is in the quarter that starts in April, so the season starts April 15.
      // With EarningsDays 30 it runs through May 14, and May 20 falls through to the quarter-end
      // check. A day before the 15th is never in season, since the start still lies ahead.
      var start = EarningsStart(d);
      if (d >= start && d < start.AddDays(o.EarningsDays))
        return new() { Key = "Deal", FromUtc = Utc(start), UntilUtc = Utc(start.AddDays(o.EarningsDays)), Words = "Earnings season", Source = "earnings" };
    }
    // Quarter-end applies only in March, June, September and December.
    if (o.QuarterEndArchetypes.Contains(c.ArchetypeId) && d.Month % 3 == 0)
    {
      var last = new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
      // Covers the last QuarterEndDays days of the month. Example: June with QuarterEndDays 5
      // covers June 26 to 30, so From is June 26 and Until is July 1 at midnight.
      if (d > last.AddDays(-o.QuarterEndDays))
        return new() { Key = "Deal", FromUtc = Utc(last.AddDays(1 - o.QuarterEndDays)), UntilUtc = Utc(last.AddDays(1)), Words = "Quarter-end", Source = "quarter" };
    }
    return null;
  }

  /// <summary>
  /// Midnight of the day, marked UTC so it compares directly with the stored UTC times.
  /// </summary>
  private static DateTime Utc(DateOnly d) => DateTime.SpecifyKind(d.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);

  /// The start of the earnings season this day is in: the 15th of a quarter's
  /// first month.
  public static DateOnly EarningsStart(DateOnly day) => new(day.Year, ((day.Month - 1) / 3) * 3 + 1, 15);

  /// Keeps a state in the profile until it expires or another case ends
  /// it. The state's words and length come from its options; a key the options
  /// leave out is not begun. A new one on the same case replaces its old, and
  /// lasts as long as the longer of them.
  public static bool Begin(Domain.Client c, string key, DateTime now, ClientStatesOptions o,
      string? words = null, string? place = null, DateTime? date = null,
      int? days = null, DateTime? from = null, DateTime? until = null, Guid? company = null, string? source = null)
  {
    // A key without enabled options is refused, so only configured states are ever stored.
    if (o == null || !o.Enabled || Of(key, o) is not { } so)
      return false;
    // The start defaults to now. An explicit until wins over days, and days win over the option's
    // Days.
    var before = from ?? now;
    var end = until ?? before.AddDays(days ?? so.Days);
    // A state that is already over, or has no length, is not begun.
    if (end <= now || end <= before)
      return false;
    var state = new ClientState
    {
      Key = key,
      FromUtc = before, UntilUtc = end,
      Words = words ?? so.Words,
      PlaceIcao = place, DateUtc = date,
      CompanyId = company, Source = source,
    };
    // The same case already on: the new one starts no later and lasts no shorter.
    if (c.Profile.States?.FirstOrDefault(x => x.SameCase(state) && x.On(now)) is { } held)
    {
      // When merged with the same case still on, the earlier start is kept, and the held end and
      // words win when the held one ends later. Example: held until the 20th, new until the 15th,
      // the result lasts until the 20th with the old words.
      state.FromUtc = held.FromUtc < state.FromUtc ? held.FromUtc : state.FromUtc;
      if (held.UntilUtc > end)
        (state.UntilUtc, state.Words) = (held.UntilUtc, held.Words);
    }
    // What the state replaces: the same case, and what has run out.
    var list = (c.Profile.States ?? new List<ClientState>()).Where(x => x.UntilUtc > now && !x.SameCase(state)).Append(state).ToList();
    // Every expired state and every same-case entry, including the one just merged, is dropped
    // before the new state goes in. WithStates then cuts to MaxHeld, so a low-priority new state
    // can be cut there while true is still returned.
    c.Profile = WithStates(c.Profile, list, o);
    return true;
  }

  /// Keeps the world's states as resolved for this day, from the archetype's
  /// cases.
  public static void Refresh(Domain.Client c, StateContext x, ClientStatesOptions o)
  {
    // With states off, any stored states are cleared; passing null options makes WithStates store
    // null.
    if (o == null || !o.Enabled)
    {
      if (c.Profile.States != null)
        c.Profile = WithStates(c.Profile, new List<ClientState>(), null);
      return;
    }
    var held = c.Profile.States ?? new List<ClientState>();
    // The stored states are passed in so World can carry start dates forward.
    var world = World(c, x, o, held);
    // With nothing stored and nothing derived, the profile is left untouched.
    if (held.Count == 0 && world.Count == 0)
      return;
    // Stored world-keyed states are always replaced by this run's; other cases stay until they run
    // out.
    var list = held.Where(s => !ClientStateKey.World.Contains(s.Key) && s.UntilUtc > x.Now)
        .Concat(world).ToList();
    // The new list is compared as JSON against the stored one, which WithStates left ordered. When
    // they match, the profile is not replaced.
    if (JsonSerializer.Serialize(Ordered(list, o)) == JsonSerializer.Serialize(held))
      return;
    c.Profile = WithStates(c.Profile, list, o);
  }

  /// The holding is kept short, the main things first.
  private static List<ClientState> Ordered(List<ClientState> states, ClientStatesOptions o)
      => states.OrderByDescending(s => s.Source == "agenda")
          .ThenByDescending(s => Of(s.Key, o)?.Priority ?? 0)
          .ThenBy(s => s.FromUtc)
          .ThenBy(s => s.Key, StringComparer.Ordinal)
          .Take(Math.Max(1, o.MaxHeld)).ToList();

  /// A copy of the profile with these states, ordered and cut by the options.
  private static ClientProfile WithStates(ClientProfile p, List<ClientState> states, ClientStatesOptions? o)
  {
    var q = ClientFactory.Copy(p);
    // No states, or no options, stores null rather than an empty list.
    q.States = states.Count == 0 || o == null ? null : Ordered(states, o);
    return q;
  }

  /// The world states on this day, from the archetype's cases: circuits,
  /// summits, hosting, the off season, and how the year's budget is going.
  public static List<ClientState> World(Domain.Client c, StateContext x, ClientStatesOptions o,
      IReadOnlyList<ClientState>? held = null)
  {
    var list = new List<ClientState>();
    // All times compare against the context's Now, which On sets to its own moment.
    var now = x.Now;
    var day = DateOnly.FromDateTime(now);
    (double Lat, double Lon)? home = x.Position?.Invoke(c.HomeIcao);

    // What was held already under a key and has not run out.
    ClientState? carry(string key)
        => held?.FirstOrDefault(s => s.Key == key && s.UntilUtc > now);
    // Only enabled keys that have not ended by now are added; words default to the options' words.
    void add(string key, DateTime from, DateTime until, string? words = null, string? place = null)
    {
      var so = Of(key, o);
      if (so != null && until > now)
        list.Add(new() { Key = key, FromUtc = from, UntilUtc = until, Words = words ?? so.Words, PlaceIcao = place });
    }
    // Returns false when home or the event's airport has no known position.
    bool near(RealEvent e, double nm)
        => home.HasValue && e.AirportIcao is { } icao && x.Position!(icao) is { } p
            && GeoMath.DistanceNm(home.Value.Lat, home.Value.Lon, p.Lat, p.Lon) <= nm;

    // Circuit, summit and hosting states need events; the off season and money states do not.
    if (x.Events is { Count: > 0 } events)
    {
      // The leagues a life follows on a circuit: two or more races near home
      // make one state, from a while before the first to the end of the last.
      if (o.Circuits.TryGetValue(c.ArchetypeId, out var leagues))
      {
        // Laps are races in followed leagues that are important enough, still running today or
        // started within CircuitBackDays, start within CircuitWindowDays, and lie within
        // CircuitReachNm of home.
        var laps = events.Where(e => e.League is { } l && leagues.Contains(l)
            && e.Importance >= o.CircuitMinImportance
            && (e.LastDay >= day || e.StartUtc >= now.AddDays(-o.CircuitBackDays))
            && e.StartUtc <= now.AddDays(o.CircuitWindowDays) && near(e, o.CircuitReachNm))
            .OrderBy(e => e.StartUtc).ToList();
        // A carried circuit keeps its first start, so the span does not move as laps pass.
        var circuit = carry("Circuit");
        // Two or more laps make a span from CircuitLeadDays before the first lap's day (or the
        // carried start) to midnight after the last lap's last day. Its place is the lap running
        // now or next, otherwise the last lap. With a single lap left, only an already carried
        // circuit continues, on its old span.
        if (laps.Count >= 2)
          add("Circuit", circuit?.FromUtc ?? laps[0].StartUtc.Date.AddDays(-o.CircuitLeadDays),
              Utc(laps[^1].LastDay.AddDays(1)), null,
              (laps.FirstOrDefault(e => e.LastDay >= day) ?? laps[^1]).AirportIcao);
        else if (circuit != null && laps.Count == 1)
          add("Circuit", circuit.FromUtc, circuit.UntilUtc, null, laps[0].AirportIcao);
      }

      // World affairs, or global affairs.
      if (o.SummitArchetypes.Contains(c.ArchetypeId) || c.Profile.Interests.Contains("global-affairs"))
      {
        // Takes the first summit-league event near home that starts within SummitLeadDays ahead or
        // began no more than SummitDays ago.
        var summit = events.Where(e => e.League is { } l && o.SummitLeagues.Contains(l)
            && e.StartUtc <= now.AddDays(o.SummitLeadDays) && e.StartUtc >= now.AddDays(-o.SummitDays) && near(e, o.SummitReachNm))
            .OrderBy(e => e.StartUtc).FirstOrDefault();
        // Example: with lead 3 and days 4, a summit on the 10th gives a state from the 7th to
        // midnight of the 14th.
        if (summit != null)
          add("Summit", summit.StartUtc.Date.AddDays(-o.SummitLeadDays), summit.StartUtc.Date.AddDays(o.SummitDays), $"At {summit.Name}", summit.AirportIcao);
      }

      // An event of world weight near where he lives.
      if (events.Where(e => e.Importance >= o.HostingMinImportance
           && e.StartUtc >= now.AddDays(-o.HostingDays)
           && e.StartUtc <= now.AddDays(o.HostingLeadDays) && near(e, o.HostingNm))
           .OrderBy(e => e.StartUtc).FirstOrDefault() is { } big)
        add("Hosting", big.StartUtc.Date.AddDays(-o.HostingLeadDays),
            big.StartUtc.Date.AddDays(o.HostingDays), $"Hosting for {big.Name}");
    }

    // For a life that follows teams: the off season when none of them plays
    // soon, each league on its own calendar, until shortly before the next game.
    if (o.SportsArchetypes.Contains(c.ArchetypeId) && c.Profile.Teams.Count > 0)
    {
      // Without a schedule and teams, no games are known, so no league counts as having played.
      var schedule = x.Schedule is { Count: > 0 } s && x.Teams != null ? s : null;
      var index = schedule == null ? null : TeamGames.Of(schedule, x.Teams!);
      List<DateTime> games(IEnumerable<string> keys) => index == null ? new List<DateTime>()
          : keys.SelectMany(k => index.GamesOf(k)).Select(g => g.Item1.StartUtc).Order().ToList();
      var acc = games(c.Profile.Teams);
      // next stays default when no team has a game after now.
      var next = acc.FirstOrDefault(t => t > now);

      // A game within the last OffSeasonBackDays counts as played lately.
      var window = (DateTime t) => t >= now.AddDays(-o.OffSeasonBackDays) && t <= now;
      // An off season is looked for only when no team plays within OffSeasonLeadDays.
      if (!acc.Any(t => t > now && t <= now.AddDays(o.OffSeasonLeadDays)))
      {
        // The off season is the span all leagues share, read one league at a time.
        DateOnly start = default, end = DateOnly.MaxValue; var apply = true; var prev = carry("OffSeason");
        // Team keys are grouped by the text before their first colon, ignoring case; a key with no
        // colon falls into an empty-named league.
        foreach (var league in c.Profile.Teams.GroupBy(k => k.Substring(0, Math.Max(0, k.IndexOf(':'))), StringComparer.OrdinalIgnoreCase))
        {
          var got = games(league);
          var played = got.Any(window);
          // A league that has not played lately and is inside its own off season narrows the
          // shared span to the latest start and the earliest end. Example: May 1 to Oct 1 and June
          // 1 to Sep 15 share June 1 to Sep 15.
          if (!played && OffSeasonOf(league.Key, day, o) is var (lFrom, lUntil))
          { if (lFrom > start) start = lFrom; if (lUntil < end) end = lUntil; continue; }
          // A league out of the playoffs, its off season about to begin, counts from today.
          var listed = schedule != null && schedule.Any(e => string.Equals(e.League, league.Key, StringComparison.OrdinalIgnoreCase));
          // A league also counts as out of its playoffs when it is listed, has PlayoffDays, its
          // off season starts after today but by today plus PlayoffDays, and it has no own game
          // within OffSeasonAheadDays. It then needs either its last game at least PlayoffOutDays
          // old while the league still plays soon, or an off season already carried. Because &&
          // binds before ||, the carried case skips the played checks, and played guarantees that
          // Last finds a game.
          if (listed && o.PlayoffDays.GetValueOrDefault(league.Key) is var pd and > 0
              && OffSeasonOf(league.Key, day.AddDays(pd), o) is var (nFrom, nUntil) && nFrom > day
              && !got.Any(t => t > now && t <= now.AddDays(o.OffSeasonAheadDays))
              && (played && got.Last(t => t <= now) <= now.AddDays(-o.PlayoffOutDays)
                  && schedule!.Any(e => string.Equals(e.League, league.Key, StringComparison.OrdinalIgnoreCase)
                      && e.StartUtc > now && e.StartUtc <= now.AddDays(o.OffSeasonAheadDays))
                  || prev != null))
          { start = day > start ? day : start; if (nUntil < end) end = nUntil; continue; }
          // Any other league rules out the off season for the client altogether.
          apply = false; break;
        }
        // A state is added only when every league agreed and some span end was found.
        if (apply && end != DateOnly.MaxValue)
        {
          // The opener is the soonest of them, and announced a while ahead.
          var notice = Utc(end.AddDays(1));
          // The off season ends at midnight after the shared end, or earlier, OffSeasonLeadDays
          // before the next game's day.
          if (next != default && next.Date.AddDays(-o.OffSeasonLeadDays) < notice)
            notice = next.Date.AddDays(-o.OffSeasonLeadDays);
          // A carried off season keeps its start.
          add("OffSeason", prev?.FromUtc ?? Utc(start), notice);
        }
      }
    }

    // Nearly used up a year's money keeps a life flying less; money left late
    // in the year lets a business life fly freer.
    if (x.BudgetUsedPercent is { } used)
    {
      var reined = carry("ReinedIn");
      // Reined-in begins at ReinedInFromPercent and, once on, stays down to ReinedInUntilPercent.
      // Example with 90 and 75: 80 percent used begins nothing but keeps a carried state.
      if (used >= o.ReinedInFromPercent || (reined != null && used >= o.ReinedInUntilPercent))
        add("ReinedIn", reined?.FromUtc ?? now.Date,
            keep(new DateTime(now.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
            "Over budget, flying less");
      else if (c.Group == ClientGroup.Corporate && day.Month >= o.SpendingFromMonth
          && used < o.SpendingUnderPercent)
      {
        // Spending runs until the configured month and day of this year; from that day on it is
        // not added.
        var spend = new DateOnly(day.Year, o.SpendingUntilMonth, o.SpendingUntilDay);
        if (day < spend)
          add("Spending", carry("Spending")?.FromUtc ?? now.Date, keep(Utc(spend)));
      }
    }

    // Money states last no longer than MoneyHoldDays from today.
    DateTime keep(DateTime end)
    {
      // Caps an end at MoneyHoldDays after today's midnight, at least one day. Example:
      // MoneyHoldDays 7 on March 3 turns a New Year end into March 10.
      var have = now.Date.AddDays(Math.Max(1, o.MoneyHoldDays));
      return have < end ? have : end;
    }

    return list;
  }

  // A span of each year off a league's playoffs, into its opener,
  // with an unread line per row that does not name one.

  private static readonly ConditionalWeakTable<Dictionary<string, List<string>>, OffSeasonRules> ParsedRules = new();

  /// <summary>
  /// For each league the windows as season-end month and day and opener month and day, plus the
  /// rows that could not be read.
  /// </summary>
  private sealed record OffSeasonRules(Dictionary<string, List<(int From, int Until, int Since, int Ahead)>> Windows, List<string> Unread);

  /// The off season a league is in on this day, a span over New Year included:
  /// out of the playoffs, back for the opener. null when it is in none.
  public static (DateOnly From, DateOnly Until)? OffSeasonOf(string league, DateOnly day, ClientStatesOptions o)
  {
    // Clamps the day to the month's length, so a February 29 row reads as the 28th in common
    // years.
    DateOnly At(int year, int m, int d) => new(year, m, Math.Min(d, DateTime.DaysInMonth(year, m)));
    if (!Rules(o).Windows.TryGetValue(league, out var windows))
      return null;
    // The first window that contains the day answers.
    foreach (var (em, ed, om, od) in windows)
    {
      var end = At(day.Year, em, ed);
      var opener = At(day.Year, om, od);
      // A window within one year, e.g. 06-20/10-15: August 1 gives June 20 to October 15.
      if (end <= opener)
      {
        if (day >= end && day <= opener) return (end, opener);
        continue;
      }
      // A window across New Year, e.g. 11-30/03-01: December 10 gives November 30 to March 1 of
      // next year. February 1 gives November 30 of last year to March 1, and July matches neither.
      if (day >= end) return (end, At(day.Year + 1, om, od));
      if (day <= opener) return (At(day.Year - 1, em, ed), opener);
    }
    return null;
  }

  /// Rows of the off-season table that could not be read, one line each.
  public static IReadOnlyList<string> UnreadOffSeasons(ClientStatesOptions o) => Rules(o).Unread;

  /// <summary>
  /// The table is parsed once per OffSeasons dictionary instance and kept while that instance
  /// lives.
  /// </summary>
  private static OffSeasonRules Rules(ClientStatesOptions o) => ParsedRules.GetValue(o.OffSeasons, table =>
  {
    var spans = new Dictionary<string, List<(int, int, int, int)>>(StringComparer.OrdinalIgnoreCase);
    var unread = new List<string>();
    foreach (var (league, rows) in table)
      foreach (var row in rows)
      {
        // A row reads "M-D/M-D", season end then opener; anything else goes to the unread list,
        // prefixed with its league.
        var parts = row.Split('/');
        if (parts.Length == 2 && Md(parts[0], out var em, out var ed) && Md(parts[1], out var om, out var od))
          (spans.TryGetValue(league, out var list) ? list : spans[league] = new()).Add((em, ed, om, od));
        else
          unread.Add(league + ": " + row);
      }
    return new OffSeasonRules(spans, unread);
  });

  internal static bool Md(string s, out int m, out int d)
  {
    // Both outs are 0 when a part is missing.
    m = d = 0;
    var parts = s.Split('-');
    // Days are checked against a leap year, so February 29 passes, while month 13 or day 0 is
    // refused.
    return parts.Length == 2 && int.TryParse(parts[0], out m) && int.TryParse(parts[1], out d)
        && m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(2028, m);
  }

  /// Ends a state of this key from this source early, on the profile's copy,
  /// and drops what has run out. The same key from another source is left.
  public static bool End(Domain.Client c, string key, string source, DateTime now, ClientStatesOptions o)
  {
    // There is nothing to end unless a stored state matches both key and source.
    if (o == null || !o.Enabled || c.Profile.States is not { } list
        || !list.Any(s => s.Key == key && s.Source == source))
      return false;
    // Also drops every expired state while rewriting the list.
    c.Profile = WithStates(c.Profile,
        list.Where(s => (s.Key != key || s.Source != source) && s.UntilUtc > now).ToList(), o);
    return true;
  }

  /// Whether the options handle this state at all.
  public static bool Handles(string key, ClientStatesOptions o)
      => o != null && o.Enabled && Of(key, o) != null;

  /// Whether a Stretched state on this company is on for the client.
  public static bool MissedBy(Domain.Client c, Guid companyId, ClientStatesOptions o, DateTime at)
      => Handles("Stretched", o) && (c.Profile.States ?? new List<ClientState>())
          .Any(s => s.Key == "Stretched" && s.CompanyId == companyId && s.On(at));

  /// More trips in a span than a year of this many fairly spaces them
  /// allows in this much time. Short spans fall back on
  /// WearyMinTrips.
  public static bool Weary(int tripsInWindow, double tripsPerYear, ClientStatesOptions o)
      => tripsInWindow >= o.WearyMinTrips
          && tripsInWindow >= o.WearyPaceFactor * Math.Max(0.1, tripsPerYear) * o.WearyWindowDays / 365.0;

  /// When a check-up follows a trip: some days on from today, at the
  /// follow-up hour. One roll a trip, so the day is the same each time.
  public static DateTime FollowUp(Guid clientId, Guid tripId, DateTime now, ClientStatesOptions o)
  {
    // FollowUpDays must hold exactly two values, and a second below the first collapses the span,
    // so [10, 5] always gives 10 days. Anything else uses 14 to 28.
    var span = o.FollowUpDays is [var a, var b] ? (a, Math.Max(a, b)) : (14, 28);
    var rng = LivesRoll.Mixed(clientId, $"states:follow-up:{tripId:N}");
    // Next excludes its upper bound, hence the +1 so the last day can come up; the time is
    // midnight plus FollowUpHour.
    return now.Date.AddDays(span.Item1 + rng.Next(0, span.Item2 - span.Item1 + 1))
        .AddHours(o.FollowUpHour);
  }

  /// Where a client is being treated, from his ties as a patient: null where
  /// no such tie names a place the index knows.
  public static IReadOnlySet<string>? PatientAt(Domain.Client c, InstitutionIndex index)
  {
    // Ties the index cannot place are dropped, and airports match ignoring case.
    var patientAt = c.Profile.Ties.Where(t => t.Role == "patient")
        .Select(t => index.Find(t.Id)?.AirportIcao).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
    // An empty set comes back as null, which StartsRecovery reads as no place of treatment.
    return patientAt.Count == 0 ? null : patientAt;
  }

  /// Whether a trip to where a client is being treated starts his recovery;
  /// check-ups and trips a state made never do.
  public static bool StartsRecovery(Guid clientId, Guid tripId, string destinationIcao,
      IReadOnlySet<string>? patientAt, string? agendaKey, ClientStatesOptions o)
      => patientAt != null && patientAt.Contains(destinationIcao)
          && (agendaKey == null || !agendaKey.StartsWith("checkup:", StringComparison.Ordinal)
              && !agendaKey.StartsWith("state:", StringComparison.Ordinal))
          && Treatment(clientId, tripId, o);

  /// Whether a trip is one to be treated, TreatmentPercent in a hundred,
  /// one roll a trip and client.
  public static bool Treatment(Guid clientId, Guid tripId, ClientStatesOptions o)
      => LivesRoll.Mixed(clientId, $"states:treatment:{tripId:N}").NextDouble() * 100 < o.TreatmentPercent;

  /// What is on now, one line a state.
  public static IReadOnlyList<string> Lines(Domain.Client c, ClientStatesOptions o, DateTime now)
  {
    var lines = new List<string>();
    // Lines follow On's order, highest priority first, and use no world context.
    lines.AddRange(On(c, o, now).Select(s => Line(s, o)));
    return lines;
  }

  /// How a state is worded: its words, with its end day unless it is a money
  /// state. Recovering reads its private words where the options give them.
  public static string Line(ClientState s, ClientStatesOptions o)
      => (s.Key == "Recovering" && Of(s.Key, o)?.PrivateWords is { Length: > 0 } private_
          ? private_ : s.Words) + (ClientStateKey.Money.Contains(s.Key)
          ? "" : ", until " + s.UntilUtc.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture));
}
