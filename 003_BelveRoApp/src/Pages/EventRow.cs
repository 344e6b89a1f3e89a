/*
 * Holds one event's display fields, fixed when the row is created, plus observable fields the list
 * updates later: distance in nautical miles, selection and the away text. FirstDay and LastDay
 * default to DateOnly's minimum when not set. Category and Icao default to empty strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One event in the events list.</summary>
public sealed partial class EventRow : ObservableObject
{
    [ObservableProperty]
    private double? _awayNm;

    [ObservableProperty]
    private bool _isSelected;

    public required string Id { get; init; }

    public required string Tier { get; init; }

    public required Chip TierChip { get; init; }

    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string Days { get; init; }

    public required string Where { get; init; }

    public required string Brings { get; init; }

    public required string SearchKey { get; init; }

    public DateOnly FirstDay { get; init; }

    public DateOnly LastDay { get; init; }

    public bool HasAway => Away.Length > 0;

    /// <summary>
    /// HasAway is computed rather than stored, so without this generated hook its bindings would
    /// keep showing the old value.
    /// </summary>
    partial void OnAwayChanged(string value) => OnPropertyChanged(nameof(HasAway));

    public string Category { get; init; } = "";

    public string Icao { get; init; } = "";

    [ObservableProperty]
    private string _away = "";
}
