/*
 * Holds one news line the world or a company posts, with its kind, scope, tone and weight.
 */
namespace BelveRo.Core.Domain;

/// <summary>One news line.</summary>
public sealed class NewsItem
{
    public long Id { get; set; }
    public DateTime AtUtc { get; set; }
    public Guid? CompanyId { get; set; }
    public Guid? OperatorId { get; set; }
    public string? Detail { get; set; }
    public string Headline { get; set; } = "";
    public string? Icao { get; set; }
    public string Key { get; set; } = "";
    public string Kind { get; set; } = "";
    public string? RegionId { get; set; }
    public BelveRo.Core.News.NewsScope Scope { get; set; }
    public string Tone { get; set; } = "";
    public DateTime? UntilUtc { get; set; }
    public int Weight { get; set; }
}
