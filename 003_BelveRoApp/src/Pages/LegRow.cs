using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One leg of the trip, as a row of the record.
/// </summary>
public sealed record LegRow(
    string Sequence,
    string Route,
    string Kind,
    string Status,
    string Detail,
    string From = "",
    string To = "",
    string Figures = "",
    string Value = "",
    string Tone = "Muted",
    bool IsNext = false,
    string Flight = "")
{
    /// <summary>
    /// Where the leg is, as the coloured tag next to its name: what is flying
    /// it, and whether it is done.
    /// </summary>
    public Chip StatusChip => new(
        Status,
        Tone,
        Status switch
        {
            "Flown" => "IconCheck",
            "Dispatched" or "Taxiing out" => "IconAirplaneTakeoff",
            "Airborne" or "Landed" => "IconAirplane",
            _ => "",
        });
}
