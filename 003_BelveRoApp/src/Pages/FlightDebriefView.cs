/*
 * Builds a read-only debrief view for one flight by handing the flight record to DebriefSheet.Of
 * and copying the composed result into init-only properties. The page then binds to these
 * properties. The Has flags are computed from the copied lists and strings so the page can hide
 * empty sections. IsSelected is the only value that can change after construction and the only one
 * that raises change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Reputation;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One flight's completed debrief, composed once and bound to the Flight
/// Debrief page: flight summary, detail, settlement, checks, comfort, requests,
/// standing, card words, FBO welcome and while you were flying.</summary>
public sealed partial class FlightDebriefView : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public IsSelected property from this field, and setting it raises
    /// PropertyChanged.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Every required member must be set in the object initializer, and Of sets each of them.
    /// </summary>
    public required Guid FlightLogId { get; init; }
    public required string   Route    { get; init; }
    public required string   When     { get; init; }
    public required string   Aircraft { get; init; }
    public required IReadOnlyList<Chip> Tags { get; init; }
    public required IReadOnlyList<Stat> Figures { get; init; }
    public required IReadOnlyList<DebriefMoneyRow> Money { get; init; }
    public required string MoneyNote { get; init; }
    public required IReadOnlyList<DebriefCheckRow> Checks { get; init; }
    public required string ChecksNote { get; init; }

    /// <summary>
    /// The optional comfort members keep these defaults when they are not set, so HasComfortRows is
    /// false and ComfortTone is "Muted".
    /// </summary>
    public bool       HasComfort    { get; init; }
    public string ComfortValue { get; init; } = "";
    public string ComfortWords { get; init; } = "";
    public double     ComfortPercent { get; init; }
    public string ComfortTone { get; init; } = "Muted";
    public IReadOnlyList<string> ComfortReasons { get; init; } = [];
    /// <summary>The weighted lines behind the comfort number.</summary>
    public IReadOnlyList<DebriefComfortRow> ComfortRows { get; init; } = [];
    public IReadOnlyList<RequestMark> Requests { get; init; } = [];
    public IReadOnlyList<string>      Squawks  { get; init; } = [];
    public string RequestsSummary { get; init; } = "";
    /// <summary>True when there are squawks to carry.</summary>
    public bool HasSquawks => Squawks.Count > 0;
    public required IReadOnlyList<DebriefStandingRow> Standing { get; init; }
    public required string StandingNote { get; init; }
    public string CardWords { get; init; } = "";
    public string FboWelcome { get; init; } = "";
    public string FboWelcomeDetail { get; init; } = "";
    /// <summary>
    /// Defaults to "Info" when the initializer leaves it out.
    /// </summary>
    public string FboWelcomeTone { get; init; } = "Info";
    public IReadOnlyList<WhileRow> WhileYouFlew { get; init; } = [];
    public string WhileNote { get; init; } = "";

    /// <summary>The share control passed in by the page; null when the flight can't be shared.</summary>
    public FlightShareControl? Sharing { get; init; }
    /// <summary>
    /// Is false either when the page passes no control or when Of drops it because the sheet says
    /// the flight can't be shared.
    /// </summary>
    public bool HasSharing => Sharing is not null;

    /// <summary>The share gate, exposed so the page can apply the same check itself.</summary>
    public static bool Shareable(FlightDebrief d) => DebriefSheet.Shareable(d);

    /// <summary>The summary row's own words: date, who, outcome chip and net.</summary>
    public required string RowWhen { get; init; }
    public required string RowWho  { get; init; }
    public required Chip   Outcome { get; init; }
    public required string RowNet     { get; init; }
    public required string RowNetTone { get; init; }

    /// <summary>
    /// These flags are read from init-only values, so each stays fixed after construction and needs
    /// no change notification. A string left at its "" default gives a false flag.
    /// </summary>
    public bool HasMoney           => Money.Count          > 0;
    public bool HasChecks          => Checks.Count         > 0;
    public bool HasComfortRows     => ComfortRows.Count    > 0;
    public bool HasRequests        => Requests.Count       > 0;
    public bool HasStanding        => Standing.Count       > 0;
    public bool HasCardWords       => CardWords.Length     > 0;
    public bool HasFboWelcome      => FboWelcome.Length    > 0;
    public bool HasFboWelcomeDetail => FboWelcomeDetail.Length > 0;
    public bool HasWhileYouFlew    => WhileYouFlew.Count   > 0;

    /// <summary>
    /// Passes AircraftLabels.Name into the sheet composition, then copies the sheet field by field.
    /// The only changes are converting Figures and applying the share gate to sharing.
    /// </summary>
    public static FlightDebriefView Of(FlightDebrief d, ComfortOptions comfort,
        FlightShareControl? sharing = null)
    {
        // All of the debrief wording and selection comes from DebriefSheet.Of. This method only
        // maps that result onto the view.
        var c = DebriefSheet.Of(d, comfort, AircraftLabels.Name);
        return new FlightDebriefView
        {
            FlightLogId = c.FlightLogId,
            Route = c.Route, When = c.When, Aircraft = c.Aircraft,
            Tags = c.Tags,
            Figures = c.Figures.Select(f => new Stat(f.Label, f.Value, f.Note, f.IsGood, f.IsBad)).ToList(),
            Money = c.Money, MoneyNote = c.MoneyNote,
            Checks = c.Checks, ChecksNote = c.ChecksNote,
            HasComfort = c.HasComfort,
            ComfortValue = c.ComfortValue, ComfortWords = c.ComfortWords,
            ComfortPercent = c.ComfortPercent, ComfortTone = c.ComfortTone,
            ComfortReasons = c.ComfortReasons,
            ComfortRows = c.ComfortRows,
            Requests = c.Requests, Squawks = c.Squawks, RequestsSummary = c.RequestsSummary,
            Standing = c.Standing, StandingNote = c.StandingNote,
            CardWords = c.CardWords,
            FboWelcome = c.FboWelcome, FboWelcomeDetail = c.FboWelcomeDetail,
            FboWelcomeTone = c.FboWelcomeTone,
            WhileYouFlew = c.WhileYouFlew, WhileNote = c.WhileNote,
            Sharing = c.CanShare ? sharing : null,
            RowWhen = c.RowWhen, RowWho = c.RowWho,
            Outcome = c.Outcome, RowNet = c.RowNet, RowNetTone = c.RowNetTone,
        };
    }
}
