/*
 * Immutable view records for the seasonal chart and city sections, compared by value as records
 * are.
 */
using System.Collections.Generic;
namespace BelveRo.App.Pages;

/// <summary>One bar of the seasonal chart: its letter, its height, whether it is the
/// current season, and its tooltip.</summary>
public sealed record SeasonBar(string Letter, double Height, bool IsNow, string Tip);

/// <summary>One titled section of the city page with its chips and an optional
/// "more" line.</summary>
public sealed record CitySection(string Title, IReadOnlyList<DrawChipView> Chips, string More = "", bool Shown = false)
{
    /// <summary>
    /// False for the default More, so only sections given non-empty text report a "more" line.
    /// </summary>
    public bool HasMore => More.Length > 0;
}
