/*
 * Marks a flight session as reviewed by reloading it in its own company's scope and, only if it
 * has no review time yet, saving reviewer, time and note once.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Flight session storage, listing and the cap-and-lock anomaly review — the mechanic reviews
/// an inflated session before it feeds the company statistics. Multi-tenant via the ambient
/// company the DbContext resolves, and scoped so a user only ever reviews their own company's
/// session.
/// </summary>
public sealed partial class FlightSessionService
{
    /// <summary>
    /// Clears a flight session's anomaly flag — the mechanic has reviewed it. Scoped to the
    /// session's own company. Already reviewed sessions are returned as-is (no silent
    /// timestamp added).
    /// </summary>
    public async Task<FlightSession> ClearFlagAsync(FlightSession found, string reviewer, string? note = null, CancellationToken ct = default)
    {
        // Opened before the context is created, so the context is built while the session's
        // company is in scope.
        using var scope = CompanyScope.For(found.CompanyId);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // Re-reads by Id instead of trusting the passed object; FirstAsync throws if no row
        // matches.
        var session = await db.FlightSessions.FirstAsync(s => s.Id == found.Id, ct);
        if (session.ReviewedUtc is null)
        {
            session.ReviewedUtc = Now;
            session.ReviewedBy  = reviewer;
            // A note of "  ok " is stored as "ok"; a blank note becomes null.
            session.ReviewNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Flight session {Id}'s flag cleared by {Reviewer}", session.Id, reviewer);
        }
        // An already reviewed session comes back unchanged, keeping its first reviewer and time.
        return session;
    }
}
