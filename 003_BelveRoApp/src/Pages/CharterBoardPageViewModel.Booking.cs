/*
 * Books a board job for later: the booking command builds a confirm question from the job's price,
 * stamped clash, repositioning line, leg-time table and remembered notes, asks the pilot, then
 * calls the trip service. Thrown errors and refusals end up as Problem text. A success reloads the
 * board and the Booked tab before toasting, so the toast lands on a current list. The row-note
 * helper decides what a row still says, and the client command opens a company's page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    [RelayCommand]
    private async Task BookAsync(Guid id)
    {
        // On a miss FirstOrDefault yields a default tuple whose trip is null, so an unknown id
        // returns with no effect.
        var entry = _all.FirstOrDefault(x => x.Job.Id == id);
        if (entry.Job is not { } job)
            return;

        // Why a job can't be booked yet, if it can't: the soft clash
        // the board has stamped on the job from the rest of the board.
        var priors = _clashes.GetValueOrDefault(job.Id);
        // and what booking it does to the flight it would sit behind
        var reposition = RepositionLine(job);

        var question = BookQuestion(job, AcceptAmount(entry), priors, AppClock.UtcNow, _economy, _repOptions, reposition);

        var lines = LegTimesTable.Cells(_legs.GetValueOrDefault(job.Id), AppClock.UtcNow);
        var legTimes = LegLines(lines);

        var client = job.ClientName;
        // Remembered rows are fetched after the question is built, and the dialog text joins the
        // question, leg times and remembered lines in that order.
        var rows = await RememberedAsync(job.Id);
        if (!Dialogs.AppDialog.Confirm(
                question + legTimes + Remembered(client, rows),
                "Book for later", "Not now"))
            return;

        AcceptResult result;
        try
        {
            // An exception is logged and shown in Problem, and the board is not refreshed on that
            // path.
            result = await _trips.BookAsync(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Booking the job failed");
            Problem = $"Couldn't book the job: {ex.Message}";
            return;
        }

        // A null Trip is a refusal, and its blockers are joined with spaces, so ["A", "B"] shows
        // as "A B".
        if (result.Trip is null)
        {
            Problem = string.Join(" ", result.Blockers);
            return;
        }

        await RefreshAsync();

        // Refresh the Booked tab now, not whenever the pilot next opens it — the toast
        // below takes them there, and toasting "where the job just went" onto a
        // tab still showing the old list reads as lost, not found
        await Bookings.LoadAsync();

        _toasts.Show("Booked " + Itinerary.Route(job, " → ") + " for later",
            result.BookedNote ?? $"{job.ClientName} · {AcceptAmount(entry)}", typeof(CharterBoardPageViewModel),
            view: BookedView, tab: BookedView);
        // an "and now what?" goes up after the success it answers for, never alone
        if (result.EventNote is { } note)
            _toasts.Show("No room on the ramp", note, typeof(CharterBoardPageViewModel),
                view: BookedView, tab: BookedView);
    }

    /// <summary>The confirm question for booking a job — semantics: <see cref="BoardWords.BookQuestion"/>.</summary>
    internal static string BookQuestion(
        Trip job, string? amount, string? clash, DateTime nowUtc, BelveRo.Core.Economy.EconomyOptions economy,
        BelveRo.Core.Reputation.ReputationOptions reputation, string? reposition = "")
        => BoardWords.BookQuestion(job, amount, clash, nowUtc, economy, reputation, reposition);

    /// <summary>What a row still says about work to do – null when there's nothing to say.</summary>
    internal static string? BookNote(Trip job, CharterFit? fit, string? blocker, DateTime nowUtc)
    {
        // No note for a job that isn't open on the board, for a freelance job with no fit, or when
        // a fit exists and the blocker isn't among its own blockers (for example blocker "X" with
        // fit blockers ["Y"]).
        if (job.Status != TripStatus.Open || (job.IsFreelance && fit is null)
            || (blocker is not null && fit is not null && !fit.Blockers.Contains(blocker)))
            return null;
        if (blocker is not null)
            return blocker;
        // A blocker wins first; after that, only a fit that is known to be ineligible gets the
        // aircraft message, and a null fit falls to the second text.
        return fit?.IsEligible == false
            ? "Aircraft change or safe path needed — book it for later, plan it from the Booked tab."
            : "Not from here: book it, and start it from the Booked tab.";
    }

    /// <summary>Straight to a company's page from its name on a job.</summary>
    [RelayCommand]
    private void OpenClient(Guid? clientId)
    {
        // A null client id does nothing.
        if (clientId is { } k)
            _navigator.To<ClientsPageViewModel>(k.ToString());
    }

    private async Task RefreshAsync()
    {
        // Load errors are caught here, so booking still goes on to reload Bookings and toast even
        // if the board fails to reload.
        try { await LoadAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Charter board refresh failed"); Problem = $"Couldn't refresh the board: {ex.Message}"; }
    }
}
