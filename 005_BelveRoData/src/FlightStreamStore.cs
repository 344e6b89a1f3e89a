/*
 * Keeps flight telemetry as numbered chunks keyed by session, and each method opens its own
 * short-lived context from the factory, so calls share no tracked state. Chunks are appended one
 * at a time, streamed back in Sequence order, summarised by MarkAsync, or fetched as the latest
 * chunk that has samples. ClosedWithSamplesAsync lists finished streamed sessions that still hold
 * chunks, oldest first, and DeleteAsync removes a session's chunks.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed class FlightStreamStore
{
    private IDbContextFactory<SaveDbContext> _saves;

    public FlightStreamStore(IDbContextFactory<SaveDbContext> saves)
    {
        _saves = saves;
    }

    public async Task<StreamMark> MarkAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Grouping on one session gives at most one group, holding the highest Sequence, the
        // latest sample time and the summed sample count. The size adds each chunk's Data length
        // and EventsJson length, with 0 for a null EventsJson, and uses long so large totals don't
        // overflow int.
        var mark = await db.FlightStreamChunks
            .AsNoTracking()
            .Where(c => c.SessionId == sessionId)
            .GroupBy(c => c.SessionId)
            .Select(g => new { Sequence = g.Max(c => c.Sequence), Last = g.Max(c => c.LastSampleUtc), Samples = g.Sum(c => c.SampleCount), Bytes = g.Sum(c => (long)c.Data.Length + (long)(c.EventsJson == null ? 0 : c.EventsJson.Length)) })
            .FirstOrDefaultAsync(ct);
        // A session with no chunks gives no group, so it returns StreamMark.Empty.
        return mark is null ? StreamMark.Empty : new StreamMark(mark.Sequence, mark.Last, mark.Samples, mark.Bytes);
    }

    public async IAsyncEnumerable<FlightStreamChunk> ReadAsync(Guid sessionId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The context stays open until the caller finishes or disposes the enumeration.
        await using var db = await _saves.CreateDbContextAsync(ct);
        await foreach (var c in db.FlightStreamChunks
                                  .AsNoTracking()
                                  .Where(c => c.SessionId == sessionId)
                                  .OrderBy(c => c.Sequence)
                                  .AsAsyncEnumerable()
                                  .WithCancellation(ct))
            yield return c;
    }

    public async Task AppendAsync(FlightStreamChunk chunk, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        db.FlightStreamChunks.Add(chunk);
        await db.SaveChangesAsync(ct);
    }

    public async Task<FlightStreamChunk?> LastWithSamplesAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await db.FlightStreamChunks
            .AsNoTracking()
            .Where(c => c.SessionId == sessionId && c.SampleCount > 0)
            .OrderByDescending(c => c.Sequence)
            .FirstOrDefaultAsync(ct);
    }

    // Drop all of a session's chunks.
    public async Task<int> DeleteAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Deletes in one database statement without loading or tracking rows, and returns the
        // number of rows removed.
        return await db.FlightStreamChunks.Where(c => c.SessionId == sessionId).ExecuteDeleteAsync(ct);
    }

    public async Task<IReadOnlyList<(Guid Id, Guid CompanyId)>> ClosedWithSamplesAsync(int max, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Takes sessions that were streamed, are no longer Active and still have chunks, oldest
        // FinishedUtc first, up to max.
        var ended = await db.FlightSessions.AsNoTracking()
            .Where(s => s.Streamed && s.Status != FlightSessionStatus.Open && db.FlightStreamChunks.Any(c => c.SessionId == s.Id))
            .OrderBy(s => s.FinishedUtc).Take(max).Select(s => new { s.Id, s.CompanyId }).ToListAsync(ct);
        // The tuples are built in memory after the anonymous projection has run in SQL.
        return ended.Select(s => (s.Id, s.CompanyId)).ToList();
    }
}
