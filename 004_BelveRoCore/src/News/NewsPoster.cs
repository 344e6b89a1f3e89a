/*
 * Holds the news page settings and the shape of one post. NewsOptions gathers one options object
 * per kind of story, each built on NewsPosterOptions, which carries an on-off switch and a default
 * weight. Subclasses set their own weight in a constructor and add thresholds for their kind.
 * NewsPost is an immutable record whose factory methods fill the fields each scope needs. Its
 * Problem property reports the first missing or contradictory field, or null when the post is
 * usable.
 */

namespace BelveRo.Core.News;

/// <summary>
/// Every nested options property starts as a new instance, so none is null unless it is set to null
/// explicitly. Storms, Tenders and Fbos reuse the plain base type and take their weight from the
/// initializer instead of a constructor.
/// </summary>
public sealed class NewsOptions
{
    public const string SectionName = "News";
    public const int MaxFeedSize = 100;

    public bool Enabled { get; set; } = true;
    /// <summary>How long a day post stays on the page, in days.</summary>
    public int KeepDays { get; set; } = 30;
    /// <summary>The newest posts a read returns.</summary>
    public int PublicFeedSize { get; set; } = 50;
    /// <summary>How long the public blob is cached, in seconds.</summary>
    public int PublicCacheSeconds { get; set; } = 30;

    public NewsWeatherOptions WeatherHubs { get; set; } = new();
    public NewsPosterOptions Storms { get; set; } = new() { Weight = 80 };
    public NewsEventWeekOptions EventWeek { get; set; } = new();
    public NewsOperatorTakesOptions OperatorTakes { get; set; } = new();
    public NewsPosterOptions Tenders { get; set; } = new() { Weight = 40 };
    public NewsPosterOptions Fbos { get; set; } = new() { Weight = 50 };
    public NewsDeliveryOptions Deliveries { get; set; } = new();
    public NewsFuelOptions Fuel { get; set; } = new();
    public NewsPosterOptions CompanyLines { get; set; } = new();
    public NewsFboRecordOptions FboRecords { get; set; } = new();
    public NewsMixOptions Mix { get; set; } = new();
    public NewsRivalryOptions Rivalry { get; set; } = new();
    public NewsWeeklyReportOptions WeeklyReport { get; set; } = new();
    public BelveRo.Core.Clients.ClientStoriesOptions ClientStories { get; set; } = new();
}

public class NewsPosterOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>Default weight for this kind's posts. A storm outweighs a
    /// fuel tip.</summary>
    public int Weight { get; set; } = 50;
}

public sealed class NewsWeatherOptions : NewsPosterOptions
{
    /// <summary>
    /// The constructor runs before any object initializer or later assignment, so 60 is only a
    /// starting value that settings can replace.
    /// </summary>
    public NewsWeatherOptions() { Weight = 60; }
    public int MaxPerCheck { get; set; } = 5;
}

public sealed class NewsEventWeekOptions : NewsPosterOptions
{
    public NewsEventWeekOptions() { Weight = 70; }
    public string FromTier { get; set; } = "B";
    public string WorldFromTier { get; set; } = "S";
    /// <summary>How far ahead the page looks for a week's events.</summary>
    public int DaysAhead { get; set; } = 7;
}

public sealed class NewsOperatorTakesOptions : NewsPosterOptions
{
    public NewsOperatorTakesOptions() { Weight = 30; }
    public int MinJobs { get; set; } = 4;
}

public sealed class NewsDeliveryOptions : NewsPosterOptions
{
    public NewsDeliveryOptions() { Weight = 35; }
    public string FromClass { get; set; } = "VeryLightJet";
}

public sealed class NewsFuelOptions : NewsPosterOptions
{
    public NewsFuelOptions() { Weight = 45; }
    public double MinWeeklyChangePercent { get; set; } = 3;
}

public sealed class NewsFboRecordOptions : NewsPosterOptions
{
    public NewsFboRecordOptions() { Weight = 40; }
    public int MinArrivals { get; set; } = 5;
}

