/*
 * Builds the page model for a late-passenger notice card, plus two records holding ledger and trip
 * P&L rows as ready text. The LateNoticeChoice constructor fills observable lists from the card,
 * makes the remedy rows act as a single choice, and sets the starting notice time. The Later and
 * Sooner commands then move that time, and the bound texts follow it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Clients;

namespace BelveRo.App.Pages;

/// <summary>The late notice for a waiting passenger: the card's rows, the remedy choices (notice alone first, and picked by default), and the notice time, moved in 5-minute steps. <see cref="LateNotices"/> gives the no-show warning.</summary>
public sealed partial class LateNoticeChoice : ObservableObject
{
    /// <summary>
    /// A change to AtUtc also raises change notices for AtText, Question and NoShow, so the bound
    /// texts are recomputed.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AtText), nameof(Question), nameof(NoShow))]
    private DateTime _atUtc;

    public LateNoticeChoice(LateCard card)
    {
        Card = card;
        Rows = new();
        foreach (var row in LateCardText.Rows(card)) Rows.Add(row);
        Remedies = new();
        Remedies.Add(LateCardText.NoticeAlone(card));
        foreach (var status in card.Remedies) Remedies.Add(LateCardText.Remedy(card, status));
        // Index 0 is the notice-alone row, which is always added, so this index exists.
        Remedies[0].IsPicked = true;
        foreach (var row in Remedies) row.PropertyChanged += (_, e) =>
        {
            // Unpicking the other rows raises their handlers too, but they return here because
            // those rows are no longer picked.
            if (e.PropertyName != nameof(LateRemedyRow.IsPicked) || !row.IsPicked) return;
            foreach (var other in Remedies.Where(o => !ReferenceEquals(o, row))) other.IsPicked = false;
        };
        // The card's default instant, else the forecast, else now.
        _atUtc = card.DefaultUtc ?? card.Late?.ForecastUtc ?? AppClock.UtcNow;
    }

    public LateCard Card { get; }
    public ObservableCollection<LateRow> Rows { get; }
    public ObservableCollection<LateRemedyRow> Remedies { get; }
    public string AtText => LateCardText.AtText(Card, AtUtc);
    public string Question => LateCardText.Question(Card, AtUtc);
    public string NoShow => LateNotices.NoShowWarning(Card, AtUtc) ?? "";
    /// <summary>The picked remedy's key; null for notice alone or an unavailable row.</summary>
    public string? Remedy => Remedies.FirstOrDefault(r => r.IsPicked && r.Available && r.Key.Length > 0)?.Key;

    /// Push the notice 5 minutes later, bounded above by the latest threshold.
    [RelayCommand] private void Later()
    {
        // With no latest threshold, the step always applies. With the time at 10:00 and the latest
        // at 10:04, 10:05 would pass it, so the time stays.
        if (Card.LatestUtc is not { } latest || AtUtc.AddMinutes(5) <= latest) AtUtc = AtUtc.AddMinutes(5);
    }

    /// Bring the notice 5 minutes sooner, bounded below by the due time.
    [RelayCommand] private void Sooner()
    {
        // The check is strict. With the due time at 10:00, 10:05 cannot move back to 10:00.
        // Without Late data the time never moves sooner.
        if (Card.Late is { } late && AtUtc.AddMinutes(-5) > late.DueUtc) AtUtc = AtUtc.AddMinutes(-5);
    }
}

/// <summary>One P&amp;L ledger row. Amounts are pre-formatted strings.</summary>
public sealed record LedgerRow(
    string When,
    string Category,
    string Description,
    string Amount,
    bool IsCredit,
    string Balance);

/// <summary>
/// One completed trip's settled P&amp;L: revenue, fuel, variable costs, fees, penalties and net,
/// each as a pre-formatted string.
/// </summary>
public sealed record TripPnlRow(
    string When,
    string Route,
    string Client,
    string Outcome,
    string Revenue,
    string Fuel,
    string Variable,
    string Fees,
    string Penalties,
    string Net,
    bool IsProfit,
    string Tone = "Good",
    string Costs = "");
