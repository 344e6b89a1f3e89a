/*
 * Finds or creates the one travel client for a team, matched on this archetype tag plus the team
 * name stored as Company. The lookup checks clients this context already tracks before it queries
 * the database. A new client starts at the team's airport and takes its region from the charter
 * board.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>A company's travel dispatcher, shared by everyone who flies with that company. Every
/// traveller from one company shares one Client, because records already pool by client -- and
/// that one record is what the rival charter firms bid an extra for.</summary>
internal static class TeamClients
{
    /// <summary>
    /// Together with Company, this tag identifies a team's client. If the string changes, clients
    /// saved earlier stop matching and a duplicate would be created.
    /// </summary>
    public const string Archetype = "team-travel";

    /// <summary>
    /// Returns the tracked or stored client if one exists. Otherwise it builds one and stages it
    /// with Add, so the caller must save it. Two calls for the same team before saving still share
    /// one client, because FindAsync looks in Local first.
    /// </summary>
    public static async Task<Client> FindOrAddAsync(SaveDbContext db, Team team, CharterBoardService board, CancellationToken ct)
    {
        var existing = await FindAsync(db, team, ct);
        if (existing is not null) return existing;
        var client = await NewAsync(team, board, ct);
        db.Clients.Add(client);
        return client;
    }

    /// <summary>Reuses the company's travel client if an earlier sortie already made one --
    /// checking what this context is already tracking first, so a create isn't collided with
    /// itself.</summary>
    public static async Task<Client?> FindAsync(SaveDbContext db, Team team, CancellationToken ct) =>
        db.Clients.Local.FirstOrDefault(c => c.ArchetypeId == Archetype && c.Company == team.Name)
        ?? await db.Clients.FirstOrDefaultAsync(c => c.ArchetypeId == Archetype && c.Company == team.Name, ct);

    /// <summary>The client a team's charters are filed under. Named after its team so it sorts
    /// next to the rest of its travel; home is its own airport, said every time it flies from
    /// another.</summary>
    public static async Task<Client> NewAsync(Team team, CharterBoardService board, CancellationToken ct) => new()
    {
        Name = $"{team.Name} team travel",
        Company = team.Name,
        Group = ClientGroup.Corporate,
        ArchetypeId = Archetype,
        // Not the regional feeder tier: an NBA or NHL travel party on a small jet loads one -- their whole roster, staff, gear and charter, no demand to share.
        PreferredClass = AircraftClass.LargeJet,
        HomeIcao = team.AirportIcao,
        CurrentIcao = team.AirportIcao,
        RegionId = await board.RegionIdAsync(team.AirportIcao, ct) ?? "",
        TripsPerYear = 40,
    };
}
