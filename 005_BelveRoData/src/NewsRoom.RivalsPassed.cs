/*
 * Builds rivalry headlines for player companies. For each company and ranking measure, it compares
 * which computer-run operators the company leads in the all-time standings against a snapshot
 * stored earlier in the same month. It posts one item per operator that changed sides. The
 * snapshot in _ahead is overwritten on every run, so the first run of a month only records a
 * baseline. Static helpers format digest bullets, ordinals and country names.
 */
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class NewsRoom
{
    internal static string Bullets(List<ReportSection> sections)
    {
        // Each section gives one bullet, built from at most its first two lines joined by
        // semicolons.
        List<string> lines = sections.Select(s => $"• {s.Title}: {string.Join("; ", s.Lines.Take(2))}")
            .ToList();
        // Drops bullets from the end until the text fits in 400 characters, but always keeps the
        // first bullet even if it alone is longer; an empty section list gives an empty string.
        while (lines.Count > 1 && string.Join("\n", lines).Length > 400)
            lines.RemoveAt(lines.Count - 1);
        return string.Join("\n", lines);
    }

    private sealed record RivalCompany(Guid Id, string Name, string HomeBaseIcao);

    private async Task<int> PassedAsync(List<RivalCompany> companies, DateTime now, NewsRivalryOptions o, CancellationToken ct)
    {
        string month = now.ToString("yyyy-MM");
        int posted = 0;
        foreach (string m in o.Passed.Measures)
        {
            // Measure names from the options are parsed case-insensitively, and unknown names are
            // skipped without error.
            if (!Enum.TryParse(m, true, out BelveRo.Core.Rankings.RankingMeasure measure))
                continue;
            IReadOnlyList<(int Rank, BelveRo.Core.Rankings.RankingCandidate Row)> table =
                await rankings.StandingsAsync(measure, BelveRo.Core.Rankings.RankingPeriod.AllTime, ct);
            List<(int Rank, BelveRo.Core.Rankings.RankingCandidate Row)> operators = table.Where(r => r.Row.IsNpc)
                .ToList();
            foreach (RivalCompany company in companies)
            {
                (int Rank, BelveRo.Core.Rankings.RankingCandidate Row)? place = table.Where(r =>
                        r.Row.Id == company.Id && !r.Row.IsNpc)
                    .Select(r => ((int, BelveRo.Core.Rankings.RankingCandidate)?) r)
                    .FirstOrDefault();
                // The company counts as ahead of an operator only with a strictly higher value,
                // and only when its own value is positive; a missing company row yields an empty
                // set.
                var ahead = place.GetValueOrDefault().Row is { Value: > 0 } ? operators.Where(r => place.Value.Row.Value > r.Row.Value)
                    .Select(r => r.Row.Id).ToHashSet() : new HashSet<Guid>();
                (Guid, BelveRo.Core.Rankings.RankingMeasure) key = (company.Id, measure);
                // True only when a snapshot for this company and measure was stored earlier in the
                // same yyyy-MM month, so nothing is posted against a previous month's baseline.
                bool first = _ahead.TryGetValue(key, out (string Month, HashSet<Guid> Ahead) before) && before.Month == month;
                _ahead[key] = (month, ahead);
                if (first && place is { } me)
                {
                    string title = BelveRo.Core.Rankings.RankingRules.Title(measure).ToLowerInvariant();
                    foreach ((int Rank, BelveRo.Core.Rankings.RankingCandidate Row) r in operators.Where(r =>
                                 Math.Abs(r.Rank - me.Rank) <= Math.Max(0, o.Passed.WithinRanks)))
                    {
                        bool were = before.Ahead.Contains(r.Row.Id), now2 = ahead.Contains(r.Row.Id);
                        // Skips operators that stayed on the same side, and lost leads where the
                        // operator only ties, e.g. both at 500.
                        if (were == now2 || !now2 && r.Row.Value <= me.Row.Value)
                            continue;
                        string headline = now2
                            ? $"You passed {r.Row.Name} in this month's {title} table: you are {Ordinal(me.Rank)}"
                            : $"{r.Row.Name} passed you in this month's {title} table: it is {Ordinal(r.Rank)}, you are {Ordinal(me.Rank)}";
                        // The key carries measure, operator, direction and day, so the same change
                        // on another day gets a new key; only posts reported as accepted are
                        // counted.
                        if (await newswire.PostRivalryAsync(
                                NewsPost.Company(company.Id, "rival.passed", headline,
                                    $"rival.passed:{measure}:{r.Row.Id:N}:{(now2 ? "up" : "down")}:{now:yyyyMMdd}") with
                                {
                                    Tone = now2 ? "Good" : "Warn", Weight = o.Weight
                                }, ct))
                            posted++;
                    }
                }
            }
        }

        return posted;
    }

    internal static string Ordinal(int n)
    {
        // Remainders 11, 12 and 13 modulo 100 take "th", so 112 gives 112th while 22 gives 22nd.
        string suffix = n % 100 is 11 or 12 or 13 ? "th" : (n % 10) switch
        {
            1 => "st", 2 => "nd", 3 => "rd", _ => "th"
        };
        return n + suffix;
    }

    internal static string CountryName(string code)
    {
        try
        {
            return new System.Globalization.RegionInfo(code).EnglishName;
        }
        catch (ArgumentException)
        {
            // Codes that RegionInfo rejects come back unchanged as the display text.
            return code;
        }
    }
}
