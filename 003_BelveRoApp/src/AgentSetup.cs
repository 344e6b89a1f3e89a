/*
 * Links this PC's background agent to the signed-in account and keeps it running. The sign-in,
 * link, turn-off and sign-out entry points all go through RunAsync. RunAsync runs one change at a
 * time on a single semaphore, turns any failure into the Problem line and raises Changed.
 * EnsureAsync decides whether to keep, relink or skip a link, LinkAsync runs the ask, approve and
 * claim exchange, and RestartAgentAsync or StartAgentIfDue launch the agent process. Separately,
 * Start hooks the sim connection so a launch is checked whenever the sim connects, and BringBack
 * relaunches the agent after an update. Past links are remembered per account in player settings
 * under a hashed email key.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Core.Accounts;
using BelveRo.Online;
using BelveRo.Sim.Tracking;

namespace BelveRo.App;

public sealed class AgentSetup
{
    private readonly SharedWorld _shared;
    private readonly SimConnectManager _sim;
    private readonly ToastService _toasts;
    private readonly ILogger<AgentSetup> _logger;
    /// <summary>
    /// Lets only one setup change run at a time; RunAsync takes and releases it, so a sign-out
    /// can't interleave with a link still in progress.
    /// </summary>
    private readonly SemaphoreSlim _one;
    /// <summary>
    /// Set once by Start so repeated calls don't hook a second StateChanged handler.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Holds 1 while a StartAgentSoon check is queued or running and 0 otherwise; it is swapped
    /// with Interlocked so a burst of connection events runs only one check.
    /// </summary>
    private int _starting;
    /// <summary>
    /// How long to wait for an old agent to exit; polled every 250 ms, that is at most about 40
    /// checks.
    /// </summary>
    private static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(10);
    public AgentSetup(SharedWorld shared, SimConnectManager sim, ToastService toasts, ILogger<AgentSetup> logger)
    {
        _shared = shared;
        _sim = sim;
        _toasts = toasts;
        _logger = logger;
        _one = new(1, 1);
    }
    /// <summary>Where the agent stands: beside the window's own program.</summary>
    public static string AgentPath => Path.Combine(AppContext.BaseDirectory, "CharterIncAgent.exe");
    /// <summary>Whether the agent is installed beside the window.</summary>
    public static bool Installed => File.Exists(AgentPath);
    /// <summary>Why the agent is running - or could be, or isn't to be - here.</summary>
    public string Line => LineOf(Installed, PlayerSettings.Load().SimAgentOn, Mine(), LinkedDevice.Load(), SimAddOns.State(AgentPath));
    /// <summary>
    /// Picks the line in order: not installed, then switched off (where a link for this account
    /// still means it tracks), then no link for this account, then the start-list state. For
    /// example, installed and on with mine null but any set gives the other-account line; mine set
    /// with the list Off gives the switched-off line; any other list state falls to the not-yet
    /// line.
    /// </summary>
    internal static string LineOf(bool installed, bool on, LinkedDevice? mine, LinkedDevice? any, SimListState list) =>
        !installed ? "Comes with the installed Charter Inc."
        : !on ? mine is null
            ? any is null ? "Off on this PC." : "Off here. Linked by hand to another account."
            : "Off here, but linked by hand. It still tracks."
        : mine is null ? any is null ? "Not linked yet." : "Linked to another account."
        : list switch
        {
            SimListState.On => "Linked to this account. MSFS 2024 starts it.",
            SimListState.Off => "Linked to this account. Switched off in MSFS 2024's list.",
            _ => "Linked to this account. Not in MSFS 2024's list yet.",
        };
    /// <summary>Whether signing in here should link the agent.</summary>
    public bool CanLink => Installed && PlayerSettings.Load().SimAgentOn && _shared.Tokens.SignedIn && Mine() is null;
    /// <summary>Fires when the pane's line's changed.</summary>
    public event Action? Changed;
    /// <summary>Why the last change didn't go through - the pane's error line.</summary>
    public string? Problem { get; private set; }
    /// <summary>Starts watching the sim: once it's connected, the agent is started if it's due.</summary>
    public void Start()
    {
        // Without the agent file there is nothing to launch, so no handler is hooked.
        if (!Installed || _watching)
        {
            return;
        }
        _watching = true;
        // Every state change runs this handler, but only a change to Connected queues a launch
        // check.
        _sim.StateChanged += (_, _) => { if (_sim.State == SimConnectionState.Connected) { StartAgentSoon(); } };
    }
    /// <summary>After an update's restart: waits for the old agent to quit, then starts it again
    /// if it's due.</summary>
    public void BringBack()
    {
        if (!Installed)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                Stopwatch waited = Stopwatch.StartNew();
                // Waits until the old agent is gone or QuitWait runs out; if it is still running,
                // StartAgentIfDue skips the launch.
                while (AgentNames.AgentRunning(AppPaths.DataDirectory) && waited.Elapsed < QuitWait)
                {
                    await Task.Delay(250);
                }
                StartAgentIfDue();
            }
            catch (Exception ex)
            {
                // This runs on a task nobody awaits, so failures can only be logged.
                _logger.LogWarning(ex, "The sim agent couldn't be started again after the update stopped");
            }
        });
    }
    /// <summary>Called after a sign-in that came from the player: links this PC to the account
    /// and puts the agent on MSFS 2024's start list.</summary>
    public Task SignedInAsync() => RunAsync(() => EnsureAsync(byHand: false));
    /// <summary>Settings' "Link this PC": the same as a sign-in does, without the toast, and
    /// otherwise says why it isn't.</summary>
    public Task LinkNowAsync() => RunAsync(() => EnsureAsync(byHand: true));
    /// <summary>Settings' "Off on this PC": unlinks this PC, takes the agent off MSFS 2024's start
    /// list, and stops any agent still running.</summary>
    public Task TurnOffAsync() => RunAsync(async () =>
    {
        // Loads any stored link, not just this account's, so turning off also ends a link made
        // under another account.
        LinkedDevice? device = LinkedDevice.Load();
        if (device is not null) { await EndAsync(device); }
        SimAddOns.Disable(_logger);
        AgentNames.AskAgentToQuit(AppPaths.DataDirectory);
        _logger.LogInformation("The sim agent is off on this PC");
    });
    /// <summary>Called before a sign-out: the link's ended first, and the account forgotten so a
    /// later sign-in with the same email links this PC again by itself.</summary>
    public Task SignOutAsync() => RunAsync(async () =>
    {
        // Only a link matching the current email and server is ended; without one, nothing is
        // forgotten and the agent is left running.
        LinkedDevice? device = Mine();
        if (device is null) { return; }
        await EndAsync(device);
        string? email = _shared.Email;
        // Clearing the flag makes LinkedBefore false, so a later remembered sign-in with this
        // email passes LinksByItself again.
        if (email is not null) { Remember(email, false); }
        AgentNames.AskAgentToQuit(AppPaths.DataDirectory);
    });
    private async Task RunAsync(Func<Task> change)
    {
        // When the agent isn't installed nothing runs and Changed isn't raised.
        if (!Installed)
        {
            return;
        }
        await _one.WaitAsync();
        try
        {
            // Cleared before each attempt, so a success wipes the previous error line.
            Problem = null;
            await change();
        }
        catch (Exception ex)
        {
            // Server errors with a known code get their own line, other server errors show their
            // title, and any other exception is reported as an unreachable server.
            Problem = ex is CharterApiException api
                ? api.Code switch { "TOO_MANY_DEVICES" => "Too many devices linked. Unlink one on flight-desk.example.", "DEVICES_OFF" => "The shared world doesn't take the agent yet.", _ => "The server said: " + api.Title }
                : "The server couldn't be reached. Try again later.";
            _logger.LogWarning(ex, "The sim agent's setup didn't go through");
        }
        finally
        {
            // Released even on failure so later changes can run; Changed fires after every
            // attempt, whether it succeeded or not.
            _one.Release();
            Changed?.Invoke();
        }
    }
    private async Task EnsureAsync(bool byHand)
    {
        // Nothing is linked without the agent switched on, a live sign-in and a known email.
        if (!PlayerSettings.Load().SimAgentOn || !_shared.Tokens.SignedIn || _shared.Email is not { } email)
        {
            return;
        }
        LinkedDevice? device = LinkedDevice.Load();
        // A stored link for this email and server is checked against the server's device list, so
        // a link removed on the server is noticed.
        if (device is not null && device.Of(email, _shared.ServerUrl))
        {
            if ((await _shared.Api.DevicesAsync()).Devices.Any(d => d.Id == device.DeviceId))
            {
                KeepInSimList(byHand);
                StartAgentIfDue();
                return;
            }
            // The server no longer knows this device, so the local copy is dropped. An automatic
            // sign-in stops here without relinking, while the settings button goes on to link
            // afresh.
            LinkedDevice.Forget(device.DeviceId);
            _logger.LogInformation("This PC's sim agent was unlinked on the server");
            if (!byHand)
            {
                return;
            }
            device = null;
        }
        else if (!byHand && !LinksByItself(_shared.Tokens.Remembered, LinkedBefore(email), SimHere()))
        {
            // Logs a single reason, testing a past link first, then the sim, then the remembered
            // sign-in.
            _logger.LogInformation("The sim agent isn't linked by itself: {Why}", LinkedBefore(email) ? "the player unlinked it, here or on the website" : !SimHere() ? "MSFS 2024 isn't on this PC (Settings' Link this PC links it)" : "this sign-in isn't remembered on this PC");
            return;
        }
        // A link still stored here for another account or server is ended before the new one is
        // made.
        if (device is not null)
        {
            await EndAsync(device);
        }
        // A failed link throws out to RunAsync before anything is remembered, so only a claimed
        // link sets the flag.
        LinkedDevice linked = await LinkAsync();
        Remember(email, true);
        _logger.LogInformation("The sim agent is linked to this account: {Device}", linked);
        KeepInSimList(byHand);
        // Restarting rather than just starting makes an agent that is already running pick up the
        // new token.
        await RestartAgentAsync();
        if (!byHand)
        {
            _toasts.Show("The sim agent is set up", "It tracks your flights while Charter Inc is closed.", typeof(Pages.SettingsPageViewModel), "Settings", "Connections");
        }
    }
    /// <summary>Whether a sign-in links this PC's agent on its own: a sign-in remembered here,
    /// the account not one already linked here before (<see cref="LinkedBefore"/>), and MSFS 2024
    /// on this PC.</summary>
    internal static bool LinksByItself(bool remembered, bool linkedBefore, bool simHere) => remembered && !linkedBefore && simHere;
    /// <summary>Whether MSFS 2024 is installed here.</summary>
    private static bool SimHere() => SimAddOns.FilePath() is not null;
    /// <summary>Makes sure MSFS 2024's list has the agent on it, quietly; a failed write is tried
    /// again at the next sign-in.</summary>
    private void KeepInSimList(bool byHand)
    {
        // By hand, an entry already On is left as it is and otherwise Enable is tried; a sign-in
        // calls Ensure instead. False means the list wasn't updated.
        bool windows = byHand ? SimAddOns.State(AgentPath) == SimListState.On || SimAddOns.Enable(AgentPath, _logger)
            : SimAddOns.Ensure(AgentPath, _logger);
        if (!windows)
        {
            _logger.LogInformation("The sim agent isn't in MSFS 2024's list yet; it's tried again at the next sign-in");
        }
    }
    /// <summary>The link flow, in-app - <c>ask</c>, approve with the link's terms, then
    /// <c>claim</c>: the token that makes the agent its own sign-in comes back with it
    /// (<see cref="LinkedDevice"/>). A claim that doesn't land straight away is retried.</summary>
    private async Task<LinkedDevice> LinkAsync()
    {
        CharterApi api = _shared.Api;
        // Asks for a link under this machine's name with the kind "agent"; the reply carries the
        // code to approve and the secret to claim with.
        DeviceLinkResponse link = await api.AskForDeviceLinkAsync(new DeviceLinkRequest(Environment.MachineName, "agent"));
        // The terms fetched for the code are passed straight back when approving it.
        await api.ApproveDeviceLinkAsync(link.Code, await api.DeviceLinkTermsAsync(link.Code));
        // Tries 0 to 4 give five claims about a second apart. A null claim means the token isn't
        // ready yet, and after the fifth a TimeoutException reaches RunAsync.
        for (int tries = 0; ; tries++)
        {
            DeviceClaimResponse? claim = await api.ClaimDeviceLinkAsync(link.Secret);
            if (claim is not null)
            {
                var device = new LinkedDevice(_shared.ServerUrl.ToString(), claim.Token, claim.DeviceId, claim.Name, claim.Email, claim.CompanyId);
                // Saved before returning so that Mine and StartAgentIfDue find the new link.
                device.Save();
                return device;
            }
            if (tries >= 4)
            {
                throw new TimeoutException("The link was approved, but its token didn't come.");
            }
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
    /// <summary>Ends this PC's link, giving the server up to ten seconds.</summary>
    private Task EndAsync(LinkedDevice device) => device.EndAsync(_shared.Http, TimeSpan.FromSeconds(10), _logger);
    /// <summary>Asks the agent to go, waits (briefly) for it to, and starts it again, so a changed
    /// token takes effect at once.</summary>
    private async Task RestartAgentAsync()
    {
        string data = AppPaths.DataDirectory;
        // Waits only when AskAgentToQuit reports true; otherwise the launch check follows at once.
        if (AgentNames.AskAgentToQuit(data))
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (AgentNames.AgentRunning(data) && waited.Elapsed < QuitWait)
            {
                await Task.Delay(250);
            }
        }
        StartAgentIfDue();
    }
    private void StartAgentSoon()
    {
        // Only the caller that flips the flag from 0 to 1 queues a check; the others return while
        // it is pending.
        if (Interlocked.Exchange(ref _starting, 1) == 1)
        {
            return;
        }
        _ = Task.Run(() =>
        {
            // The flag is reset in finally so a failed check doesn't block later ones.
            try { StartAgentIfDue(); }
            catch (Exception ex) { _logger.LogWarning(ex, "The sim agent's start couldn't be checked"); }
            finally { Volatile.Write(ref _starting, 0); }
        });
    }
    /// <summary>Starts the agent once the sim's here, the agent's on, a link's here, and nothing's
    /// already running.</summary>
    private void StartAgentIfDue()
    {
        // Every condition is read again on each call, so a setting changed since the event is
        // respected.
        if (!Installed || _sim.State != SimConnectionState.Connected || !PlayerSettings.Load().SimAgentOn)
        {
            return;
        }
        // If an agent is already running, or there is no link for this account, there is nothing
        // to start.
        if (AgentNames.AgentRunning(AppPaths.DataDirectory) || Mine() is null)
        {
            return;
        }
        try
        {
            // Launched directly from the app folder with --from-sim; the returned Process handle
            // is disposed at once because it isn't tracked.
            Process.Start(new ProcessStartInfo { FileName = AgentPath, Arguments = "--from-sim", UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory })?.Dispose();
            _logger.LogInformation("The sim agent started beside the sim");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // Only these kinds of launch failure are caught and logged; any other exception goes
            // to the caller.
            _logger.LogWarning(ex, "The sim agent couldn't be started");
        }
    }
    private LinkedDevice? Mine()
    {
        LinkedDevice? device;
        // Returns the stored link only when it matches the current email and server; with no email
        // or no link it gives null.
        return _shared.Email is { } email && (device = LinkedDevice.Load())?.Of(email, _shared.ServerUrl) == true ? device : null;
    }

    /// <summary>Whether this PC has been linked to this account before (<see cref="Remember"/>).</summary>
    internal static bool LinkedBefore(string email) => PlayerSettings.Load().SimAgentLinked.Contains(Key(email));
    /// <summary>Remembers whether this PC has been linked to the account.</summary>
    internal static void Remember(string email, bool linked)
    {
        PlayerSettings settings = PlayerSettings.Load();
        string key = Key(email);
        // Nothing is written when the set already agrees, so adding a present key or removing an
        // absent one leaves the file as it was.
        if (linked == settings.SimAgentLinked.Contains(key))
        {
            return;
        }
        if (linked) { settings.SimAgentLinked.Add(key); } else { settings.SimAgentLinked.Remove(key); }
        settings.Save();
    }
    /// <summary>The account's key in the set above: a hash of its email, so the file doesn't say whose
    /// accounts this player has had here.</summary>
    internal static string Key(string email) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AccountRules.NormalizeEmail(email)))).Substring(0, 16).ToLowerInvariant();
}
