using BelveRo.Core.Rankings;

namespace BelveRo.Data;

/// <summary>The public standings - the sim's competition surface. The server owns every measure (table size, eligibility,
/// "this year" by UTC year); the desktop downloads the window it pages by one id. Rankings is server-only, offline-first:
/// nothing here is decided without the host.</summary>
public interface IRankingService
{
    /// <summary>One measure over a period, narrowed to a region (a continent code - the one field only the server can answer,
    /// since it has the world) and optionally to simulated operators. One page of the ranking, your own company's place numbered.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<RankingTable> TableAsync(RankingMeasure measure, RankingPeriod period, string regionId,
        bool playersOnly, CancellationToken ct = default);

    /// <summary>The window of the same board around your own place - the "from all airlines" tab. A company off the board comes
    /// back with no place and the first page.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<RankingAround> AroundAsync(RankingMeasure measure, RankingPeriod period, string regionId,
        bool playersOnly, CancellationToken ct = default);

    /// <summary>The narrowing vocabulary: where the company is based, named - a region choice that always includes it has to
    /// produce something. Null only while there is no company on the host, which cannot ask anyway.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<RankingRegion?> HomeRegionAsync(CancellationToken ct = default);

    /// <summary>The Operator's own word on the listing. A fair battle asks for it on the host's own say-so - the server checks
    /// this too, so an offline preference of yours can never change its decision (ROADMAP VIII-c).</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<bool> IsPublicAsync(CancellationToken ct = default);

    /// <summary>Show or hide this company from everyone else's listings. The accounting still counts it; nobody sees it.</summary>
    [Online(OnlineRun.Server)]
    Task SetPublicAsync(bool shown, CancellationToken ct = default);
}
