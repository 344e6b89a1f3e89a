/*
 * Handles three trip-page actions on the trip held in _trip: guiding a just-landed aircraft in to
 * its saved stand, saving a stand picked from the list, and sending a late-arrival notice once the
 * broker accepts the wording. Stand saves run one after another: each click waits on the save held
 * in _standLoad before starting its own. Results are shown only while the saved leg is still the
 * one on show. A late stop first seen on the trip opens the late-notice dialog.
 */
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Ramp;
using BelveRo.Core.Accounts;
using BelveRo.Core.Airports;
using BelveRo.Core.Crew;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>
    /// Looks at the leg once more and, when it has just landed on a stand at
    /// its destination, brings the aircraft in to that stand.
    /// </summary>
    private async Task LookAndMarshalAsync(Guid legId, bool landed)
    {
        // The look runs before any check, so it happens even when the leg hasn't landed or no
        // marshaller is set.
        await LookOnceAsync(legId, true, false);
        if (!landed || _marshaller == null) return;

        var leg = _trip?.Legs.FirstOrDefault(l => l.Id == legId);
        if (leg == null || leg.Status != LegStatus.Dispatched) return;

        // Guidance runs only when the saved stand parses and lies at the leg's destination; a
        // stand saved for another airport is ignored.
        var stand = ChosenStand.FromJson(leg.ArrivalStandJson);
        if (stand == null || !stand.IsAt(leg.ToIcao)) return;

        await _marshaller.ArriveAsync(legId, stand, NeighboursOf(stand), false,
            LegAircraftLength(legId), _standClass, LengthFrom(legId));
    }

    /// <summary>
    /// A stand clicked in the list: waits for any pick still being saved, then
    /// saves this one for the leg on show.
    /// </summary>
    private async Task PickStandAsync(StandRow row)
    {
        if (_stands == null || _standLeg is not TripLeg clicked) return;

        // Each click takes a new number, and only the latest click clears the status text, so an
        // earlier click finishing late doesn't wipe a newer "Picking" line.
        var pick = ++_standPick;
        StandPicking = "Picking " + row.Label + "…";
        try
        {
            // This loops rather than awaiting once, because another click may replace _standLoad
            // with its own save while this one waits.
            while (_standLoad is Task load && !load.IsCompleted)
                await load;

            var why = WhyNotPicked(row, clicked.Id);
            if (why != null)
            {
                Message = why;
                return;
            }

            // The leg as now held in _trip is preferred, falling back to the leg that was on show
            // when the click came.
            var leg = _trip?.Legs.FirstOrDefault(l => l.Id == clicked.Id) ?? clicked;
            _standLoadFor = leg.Id;
            // The task is stored before it is awaited, so a later click can wait on this save.
            await (_standLoad = SavePickAsync(leg, Current(row)));
        }
        finally
        {
            if (_standPick == pick) StandPicking = "";
        }
    }

    /// <summary>
    /// Saves the stand for the leg and, if the leg is still the one on show,
    /// shows what was kept.
    /// </summary>
    private async Task SavePickAsync(TripLeg leg, StandRow row)
    {
        try
        {
            var chosen = await _stands.PickAsync(leg, row, _standAll);
            if (chosen == null)
            {
                // A slow save reports only against the leg still on show, not against whichever
                // leg replaced it.
                if (StandLegOf(_trip)?.Id == leg.Id)
                    Message = row.Label + " wasn't picked: the server didn't keep it. Try again.";
                return;
            }

            KeepOnPage(leg);
            if (StandLegOf(_trip)?.Id != leg.Id) return;

            _standLeg = _trip?.Legs.FirstOrDefault(l => l.Id == leg.Id) ?? leg;
            // Guidance starts only for legs that have left and isn't awaited, so the list and the
            // stand line update straight away.
            if (_marshaller != null && LegProgress.HasLeft(leg))
                _ = _marshaller.ArriveAsync(leg.Id, chosen, NeighboursOf(chosen), true,
                    LegAircraftLength(leg.Id), _standClass, LengthFrom(leg.Id));

            Show(_standList, _standAll, chosen, leg.ToIcao, false, false);
            StandLine = StandService.Line(chosen, !row.Fits, null);
            ShowStandList = false;
            StandChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The stand couldn't be picked");
            Message = "Couldn't pick the stand: " + ex.Message;
        }
    }

    /// <summary>
    /// Tells the client's side that the trip will land late, with the picked
    /// remedy, once the broker has agreed to the wording.
    /// </summary>
    [RelayCommand]
    private async Task SendLateAsync()
    {
        if (_late is not LateCard card || card.Late is not StopForecast late) return;

        // When no remedy is picked this is null, and the question leaves the remedy out.
        var remedy = LateRemedies.FirstOrDefault(r => r.IsPicked)?.Key;
        var tell = card.TellAssistant ? "their assistant, " + card.TellName + "," : card.TellName;
        // LateAtUtc is formatted with LateInv, so 14:05 reads "by 14:05Z".
        var ask = string.Create(LateInv, $"Tell {tell} that {card.ClientName} lands at {late.ToIcao} by {LateAtUtc:HH:mm}Z?")
            + (remedy == null ? "" : " With " + LateRemedies.First(r => r.Key == remedy).Label.ToLowerInvariant() + ".")
            + (LateAskMove ? " And ask them to move their time." : "");
        if (!Confirm(ask)) return;
        await TellLateAsync(card, late, LateAtUtc, remedy, LateAskMove);
    }

    /// <summary>
    /// A late stop first seen on the card, untold and sendable: the dialog asks whether to tell
    /// the client now, at its own time and remedy.
    /// </summary>
    private async Task NoticeLateAsync(LateCard? before)
    {
        if (!CanSendLate || _late is not { Late: { } late } card || card.Sent.Any(n => n.Stop == late.Stop)
            || (before?.TripId == card.TripId && before.Late?.Stop == late.Stop)) return;
        var choice = new LateNoticeChoice(card);
        if (Dialogs.LateNoticeDialog.Ask(choice)) await TellLateAsync(card, late, choice.AtUtc, choice.Remedy, false);
    }

    private async Task TellLateAsync(LateCard card, StopForecast late, DateTime atUtc, string? remedy, bool askMove)
    {
        try
        {
            var result = await _trips.SendLateNoticeAsync(card.TripId, late.Stop, atUtc, remedy, askMove);
            Message = result.Message;
            if (result.Ok)
                _toasts.Show("Late notice sent", result.Message, null, "Open", null);
            // The returned card is shown whether or not the send worked; only a success raises a
            // toast.
            ShowLate(result.Card);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sending the late notice failed");
            Message = "Couldn't send the notice: " + ex.Message;
        }
    }
}
