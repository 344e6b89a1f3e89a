/*
 * Holds one logged flight's sharing state for the page. ReadAsync loads the current link and
 * notice once; the share and stop-sharing commands change them through the share service; the copy
 * and open commands act on whatever Link holds. Link alone decides IsShared, so every path that
 * changes sharing writes Link. Busy is raised around each service call, which disables both
 * service commands until the call ends. Failures are logged and turned into a Status message
 * instead of being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Sharing;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// Puts a flight a pilot logged on the share page, and takes it off again.
/// </summary>
public sealed partial class FlightShareControl : ObservableObject
{
    private readonly IFlightShareService _shares;
    private readonly ToastService _toasts;
    private readonly ILogger _logger;
    private readonly Guid _flightLogId;
    /// <summary>
    /// Set before the first await in ReadAsync, so a second call made while the first is still
    /// running also returns at once. A failed read is never retried.
    /// </summary>
    private bool _read;

    public FlightShareControl(IFlightShareService shares, ToastService toasts,
        ILogger logger, Guid flightLogId)
    {
        _shares = shares; _toasts = toasts; _logger = logger; _flightLogId = flightLogId;
        // Starting every text at empty rather than null keeps IsShared's Link.Length check valid
        // before ReadAsync has run.
        Link = ""; Status = ""; Notice = "";
    }

    /// <summary>
    /// Reads whether the flight is shared. Only the first call reads; later calls do nothing.
    /// </summary>
    public async Task ReadAsync()
    {
        if (_read) return;
        _read = true;
        try
        {
            var share = await _shares.SharedAsync(_flightLogId);
            // A null share means the flight isn't shared, which leaves Link empty and IsShared
            // false.
            Link = share?.Link ?? "";
            Notice = share?.Notice ?? "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading whether flight {Flight} is shared failed", _flightLogId);
        }
    }

    /// <summary>Whether the flight has a share link.</summary>
    public bool IsShared => Link.Length > 0;

    /// <summary>
    /// Each change to Link also raises a change for IsShared, since IsShared is computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShared))]
    public partial string Link { get; set; }

    [ObservableProperty] public partial string Status { get; set; }

    [ObservableProperty] public partial string Notice { get; set; }

    /// <summary>
    /// Toggling Busy re-queries Idle for both service commands, so neither can start while the
    /// other's call is pending.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShareCommand), nameof(StopSharingCommand))]
    public partial bool Busy { get; set; }

    private bool Idle() => !Busy;

    /// <summary>Puts the flight on the share page and copies the link.</summary>
    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task ShareAsync()
    {
        Busy = true;
        try
        {
            var shared = await _shares.SetSharedAsync(_flightLogId, true);
            // A result with no Share is a refusal. Its reason is shown when the service gives one,
            // otherwise a fixed message, and Link keeps its old value.
            if (shared.Share is not { } share)
            {
                Status = shared.Refusal ?? "The flight couldn't be shared.";
                return;
            }

            Link = share.Link;
            // Success drops any earlier error or notice, and the new link is then copied straight
            // away.
            Status = "";
            Notice = "";
            Copy();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sharing flight {Flight} failed", _flightLogId);
            Status = "Couldn't share it: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void CopyLink() => Copy();

    [RelayCommand]
    private void OpenLink()
    {
        // UseShellExecute hands the URL to the pilot's browser.
        if (!IsShared) return;
        try
        {
            Process.Start(new ProcessStartInfo(Link) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Opening a shared flight's page failed");
            Status = "Couldn't open the browser: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes the flight off the page. No confirm.
    /// </summary>
    [RelayCommand(CanExecute = nameof(Idle))]
    private async Task StopSharingAsync()
    {
        Busy = true;
        try
        {
            // A result carrying a refusal reason leaves Link as it is and shows that reason; any
            // other result that doesn't throw is treated as success and clears Link.
            var stopped = await _shares.SetSharedAsync(_flightLogId, false);
            if (stopped?.Refusal is { } refusal)
            {
                Status = refusal;
                return;
            }
            Link = "";   // the same link now answers "no"
            Status = "The flight isn't shared any more: its link now says so.";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping sharing flight {Flight} failed", _flightLogId);
            Status = "Couldn't stop sharing it: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Copies the link. Another program holding the clipboard fails the call, so the
    /// error is caught here.
    /// </summary>
    private void Copy()
    {
        // There is nothing to copy before a link exists, so this returns without a toast or status
        // message.
        if (!IsShared) return;
        try
        {
            Clipboard.SetText(Link);
            // The toast confirms the copy and warns that the link gives access to the flight.
            _toasts.Show("Link copied", "Anyone with it can see this flight.", null, "Open", null);
        }
        catch (COMException ex)
        {
            _logger.LogWarning(ex, "Copying a shared flight's link failed");
            Status = "Couldn't copy the link: another program is using the clipboard. Copy it from here.";
        }
    }
}
