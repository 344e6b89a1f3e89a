/*
 * Writes a client's season dates into the striped pool of client stats and saves the client.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>The client's season dates, from the striped pool; a pool that doesn't parse is left alone.</summary>
    internal async Task WriteStateDatesAsync(SaveDbContext save, Client next, DateTime now, CancellationToken ct)
    {
        // Without a parsed pool the client isn't saved.
        if (ClientStates.From(next.Pool) is not { } pool)
        {
            return;
        }
        StatesWorld? world = await StatesWorldAsync(now, ct);
        // With no states world, Dates is written as empty rather than skipped.
        ClientStats stats = new() { Dates = [.. (world?.Hosting ?? []).Select(e => e.StartUtc).Order()] };
        // One game a day — the first kick-off overstates nothing and costs one event for the whole league.
        if (_options.Clients.Styles.States.SeasonDetail)
        {
            // A game counts when either side is a home team of any competitor, and several games
            // on one date collapse to a single sorted date.
            stats = stats with
            {
                Games = [.. (world?.Teams ?? [])
                    .Where(e => next.Competitors.SelectMany(c => c.Eligibility.HomeTeams).Contains(e.HomeTeam)
                        || next.Competitors.SelectMany(c => c.Eligibility.HomeTeams).Contains(e.AwayTeam))
                    .Select(e => e.StartUtc.Date).Distinct().Order()]
            };
        }
        // The pool is rewritten with the new stats and the client is saved on the same context.
        next.Pool = ClientStates.Write(pool, stats);
        await SaveAsync(save, next, ct);
    }
}
