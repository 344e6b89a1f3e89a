/*
 * Tests the desktop's ramp and tablet link processes with StartCopy replaced, so that instead of a
 * separate process a task in this process connects to the link's named pipe and relays it to a sim
 * connection. The ramp test parks objects through the link, reads their positions and time of day,
 * and removes them one at a time and all at once. The tablet test runs two links, one whose copy
 * connects but never writes and one whose relay beats every 100 ms, and expects only the silent
 * one to be replaced. Until is called on conditions that only become true after the background
 * work goes on.
 */
using System.IO.Pipes;
using BelveRo.App.Efb;
using BelveRo.App.Ramp;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Ramp;
using BelveRo.Sim.Tracking;
using Microsoft.Extensions.Logging.Abstractions;
using static BelveRo.Tests.Sim.SimTests;

namespace BelveRo.Tests.Sim;

/// <summary>
/// The desktop's ramp and tablet links against the SimConnect stand-in, each copy run in this process on
/// the link's own pipe, as its --ramp-link or --tablet-link host runs it.
/// </summary>
[Collection(Host)]
public sealed class LinkTests
{
    static NamedPipeClientStream Connect(string pipe)
    {
        // CurrentUserOnly limits the pipe to the current user, and Asynchronous allows overlapped
        // reads and writes on it.
        var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Connect throws a TimeoutException if the link has not opened its pipe within 30 seconds.
        client.Connect(30_000);
        return client;
    }

    [Fact]
    public async Task A_ramp_link_reports_a_sim_open_before_it_and_takes_away_what_it_made()
    {
        using var stop = new CancellationTokenSource();
        using var link = new RampLinkProcess(NullLogger<RampLinkProcess>.Instance)
        {
            // RampLinkHost's order: the sim is open before the pipe.
            StartCopy = pipe =>
            {
                // The copy runs on a pool thread so StartCopy returns at once, as launching a
                // process would.
                _ = Task.Run(async () =>
                {
                    using var sim = new RampSimConnection(NullLogger<RampSimConnection>.Instance);
                    sim.Start();
                    Until(() => sim.Connected);
                    await new RampLinkRelay(sim, Connect(pipe), NullLogger.Instance).RunAsync(stop.Token);
                });
                return null;
            },
        };
        Assert.True(await link.StartAsync());
        Until(() => link.SimConnected);

        var user = (await link.UserAsync())!;
        // north is added to the user's latitude in degrees, so each parked object sits just north
        // of the user with the same longitude, heading and last argument.
        async Task<uint> Park(double north) =>
            (await link.ParkAsync("Stand-in Light Jet", "", "HB-SIM", user.Latitude + north, user.Longitude, 90, 5)).ObjectId!.Value;
        var id = await Park(0.001);
        // The position read back must match the requested latitude to 9 decimal places.
        Assert.Equal(user.Latitude + 0.001, (await link.WhereAsync(id))!.Latitude, 9);
        Assert.NotNull(await link.TimeOfDayAsync());

        link.Remove(id);
        // Removal is not awaited, so the traffic within 500 is polled until it is empty.
        Until(() => link.TrafficAsync(500).Result.Count == 0);
        await Park(0.001);
        await Park(0.002);
        Assert.Equal(2, (await link.TrafficAsync(500)).Count);
        // Clear removes both objects parked afterwards, again checked by polling until the traffic
        // is empty.
        link.Clear();
        Until(() => link.TrafficAsync(500).Result.Count == 0);
    }

    [Fact]
    public void A_tablet_link_copy_gone_silent_is_replaced_and_one_that_beats_is_kept()
    {
        var clients = new List<Stream>();
        int silentCopies = 0, beatingCopies = 0;
        // A copy is called silent after 300 ms, checked every 50 ms, and replaced 10 ms later,
        // which keeps the test short.
        TabletLinkProcess Link(Action<string> copy) => new(NullLogger<TabletLinkProcess>.Instance)
        {
            SilentFor = TimeSpan.FromMilliseconds(300),
            WatchDelay = (_, ct) => Task.Delay(50, ct),
            RestartDelay = (_, ct) => Task.Delay(10, ct),
            StartCopy = pipe => { _ = Task.Run(() => copy(pipe)); return null; },
        };
        using var silent = Link(pipe =>
        {
            Interlocked.Increment(ref silentCopies);
            // The client is kept open but never written to, so this copy stays connected without
            // ever beating.
            lock (clients) clients.Add(Connect(pipe));
        });
        using var beating = Link(pipe =>
        {
            Interlocked.Increment(ref beatingCopies);
            var sim = new SimConnectManager(NullLogger<SimConnectManager>.Instance, TimeProvider.System, new TrackingOptions());
            // The relay beats every 100 ms, well inside the 300 ms limit.
            _ = new TabletLinkRelay(sim, Connect(pipe), NullLogger.Instance, beatEvery: TimeSpan.FromMilliseconds(100)).RunAsync(CancellationToken.None);
        });
        try
        {
            silent.Start();
            beating.Start();
            Until(() => silent.Connected && beating.Connected);
            // A second silent copy shows the first was judged silent and replaced.
            Until(() => Volatile.Read(ref silentCopies) == 2);
            // 500 ms is longer than the silence limit, so a wrong restart of the beating copy
            // would show in its count.
            Thread.Sleep(TimeSpan.FromMilliseconds(500));
            Assert.Equal(1, Volatile.Read(ref beatingCopies));
            Assert.True(beating.Connected);
        }
        finally
        {
            // The silent copies' clients are disposed only here, so their pipes stay open for the
            // whole test.
            lock (clients) clients.ForEach(c => c.Dispose());
        }
    }
}
