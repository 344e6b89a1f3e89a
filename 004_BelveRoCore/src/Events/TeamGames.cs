/*
 * Indexes a league's events by team key and caches that index per events list. The constructor
 * resolves each event's home and away keys once with EventRules.FindTeam and keeps them by event
 * reference. It then adds the event to the home team's list as home and to the away team's list as
 * away. Of reuses a cached index only while the same teams list and the same event count are
 * passed in.
 */
using System.Runtime.CompilerServices;
using BelveRo.Core.Clients;

namespace BelveRo.Core.Events;

/// <summary>
/// A league's events arranged by team, once, so a team page reads its own games without
/// scanning every fixture again. Each event's two sides are resolved once and kept
/// alongside the teams.
/// </summary>
public sealed class TeamGames
{
    /// <summary>
    /// Keyed by the list instance with weak keys, so a cached index goes away with its list.
    /// </summary>
    private static readonly ConditionalWeakTable<IReadOnlyList<RealEvent>, TeamGames> Kept = new();

    private readonly IReadOnlyList<Team> _teams;
    private readonly int _count;
    private readonly Dictionary<string, List<(RealEvent Event, bool Home)>> _byTeam = new(StringComparer.Ordinal);
    private readonly Dictionary<RealEvent, (string? Home, string? Away)> _keys =
        new(ReferenceEqualityComparer.Instance);

    private TeamGames(IReadOnlyList<RealEvent> events, IReadOnlyList<Team> teams)
    {
        (_teams, _count) = (teams, events.Count);

        foreach (var e in events)
        {
            var (home, away) = Find(e, teams);
            _keys[e] = (home, away);
            if (home is not null) Games(home).Add((e, true));
            // When both sides resolve to one team, the event is listed once, as home.
            if (away is not null && away != home) Games(away).Add((e, false));
        }
    }

    private static (string? Home, string? Away) Find(RealEvent e, IReadOnlyList<Team> teams) =>
        (EventRules.FindTeam(e.HomeTeam, e.League, teams)?.Key,
         EventRules.FindTeam(e.AwayTeam, e.League, teams)?.Key);

    /// <summary>
    /// Creates a team's list the first time that team is seen.
    /// </summary>
    private List<(RealEvent Event, bool Home)> Games(string key) =>
        _byTeam.TryGetValue(key, out var games) ? games : _byTeam[key] = [];

    /// <summary>
    /// The index for a set of events and the teams they were read against. Computed once and
    /// kept against the list's own lifetime; made again when the teams or the number of
    /// events have changed.
    /// </summary>
    public static TeamGames Of(IReadOnlyList<RealEvent> events, IReadOnlyList<Team> teams)
    {
        // Only the teams reference and the count are checked, so an events list edited in place
        // with an unchanged count gets the old index.
        if (Kept.TryGetValue(events, out var kept) && ReferenceEquals(kept._teams, teams) && kept._count == events.Count)
            return kept;

        var made = new TeamGames(events, teams);
        Kept.AddOrUpdate(events, made);
        return made;
    }

    /// <summary>Every game one team has, with whether that team was at home.</summary>
    public IReadOnlyList<(RealEvent Event, bool Home)> GamesOf(string teamKey) =>
        _byTeam.TryGetValue(teamKey, out var games) ? games : [];

    /// <summary>
    /// An event's two sides — from the index when the event came out of it, resolved by the
    /// same rule otherwise.
    /// </summary>
    public (string? Home, string? Away) KeysOf(RealEvent e) =>
        _keys.TryGetValue(e, out var keys) ? keys : Find(e, _teams);
}
