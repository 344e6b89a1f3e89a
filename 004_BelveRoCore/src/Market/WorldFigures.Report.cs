/*
 * Turns stored daily job totals and take-up totals into a WorldFiguresReport, then into text
 * lines. Of adds up counts by exact outcome strings, splits the revenue of flown and NPC-booked
 * rows into repeat shares, and groups those ended rows by source. It groups take-up rows into
 * price bands named through Edges and PriceBandName, groups them into money bands, and ranks
 * regions by jobs posted. Lines reads only the finished report, so Of must run first. Neither
 * method keeps any state, and days move between them as yyyyMMdd ints converted by Day and Start.
 */
using System.Globalization;
using BelveRo.Core.Domain;

using BelveRo.Core.Market;

namespace BelveRo.Core.Market;

/// <summary>
/// The world's figures page. Day numbers are kept as yyyyMMdd ints.
/// </summary>
public static class WorldFigures
{
    /// <summary>
    /// Both region lists come from one ranking, so when fewer than twenty regions have posts, the
    /// busiest and quietest lists share regions.
    /// </summary>
    public const int RegionsShown = 10; // the busiest ten and the quietest ten

    /// <summary>
    /// All number formatting goes through this fixed culture, so separators and decimal points
    /// don't change with the machine's locale.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");

    /// <summary>The shipped price-band edges, in payout percent.</summary>
    public static readonly double[] DefaultPriceEdges = [90, 100, 110, 125];

    /// <summary>
    /// Falls back to the shipped edges when the options, or their array, are null or empty, so
    /// PriceBandName can always read edges[0]. Edges must be ascending: PriceBand counts the edges
    /// at or below a value, and that gives contiguous bands only when they are sorted.
    /// </summary>
    public static double[] Edges(WorldFiguresOptions? o)
    {
        var edges = o?.PriceBandEdges;
        return edges is { Length: > 0 } ? edges : DefaultPriceEdges;
    }

    /// <summary>The UTC day a moment falls in, as yyyyMMdd.</summary>
    public static int Day(DateTime utc)
        => utc.Year * 10000 + utc.Month * 100 + utc.Day;

