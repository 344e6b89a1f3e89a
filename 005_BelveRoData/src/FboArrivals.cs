/*
 * Tallies daily arrivals per owned FBO into FboArrivalDay rows, one row per FBO and calendar day.
 * PlayerAsync and NpcAsync both find or create that row through DayAsync and raise a counter on
 * the caller's context without saving, so the caller must save afterwards. NpcAsync first loads
 * the unsold FBOs, then reads each airport's shares once per batch through SharesAsync. PruneAsync
 * works on its own context and deletes old rows directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

/// <summary>
/// Counting traffic against an owned FBO's arrivals -- the
/// reputation signal. Two sources, kept apart: the pilot's own landings
/// (`PlayerAsync`) are personal traffic; NPC landings
/// (`NpcAsync`) are the AIRPORT's other traffic, attributed to a named FBO by its
/// published market share (`FboArrivalRules.NpcFbo`).
/// </summary>
public sealed class FboArrivals(IDbContextFactory<SaveDbContext> saves, BelveRo.Core.Facilities.FacilityOptions options,
    TimeProvider time, ILogger<FboArrivals> logger, IServiceProvider? services = null)
{
    /// <summary>
    /// Read on every call, so no counting happens while arrivals are disabled in the options.
    /// </summary>
    private bool On => options.Arrivals.Enabled;

    /// <summary>One of the pilot's own landings at <paramref name="icao"/> -- counted only
    /// when the airport hosts an FBO they own. The CALLER saves.</summary>
    public async Task PlayerAsync(SaveDbContext save, string fboId, string icao, DateTime landedUtc, CancellationToken ct = default)
    {
        if (!On || string.IsNullOrWhiteSpace(fboId)) return;
        // Normalised so the ownership check and the stored AirportIcao use one form, e.g. " kbos"
        // becomes "KBOS".
        icao = icao.Trim().ToUpperInvariant();
        // The "Company" query filter is bypassed for this check, and only an unsold FBO at this
        // same airport qualifies.
        if (!await save.OwnedFbos.IgnoreQueryFilters(["Company"]).AnyAsync(o => o.FboId == fboId && o.AirportIcao == icao && o.SoldUtc == null, ct)) return;
        (await DayAsync(save, fboId, icao, DateOnly.FromDateTime(landedUtc), ct)).Players++;
    }

    /// <summary>A batch of NPC landings: each one whose airport hosts a company FBO is counted
    /// there in proportion to the airport's published shares. An airport without shares
    /// is skipped, same as an FBO-less airport.</summary>
    public async Task<int> NpcAsync(SaveDbContext save, IReadOnlyList<NpcLanding> landings, CancellationToken ct = default)
    {
        if (!On || landings.Count == 0) return 0;
        // Read without tracking, so these rows never take part in the caller's later save.
        var owned = await save.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(o => o.SoldUtc == null).Select(o => new { o.FboId, o.AirportIcao }).ToListAsync(ct);
        if (owned.Count == 0) return 0;
        // Case-insensitive, so a landing ICAO that has not been normalised still matches.
        HashSet<string> companyAirports = owned.Select(o => o.AirportIcao).ToHashSet(StringComparer.OrdinalIgnoreCase); // airport keys are case-insensitive by convention
        HashSet<string> byFbo = owned.Select(o => o.FboId).ToHashSet(StringComparer.Ordinal);
        // Lives for one call, so each airport's shares are fetched at most once per batch, and an
        // empty result from a failed read is reused too.
        Dictionary<string, IReadOnlyList<(string FboId, double Share)>> sharesCache = new(StringComparer.OrdinalIgnoreCase);
        int counted = 0;
        foreach (NpcLanding l in landings)
        {
            if (!companyAirports.Contains(l.Icao)) continue;  // the common case: no company presence there
            if (!sharesCache.TryGetValue(l.Icao, out IReadOnlyList<(string FboId, double Share)>? shares))
                sharesCache[l.Icao] = shares = await SharesAsync(l.Icao, ct);
            string? fbo = FboArrivalRules.NpcFbo(shares, l.TripId, l.Leg, l.BaseFboId);
            // A null result, or an FBO missing from the unsold set, adds nothing.
            if (fbo is null || !byFbo.Contains(fbo)) continue;     // a named non-company FBO -- traffic, but not this player's
            (await DayAsync(save, fbo, l.Icao.Trim().ToUpperInvariant(), DateOnly.FromDateTime(l.LandedUtc), ct)).Npc++;
            counted++;
        }
        // Nothing is logged when no landing was counted.
        if (counted > 0) logger.LogInformation("FBO arrivals: {Count} NPC landings counted at company FBOs", counted);
        return counted;
    }

    /// <summary>The airport's published FBO shares (`FacilityService.AirportAsync`).
    /// Best-effort: a read failure counts NO NPC traffic
    /// for that airport this run and is logged -- never blocks the arrival counting.</summary>
    private async Task<IReadOnlyList<(string FboId, double Share)>> SharesAsync(string icao, CancellationToken ct)
    {
        // With no provider, or no registered FacilityService, the result is empty and that
        // airport's NPC landings are skipped.
        if (services?.GetService(typeof(FacilityService)) is not FacilityService facilityService) return [];
        // Cancellation is rethrown; any other failure leaves only that airport uncounted.
        try { return (await facilityService.AirportAsync(icao, ct)).Fbos.Select(f => (f.FboId, f.Share)).ToList(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "FBO arrivals: the FBOs at {Icao} couldn't be read; its NPC landings aren't counted this run", icao);
            return [];
        }
    }

    /// <summary>The (fbo, calendar day) row -- looked up in the tracked rows first, then in
    /// the database, and created on first use.</summary>
    private static async Task<FboArrivalDay> DayAsync(SaveDbContext save, string fboId, string icao, DateOnly day, CancellationToken ct)
    {
        // Tracked rows are checked first because added rows are not in the database until the
        // caller saves. Without this, two landings in one batch would create duplicate rows. The
        // match uses FboId and Day only; icao is used only when a row is created.
        FboArrivalDay? row = save.FboArrivalDays.Local.FirstOrDefault(d => d.FboId == fboId && d.Day == day)
            ?? await save.FboArrivalDays.FirstOrDefaultAsync(d => d.FboId == fboId && d.Day == day, ct);
        return row ?? save.FboArrivalDays.Add(new FboArrivalDay { FboId = fboId, AirportIcao = icao, Day = day }).Entity;
    }

    /// <summary>The retention prune: rows whose day fell out of the kept window are deleted
    /// outright. A set-based delete, so it commits on its own rather than riding a caller's
    /// transaction. Returns the rows removed.</summary>
    public async Task<int> PruneAsync(CancellationToken ct = default)
    {
        // KeepDays below 1 counts as 1. With KeepDays 30, rows dated earlier than today minus 30
        // days are deleted.
        DateOnly before = DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime).AddDays(-Math.Max(1, options.Arrivals.KeepDays));
        await using SaveDbContext save = await saves.CreateDbContextAsync(ct);
        // One DELETE statement runs without loading rows, so rows already tracked on other
        // contexts are not updated.
        return await save.FboArrivalDays.Where(d => d.Day < before).ExecuteDeleteAsync(ct);
    }
}
