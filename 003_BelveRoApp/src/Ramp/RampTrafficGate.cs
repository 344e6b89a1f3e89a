/*
 * Decides whether the simulated ramp traffic switch is offered and whether it is on. It is offered
 * only to a signed-in character, and then only when the world has it enabled or developer tools
 * are on for an administration account. The account's role is learnt lazily: the first qualifying
 * read starts one background call to the developer service. Success marks the account admin, a 403
 * marks it not admin, and any other failure leaves the role unknown and retries after a minute.
 * Player settings are reloaded on every read, and Changed tells listeners to read again once the
 * role is known.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Ramp;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Ramp;

/// <summary>
/// The display switch for the ramp traffic, per PC: whether the signed-in world has the ramp traffic microservice switched on.
/// <para>
/// Where the world hasn't switched it on, it is offered only with developer mode on an administration account;
/// otherwise the button stays greyed, Why filling the tooltip.
/// </para>
/// </summary>
public sealed class RampTrafficGate
{
    /// <summary>Offered why not, on the menu and the chip: to switch it on is for whoever administers the world.</summary>
    internal const string AdminsOnly = "Admins only: not yet on for every player.";

    private GameSettings settings;
    /// <summary>
    /// The world's switch; its Enabled is read on every call rather than captured once.
    /// </summary>
    private BelveRo.Core.Ramp.RampTrafficOptions bootstrap;
    private BelveRo.Data.IDeveloperService developer;
    private Microsoft.Extensions.Logging.ILogger<RampTrafficGate> core;
    // The per-PC developer-mode question: is this account an administration account.
    // -1 not yet asked, 0 one that is not, 1 one that is; an asked answer is for the session.
    private volatile int _admin;
    /// <summary>
    /// 1 while a role probe is running or has finished with an answer; it is cleared only after a
    /// failed probe.
    /// </summary>
    private int _asking;
    /// <summary>
    /// TickCount64 in milliseconds before which no new probe starts; it starts at 0, so the first
    /// qualifying call is never held back.
    /// </summary>
    private long _askAgainAt;

    // Raised when the account's role is learnt, so the chip and the menu state that waited
    // on it re-read.
    public event System.EventHandler? Changed;

    public RampTrafficGate(
        GameSettings settings,
        BelveRo.Core.Ramp.RampTrafficOptions options,
        BelveRo.Data.IDeveloperService developer,
        Microsoft.Extensions.Logging.ILogger<RampTrafficGate> logger)
    {
        this.settings = settings;
        this.bootstrap = options;
        this.developer = developer;
        this.core = logger;
        // -1 makes Admin null until a probe answers.
        _admin = -1;
    }

    /// <summary>The account's role, once the question's been asked: true an administration account, false one that is not; null not yet.</summary>
    public bool? Admin => _admin < 0 ? null : _admin == 1;

    /// <summary>
    /// Whether to offer the switch at all: a character signed in, and either the world has
    /// switched this on, or the developer mode is on on an administration account.
    /// </summary>
    public bool Offered
    {
        get
        {
            // Settings are loaded on each read, so switching developer tools off takes effect at
            // the next read without restarting.
            bool developerMode = PlayerSettings.Load().DeveloperTools;
            return Offers(settings.Loaded, bootstrap.Enabled, developerMode, AdminNow(developerMode));
        }
    }

    /// <summary>On: the player's turned the simulated ramp traffic on, and it is offered.</summary>
    public bool On
    {
        get
        {
            PlayerSettings player = PlayerSettings.Load();
            // The && short-circuits, so while the player has the traffic off, AdminNow is never
            // called and no probe starts.
            return player.RampTrafficOn && Offers(settings.Loaded, bootstrap.Enabled, player.DeveloperTools, AdminNow(player.DeveloperTools));
        }
    }

    /// <summary>Why it isn't offered: the world hasn't switched it on for every player.</summary>
    public string Why => bootstrap.Enabled ? "" : AdminsOnly;

    /// <summary>
    /// Whether the switch is offered, as two facts: a character signed in, and either the world
    /// has the simulated ramp traffic switched on already, or this PC's mode is on on an account
    /// that administers the world.
    /// </summary>
    internal static bool Offers(bool signedIn, bool worldOn, bool developerTools = false, bool? admin = null)
        => signedIn && (worldOn || (developerTools && admin == true));

    /// <summary>The account's role now: the world's switch needs no question; otherwise the question on first use.</summary>
    private bool? AdminNow(bool developerTools)
        => bootstrap.Enabled ? Admin : AskAdmin(developerTools);

    /// <summary>
    /// Admins only: asks, once per session, what the account is. Null meanwhile and when the
    /// role couldn't be read; a failed read is asked again after a minute.
    /// </summary>
    public bool? AskAdmin(bool developerTools)
    {
        // Returns the cached answer without asking when the role is known, no one is signed in,
        // developer tools are off, or the retry wait is running; for example, a failure at tick
        // 1,000,000 holds every call until tick 1,060,000.
        if (_admin >= 0 || !settings.Loaded || !developerTools || System.Environment.TickCount64 < Interlocked.Read(ref _askAgainAt))
        {
            return Admin;
        }

        // Exchange returns the old value, so only the caller that flips 0 to 1 starts a probe;
        // concurrent callers just get null.
        if (Interlocked.Exchange(ref _asking, 1) == 0)
        {
            // Fire-and-forget: this call still returns null, and the answer arrives later through
            // Changed, raised on a thread-pool thread rather than the UI thread.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // The result is discarded; only whether the call is allowed matters, and
                    // success is taken as an administration account.
                    _ = await developer.TuningAsync();
                    _admin = 1;
                    core.LogInformation("Developer mode on an admin account: what the world hasn't turned on yet is offered on this PC (ramp traffic, the stand's marshaller)");
                    Changed?.Invoke(this, System.EventArgs.Empty);
                }
                catch (CharterApiException ex) when (ex.Status == HttpStatusCode.Forbidden)
                {
                    // Forbidden is a definite answer, so _asking stays 1 and the _admin guard
                    // stops further probes.
                    _admin = 0;
                    core.LogInformation("Developer mode: the account isn't an admin, so nothing the world hasn't turned on is offered ({Reason})", ex.Message);
                    Changed?.Invoke(this, System.EventArgs.Empty);
                }
                catch (System.Exception ex)
                {
                    core.LogInformation("Developer mode: the account's role couldn't be read yet ({Reason}); asked again in a minute", ex.Message);
                    // The retry time is set before _asking is released, so a caller arriving after
                    // the release sees the new wait.
                    Interlocked.Exchange(ref _askAgainAt, System.Environment.TickCount64 + 60_000);
                    Interlocked.Exchange(ref _asking, 0);
                }
            });
        }

        return Admin;
    }
}
