/*
 * Keeps the world's secret: one random 64-bit number, drawn the first time it is asked for and
 * stored in the save's single WorldSecrets row. Every later read gives the same number; it is
 * cached after the first read, so the row is read once per process.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>The world's secret over the save's one WorldSecrets row.</summary>
public sealed class WorldSecretStore(IDbContextFactory<SaveDbContext> saves) : IWorldSecret
{
    /// <summary>The single row's key; the table never holds another.</summary>
    private const int RowId = 1;

    /// <summary>One permit, so two first reads don't both draw and insert.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private long? _seed;

    public async ValueTask<long> SeedAsync(CancellationToken ct = default)
    {
        if (_seed is { } known) return known;
        await _gate.WaitAsync(ct);
        try
        {
            if (_seed is { } read) return read;
            await using var db = await saves.CreateDbContextAsync(ct);
            var row = await db.WorldSecrets.FirstOrDefaultAsync(r => r.Id == RowId, ct);
            if (row is null)
            {
                row = new WorldSecretRow { Id = RowId, Seed = BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8)) };
                db.WorldSecrets.Add(row);
                await db.SaveChangesAsync(ct);
            }
            _seed = row.Seed;
            return row.Seed;
        }
        finally
        {
            _gate.Release();
        }
    }
}
