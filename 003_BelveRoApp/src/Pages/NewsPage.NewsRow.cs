/*
 * Defines the display row for one news line and builds it from a core NewsLine, working out its
 * time text, place label, navigation target and reason chip. Grouped later replaces When and
 * DayHeader on these rows.
 */
using System.Globalization;
using BelveRo.Core.News;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

// NewsPage.NewsRow.cs — one rendered line of the newsroom page.
public sealed record NewsRow(long Id, string When, string Tone, string Headline,
    string Detail, string Where, string? RegionId, bool WhereIsRegion,
    Chip? WhyChip,
    string Kind = "", DateTime AtUtc = default, string DayHeader = "")
{
    public bool HasDayHeader => DayHeader.Length > 0;

    public bool HasDetail => Detail.Length > 0;

    // Navigation target — only rows placed in a region are navigable.
    public string? RegionGoes => WhereIsRegion && RegionId is { Length: > 0 } r ? "region:" + r : null;

    public static NewsRow Of(NewsLine line, IReadOnlyDictionary<string, string> regionNames, DateTime nowUtc)
    {
        // SpecifyKind only labels the stored time as UTC; it does not shift it.
        var utc = DateTime.SpecifyKind(line.AtUtc, DateTimeKind.Utc);
        var when = utc.ToString(utc.Date == nowUtc.Date ? "HH:mm" : "ddd d MMM HH:mm", CultureInfo.InvariantCulture) + "Z";
        // Aerodrome rows show the ICAO code but cannot be navigated. A region id missing from
        // regionNames is shown as the raw id.
        var (where, whereIsRegion) = line.Scope switch {
            BelveRo.Core.News.NewsScope.Airport => (line.Icao ?? "", false),
            BelveRo.Core.News.NewsScope.Region => line.RegionId is { } r ? (regionNames.GetValueOrDefault(r, r), true) : ("World", false),
            BelveRo.Core.News.NewsScope.Company => ("Yours", false),
            _ => ("World", false),
        };
        // An explicit Why reason takes precedence over the company flag.
        var why = line.Why is { Length: > 0 } w ? new Chip(w, "Accent") : line.IsCompanys ? new Chip("Yours", "Accent") : null;
        return new NewsRow(line.Id, when, string.IsNullOrWhiteSpace(line.Tone) ? "Info" : line.Tone, line.Headline, line.Detail ?? "", where, line.RegionId, whereIsRegion, why, line.Kind ?? "", utc);
    }
}
