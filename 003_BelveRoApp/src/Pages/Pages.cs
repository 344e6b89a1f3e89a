/*
 * Row view-models for the buyout market. UndercutOfferRow takes a candidate trip, lets the player
 * pick an aircraft and a price, asks the service for odds, and places an offer once the player
 * confirms. UndercutPlayRow shows a play already made, with its status and deadlines, and offers
 * to sweeten it or walk away. Both rows keep the service and a refresh callback, and await that
 * callback only when the service reports Done. Exceptions from the service are caught and shown in
 * Result, so they never reach the page.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using Serilog;
using BelveRo.App.Dialogs;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>One possible buyout, drawn the way <see cref="UndercutPlayRow"/> is: what was offered, what it asks,
/// and the controls to make it or to let it go.</summary>
public sealed partial class UndercutOfferRow : ObservableObject
{
    private readonly IUndercutService svc;
    private readonly UndercutCandidate cand;
    /// <summary>
    /// Supplied by the owner and awaited only after a Done result, so the list can be rebuilt from
    /// fresh data.
    /// </summary>
    private readonly Func<Task> refresh;

    public UndercutOfferRow(IUndercutService service, UndercutCandidate candidate, Func<Task> refresh)
    {
        svc = service;
        cand = candidate;
        this.refresh = refresh;
    }

    public Guid TripId => cand.TripId;

    public string Summary => cand.Summary;

    public string Detail => string.Create(CultureInfo.InvariantCulture,
        $"Leaves in {cand.HoursOut:0} h · asks {Usd.Text(cand.OperatorPrice)} · not under {Usd.Text(cand.FloorPrice)} · the cancellation fee you'd pay if you win: {Usd.Text(cand.Fee)}");

    /// <summary>What you'd fly it in. Loaded the first time it's opened.</summary>
    public ObservableCollection<UndercutChoice> Aircraft { get; } = [];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private UndercutChoice? _selected;
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _result = "";
    /// <summary>
    /// Set before the quote is awaited, so opening the row again never adds the aircraft twice; a
    /// load that fails is not tried again.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Strips "$" and commas and parses with the invariant culture, so "$1,250" gives 1250; zero,
    /// negative or unparseable text gives null.
    /// </summary>
    private decimal? Price => decimal.TryParse(PriceText.Replace("$", "").Replace(",", "").Trim(), NumberStyles.Number,
        CultureInfo.InvariantCulture, out var v) && v > 0m ? v : null;

    [RelayCommand]
    private async Task ToggleAsync()
    {
        IsOpen = !IsOpen;
        // Closing the row, or opening it again after the first load, stops here.
        if (!IsOpen || _loaded) return;
        _loaded = true;
        // Suggests 92% of the asking price, rounded to whole dollars: an ask of 10,000 becomes
        // 9200.
        PriceText = Math.Round(cand.OperatorPrice * 0.92m, 0).ToString(CultureInfo.InvariantCulture);
        try
        {
            var q = await svc.QuoteAsync(cand.TripId);
            if (q is not null)
            {
                foreach (var a in q.Aircraft)
                    Aircraft.Add(new UndercutChoice(a.AircraftId, a.Blockers.Count == 0 ? a.Label : a.Label + ": can't (" + a.Blockers[0] + ")"));
                Selected = Aircraft.FirstOrDefault();
                // The first problem wins over the warning, and only one message is shown.
                if (q.Problems.Count > 0) Result = q.Problems[0];
                else if (q.Warning is { } w) Result = w;
            }
        }
        catch (Exception ex) { Result = "Couldn't read the booking: " + ex.Message; }
    }

    /// <summary>Odds for this aircraft and price, before anything is committed.</summary>
    [RelayCommand]
    private async Task CheckAsync()
    {
        // Both an aircraft and a positive parsed price are needed before the service is called.
        if (Selected is not { } choice || Price is not { } price) { Result = "Choose an aircraft and a price."; return; }
        try
        {
            var q = await svc.QuoteAsync(cand.TripId, choice.Id, price);
            // A null quote means the trip is no longer offered; problems are shown ahead of the
            // odds.
            Result = q is null ? "That booking has gone."
                : q.Problems.Count > 0 ? q.Problems[0]
                : "Odds: " + q.OddsBand + ". The client decides a few hours after you offer." + (q.Warning is { } w ? " " + w : "");
        }
        catch (Exception ex) { Result = "Couldn't check it: " + ex.Message; }
    }

    /// <summary>Makes the offer, after asking first, and shows what came back.</summary>
    [RelayCommand]
    private async Task OfferAsync()
    {
        if (Selected is not { } choice || Price is not { } price) { Result = "Choose an aircraft and a price."; return; }
        // The service is called only if the player accepts this dialog; cancelling leaves Result
        // as it was.
        var ok = AppDialog.Confirm("Offer " + Usd.Text(price) + "?\n\nIf the client says yes, it's your booking under the " +
            "missed-booking rules. The operator's cancellation fee is yours to pay.", "Offer", "Cancel");
        if (!ok) return;
        try
        {
            var r = await svc.OfferAsync(cand.TripId, choice.Id, price);
            Result = r.Message;
            // When the offer is not Done, the message stays on this row and the list is not
            // refreshed.
            if (r.Done) await refresh();
        }
        catch (Exception ex) { Result = "Couldn't make the offer: " + ex.Message; }
    }
}

/// <summary>
/// <para>One play already made, with what came of it so far, one row apiece.</para>
/// <para>Holds the two ways on from here: offering again at a sweeter price, or walking away.</para>
/// </summary>
public sealed partial class UndercutPlayRow : ObservableObject
{
    private readonly IUndercutService svc;
    private readonly UndercutPlayInfo play;
    /// <summary>
    /// Fixed when the row is built, so the times in Detail are relative to that moment until the
    /// list is refreshed.
    /// </summary>
    private readonly DateTime now;
    private readonly Func<Task> refresh;

    public UndercutPlayRow(IUndercutService service, UndercutPlayInfo play, DateTime now, Func<Task> refresh)
    {
        svc = service;
        this.play = play;
        this.now = now;
        this.refresh = refresh;
        // The starting sweetened price is 97% of the last offer, rounded: an offer of 9200
        // suggests 8924.
        _priceText = Math.Round(play.OfferedPrice * 0.97m, 0).ToString(CultureInfo.InvariantCulture);
        _result = "";
    }

    public string Summary => play.ClientName is { Length: > 0 } c ? c + ": " + play.Summary : play.Summary;

    /// <summary>
    /// Lost shows as "Stayed" and Refused as "Lost"; any status not listed, Failed included, shows
    /// "Failed".
    /// </summary>
    public string Pill => play.Status switch
    {
        UndercutStatus.Open => "Waiting",
        UndercutStatus.Matched => "Matched",
        UndercutStatus.Won => "Won",
        UndercutStatus.Lost => "Stayed",
        UndercutStatus.Walked => "Walked",
        UndercutStatus.Declined => "Lost",
        UndercutStatus.Lapsed => "Lapsed",
        _ => "Failed",
    };

    public string Tone => play.Status switch
    {
        UndercutStatus.Won => "Good",
        UndercutStatus.Matched => "Warn",
        UndercutStatus.Open => "Info",
        UndercutStatus.Failed => "Bad",
        _ => "Muted",
    };

    /// <summary>
    /// A Soften play shows its discount, plus the honour deadline only while it is still ahead of
    /// now. Other plays show the offered price, plus the decision time while Recorded or the
    /// sweeten deadline while Matched.
    /// </summary>
    public string Detail => play.Kind == UndercutKind.Regular
        ? string.Create(CultureInfo.InvariantCulture, $"{play.DiscountPercent:0.#}% off their next trip · odds {play.OddsBand}") +
          (play.HonourUntilUtc is { } h && h > now ? " · stands until " + Dates.ShortTime(h, now) : "")
        : $"You offered {Usd.Text(play.OfferedPrice)} · odds {play.OddsBand}" +
          (play.Status == UndercutStatus.Open ? " · decided " + Dates.ShortTime(play.DecidesUtc, now) : "") +
          (play.Status == UndercutStatus.Matched && play.SweetenUntilUtc is { } d ? " · sweeten or walk by " + Dates.ShortTime(d, now) : "");

    [ObservableProperty] private string _priceText;
    [ObservableProperty] private string _result;

    [RelayCommand]
    private async Task SweetenAsync()
    {
        // A play with no aircraft and a price that won't parse give the same message.
        if (play.AircraftId is not { } a || !decimal.TryParse(PriceText.Replace("$", "").Replace(",", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var price)) { Result = "Enter a price."; return; }
        var ok = AppDialog.Confirm("Sweeten the offer to " + Usd.Text(price) + "?\n\nIf the client takes it, it's your booking under the " +
            "missed-booking rules. The operator's cancellation fee is yours to pay.", "Sweeten", "Cancel");
        if (!ok) return;
        try
        {
            // The new offer reuses the aircraft recorded on the play.
            var r = await svc.OfferAgainAsync(play.Id, a, price);
            Result = r.Message;
            if (r.Done) await refresh();
        }
        catch (Exception ex) { Result = "Couldn't sweeten it: " + ex.Message; }
    }

    [RelayCommand]
    private async Task WalkAsync()
    {
        try
        {
            // Unlike an offer, walking away asks for no confirmation.
            var r = await svc.WithdrawAsync(play.Id);
            Result = r.Message;
            if (r.Done) await refresh();
        }
        catch (Exception ex) { Result = "Couldn't walk away: " + ex.Message; }
    }
}

/// <summary>
/// A row with a title, detail text, a chip, the Page type it refers to and an optional View string.
/// </summary>
public sealed record WeekRow(string Title, string Detail, Chip Tag, Type Page, string? View = null);
