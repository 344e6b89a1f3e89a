/*
 * The desktop's end of the EFB tablet: the tablet link (TabletLinkProcess) on one side, the shared
 * world's sim hub on the other. While the link is on, the server's frames go on to the tablet
 * (FromServer), and the tablet's hellos and presses go up through the route ServeFromServer hands
 * in, while the server serves the tablet; with no route, nothing goes up and the tablet hears only
 * what this PC sends. The player's switch is LinkOn; switching it raises LinkSwitched, so the sim
 * hub registers again. The flight and settings pages ask the running bridge for a reconnect, and a
 * flight taken up after the program closed asks it for the record the tablet kept.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Tracking;
using BelveRo.Data.Efb;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Efb;

/// <summary>Carries the tablet's messages between its link and the server.</summary>
public sealed class EfbBridge(ITabletLink link, ILogger<EfbBridge> logger)
{
    /// <summary>The two names the tablet speaks under.</summary>
    public const string Hello = "CHARTERINC_EFB_HELLO", Action = "CHARTERINC_EFB_ACTION";

    /// <summary>The bridge started last, for the pages' reconnect.</summary>
    private static EfbBridge? _running;

    private volatile Action<string, string>? _up;
    private volatile bool _linkOn = true;
    private int _started;

    /// <summary>The player's switch for the tablet link.</summary>
    public bool LinkOn
    {
        get => _linkOn;
        set
        {
            if (_linkOn == value) return;
            _linkOn = value;
            logger.LogInformation("The tablet link is switched {State}", value ? "on" : "off");
            LinkSwitched?.Invoke();
        }
    }

    /// <summary>LinkOn changed.</summary>
    public event System.Action? LinkSwitched;

    /// <summary>Whether the tablet has spoken since the program started.</summary>
    public bool HeardThisSession { get; private set; }

    /// <summary>Whether a reconnect can be asked now: a bridge runs, its link is on and can start afresh.</summary>
    public static bool CanReconnect => _running is { LinkOn: true } bridge && bridge.Link.CanReconnect;

    private ITabletLink Link => link;

    /// <summary>Listens to the tablet; later calls do nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        link.ListenToJs(Hello);
        link.ListenToJs(Action);
        link.JsMessageReceived += OnJs;
        _running = this;
    }

    /// <summary>Starts the running bridge's link afresh.</summary>
    public static void AskReconnect()
    {
        if (CanReconnect) _running!.Link.Reconnect();
    }

    /// <summary>A frame the server made for the tablet.</summary>
    public void FromServer(string eventName, string json)
    {
        if (!LinkOn) return;
        if (!link.SendToJs(eventName, json))
            logger.LogDebug("The server's {Event} for the tablet couldn't be sent: the link isn't up", eventName);
    }

    /// <summary>How long the tablet's record is waited for once asked.</summary>
    private static readonly TimeSpan RecordWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// What the tablet kept from a time on, for a flight taken up after the program closed: asked
    /// on the record event, its parts read until all have come or the wait runs out, each row a
    /// sample. Empty while the link is off or can't send.
    /// </summary>
    public async Task<IReadOnlyList<SimSample>> AskRecordAsync(DateTime sinceUtc)
    {
        long ask = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var parts = new ConcurrentDictionary<int, EfbRecordPart>();
        var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnRecord(object? sender, JsMessage message)
        {
            if (message.Name != EfbContract.RecordEvent) return;
            EfbRecordPart? part;
            try { part = EfbContract.Deserialize<EfbRecordPart>(message.Data); }
            catch (JsonException) { return; }
            if (part is null || part.Ask != ask) return;
            parts[part.Part] = part;
            if (parts.Count >= part.Of) all.TrySetResult();
        }
        link.ListenToJs(EfbContract.RecordEvent);
        link.JsMessageReceived += OnRecord;
        try
        {
            var asked = EfbContract.Serialize(new EfbRecordAsk(EfbContract.Version, ask, sinceUtc.ToString("O", CultureInfo.InvariantCulture)));
            if (!LinkOn || !link.SendToJs(EfbContract.RecordAskEvent, asked)) return [];
            try { await all.Task.WaitAsync(RecordWait); }
            catch (TimeoutException) { logger.LogInformation("The tablet's record came in {Count} parts within {Seconds} s, not all", parts.Count, RecordWait.TotalSeconds); }
        }
        finally { link.JsMessageReceived -= OnRecord; }
        return parts.Values.OrderBy(p => p.Part)
            .SelectMany(p => p.Samples.Select(f => TabletRecord.Sample(f, p.Title, p.AtcModel)))
            .OfType<SimSample>().ToList();
    }

    /// <summary>The route up to the server while it serves the tablet; null: this PC keeps the tablet.</summary>
    public void ServeFromServer(Action<string, string>? up) => _up = up;

    private void OnJs(object? sender, JsMessage message)
    {
        if (message.Name is not (Hello or Action)) return;
        HeardThisSession = true;
        if (LinkOn && _up is { } up) up(message.Name, message.Data);
    }
}
