/*
 * Holds the row model behind the tender ledger and the aircraft choices its dropdown offers. Each
 * TenderRow carries display fields fixed at build time, plus three observable values the page
 * edits: the tick, the bid text and the chosen aircraft. After a row is built, MarkBuilt records
 * the bid and aircraft so that Edited can later report unsaved changes. A typed bid is reformatted
 * to a whole grouped amount, and picking an aircraft refreshes FitNote and CanBid.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.App;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// Immutable labelled value; every field but Label and Value is optional and defaults to blank,
/// false or null.
/// </summary>
public sealed record Stat(string Label, string Value, string Note = "", bool IsGood = false,
    bool IsBad = false, double? Percent = null, double? Tick = null, string TickLabel = "", string Of = "");

/// <summary>One aircraft offered in a tender row's dropdown. A blocker marks
/// an aircraft that can't fly the job: the choice stays, labelled so.</summary>
public sealed record TenderAircraftChoice(Guid Id, string Name, string? Blocker = null)
{
    /// <summary>
    /// A blocked aircraft keeps its name plus a suffix, so it still shows and stays selectable in
    /// the dropdown.
    /// </summary>
    public string Label => Blocker is null ? Name : $"{Name}  (can't fly it)";
}

/// <summary>One row of the tender ledger.</summary>
public sealed partial class TenderRow : ObservableObject
{
    public required Guid Id { get; init; }
    public required string Kind { get; init; }
    public Chip KindChip { get; init; }
    public Chip ClosesChip { get; init; }
    /// <summary>
    /// The grouped ledger view groups on Title, so rows with equal titles share one group header.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>The event's summary, shown under the title in its tooltip.</summary>
    public string Event { get; init; } = "";
    /// <summary>The title's tooltip: the title, plus the event summary when
    /// there is one.</summary>
    public string TitleTip => Event.Length > 0 ? Title + Environment.NewLine + Event : Title;
    /// <summary>The client named for the row, else blank.</summary>
    public string ClientName { get; init; } = "";
    public Guid? ClientId { get; init; }
    public required string Route { get; init; }
    public required string Dates { get; init; }
    public required string Wants { get; init; }
    public required string Market { get; init; }
    /// <summary>
    /// Shown as the Bid cell's tooltip in both grids.
    /// </summary>
    public required string Status { get; init; }
    public string RowStatus { get; init; } = "";
    public bool HasBid { get; init; }
    /// <summary>
    /// When true, the aircraft dropdown in the recent grid is hidden.
    /// </summary>
    public bool IsRecurring { get; init; }

    /// <summary>The short weekday pattern ("Mon + Fri", "Sat"): weekday names
    /// abbreviated, "and" shown as "+", list commas as dots.</summary>
    internal static string ShortPattern(string tag)
    {
        var s = tag;
        // Replacements are ordinal and case-sensitive, and only the plural weekday names match:
        // "Mondays, Wednesdays and Fridays" becomes "Mon  ·  Wed + Fri".
        foreach (var (full, abbr) in new[]
        {
            ("Mondays", "Mon"), ("Tuesdays", "Tue"), ("Wednesdays", "Wed"),
            ("Thursdays", "Thu"), ("Fridays", "Fri"), ("Saturdays", "Sat"),
            ("Sundays", "Sun"),
        })
            s = s.Replace(full, abbr, StringComparison.Ordinal);
        return s.Replace(" and ", " + ", StringComparison.Ordinal)
            .Replace(", ", "  ·  ", StringComparison.Ordinal);
    }

    public Chip PatternChip { get; init; }
    public bool IsAgreement { get; init; }
    /// <summary>The Bid cell's label: a percentage of the market on an
    /// agreement, a per-flight rate on a recurring charter, else a plain bid.
    /// </summary>
    public string BidLabel =>
        IsAgreement ? "Your bid, % of the market" :
        IsRecurring ? "Your bid a flight" : "Your bid";
    public bool IsOpen { get; init; }
    public bool IsBooked { get; init; }
    public required string RouteShort { get; init; }
    public required string Price { get; init; }

    /// <summary>
    /// Two-way bound to the row's checkbox.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>The bid as typed, rewritten as a grouped whole amount when it
    /// parses.</summary>
    [ObservableProperty]
    private string _bidPrice = "";

    /// <summary>The aircraft offered in the row's dropdown.</summary>
    public IReadOnlyList<TenderAircraftChoice> Choices { get; init; }
    = Array.Empty<TenderAircraftChoice>();

    [ObservableProperty]
    private TenderAircraftChoice? _aircraft;

    /// <summary>
    /// Holds (null, null) until MarkBuilt runs, so a row never marked counts as edited even with an
    /// empty bid.
    /// </summary>
    private (string Price, Guid? Aircraft) _built;

    /// <summary>Call right after building the row: later changes to the bid
    /// or the aircraft count as edits.</summary>
    public void MarkBuilt() => _built = (BidPrice, Aircraft?.Id);

    /// <summary>Whether the bid or the aircraft differs from what
    /// <see cref="MarkBuilt"/> recorded.</summary>
    public bool Edited => BidPrice != _built.Price || Aircraft?.Id != _built.Aircraft;

    /// <summary>A bid needs an aircraft that can fly the job.</summary>
    public bool CanBid => Aircraft is { Blocker: null };

    /// <summary>
    /// Text that does not parse, including empty text, is left exactly as typed.
    /// </summary>
    partial void OnBidPriceChanged(string value)
    {
        // Normalize on edit (comma-grouped) without looping: only write back
        // when the formatted value differs.
        if (decimal.TryParse(value.Replace("$", "").Replace(",", ""),
                System.Globalization.NumberStyles.Number, Formats.Usd, out var n))
        {
            // N0 rounds to whole units: "$1234.56" is stripped to "1234.56" and written back as
            // "1,235".
            var f = n.ToString("N0", Formats.Usd);
            // The write-back fires this handler again, but "1,235" formats to itself, so the
            // second pass stops.
            if (f != value) BidPrice = f;
        }
    }
    partial void OnAircraftChanged(TenderAircraftChoice? value)
    {
        // FitNote and CanBid are computed from Aircraft and raise no change of their own, so
        // bindings must be told here.
        OnPropertyChanged(nameof(FitNote));
        OnPropertyChanged(nameof(CanBid));
    }
    /// <summary>Why the chosen aircraft can't fly it, for the dropdown's
    /// tooltip; blank when it can.</summary>
    public string FitNote
    {
        get
        {
            // No aircraft chosen gives a null blocker, so the tooltip is blank.
            var b = Aircraft?.Blocker;
            return b is null ? "" : $"This aircraft can't fly it: {b}.";
        }
    }
}
