/*
 * Names the methods of the sim and tracker hubs as interfaces, so each wire name is a nameof and a
 * server's hub can take them as its own (Hub<ISimReceiver> implementing ISimSender, or a tracker hub
 * implementing ITrackerReceiver). Every name equals a constant of SimHubContract or
 * TrackerHubContract; the parameters are the payloads SimHubClient and TrackerConnection send.
 */
using BelveRo.Contracts;

namespace BelveRo.Online;

/// <summary>What the sim hub sends this PC (<see cref="SimHubContract"/>'s server-to-client names).</summary>
public interface ISimReceiver
{
    /// <summary>Tablet output: the event's name and its JSON.</summary>
    Task TabletOut(string eventName, string json);

    /// <summary>An order for this PC's sim.</summary>
    Task Order(SimOrder order);

    /// <summary>The hub takes or lets go of the sim.</summary>
    Task Holding(SimHolding holding);

    /// <summary>A cabin move.</summary>
    Task Cabin(SimCabin cabin);
}

/// <summary>What this PC asks of the sim hub (<see cref="SimHubContract"/>'s client-to-server names).</summary>
public interface ISimSender
{
    /// <summary>Registers this PC, on every connect.</summary>
    Task<SimRegistration> Register(SimRegister register);

    /// <summary>This PC's presence.</summary>
    Task Presence(SimPresence presence);

    /// <summary>The tablet's event out: its name and its JSON.</summary>
    Task TabletIn(string eventName, string json);

    /// <summary>The result of an order.</summary>
    Task OrderDone(SimOrderDone done);

    /// <summary>A press the tablet worked through this PC.</summary>
    Task<SimPressAnswer> Press(string action);

    /// <summary>The crew's SimBrief pilot identifier.</summary>
    Task SimBrief(string? name);

    /// <summary>The crew's press on this cockpit's own flight.</summary>
    Task<SimPressAnswer> FlightPress(SimFlightPress press);
}

/// <summary>What the tracker hub takes from a recording PC (<see cref="TrackerHubContract"/>'s client-to-server names).</summary>
public interface ITrackerReceiver
{
    /// <summary>A flight's throttled positions.</summary>
    Task<ReportAck> Report(Guid sessionId, PositionReport[] positions);

    /// <summary>A streamed flight's batch of samples.</summary>
    Task<SampleAck> Samples(Guid sessionId, SampleBatch batch);

    /// <summary>The live map's first paint; the deltas follow as LiveFlights.</summary>
    Task<LiveFlightsSnapshot> WatchLive();

    /// <summary>No more live map pushes.</summary>
    Task UnwatchLive();
}
