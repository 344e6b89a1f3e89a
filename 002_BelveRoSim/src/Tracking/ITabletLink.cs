/*
 * The tablet's link as the app and the agent use it, whichever side carries it: the app's side
 * (TabletLinkProcess, which starts a copy of the program and talks to it over a pipe) or the
 * copy's own side (SimConnectManager, which reaches the tablet's pages through the simulator).
 * Beat and Hold come from the pipe; a link that keeps no watch on the pipe has nothing to do for
 * them, which their default bodies say.
 */
namespace BelveRo.Sim.Tracking;

/// <summary>
/// A link to the EFB tablet's pages inside the simulator: named JS events go to the pages, and the events
/// the pages raise under a listened-for name come back as <see cref="JsMessage"/>s.
/// </summary>
public interface ITabletLink
{
    /// <summary>True while the link reaches the simulator at all.</summary>
    bool Connected { get; }

    /// <summary>True while a message sent now would reach the tablet's pages.</summary>
    bool Ready { get; }

    /// <summary>Whether <see cref="Reconnect"/> can start the link afresh.</summary>
    bool CanReconnect { get; }

    /// <summary>Raised when the link has come up and listens for the names asked of it.</summary>
    event EventHandler? LinkReady;

    /// <summary>Raised, on any thread, for each event the pages raise under a listened-for name.</summary>
    event EventHandler<JsMessage>? JsMessageReceived;

    /// <summary>Starts the link; later calls do nothing.</summary>
    void Start();

    /// <summary>Sends one named event with its data to the pages; false when it could not be sent.</summary>
    bool SendToJs(string eventName, string data);

    /// <summary>Listens for a name from now on, on this and every later connection.</summary>
    void ListenToJs(string eventName);

    /// <summary>Drops the link's connection and makes a new one.</summary>
    void Reconnect();

    /// <summary>The other end of the pipe says it is still there.</summary>
    void Beat() { }

    /// <summary>The pipe has closed: nothing is promised until the next one comes.</summary>
    void Hold() { }
}
