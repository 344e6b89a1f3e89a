/*
 * Builds two news-desk outputs from game data: event-week notices and a busiest-regions report.
 * PostEventWeekAsync picks calendar listings whose tier and first day qualify, skips keys already
 * recorded as said, and posts each notice either worldwide or at the event's airport, counting
 * only posts the wire accepts. TopRegionsAsync starts from each region's stored served jobs, adds
 * the faded window jobs of unfolded operators, and ranks the totals.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class NewsRoom {
    /// <summary>Posts the events starting within the configured days ahead; returns how many were posted.</summary>
    public async Task<int> PostEventWeekAsync(DateTime now, CancellationToken ct) {
        var options = newswire.Options.EventWeek;
        // Rank returns null for an unknown tier, which disables the feature or skips the listing.
        if (!newswire.Options.Enabled || !options.Enabled || Rank(options.FromTier) is not int fromRank) return 0;
        // An unknown world tier becomes 0, so then only ranks of 0 or lower go worldwide.
        int worldRank = Rank(options.WorldFromTier).GetValueOrDefault();
        var today = DateOnly.FromDateTime(now);
        var due = new List<(EventListing Listing, int Rank, string Key)>();
        foreach (var listing in await events.UpcomingAsync(ct)) {
            if (Rank(listing.Tier) is not int rank) continue;
            // The window is inclusive at both ends: with DaysAhead 7, events starting today
            // through seven days from now qualify.
            if (rank <= fromRank && listing.FirstDay >= today && listing.FirstDay <= today.AddDays(options.DaysAhead))
                due.Add((listing, rank, "event.week:" + listing.Id));
        }
        if (due.Count == 0) return 0;
        // Looks up all candidate keys in one batch so that repeat runs do not post the same event
        // twice.
        var said = await SaidAsync(due.Select(d => d.Key).ToList(), ct);
        int posted = 0;
        foreach (var (listing, rank, key) in due) {
            if (said.Contains(key)) continue;
            int jobs = await board.EventJobCountAsync(listing.Id, ct);
            // Falls back to the ICAO code when the city is empty; if both are empty, the " in "
            // phrase is dropped.
            var place = listing.City is { Length: > 0 } city ? city : listing.AirportIcao;
            var when = listing.FirstDay.ToString("ddd d MMM", CultureInfo.InvariantCulture);
            var text = $"{listing.Name}{(place.Length > 0 ? " in " + place : "")} {(listing.FirstDay == listing.LastDay ? "on" : "from")} {when}"
                     + (jobs > 0 ? ": " + NewsText.Count(jobs, "charter", null) + " on the boards" : "");
            var post = rank <= worldRank || listing.AirportIcao.Length == 0
                ? NewsPost.World("event.week", text, key)
                : NewsPost.Airport(listing.AirportIcao, null, "event.week", text, key);
            // The notice expires at UTC midnight after the last day.
            if (await newswire.PostAsync(post with {
                    UntilUtc = listing.LastDay.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
                    Weight = options.Weight,
                }, ct))
                posted++;
        }
        return posted;
    }

    /// <summary>The busiest regions, by served volume.</summary>
    public async Task<ReportSection> TopRegionsAsync(SaveDbContext db, int top, CancellationToken ct) {
        var servedRows = await db.MarketRegions.AsNoTracking()
                               .Select(r => new { r.RegionId, r.ServedJobs })
                               .ToListAsync(ct);
        // ToDictionary throws if two rows share a RegionId.
        var served = servedRows.ToDictionary(r => r.RegionId, r => r.ServedJobs, StringComparer.Ordinal);
        // A single clock read ensures every window is aged against the same instant.
        var openedUtc = time.GetUtcNow().UtcDateTime;
        var fade = operatorBooks;
        // Unfolded operators add their window's jobs, faded by the window's own age.
        var windows = await db.Operators.AsNoTracking().Where(op => op.FoldedUtc == null)
                          .Select(op => new { op.RegionId, op.WindowJobs, op.WindowUtc })
                          .ToListAsync(ct);
        foreach (var w in windows) {
            // A missing window time counts as age 0, and future times are clamped to 0.
            double age = w.WindowUtc == null ? 0 : Math.Max(0, (openedUtc - w.WindowUtc.Value).TotalDays);
            double jobs = fade is null ? w.WindowJobs : OperatorBooks.Fade(w.WindowJobs, age, fade);
            served[w.RegionId] = served.GetValueOrDefault(w.RegionId) + jobs;
        }
        // Totals below 1 are dropped, and ties are ordered by region id.
        var busiest = served.Where(r => r.Value >= 1)
                            .OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal)
                            .Take(top).ToList();
        var names = (await board.RegionsAsync(ct)).ToDictionary(r => r.Id, r => r.Name, StringComparer.Ordinal);
        return new ReportSection("Busiest board", busiest.Select(r => $"{names.GetValueOrDefault(r.Key, r.Key)}: {NewsText.Count((int)Math.Round(r.Value), "job", null)}").ToList());
    }
}
