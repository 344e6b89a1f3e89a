/*
 * A dialog asks the server for a link code, shows the code and its address, and then polls for a
 * claim at the interval the server gives. On a claim it saves the device, passes it to the
 * callback, shows the email it was linked to, and closes after two seconds. A single
 * CancellationTokenSource, cancelled on FormClosed, stops whatever request or delay is pending.
 * AskAsync runs on Shown and again from the New code button, and every failure or expiry goes
 * through Ended, which shows the reason and offers a new code.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Contracts;
using BelveRo.Online;

namespace BelveRo.Agent;

/// <summary>
/// Shows a code to approve so this PC is linked, and waits until it is claimed, runs out, or the window closes. A code that ended
/// can be replaced with a new one.
/// </summary>
internal sealed class LinkForm : Form
{
    /// <summary>
    /// The linked callback runs once per successful claim, after the device has been saved.
    /// </summary>
    public LinkForm(AgentServer server, Action<LinkedDevice> linked, ILogger logger)
    {
        _server = server;
        _linked = linked;
        _logger = logger;

        Text            = "Link this PC · FenneTia";
        Icon            = AgentApp.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox     = MinimizeBox = false;
        StartPosition   = FormStartPosition.CenterScreen;
        AutoSize        = true;
        AutoSizeMode    = AutoSizeMode.GrowAndShrink;
        Padding         = new Padding(18);
        Font            = new Font("Segoe UI", 10f);
        // Escape presses the Close button.
        CancelButton    = _close;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        layout.Controls.Add(new Label { AutoSize = true, Text = "Approve this code, signed in to SolreVo:" });
        layout.Controls.Add(_code);
        layout.Controls.Add(_url);
        layout.Controls.Add(_state);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([_copy, _again, _close]);

        layout.Controls.Add(buttons);
        Controls.Add(layout);

        _url.LinkClicked += (_, _) => OpenLink();
        // Copies whatever the code label shows; the button is enabled only while a live code is
        // displayed.
        _copy.Click      += (_, _) => Clipboard.SetText(_code.Text);
        // The task is discarded; progress and errors reach the user through the labels.
        _again.Click     += (_, _) => _ = AskAsync();
        // Shown with Show(), the form isn't closed by a DialogResult: Close and Escape close it.
        _close.Click     += (_, _) => Close();
        Shown            += (_, _) => _ = AskAsync();

        // Cancels the token used by every request and delay, so a pending ask or wait returns
        // without touching the form further.
        FormClosed       += (_, _) => _closing.Cancel();
    }

    private async Task AskAsync()
    {
        // New code stays hidden until Ended shows it again.
        _again.Visible = false;
        _copy.Enabled  = false;
        _code.Text     = "…";
        _state.Text    = "Asking the server for a code.";

        // One token serves both the ask and the whole wait that follows.
        var ct = _closing.Token;

        DeviceLinkResponse asked;

        try                                       { asked = await _server.AskForLinkAsync(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Asking for a link failed");

            // A CharterApiException shows its own title; any other failure shows a generic
            // message.
            Ended(ex is CharterApiException api ? api.Title : "The server can't be reached. Try again shortly.");

            return;
        }

        // Kept for OpenLink; it stays null until the first code arrives, so clicking the address
        // before then does nothing.
        _link = asked.Url;

        _code.Text  = asked.Code;
        _url.Text   = asked.Url.Replace("https://", "", StringComparison.OrdinalIgnoreCase);
        _copy.Enabled = true;
        _state.Text = "Waiting for your approval.";

        _logger.LogInformation("A link was asked for; its code ends at {Expires:u}", asked.ExpiresUtc);

        await WaitAsync(asked, ct);
    }

    /// <summary>
    /// Checks until the code is claimed, runs out, or the window closes. A Too Many Requests doubles the wait between checks, up to
    /// a minute.
    /// </summary>
    private async Task WaitAsync(DeviceLinkResponse link, CancellationToken ct)
    {
        // The server interval is kept between 2 and 30 seconds: 1 becomes 2, 45 becomes 30, and 5
        // stays 5.
        var every = TimeSpan.FromSeconds(Math.Clamp(link.IntervalSeconds, 2, 30));

        // Expiry is checked before each round, so a round that has already started may finish
        // after the code's end time.
        while (AppClock.UtcNow < link.ExpiresUtc)
        {
            try
            {
                // The delay comes first, so the first check happens one interval after the code is
                // shown.
                await Task.Delay(every, ct);

                var claimed = await _server.ClaimAsync(link.Secret, ct);

                // Null means not claimed yet, so polling goes on.
                if (claimed is null)
                    continue;

                var device = new LinkedDevice(_server.Url.ToString(),
                                              claimed.Token,
                                              claimed.DeviceId,
                                              claimed.Name,
                                              claimed.Email,
                                              claimed.CompanyId);

                // Saved before the callback, so the device is on disk even if the callback fails.
                device.Save();

                _logger.LogInformation("Linked as {Device}", device);

                _linked(device);

                _state.Text   = $"Linked to {claimed.Email}.";
                _copy.Enabled = false;
                _close.Text   = "Done";

                // Leaves the linked message on screen; closing the window during this pause
                // cancels it and skips Close.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                Close();

                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (CharterApiException api) when (api.Status == System.Net.HttpStatusCode.TooManyRequests)
            {
                // Each Too Many Requests doubles the interval up to 60 s: 5 goes to 10, 20, 40,
                // then 60, and stays at 60.
                every = TimeSpan.FromSeconds(Math.Min(every.TotalSeconds * 2, 60));

                continue;
            }
            catch (CharterApiException ex)
            {
                // Any other API error ends the wait; Gone gets a fixed message, and other statuses
                // show the server's title.
                _logger.LogWarning("The link ended: {Status} {Title}", (int) ex.Status, ex.Title);

                Ended(ex.Status == System.Net.HttpStatusCode.Gone ? "The code ended. Ask for a new one." : ex.Title);

                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _state.Text = "Can't reach the server. Still waiting.";
            }
        }

        // Reached once the code's expiry time has passed.
        Ended("The code ended. Ask for a new one.");
    }

    private void Ended(string why)
    {
        // The old code stays on screen but can no longer be copied.
        _state.Text   = why;
        _copy.Enabled = false;
        _again.Visible = true;
    }

    /// <summary>Opens the code's address as the server gave it: only an https one, unless the server is local.</summary>
    private void OpenLink()
    {
        // && binds tighter than ||, so the method returns when there is no link, or when the link
        // isn't https and the server isn't loopback; an http link opens only with a loopback
        // server.
        if (_link is not { } link || !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !_server.Url.IsLoopback)
            return;

        try
        {
            // UseShellExecute hands the address to its default handler, and the returned process
            // object is disposed right away.
            using var open = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "The browser didn't open");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _closing.Dispose();

        base.Dispose(disposing);
    }

    private readonly AgentServer              _server;
    private readonly Action<LinkedDevice>     _linked;
    private readonly ILogger                  _logger;
    private readonly CancellationTokenSource _closing = new();

    private readonly Label     _code  = new()
                                        {
                                            AutoSize = true,
                                            Font     = new Font(FontFamily.GenericMonospace, 26, FontStyle.Bold),
                                            Margin   = new Padding(0, 6, 0, 6),
                                            Text     = "…"
                                        };
    /// <summary>
    /// Placeholder text, shown until the first code arrives.
    /// </summary>
    private readonly LinkLabel _url   = new() { AutoSize = true, Text = "solrevo.example/link", Margin = new Padding(0, 0, 0, 8) };
    /// <summary>
    /// A maximum width of 380 with height 0 wraps long messages at 380 pixels, with no limit on
    /// height.
    /// </summary>
    private readonly Label     _state = new()
                                        {
                                            AutoSize    = true,
                                            MaximumSize = new Size(380, 0),
                                            Text        = "Asking the server for a code.",
                                            Margin      = new Padding(0, 4, 0, 10)
                                        };
    private readonly Button    _copy  = new() { AutoSize = true, Text = "Copy code", Enabled = false };
    private readonly Button    _again = new() { AutoSize = true, Text = "New code", Visible = false };
    private readonly Button    _close = new() { AutoSize = true, Text = "Close", DialogResult = DialogResult.Cancel };

    private string? _link;
}
