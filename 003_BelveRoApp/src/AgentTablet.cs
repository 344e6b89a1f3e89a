/*
 * Carries the EFB tablet's link for the agent. Want(true) builds a fresh link through the factory,
 * hooks OnJs and, for a process link, OnLinkReady, and then publishes it. FromServer forwards
 * server messages to the tablet, and a flight message gets the way back's ping stamped in. OnJs
 * records every hello or press, passes presses and plain hellos up through Up, and takes hellos
 * that carry a pong as answers. Tick runs once a second and asks the way back for a step: on Ask
 * the hello goes to the server again for a fresh flight message, on Reconnect the link restarts. Both handlers drop anything whose sender is not the current
 * _link.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BelveRo.App.Efb;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Data.Efb;
using BelveRo.Sim.Tracking;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// <summary>
/// Carries the EFB tablet from inside the agent: the server's messages go on to the tablet, and
/// the tablet's hellos and presses go up to the server. While the tablet is carried, the way back
/// checks that it still answers the link's looks and starts the link again when it doesn't.
/// </summary>
internal sealed class AgentTablet : IDisposable
    {
    /// <summary>
    /// Called once on every Want(true), so each time the tablet is carried again it gets a new link
    /// object.
    /// </summary>
    private readonly Func<ITabletLink> _makeLink;
    private readonly TimeProvider _time;
    /// <summary>
    /// Checked before every send and on every tick; while it returns false nothing goes to the
    /// tablet and the way back is held.
    /// </summary>
    private readonly Func<bool> _pagesListen;
    private readonly ILogger _logger;

    /// <summary>
    /// Null while the tablet isn't carried. It is always accessed through Volatile, and its current
    /// value is what the handlers compare each event's sender against.
    /// </summary>
    private ITabletLink? _link;

    // What has been heard from the tablet on the current link.
    private TabletHeard _heard;

    // The tablet's last hello, sent to the server again when the link comes back.
    private volatile string? _helloJson;

    // What the tablet's app said about itself in its last hello.
    private volatile EfbHello? _app;

    // The way back: whether the tablet still answers the link's looks.
    private TabletWayBack _wayBack;

    /// <summary>
    /// UTC ticks of the last accepted hello or press on the current link; zero means nothing has
    /// been heard yet. It is 64-bit, so it goes through Interlocked.
    /// </summary>
    private long _lastWordTicks;

    /// <summary>
    /// The way the agent carries the tablet: creates the link through the factory, listens on it,
    /// and sends what the server says to the tablet. Nothing happens until the tablet is wanted.
    /// </summary>
    public AgentTablet(
        Func<ITabletLink> makeLink,
        TimeProvider time,
        Func<bool> pagesListen,
        ILogger logger)
    {
        _makeLink = makeLink;
        _time = time;
        _pagesListen = pagesListen;
        _logger = logger;

        _heard = new TabletHeard();
        // Replaced by a fresh way back on every Want(true), so pings and reconnect counts never
        // carry over from an earlier link.
        _wayBack = new TabletWayBack(_time.GetUtcNow().ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Where the tablet's hellos and presses go: the event's name and its JSON.
    /// </summary>
    public Action<string, string>? Up { get; set; }

    /// <summary>Raised when the tablet speaks for the first time on a link.</summary>
    public event Action? FirstHeard;

    /// <summary>The tablet is being carried just now: its link is up.</summary>
    public bool On => Volatile.Read(ref _link) != null;

    /// <summary>The tablet is carried, and it has spoken at least once.</summary>
    public bool Heard => On && Volatile.Read(ref _heard).Heard;

    /// <summary>The tablet has said anything within <see cref="HeardWithin"/>.</summary>
    public bool HeardLately(DateTime nowUtc)
    {
        if (On)
        {
            long heard = Interlocked.Read(ref _lastWordTicks);
            // A zero stamp fails the first test, so a new link reads as not heard lately until its
            // first word, however recently it started.
            if (heard > 0 && nowUtc.Ticks - heard <= HeardWithin.Ticks)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// What the tablet's app said about itself; <see langword="null"/> while the app hasn't said
    /// hello at all.
    /// </summary>
    public EfbHello? App => _app;

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Carry the tablet, or let it go. Idempotent.
    /// </summary>
    public void Want(bool on)
    {
        ITabletLink? link = Volatile.Read(ref _link);
        // Asking for the state already in force returns here, which makes repeated calls no-ops.
        if (on == (link != null))
        {
            return;
        }

        if (!on)
        {
            // _link is cleared before the handlers are unhooked and the link disposed, so anything
            // the old link still raises fails the sender check in OnJs and OnLinkReady.
            Volatile.Write(ref _link, null);
            link!.JsMessageReceived -= OnJs;
            if (link is TabletLinkProcess stopping)
            {
                stopping.LinkReady -= OnLinkReady;
            }

            (link as IDisposable)?.Dispose();
            _logger.LogInformation(
                "The tablet's link stops: the agent no longer carries the tablet");
            return;
        }

        DateTime now = Now;

        // A fresh record for a fresh tablet.
        TabletHeard heard = new();
        heard.Started(now);
        Volatile.Write(ref _heard, heard);
        Volatile.Write(ref _wayBack, new TabletWayBack(_time.GetUtcNow().ToUnixTimeMilliseconds()));
        Interlocked.Exchange(ref _lastWordTicks, 0);
        _helloJson = null;
        _app = null;

        link = _makeLink();
        // Only these two names are listened for, and OnJs also rejects any other name it might
        // receive.
        link.ListenToJs("CHARTERINC_EFB_HELLO");
        link.ListenToJs("CHARTERINC_EFB_ACTION");
        link.JsMessageReceived += OnJs;
        // Only a process link offers LinkReady, so for other links a restart never resends the
        // hello.
        if (link is TabletLinkProcess started)
        {
            started.LinkReady += OnLinkReady;
        }

        // Published before Start, so events the link raises while starting already pass the sender
        // check.
        Volatile.Write(ref _link, link);

        if (link is TabletLinkProcess process)
        {
            process.Start();
        }

        _logger.LogInformation(
            "The tablet's link starts: the server's messages go on to the tablet, and its hellos and presses up to the server"
            );
    }

    /// <summary>
    /// Pass a message from the server on to the tablet; the flight message carries the way back's
    /// ping. Nothing is sent while the tablet isn't carried or the pages don't listen, nor when the
    /// message is too large.
    /// </summary>
    public void FromServer(string eventName, string json)
    {
        ITabletLink? link = Volatile.Read(ref _link);
        if (link == null || !_pagesListen())
        {
            return;
        }

        TabletWayBack wayBack = Volatile.Read(ref _wayBack);
        long? ping = null;

        // Only the flight message carries a ping. Its JSON must parse to an object, and a "ping"
        // property is then added or overwritten. Non-object or unreadable JSON is logged and
        // dropped.
        if (eventName == "CHARTERINC_EFB_FLIGHT")
        {
            try
            {
                if (JsonNode.Parse(json) is not JsonObject flight)
                {
                    _logger.LogWarning(
                        "The server's flight message for the tablet isn't one");
                    return;
                }

                ping = wayBack.Ping;
                flight["ping"] = ping;

                json = flight.ToJsonString();
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex,
                    "The server's flight message for the tablet couldn't be read");
                return;
            }
        }

        // Measured after the ping is stamped in, so the 8000-byte limit applies to the exact text
        // that would be sent.
        if (EfbContract.Bytes(json) > 8000)
        {
            _logger.LogWarning(
                "The server's {Event} message for the tablet ({Bytes} bytes) is past {Most} bytes; not sent",
                eventName,
                EfbContract.Bytes(json),
                8000);
            return;
        }

        // When the link refuses the message, the ping is not recorded as sent.
        if (!link.SendToJs(eventName, json))
        {
            return;
        }

        // A ping is recorded only after a successful send, so the way back waits only for answers
        // to pings that actually went out.
        if (ping.HasValue)
        {
            wayBack.Sent(ping.Value, Now);
        }
    }

    /// <summary>
    /// Send the tablet's last hello up to the server again. Nothing is sent while no hello is held
    /// (the tablet hasn't said hello yet).
    /// </summary>
    public void HelloServerAgain()
    {
        if (!On)
        {
            return;
        }

        // Read once into a local, because OnJs can replace the field at any moment.
        string? hello = _helloJson;
        if (hello != null)
        {
            Up?.Invoke("CHARTERINC_EFB_HELLO", hello);
        }
    }

    /// <summary>
    /// The agent's once-a-second pass: keeps the record of the simulator's connection and lets the
    /// way back look at the tablet, starting the link again when the tablet stops answering.
    /// </summary>
    public void Tick(bool simConnected)
    {
        ITabletLink? link = Volatile.Read(ref _link);
        if (link == null)
        {
            return;
        }

        DateTime now = Now;
        TabletHeard heard = Volatile.Read(ref _heard);
        TabletWayBack wayBack = Volatile.Read(ref _wayBack);

        // The simulator record is kept up even while the pages don't listen, because it is updated
        // before that check.
        heard.Sim(simConnected, now);

        if (!_pagesListen())
        {
            wayBack.Hold();
            return;
        }

        if (heard.Holding(now))
        {
            return;
        }

        // Pings(_app) is false while no hello is known or the app predates 0.9.3.
        TabletWayBack.Step step = wayBack.Look(Pings(_app), link.Ready, now);
        // The look: the server is asked for the flight again, and its flight message carries the
        // ping (FromServer), which the tablet's pong answers.
        if (step == TabletWayBack.Step.Ask)
        {
            HelloServerAgain();
        }
        else if (step == TabletWayBack.Step.Reconnect)
        {
            _logger.LogWarning(
                "The tablet said nothing within {Seconds:0} s of the link's look going out: its presses may not reach the agent, so the link starts again ({Try} of {Most})",
                TabletWayBack.PongWait.TotalSeconds,
                wayBack.Reconnects,
                3);
            // Restarts the same link object in place; the logged count comes from the way back,
            // against a most of 3.
            link.Reconnect();
        }
    }

    /// <summary>
    /// Bring the link back, on the agent's menu.
    /// </summary>
    public void Reconnect()
    {
        ITabletLink? link = Volatile.Read(ref _link);
        if (link == null)
        {
            return;
        }

        _logger.LogInformation("Reconnect the tablet: asked from the agent's menu");
        // The way back is told before the link restarts, so its state is already reset when the
        // restart's events arrive.
        Volatile.Read(ref _wayBack).Reconnected();
        link.Reconnect();
    }

    // The installed app pings from 0.9.3.
    private static readonly Version PingingApp = new(0, 9, 3);

    /// <summary>How long a tablet counts as heard lately after its last word.</summary>
    public static readonly TimeSpan HeardWithin =
        TabletWayBack.PingEvery + TabletWayBack.PongWait + TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether the EFB app's hello names a release that answers the link's looks: 0.9.3 and later,
    /// but not a pre-release of 0.9.3.
    /// </summary>
    internal static bool Pings(EfbHello? hello)
    {
        string? app = hello?.App;
        if (app == null)
        {
            return false;
        }

        // Drops anything after '+', then anything after '-'. For example, "0.9.3-beta+7" gives
        // core "0.9.3-beta" and parses "0.9.3"; it compares equal to PingingApp but has a dash, so
        // the result is false. "0.9.3+7" has no dash and gives true, and "1.0-rc" gives 1.0.0,
        // which is later, so true.
        string core = app.Trim().Split('+')[0];
        int dash = core.IndexOf('-');
        if (!Version.TryParse(dash < 0 ? core : core[..dash], out Version? version))
        {
            return false;
        }

        // Version.Build is -1 for a two-part string, so Math.Max turns "0.9" into 0.9.0, which is
        // below 0.9.3. Revision is left out of the comparison.
        int by = new Version(version.Major, version.Minor, Math.Max(0, version.Build))
            .CompareTo(PingingApp);
        return by > 0 || (by == 0 && dash < 0);
    }

    internal void OnJs(object? sender, JsMessage message)
    {
        // Events from a link that is no longer current, and names other than the two listened for,
        // are ignored before any state changes.
        if (sender != Volatile.Read(ref _link) || message.Name is not ("CHARTERINC_EFB_HELLO" or "CHARTERINC_EFB_ACTION"))
        {
            return;
        }

        // Any word at all is the tablet's presence.
        DateTime now = Now;
        // Any accepted message, hello or press, counts as a word and refreshes HeardLately and the
        // way back.
        Interlocked.Exchange(ref _lastWordTicks, now.Ticks);
        Volatile.Read(ref _wayBack).Heard(now);

        // FirstHeard is raised only when Spoke returns true for the current record.
        if (Volatile.Read(ref _heard).Spoke())
        {
            FirstHeard?.Invoke();
        }

        if (message.Name == "CHARTERINC_EFB_ACTION")
        {
            Up?.Invoke(message.Name, message.Data);
            return;
        }

        // A hello that carries a pong answers the link's look and isn't passed up.
        EfbHello? hello = Read(message.Data);
        // A pong answers a look: it is never passed up and never stored as the hello to resend. It
        // fills _app only when no hello is known yet, so it can't overwrite a real one.
        if (hello != null && hello.Pong > 0)
        {
            _logger.LogDebug("The tablet answered the link's look {Ping}", hello.Pong);
            _app ??= hello;
            return;
        }

        // An unreadable hello comes here with hello null. _app becomes null, but the raw JSON is
        // still kept for resending and passed up, and the log shows "?" and 0.
        EfbHello? heard = hello;
        string json = message.Data;
        _app = heard;
        _helloJson = json;

        _logger.LogInformation(
            "The EFB app said hello (app {App}, contract {Version})",
            hello?.App ?? "?",
            hello?.V ?? 0);

        Up?.Invoke(message.Name, message.Data);
    }

    internal void OnLinkReady(object? sender, EventArgs e)
    {
        if (sender != Volatile.Read(ref _link))
        {
            return;
        }

        // The link came back: the same hello asks the server for the flight again.
        HelloServerAgain();
        // The hello is resent before the way back is told the link restarted.
        Volatile.Read(ref _wayBack).Restarted(Now);
    }

    private EfbHello? Read(string json)
    {
        try
        {
            // Only a JsonException is turned into null; any other exception goes to the caller.
            return EfbContract.Deserialize<EfbHello>(json);
        }
        catch (JsonException ex)
        {
            _logger.LogDebug(ex, "A hello from the tablet couldn't be read");
            return null;
        }
    }

    /// <summary>
    /// Does nothing when the tablet isn't carried.
    /// </summary>
    public void Dispose() => Want(false);
}