public sealed class NewsRivalryOptions : NewsPosterOptions
{
    public NewsRivalryOptions() { Weight = 50; }
    public NewsRivalryUndercutOptions Undercut { get; set; } = new();
    public NewsPosterOptions Based { get; set; } = new();
    public NewsRivalryPassedOptions Passed { get; set; } = new();
    public NewsRivalryTookOptions Took { get; set; } = new();
    public BelveRo.Core.Clients.CourtingOptions Courting { get; set; } = new();
    public int MaxPerCompanyPerDay { get; set; } = 3;
}

/// <summary>
/// This class has no constructor, so Undercut, like Passed and Took, keeps the base weight of 50.
/// </summary>
public sealed class NewsRivalryUndercutOptions : NewsPosterOptions
{
    /// <summary>The smallest undercut worth a line.</summary>
    public double MinPercentUnder { get; set; } = 1.0;
}

public sealed class NewsRivalryPassedOptions : NewsPosterOptions
{
    public List<string> Measures { get; set; } = [];
    public int WithinRanks { get; set; } = 5;
}

public sealed class NewsRivalryTookOptions : NewsPosterOptions
{
    public Dictionary<string, int> MinJobsBySize { get; set; } = [];
    public int MinJobs { get; set; } = 8;
    public int MinSharePercent { get; set; } = 40;
    public int MaxPerCompanyPerWeek { get; set; } = 1;
}

public sealed class NewsWeeklyReportOptions : NewsPosterOptions
{
    public NewsWeeklyReportOptions() { Weight = 75; }
    /// <summary>
    /// Kept as a day name string, "Monday" by default, rather than as the enum value.
    /// </summary>
    public string Weekday { get; set; } = nameof(DayOfWeek.Monday);
    /// <summary>The hour the report is assembled on.</summary>
    public int Hour { get; set; } = 6;
    public int Top { get; set; } = 3;
    public string MinEventTier { get; set; } = "B";
}

/// <summary>What a poster wants on the page.</summary>
public sealed record NewsPost(
    string Kind,
    NewsScope Scope,
    string Headline,
    string Key,
    string? RegionId = null,
    string? Icao = null,
    Guid? CompanyId = null,
    string? Detail = null,
    string Tone = "Info",
    DateTime? UntilUtc = null,
    int Weight = 50,
    DateTime? AtUtc = null,
    Guid? OperatorId = null)
{
    public static NewsPost World(string kind, string headline, string key) =>
        new(kind, NewsScope.World, headline, key);
    public static NewsPost Region(string regionId, string kind, string headline, string key) =>
        new(kind, NewsScope.Region, headline, key, RegionId: regionId);
    /// <summary>
    /// The ICAO code is upper-cased with the invariant culture, so "kjfk" is stored as "KJFK"
    /// whatever the current culture is. The region is set too, so an airport post also carries its
    /// region.
    /// </summary>
    public static NewsPost Airport(string icao, string regionId, string kind, string headline, string key) =>
        new(kind, NewsScope.Airport, headline, key, RegionId: regionId, Icao: icao.ToUpperInvariant());
    /// <summary>A company's own line, its key prefixed with the company.</summary>
    public static NewsPost Company(Guid companyId, string kind, string headline, string key) =>
        new(kind, NewsScope.Company, headline, $"company:{companyId:N}:{key}", CompanyId: companyId);

    /// <summary>
    /// Checks run from top to bottom and the first failure is returned, so their order decides the
    /// message. A Region post with a blank RegionId gives "a region line with no region". An
    /// undefined scope value that carries a CompanyId gets the public-line message before the scope
    /// check is reached. Company is the only scope that is allowed, and required, to carry a
    /// CompanyId.
    /// </summary>
    public string? Problem =>
        string.IsNullOrWhiteSpace(Kind) ? "no kind"
        : string.IsNullOrWhiteSpace(Headline) ? "no headline"
        : string.IsNullOrWhiteSpace(Key) ? "no key"
        : Scope == NewsScope.Region && string.IsNullOrWhiteSpace(RegionId) ? "a region line with no region"
        : Scope == NewsScope.Airport && string.IsNullOrWhiteSpace(Icao) ? "an airport line with no airport"
        : Scope == NewsScope.Company && CompanyId == null ? "a company line with no company"
        : Scope != NewsScope.Company && CompanyId != null ? "a public line naming a company to read it"
        : !Enum.IsDefined(Scope) ? "no such scope"
        : null;
}
