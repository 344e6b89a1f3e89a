/*
 * Offers each eligible client's new, unstarted charter job to the company named as first choice in
 * that client's invitation history from the past year. It reads the invitations and the client's
 * earlier first-call records, then walks the invitations oldest first. For each usable one it
 * appends a FirstCall history row and marks the job as direct to the player with a time-limited
 * hold. Nothing is saved here, so the caller must save the context to persist the new rows and the
 * job changes.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>The free roster of jobs nobody has to take yet: charter jobs in the last throne room
/// of a firm that has ALREADY called a player first. Parties were the first-call carrier once;
/// a single client's work passes in order with no party to ask about. The ceremony is the
/// company's words and the party's name; the board carries the practice of it.</summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task OfferIfConfiguredAsync(IReadOnlyList<Trip> fresh, DateTime now,
        SaveDbContext save, CancellationToken ct)
    {
        // Nothing happens unless the accounts settings exist and are enabled; SiblingHours and
        // PreferredFirstHours are read from them later.
        if (_accounts is not { Enabled: true }) return;

        // Only charter jobs with a client, no company yet, not already direct and not yet started
        // can be offered.
        var jobs = fresh.Where(j => j.ClientId != null && !j.DirectToPlayer
            && j.Status == TripStatus.Open && j.Type == TripType.Executive
            && j.CompanyId == null).ToList(); // namings aren't a client's errand — opera and feast games have their own doors
        if (jobs.Count == 0) return;

        // week's offer: an unanswered first-call survey. the week's reminder: a first call that
        // stands and the walk-up hasn't taken - the firm can still decline it onto the board
        var ids = jobs.Select(j => j.ClientId!.Value).Distinct().ToList();
        // The same one-year window bounds both the invitations and the earlier first calls.
        var since = now.AddDays(-365);
        List<ClientHistory> offers = await save.ClientHistories.IgnoreQueryFilters(["Company"]) // the survey's question came from a company that may have closed — the client still needs to answer it
            .Where(h => ids.Contains(h.ClientId) && h.Kind == ClientHistoryKind.Referred
                && h.AtUtc >= since && h.Data != null)
            .ToListAsync(ct);
        var called = await save.ClientHistories.IgnoreQueryFilters(["Company"]) // AsNoTracking: these rows are swift-written every claim — a second tracked copy would stomp its edits at save
            .AsNoTracking()
            .Where(h => ids.Contains(h.ClientId) && h.Kind == ClientHistoryKind.FirmFirstCall
                && h.AtUtc >= since)
            .Select(h => new { h.ClientId, h.AtUtc }).ToListAsync(ct);
        // This query is deferred and runs once per offer at the open-company check.
        var open = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null).Select(c => c.Id);
        // Oldest first: once a client is offered, the entry added to called blocks that client's
        // later invitations, so the earliest invitation with a first choice wins.
        foreach (var row in offers.OrderBy(r => r.AtUtc))
        {
            var data = FounderData.Read(row.Data);
            if (data?.FirstCall is not { } company) continue;
            // With PreferredFirstHours 48, a call at day 10 00:00 blocks an invitation at day 11 (day 12
            // > day 11) but not one at day 13.
            if (called.Any(c => c.ClientId == row.ClientId && c.AtUtc.AddHours(_accounts.PreferredFirstHours) > row.AtUtc)) continue; // a sibling's call lands after the survey answers itself
            // Only the client's first job in the fresh list is offered.
            var job = jobs.FirstOrDefault(j => j.ClientId == row.ClientId);
            if (job == null) continue;
            if (!await open.AnyAsync(id => id == company, ct)) continue; // offering onto a firm that has since closed would strand the job
            var firm = await save.Firms.AsNoTracking().Where(f => f.Id == data.Firm).Select(f => f.Name).FirstOrDefaultAsync(ct) ?? "their new firm";
            var client = job.ClientName ?? "Your client";
            // heard - the ask, written back, sweep left behind: the firm called the player first
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = row.ClientId, CompanyId = company, Kind = ClientHistoryKind.FirmFirstCall, AtUtc = now,
                Line = $"{client} called you first for {firm}",
                Data = JsonSerializer.Serialize(new { firm = data.Firm, trip = job.Id }),
            });
            called.Add(new { row.ClientId, AtUtc = now }); // the open-you-first day is on the page from here: the sweep waits out the sibling window for jobs since passed
            job.DirectToPlayer = true;
            job.OfferedToCompanyId = company;
            job.FirstCallReason = $"First call from {firm}";
            var until = now.AddHours(_accounts.PreferredFirstHours);
            // The hold never outlasts the job: with PreferredFirstHours 24 and expiry in 6 hours,
            // the hold ends at expiry.
            job.FirstCallUntilUtc = until < job.ExpiresUtc ? until : job.ExpiresUtc;
        }

    }
}
