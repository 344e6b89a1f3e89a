/*
 * Holds integer limits for news entry fields, one constant per field, and the scopes a news item
 * can cover.
 */
namespace BelveRo.Core.News;

public static class NewsLimits
{
    public const int Kind = 64;
    public const int Key = 200;
    public const int Headline = 200;
    public const int Detail = 400;
    public const int RegionId = 64;
    public const int Icao = 8;
    public const int Tone = 16;
}

public enum NewsScope { World, Region, Airport, Company }
