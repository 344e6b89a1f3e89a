/*
 * Tenders season charters to sports teams for one pass, clears long-closed contracts, and formats
 * the lines told to clients. PostSeasonsAsync draws teams by a hash of league, name and week,
 * skips those whose maker-tender is still live, then finds or creates each team's front-office
 * client and asks SeasonDraftAsync for a contract. SeasonDraftAsync builds the offer from the
 * team's games, which TeamGamesAsync reads once per `now`, and from the team list that Teams reads
 * once. The `busy` set passed in is shared with the caller and records client IDs already given
 * work this pass. Nothing here saves: every add and remove waits for the caller to save `db`.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;

namespace BelveRo.Data;

public sealed partial class ContractService
{
    // ---- Posting ---------------------------------------------------------

    private async Task PostSeasonsAsync(SaveDbContext db, DrawWorld world,
        HashSet<Guid> busy, DateTime now, CancellationToken ct)
    {
        var week = Week(now);
        // A team is drawn when its stable value times 100 is below the weekly percent; with a
        // percent of 10, a value of 0.094 is drawn and 0.102 is not. Teams whose league has no
        // entry in TeamParty are never drawn.
        var drawn = Teams().Where(t =>
            Tenders.TeamParty.ContainsKey(t.League)
            && ContractRules.StableUnit($"{t.League}:{t.Name}:season:{week}") * 100
                < options.Season.TeamPercentPerWeek).ToList();
        if (drawn.Count == 0) return;

        // A team already has a season in flight while its maker-tender is open,
        // under review or awarded.
        var flying = (await db.Contracts.AsNoTracking()
            .Where(c => c.Kind == ContractKind.Project
                        && (c.Status == ContractStatus.Offered
                            || c.Status == ContractStatus.Tendered
                            || c.Status == ContractStatus.Active))
            .Select(c => c.Team).ToListAsync(ct)).OfType<string>().ToHashSet();

        var posted = 0;
        foreach (var team in drawn.Where(t => !flying.Contains(TeamKey(t))))
        {
            // Tender against the team's own front office rather than a
            // manufacturer's works airfield, so it lands at the club's station.
            var known = await TeamClients.FindAsync(db, team, ct);
            var office = known ?? await TeamClients.NewAsync(team, board, ct);
            if (busy.Contains(office.Id)) continue;

            var draft = await SeasonDraftAsync(db, office, world, now, ct, team);
            // A null draft or a contract key already in use skips the team without adding
            // anything.
            if (draft is null || await KeyTakenAsync(db, draft.Contract.ContractKey, ct)) continue;
            if (known is null) db.Clients.Add(office);

            Add(db, draft);
            await ToTenderAsync(db, draft.Contract, now, ct, world);
            // Marking the office busy stops a second contract for the same client later in this
            // pass.
            busy.Add(office.Id);
            posted++;
        }

        if (posted > 0) log.LogInformation("Contracts: {Count} seasons tendered", posted);
    }

    // Builds a team's season contract from its upcoming games, seeded per team
    // and week so the same draw gives the same offer.
    //
    // Pass `team` when the soft-join is already in hand — the post sweep does.
    private async Task<ContractDraft?> SeasonDraftAsync(SaveDbContext db, Client office,
        DrawWorld world, DateTime now, CancellationToken ct, Team? team = null,
        DateOnly? startMonday = null)
    {
        // Identify the club: the desk's company is the team, by construction.
        team ??= Teams().FirstOrDefault(t => t.Name == office.Company);
        // Returns null for an unknown team, a league without a party, or a home airport missing
        // from the usable set.
        if (team is null || !Tenders.TeamParty.TryGetValue(team.League, out var party)
            || !world.Usable.TryGetValue(team.AirportIcao, out var home)) return null;

        // Teams with no upcoming games have no dictionary entry, so they get an empty list.
        var games = (await TeamGamesAsync(db, now, ct)).GetValueOrDefault(TeamKey(team)) ?? [];
        // The seed string is "league:name:season:week", so the same team and week give the same
        // random offer on every run.
        var offers = ContractOffers.Season(
            office, TeamKey(team), home, games, world.Usable, world.Profiles, party, now, options,
            charter, economy, new Random(StableSeed(TeamKey(team) + ":season:" + Week(now))),
            await board.CountryAsync(home.Icao, ct), cabin, startMonday);
        return offers;
    }

    /// <summary>
    /// The "league:name" form is both the games dictionary key and the value compared with a
    /// contract's Team.
    /// </summary>
    private static string TeamKey(Team t) => t.League + ":" + t.Name;

    // Each team's home and away games in the next 70 days. An away game is
    // left out once the team's own night trip for it exists.
    //
    // Memoised on `now`: a pass at a different time re-reads.
    private async Task<Dictionary<string, List<TeamGame>>> TeamGamesAsync(
        SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // The cache is reused only when `now` is exactly equal; any other time reads the events
        // and trips again.
        if (_games is { } cached && cached.At == now) return cached.Games;

        var teams = Teams();
        // The window runs 70 days from the date part of `now`, and events lacking either team are
        // dropped.
        var upcoming = (await events.ListAsync(DateOnly.FromDateTime(now),
            DateOnly.FromDateTime(now.AddDays(70)), ct))
            .Where(e => e.HomeTeam is not null && e.AwayTeam is not null).ToList();
        // The set holds the tender keys of team-night trips, matched below as
        // "eventId:team:teamName".
        var withCrew = (await db.Trips.AsNoTracking()
            .Where(t => t.TenderKind == TenderKind.TeamCharter && t.TenderKey != null)
            .Select(t => t.TenderKey!).ToListAsync(ct)).ToHashSet();

        var byTeam = new Dictionary<string, List<TeamGame>>();

        // A team's list is created on first use, so only teams with at least one game get an
        // entry.
        List<TeamGame> games(Team t)
        {
            var key = TeamKey(t);
            if (!byTeam.TryGetValue(key, out var list)) byTeam[key] = list = [];
            return list;
        }

        foreach (var e in upcoming)
            {
                // A home game is placed at the team's own airport; an away game is placed at the
                // event's airport.
                if (EventRules.FindTeam(e.HomeTeam!, e.League!, teams) is { } h)
                    games(h).Add(new TeamGame(e.Id, e.Name, e.StartUtc, true, h.AirportIcao));
                // Away games only interest a team that hasn't aircrewed its own.
                if (EventRules.FindTeam(e.AwayTeam!, e.League!, teams) is { } a
                    && !withCrew.Contains($"{e.Id}:team:{a.Name}"))
                    games(a).Add(new TeamGame(e.Id, e.Name, e.StartUtc, false, e.AirportIcao));
            }
        _games = (now, byTeam);
        return byTeam;
    }

    // The team set from the data files; empty when the file is missing.
    // Read once and cached.
    private IReadOnlyList<Team> Teams()
    {
        // An empty result is cached too, so a file that appears later is not read in this
        // instance.
        if (_teams is not null) return _teams;
        var path = worldFiles.TeamsCsv;
        if (path is null || !File.Exists(path)) return _teams = [];
        using var reader = new StreamReader(path);
        return _teams = Team.Parse(reader);
    }

    /// <summary>
    /// Checks tracked but unsaved contracts first, then the database ignoring query filters, so a
    /// key from a filtered-out row still counts as taken.
    /// </summary>
    private static async Task<bool> KeyTakenAsync(SaveDbContext db, string key, CancellationToken ct) =>
        db.Contracts.Local.Any(c => c.ContractKey == key)
        || await db.Contracts.IgnoreQueryFilters().AnyAsync(c => c.ContractKey == key, ct);

    private static void Add(SaveDbContext db, ContractDraft draft)
    {
        db.Contracts.Add(draft.Contract);
        db.ContractOccurrences.AddRange(draft.Occurrences);
    }

    // ---- Clearing --------------------------------------------------------

    // Settled and closed contracts past the retention days go, together with
    // their bids and occurrences.
    private async Task ClearOldAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // With KeepClosedDays at 30, a contract that ended 31 days before `now` is removed and one
        // that ended 29 days before is kept.
        var before = now.AddDays(-options.KeepClosedDays);
        var old = await db.Contracts
            .Where(c => (c.Status == ContractStatus.Completed)
                        && c.EndedUtc < before)
            .ToListAsync(ct);
        if (old.Count == 0) return;

        var ids = old.Select(c => c.Id).ToList();
        var bids = db.ContractBids;
        // Bids and occurrences are read past query filters, so filtered rows of a removed contract
        // are removed as well.
        bids.RemoveRange(
            await bids.IgnoreQueryFilters().Where(b => ids.Contains(b.ContractId)).ToListAsync(ct));
        var occ = db.ContractOccurrences;
        occ.RemoveRange(
            await occ.IgnoreQueryFilters().Where(o => ids.Contains(o.ContractId)).ToListAsync(ct));
        db.Contracts.RemoveRange(old);
    }

    // ---- Telling ---------------------------------------------------------

    // Adds a line to the pass's news and, when a company is named, to the
    // lines told to that company.
    private void Tell(List<string> news, Guid? companyId, string line, DateTime now)
    {
        news.Add(line);
        // Only named companies get a timestamped entry in `_told`; the news list receives every
        // line.
        if (companyId is { } id) _told.Add((id, line, now));
    }

    /// <summary>
    /// Falls back to the client's name when no company is recorded.
    /// </summary>
    private static string Who(Contract c) => c.ClientCompany ?? c.ClientName;

    private static string Owner(Contract c) => Possessive(Who(c));

    // The one apostrophe rule in this file.
    internal static string Possessive(string name) => name.EndsWith('s') ? name + "'" : name + "'s";

    private static string Kind(Contract c) => ContractRules.KindName(c.Kind).ToLowerInvariant();

    /// <summary>
    /// A maker tender has no destination, so it reads "from EGLL" where other kinds read
    /// "EGLL–LFPG".
    /// </summary>
    private static string Route(Contract c) => c.Kind != ContractKind.Project
        ? $"{c.OriginIcao}–{c.DestinationIcao}"
        : $"from {c.OriginIcao}";

    // FNV-1a, to make posting independent of what else happens to be in the batch.
    // String.GetHashCode is randomized per process, which would make the
    // same-looking contract different airports and pay from run to run.
    private static int StableSeed(string s)
    {
        // Unchecked lets the multiply wrap on overflow, and the cast turns the large basis into a
        // negative int.
        unchecked
        {
            var h = (int)2166136261;
            foreach (var ch in s) h = (h ^ ch) * 16777619;
            return h;
        }
    }

    /// <summary>
    /// The airports, class profiles and aircraft types that one posting pass draws from.
    /// </summary>
    private sealed record DrawWorld(
        IReadOnlyDictionary<string, DestinationAirport> Usable,
        IReadOnlyDictionary<AircraftClass, ClassProfile> Profiles,
        IReadOnlyDictionary<string, AircraftType> Types);
}
