/*
 * Puts a client project on standby once its dates run out and settles its agenda. Entries still
 * booking or awaiting a colleague are withdrawn at once. Future planning entries tied to a trip
 * are withdrawn only if their trip is, and their bookings are then called off. One lapse line is
 * then built and reused for the contract, the client history, the company notice and the log.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// When a project's dates run out, the charter says so: the project moves to standby,
/// the uncommitted dates lapse, and the company is told.
/// </summary>
public sealed partial class CharterBoardService
{
    /// <summary>Ends a project whose dates have run out.</summary>
    public async Task EndLapsedProjectAsync(SaveDbContext save, ClientProject p, DateTime now,
        IReadOnlyList<ClientAgendaEntry>? dates = null, CancellationToken ct = default)
    {
        p.Status = ProjectStatus.Lapsed;
        p.EndedUtc = now;
        p.UpdatedUtc = now;
        // Caller-supplied dates are used as given; otherwise every entry of the project is loaded
        // tracked, so the status changes below apply.
        dates ??= await save.ClientAgendaEntries.Where(e => e.ProjectId == p.Id).ToListAsync(ct);
        var planned = new List<ClientAgendaEntry>();
        foreach (var d in dates)
        {
            // Uncommitted entries lapse whatever their trip or start time.
            if (d.Status is AgendaStatus.Posted)
            {
                d.Status = AgendaStatus.Dropped;
                d.UpdatedUtc = now;
            }
            else if (d.Status == AgendaStatus.Planned && d.TripId != null && d.StartUtc > now)
            {
                // Only future planning entries with a trip are candidates; past or tripless ones
                // are left alone.
                planned.Add(d);
            }
        }
        // Trip ids are deduplicated because entries can share a trip; an entry is withdrawn only
        // if its trip id comes back in the result.
        var withdrawn = await WithdrawJobsAsync(save, planned.Select(d => d.TripId!.Value).Distinct().ToList(), now, ct);
        foreach (var d in planned.Where(d => d.TripId is { } t && withdrawn.Contains(t)))
        {
            d.Status = AgendaStatus.Dropped;
            d.UpdatedUtc = now;
        }
        // Bookings still out under the dates that just dropped are called off.
        await CallOffDroppedBookingsAsync(save, planned.Where(d => d.TripId is { } t && withdrawn.Contains(t)).Select(d => d.Id).ToList(), now, ct);

        var firm = p.FirmId is { } fid ? await save.Firms.AsNoTracking().FirstOrDefaultAsync(f => f.Id == fid, ct) : null;
        var client = await save.Clients.AsNoTracking().Where(c => c.Id == p.ClientId).Select(c => new { c.Name }).FirstOrDefaultAsync(ct);
        // The firm's office line takes precedence; "Your client" covers a missing client row.
        var line = firm != null
            ? Firms.OfficeLapsedLine(firm.Name, p.PlaceName)
            : $"{ClientProjects.LapsedLine(client?.Name ?? "Your client", p)}.";

        if (p.ContractId is { } cid)
        {
            // The trailing period is trimmed so the added clause reads as one sentence.
            await EndProjectContractAsync(save, cid, $"{line.TrimEnd('.')}: its flights left are off, at no charge.", now, ct);
        }
        // History is added only when the client row exists and Going returns false.
        if (client != null && !Going(save, p.ClientId))
            save.ClientHistories.Add(new ClientHistory { ClientId = p.ClientId, Kind = ClientHistoryKind.ProjectLapsed, AtUtc = now, Line = line.TrimEnd('.'), Data = ProjectData(p) });
        if (p.ToldCompanyId is { } toldCo)
        {
            await TellAsync(save, toldCo, line, $"{p.Id:N}:lapsed", now, ct);
        }

        _logger.LogInformation("Project {Project} lapsed: {Line}", p.Id, line);
    }
}
