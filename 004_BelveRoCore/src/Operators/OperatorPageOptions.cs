/*
 * Settings for an operator's page: cache time, and how much news it shows.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// The settings for an operator's page.
/// </summary>
public sealed class OperatorPageOptions
{
    public double CacheSeconds { get; set; } = 60;

    public int NewsDays { get; set; } = 30;

    public int NewsLines { get; set; } = 12;
}
