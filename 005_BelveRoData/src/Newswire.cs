/*
 * Queues PRESS lines on a caller's context or on its own context, which is saved only when the
 * line was queued, and deletes old lines in bulk. Every post goes through the context-taking
 * PostAsync. That method checks for a duplicate key among queued and stored rows, fills a missing
 * region from the airfield when the board service is available, then trims and normalises each
 * field. Rivalry posts first count the company's rival lines for the current UTC day, including
 * unsaved ones, and refuse once the cap is reached. After that they take the same path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// Posts and prunes the AI-written PRESS lines (<see cref="NewsItem"/>).
///
/// * A post whose (<see cref="NewsItem.Key"/>) is already in the save is skipped, so two publishers can both
///   try to speak of the same fact without duplicating it.
///
/// Nothing here calls a model.
/// </summary>
public sealed class Newswire
{
    public const string RivalryKindPrefix = "rival.";

    private readonly IDbContextFactory<SaveDbContext> saves;
    private readonly NewsOptions options;
    private readonly TimeProvider time;
    private readonly ILogger<Newswire> logger;
    /// <summary>
    /// May be null. In that case, or when no board service is registered, the region lookup is
    /// skipped and the line keeps whatever region the post carried.
    /// </summary>
    private readonly IServiceProvider? services;

    public Newswire(IDbContextFactory<SaveDbContext> saves, NewsOptions options, TimeProvider time, ILogger<Newswire> logger,
        IServiceProvider? services = null)
    {
        this.saves = saves;
        this.options = options;
        this.time = time;
        this.logger = logger;
        this.services = services;
    }

    public NewsOptions Options => options;

    /// <summary>
    /// Queues one line on the supplied context (no save). <c>true</c> when it was queued, <c>false</c> when it was
    /// filtered, empty, or a duplicate key.
    /// </summary>
    public async Task<bool> PostAsync(SaveDbContext save, NewsPost post, CancellationToken ct = default)
    {
        if (!options.Enabled)
        {
            return false;
        }

        if (post.Problem is { } problem)
        {
            logger.LogWarning("A news line was dropped ({Kind}, {Key}): {Problem}", post.Kind, post.Key, problem);
            return false;
        }

        // The key is cut before the duplicate check so the comparison uses the same value that
        // gets stored; two long keys that differ only past 200 characters count as duplicates.
        var key = Cut(post.Key, 200);

        // May have been queued but not written yet — several publishers work inside one save transaction
        // (the publish job posts the tape and the jolt news inside the same tick).
        var dupe = save.NewsItems.Local.Any(n => n.Key == key)
            || await save.NewsItems.IgnoreQueryFilters(["Company"]).AnyAsync(n => n.Key == key, ct);
        if (dupe)
        {
            return false;
        }

        // When the caller knew only the field, look up its region so the line can still ride the regional
        // rails. Only touches the board service when it was actually registered.
        var regionId = post.RegionId;
        // Lookup runs only when the region is blank and an ICAO code is present. The code is
        // trimmed and upper-cased for the lookup, so " egll" is looked up as "EGLL".
        if (string.IsNullOrWhiteSpace(regionId) && post.Icao is { Length: > 0 } icaoRaw
            && services?.GetService(typeof(CharterBoardService)) is CharterBoardService board)
        {
            regionId = await board.RegionIdAsync(icaoRaw.Trim().ToUpperInvariant(), ct);
        }

        // Only added to the change tracker here. Nothing reaches the database until the caller
        // saves, and the Local check above is what stops a second post with the same key in the
        // meantime.
        save.NewsItems.Add(new NewsItem
        {
            AtUtc = Utc(post.AtUtc ?? time.GetUtcNow().UtcDateTime),
            Kind = Cut(post.Kind, 64),
            Scope = post.Scope,
            RegionId = CutOrNull(regionId, 64),
            Icao = CutOrNull(post.Icao?.ToUpperInvariant(), 8),
            CompanyId = post.CompanyId,
            Headline = Cut(post.Headline, 200),
            Detail = CutOrNull(post.Detail, 400),
            Tone = string.IsNullOrWhiteSpace(post.Tone) ? "Info" : Cut(post.Tone, 16),
            UntilUtc = post.UntilUtc is { } t ? Utc(t) : null,
            Key = key,
            Weight = Math.Clamp(post.Weight, 0, 100),
            OperatorId = post.OperatorId
        });
        return true;
    }

    /// <summary>
    /// Queues a line that answers a rival's move: held under the cap of lines a rival may place in a day, so a
    /// swarm of AI-chairman rivals cannot crowd out the honest officer's desk traffic. Returns <c>false</c> when
    /// rivalry news is off, the post names no co, or the cap is spent; otherwise the same contract as
    /// <see cref="PostAsync(SaveDbContext, NewsPost, CancellationToken)"/>.
    /// </summary>
    public async Task<bool> PostRivalryAsync(SaveDbContext save, NewsPost post, CancellationToken ct = default)
    {
        var rival = options.Rivalry;
        if (!rival.Enabled || post.CompanyId is not { } companyId)
        {
            return false;
        }

        var today = await RivalryLinesTodayAsync(save, companyId, ct);
        // A negative cap is treated as zero, which refuses every rival line. With a cap of 3 and
        // three lines already today, today is 3 and the fourth post is refused.
        if (today >= Math.Max(0, rival.MaxPerCompanyPerDay))
        {
            return false;
        }

        // A post refused here for a duplicate key or a problem is not queued, so it uses none of
        // the daily cap.
        return await PostAsync(save, post, ct);
    }

    /// <summary>
    /// Like <see cref="PostRivalryAsync(SaveDbContext, NewsPost, CancellationToken)"/>, but opens its own
    /// context and saves at once, for the rivals' turn and command crons.
    /// </summary>
    public async Task<bool> PostRivalryAsync(NewsPost post, CancellationToken ct = default)
    {
        await using var save = await saves.CreateDbContextAsync(ct);
        if (!await PostRivalryAsync(save, post, ct))
        {
            return false;
        }

        // Saves only when the line was actually queued, so a refused post writes nothing.
        await save.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// How many <see cref="RivalryKindPrefix"/> lines this co has placed since today began
    /// (UTC day), counting any already queued on <paramref name="save"/> but not yet written.
    /// </summary>
    public async Task<int> RivalryLinesTodayAsync(SaveDbContext save, Guid companyId, CancellationToken ct = default)
    {
        // Midnight UTC of the provider's current date, so the count resets at the UTC day boundary
        // rather than 24 hours after the first line.
        var day = time.GetUtcNow().UtcDateTime.Date;
        // Counts rows in the Added state, so several rival posts on one unsaved context still add
        // up against the cap. Without this they would each see only the stored count.
        var added = save.ChangeTracker.Entries<NewsItem>()
            .Count(e => e.State == EntityState.Added
                && e.Entity.CompanyId == companyId
                && e.Entity.Kind.StartsWith(RivalryKindPrefix, StringComparison.Ordinal)
                && e.Entity.AtUtc >= day);
        var saved = await save.NewsItems.IgnoreQueryFilters(["Company"]).CountAsync(n =>
            n.CompanyId == companyId
            && n.Kind.StartsWith(RivalryKindPrefix)
            && n.AtUtc >= day, ct);
        return added + saved;
    }

    public async Task<bool> PostAsync(NewsPost post, CancellationToken ct = default)
    {
        await using var save = await saves.CreateDbContextAsync(ct);
        if (await PostAsync(save, post, ct))
        {
            await save.SaveChangesAsync(ct);
            return true;
        }

        return false;
    }

    /// <summary>Drops press beyond the retention window, across every tenant.</summary>
    public async Task<int> PruneAsync(CancellationToken ct = default)
    {
        // A KeepDays below 1 is treated as 1, so today's lines are never pruned. With KeepDays 30,
        // rows stamped more than 30 days before now are deleted. The delete runs straight against
        // the database without loading rows and returns the number removed.
        var before = time.GetUtcNow().UtcDateTime.AddDays(-Math.Max(1, options.KeepDays));
        await using var save = await saves.CreateDbContextAsync(ct);
        return await save.NewsItems.IgnoreQueryFilters(["Company"]).Where(n => n.AtUtc < before).ExecuteDeleteAsync(ct);
    }

    private static string Cut(string text, int max)
    {
        text = text.Trim();
        // Keeps the result within max: with max 5, "abcdefg" becomes "abcd…". The end is trimmed
        // before the ellipsis, so "abc efg" with max 5 gives "abc…".
        return text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null instead of an empty string.
    /// </summary>
    private static string? CutOrNull(string? text, int max)
        => string.IsNullOrWhiteSpace(text) ? null : Cut(text, max);

    /// <summary>
    /// Unspecified times are stamped as UTC without any shift; only Local times are converted.
    /// </summary>
    private static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc)
    };
}
