/*
 * Adds computed display text for the card, a tag chip picked from the row's Tag, and two pieces of
 * mutable view state: the request marks and the expanded flag. Their setters raise the
 * PropertyChanged event from the other part so that bindings refresh.
 */
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The display-only derived text and the per-row view state of CharterRow.</summary>
public sealed partial record CharterRow
{
    /// <summary>The card's lead line: the motive line, or the client where there is none.</summary>
    public string CardLine => MotiveLine.Length > 0 ? MotiveLine : Client;

    /// <summary>The label over the when-tile's value: "Due by" for a deadline, otherwise
    /// "Client ready".</summary>
    public string WhenLabel => WhenShort.StartsWith("by ", StringComparison.Ordinal)
        ? "Due by" : "Client ready";

    /// <summary>The when-tile's value without its leading "by ".</summary>
    public string WhenTile => WhenShort.StartsWith("by ", StringComparison.Ordinal)
        ? WhenShort[3..] : WhenShort;

    /// <summary>The row's request-mark chips; setting them notifies this and HasRequestMarks.</summary>
    public IReadOnlyList<RequestMark> RequestMarks
    {
        get => _requestMarks;
        // Raises HasRequestMarks as well, because that property reads this field and has no
        // notification of its own. There is no sameness check, so assigning any list, even the
        // current one, raises both events.
        set { _requestMarks = value; PropertyChanged?.Invoke(this, new(nameof(RequestMarks))); PropertyChanged?.Invoke(this, new(nameof(HasRequestMarks))); }
    }

    /// <summary>True when the row carries any marks.</summary>
    public bool HasRequestMarks => _requestMarks.Count > 0;

    /// <summary>The chip behind the row's tag; null when the row carries nothing to show. Event's chip
    /// carries its own tier.</summary>
    public Chip? TagChip => Tag switch
    {
        "PREMIUM" => new("Premium", "Premium", "IconStar"),
        "WEATHER" => new("Weather", "Weather", "IconWeatherCloudy"),
        "EVENT" => EventTier is { } tier ? new($"Event · {tier}", "Event", "IconCalendar", $"{tier}-tier event") : new("Event", "Event", "IconCalendar"),
        "RETURN" => new("Return", "Return", "IconRefresh"),
        "DIRECT" => new("Direct", "Direct", "IconAccountTie"),
        "REPOSITION" => new("Reposition", "Reposition", "IconMapMarkerPath"),
        "WORKING" => new("Working flight", "Info", "IconBriefcaseOutline", "The client needs Wi-Fi along the route, and pays more for it"),
        "FUELSTOP" => new(StopsNote, "Info", "IconGasStation", "Past the class's nonstop reach: the client pays for each stop; pick the aircraft's own stops on the Trip page"),
        "QUICKSTOPS" => new(StopsNote, "Info", "IconAirplaneClock", "Short legs in one day: the aircraft waits while the client is at each stop"),
        _ => null,
    };

    /// <summary>The business card on the row, or null where there is none.</summary>
    public BusinessCard? Card { get; init; }

    /// <summary>True where the row has a card to show.</summary>
    public bool HasCard => Card is not null;

    /// <summary>
    /// Starts as an empty list, so HasRequestMarks reads false before any marks are assigned.
    /// </summary>
    private IReadOnlyList<RequestMark> _requestMarks = [];
    private bool _isSelected;

    /// <summary>Whether this row is the one currently expanded in place. Settable and notifying, unlike
    /// the init-only data.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // The early return keeps re-setting the current value silent, so setting true twice raises
        // the event only once.
        set { if (value == _isSelected) return; _isSelected = value; PropertyChanged?.Invoke(this, new(nameof(IsSelected))); }
    }
}
