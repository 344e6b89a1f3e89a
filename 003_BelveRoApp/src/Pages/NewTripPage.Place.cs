/*
 * Immutable records describe places claimed or suggested on a trip side and the filters in force,
 * while TypeChoice is the one mutable piece, raising change notices so bound toggles and counts
 * refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

// A place claimed on one side of the trip: a single airport, or a whole
// region, country, city or nearby area.
public sealed record PlaceChip(string Side, string Kind, string Token, string Label, bool Accepted, BoardRegionChoice? Region = null)
{
    // Where a region chip leads; other kinds lead nowhere.
    public string? Goes =>
        Kind == "region" && Region?.Id is { Length: > 0 } id ? "region:" + id : null;
}

// A search result offered on a side, before it is claimed.
public sealed record PlaceSuggestion(string Side, string Kind, string Token, string Label, string? Detail, BoardRegionChoice? Region = null)
{
    /// <summary>
    /// Any kind not listed, airport included, reads as Airport; a nearby suggestion with Detail "x"
    /// reads "Nearby · x", and with empty or null Detail just "Nearby".
    /// </summary>
    public string KindWord => Kind switch
    {
        "region" => "Region",
        "city" => "City",
        "country" => "Country",
        "nearby" => Detail is { Length: > 0 } detail ? "Nearby · " + detail : "Nearby",
        _ => "Airport"
    };
}

// One trip type in the filter bar, with how many places carry it.
public sealed partial class TypeChoice : ObservableObject
{
    [ObservableProperty]
    private bool _isOn;

    [ObservableProperty]
    private int _count;

    public TypeChoice(TripType type)
    {
        Type = type;
    }

    public TripType Type { get; }

    public string Label => $"{Type} · {Count}";

    /// <summary>
    /// Label is computed from Count, so its change is raised here too; Count going to 4 makes the
    /// bound label end in "· 4".
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(Label));
}

// A filter currently narrowing the search.
public sealed record ActiveFilter(string Key, string Label);