    /// <summary>The first moment of a yyyyMMdd day.</summary>
    public static DateTime Start(int day)
        => new(day / 10000, day / 100 % 100, day % 100, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>A cut's band: the count of edges at or below the payout percent.</summary>
    public static int PriceBand(decimal payoutPercent, double[] edges)
        => edges.Count(e => (double)payoutPercent >= e);

    /// <summary>A band's name from the edges: "Under 90%", "90 to 100%", …, "125% and over".</summary>
    public static string PriceBandName(int band, double[] edges)
    {
        // Band numbers match PriceBand's counts. With the default edges, a payout of 105% passes
        // 90 and 100 and lands in band 2, "100 to 110%". Band 0 is "Under 90%", and band 4, equal
        // to the edge count, is "125% and over".
        if (band <= 0) return "Under " + edges[0].ToString("0.#", Us) + "%";
        if (band < edges.Length) return edges[band - 1].ToString("0.#", Us) + " to " + edges[band].ToString("0.#", Us) + "%";
        return edges[^1].ToString("0.#", Us) + "% and over";
    }

    internal static string Money(long n) => n.ToString("N0", Us);
    internal static string Pct(double p) => p.ToString("0.0", Us) + "%";

    /// <summary>
    /// Rounds to one decimal and returns 0 instead of dividing when the whole is zero or negative,
    /// so empty periods show 0.0%.
    /// </summary>
    private static double Percent(double part, double whole)
        => whole > 0 ? Math.Round(100.0 * part / whole, 1) : 0;

    /// <summary>
    /// Outcome matching is exact and case-sensitive; rows with any other outcome string add
    /// nothing.
    /// </summary>
    private static int Sum(IEnumerable<MarketDayTotal> days, string outcome)
        => days.Where(d => d.Outcome == outcome).Sum(d => d.Jobs);

    private static int Sum(IEnumerable<MarketTakeUpTotal> rows, string outcome)
        => rows.Where(r => r.Outcome == outcome).Sum(r => r.Jobs);

    internal static TakeUpRow TakeUpOf(string band, IEnumerable<MarketTakeUpTotal> rows)
    {
        // Copies the group once because the three Sum calls each enumerate it.
        var list = rows.ToList();
        int taken = Sum(list, "taken"), lapsed = Sum(list, "lapsed");
        // Take-up is measured over taken plus lapsed, so posted jobs that are still open don't
        // lower it; 30 taken and 10 lapsed gives 75.0.
        return new TakeUpRow(band, Sum(list, "posted"), taken, lapsed, Percent(taken, taken + lapsed));
    }

    /// <summary>Builds the whole report from the store's totals. Pure: nothing here opens the world.</summary>
    public static WorldFiguresReport Of(
        IReadOnlyCollection<MarketDayTotal> days,
        IReadOnlyCollection<MarketTakeUpTotal> takeUp,
        int fromDay,
        int toDay,
        WorldFiguresOptions? o,
        IReadOnlyList<string> moneyBandWords,
        IReadOnlyDictionary<string, string> regionNames,
        IReadOnlyDictionary<string, double> demandPercent,
        IReadOnlyCollection<string>? asked = null)
    {
        // Who flew the work.
        int posted = Sum(days, "posted"), claimed = Sum(days, "claimed"), flown = Sum(days, "flown"),
            npc = Sum(days, "npc"), lapsed = Sum(days, "lapsed"), cancelled = Sum(days, "cancelled");
        // Only jobs that ended (claimed, NPC-booked or lapsed) form the denominator, so the three
        // shares add up to about 100. For example, 60, 30 and 10 give 60.0, 30.0 and 10.0.
        int done = claimed + npc + lapsed;
        var work = new WorkShares(posted, claimed, flown, npc, lapsed, cancelled,
            Percent(claimed, done), Percent(npc, done), Percent(lapsed, done));

        // Who pays for it: the revenue of the jobs that flew or were booked by an NPC.
        var flights = days.Where(d => d.Outcome == "flown").ToList();
        var npcs = days.Where(d => d.Outcome == "npc").ToList();
        long flownRevenue = flights.Sum(d => d.RevenueUsd), flownRepeat = flights.Sum(d => d.RepeatRevenueUsd),
            npcRevenue = npcs.Sum(d => d.RevenueUsd), npcRepeat = npcs.Sum(d => d.RepeatRevenueUsd);
        // The overall share pools both revenues rather than averaging the two percents. Flown
        // revenue of 1,000 with 200 repeat, plus NPC revenue of 100 with 50 repeat, gives 250 of
        // 1,100, which is 22.7.
        var repeat = new RepeatShares(flownRevenue, flownRepeat, Percent(flownRepeat, flownRevenue),
            npcRevenue, npcRepeat, Percent(npcRepeat, npcRevenue),
            Percent(flownRepeat + npcRepeat, flownRevenue + npcRevenue));

        // Where the work got done, by source, over the jobs that ended.
        var done2 = flights.Concat(npcs).ToList();
        int doneJobs = done2.Sum(d => d.Jobs);
        long doneUsd = done2.Sum(d => d.RevenueUsd);
        // Ties in job count are broken by ordinal source key, so the order is the same on every
        // run.
        var sources = done2.GroupBy(d => d.Source)
            .Select(g => new SourceRow(g.Key, JobSources.Label(g.Key), g.Sum(d => d.Jobs), g.Sum(d => d.RevenueUsd),
                Percent(g.Sum(d => d.Jobs), doneJobs), Percent(g.Sum(d => d.RevenueUsd), doneUsd)))
            .OrderByDescending(r => r.Jobs).ThenBy(r => r.Source, StringComparer.Ordinal)
            .ToList();

        var edges = Edges(o);
        // Only bands that have take-up rows appear, ordered by band number; an empty band is left
        // out rather than shown at zero.
        var priceBands = takeUp.GroupBy(t => t.PriceBand).OrderBy(g => g.Key)
            .Select(g => TakeUpOf(PriceBandName(g.Key, edges), g)).ToList();
        // Keys are 1-based positions in moneyBandWords. With three words, key 4 becomes "Band 4",
        // and key 0 or below becomes "No band".
        var moneyBands = takeUp.GroupBy(t => t.MoneyBand).OrderBy(g => g.Key)
            .Select(g => TakeUpOf(g.Key >= 1 && g.Key <= moneyBandWords.Count ? moneyBandWords[g.Key - 1]
                : g.Key >= 1 ? $"Band {g.Key}" : "No band", g)).ToList();

        // The busiest and quietest regions, by jobs posted.
        var regions = days.Where(d => d.RegionId.Length > 0).GroupBy(d => d.RegionId).Select(g =>
        {
            // Rows with an empty region id were dropped above. A region's taken count is claimed
            // plus NPC-booked, the same jobs the work shares count as taken.
            int taken = Sum(g, "claimed") + Sum(g, "npc");
            int lapsedR = Sum(g, "lapsed");
            int postedR = Sum(g, "posted");
            // The name falls back to the id. Demand stays null when the region has no entry, and
            // the text line then leaves out the scale.
            return new RegionFigureRow(g.Key,
                regionNames.GetValueOrDefault(g.Key, g.Key), postedR, taken, lapsedR,
                Percent(taken, taken + lapsedR),
                demandPercent.TryGetValue(g.Key, out var demand) ? demand : null);
        }).ToList();

        // Regions with no posts are left out of both rankings but stay in the regions list, so
        // asked lookups still find them.
        var busiest = regions.Where(r => r.Posted > 0)
            .OrderByDescending(r => r.Posted).ThenBy(r => r.RegionId, StringComparer.Ordinal)
            .ToList();
        // Reversing the busiest ranking means regions with equal posts appear in descending id
        // order here.
        var quietest = busiest.AsEnumerable().Reverse().ToList();
        // Asked ids keep their given order and any repeats. An id with no totals gets a zero row,
        // still named and given its demand.
        var asks = asked is null ? [] : asked.Select(id => regions.FirstOrDefault(r => r.RegionId == id)
            ?? new RegionFigureRow(id, regionNames.GetValueOrDefault(id, id), 0, 0, 0, 0,
                demandPercent.TryGetValue(id, out var demand) ? demand : null)).ToList();

        // The day count is inclusive and at least 1: one day apart gives 2, and a reversed range
        // gives 1. Counting is false when no options are given.
        return new WorldFiguresReport(Math.Max(1, (int)(Start(toDay) - Start(fromDay)).TotalDays + 1),
            fromDay, toDay, work, repeat, sources, priceBands, moneyBands,
            busiest.Take(RegionsShown).ToList(), quietest.Take(RegionsShown).ToList(), asks,
            o?.Enabled ?? false);
    }

    /// <summary>The plain-text version of the page.</summary>
    public static IReadOnlyList<string> Lines(WorldFiguresReport r)
    {
        // The heading shows the range as yyyy-MM-dd and adds a note when counting is off.
        var lines = new List<string>
        {
            "The world's figures, " + Start(r.FromDay).ToString("yyyy-MM-dd") + " to " + Start(r.ToDay).ToString("yyyy-MM-dd")
                + " (" + r.Days + " days)" + (r.Counting ? "" : "; counting is off"),
            "Who flew the work (of the jobs that ended):",
            $"  companies {Pct(r.Work.CompaniesPercent)} ({Money(r.Work.Claimed)}), NPC operators {Pct(r.Work.NpcsPercent)} ({Money(r.Work.BookedByNpcs)}), lapsed {Pct(r.Work.LapsedPercent)} ({Money(r.Work.Lapsed)})",
            $"  posted {Money(r.Work.Posted)}; flown by companies {Money(r.Work.FlownByCompanies)}; cancelled or no-shows {Money(r.Work.Cancelled)}",
            "Repeat clients' share of revenue:",
            $"  companies {Pct(r.Repeat.CompanyPercent)} of ${Money(r.Repeat.CompanyRevenueUsd)}, NPC operators {Pct(r.Repeat.NpcPercent)} of ${Money(r.Repeat.NpcRevenueUsd)}, all {Pct(r.Repeat.AllPercent)}",
            "Where work comes from (flown or booked):",
        };
        lines.AddRange(r.Sources.Select(s => $"  {s.Label}: {Money(s.Jobs)} jobs ({Pct(s.JobsPercent)}), ${Money(s.RevenueUsd)} ({Pct(s.RevenuePercent)})"));
        lines.Add("Take-up by price:");
        lines.AddRange(r.ByPrice.Select(t => $"  {t.Band}: {Pct(t.TakenPercent)} taken ({Money(t.Taken)} taken, {Money(t.Lapsed)} lapsed, {Money(t.Posted)} posted)"));
        lines.Add("Take-up by money band:");
        lines.AddRange(r.ByMoney.Select(t => $"  {t.Band}: {Pct(t.TakenPercent)} taken ({Money(t.Taken)} taken, {Money(t.Lapsed)} lapsed, {Money(t.Posted)} posted)"));
        // Shared by the three region lists; the scale is rounded to a whole percent and appears
        // only when a demand value exists.
        string Region(RegionFigureRow e)
            => $"  {e.Name}: {Money(e.Posted)} posted, {Pct(e.TakenPercent)} taken" +
            (e.DemandPercent is { } d ? ", scale " + d.ToString("0", Us) + "%" : "");
        lines.Add("Busiest regions:");
        lines.AddRange(r.Busiest.Select(Region));
        lines.Add("Quietest regions:");
        lines.AddRange(r.Quietest.Select(Region));
        // This section appears only when regions were asked for.
        if (r.Asked.Count > 0)
        {
            lines.Add("Regions asked for:");
            lines.AddRange(r.Asked.Select(Region));
        }
        return lines;
    }
}
