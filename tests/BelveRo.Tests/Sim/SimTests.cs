/*
 * Runs the simulator link, the ramp connection and the model scanner against SimHost, a
 * process-wide host whose aircraft and running flag every test shares. Each test builds its own
 * SimConnectManager or RampSimConnection and starts it. It then polls with Until for the
 * connection or a first sample before asserting. A test that changes the host's state puts it
 * back, so the tests that follow still find the sim up and the aircraft unchanged.
 */
using BelveRo.Core.Tracking;
using BelveRo.Sim.Ramp;
using BelveRo.Sim.Tracking;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.FlightSimulator.SimConnect;

namespace BelveRo.Tests.Sim;

/// <summary>
/// The simulator link against the SimConnect stand-in, whose host keeps one parked aircraft. One class, so
/// the tests that share the host run one after another (with the links' tests, in one collection).
/// </summary>
[Collection(SimTests.Host)]
public sealed class SimTests
{
    /// <summary>The collection of every test that reaches the stand-in's one host.</summary>
    public const string Host = "SimHost";

    /// <summary>
    /// Sets both the normal and the fast sample interval to sampleMs, so the test gets one polling
    /// rate whichever interval the manager uses. The null logger discards all output.
    /// </summary>
    static SimConnectManager Manager(int sampleMs = 50) =>
        new(NullLogger<SimConnectManager>.Instance, TimeProvider.System, new TrackingOptions { SampleIntervalMs = sampleMs, FastSampleIntervalMs = sampleMs });

    /// <summary>
    /// Polls done every 20 ms for up to five seconds, then asserts it once more. A condition that
    /// never holds fails the test instead of hanging it, and one that turns true at the deadline
    /// still passes.
    /// </summary>
    internal static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
        Assert.True(done());
    }

    [Fact]
    public void Connects_samples_the_aircraft_and_drops_when_the_sim_quits()
    {
        using var sim = Manager();
        try
        {
            sim.Start();
            Until(() => sim.State == SimConnectionState.Connected && sim.SimRunning && sim.LatestSample is not null);
            var s = sim.LatestSample!;
            Assert.Equal("Stand-in Light Jet", s.AircraftTitle);
            Assert.True(s.OnGround && s.ParkingBrakeSet);
            // The three tank quantities must add up to the reported total, compared to six decimal
            // places.
            Assert.Equal(s.FuelLeftMainGal + s.FuelRightMainGal + s.FuelCenterGal, s.FuelTotalGal, 6);
            Assert.NotNull(sim.FlightSinceUtc);

            // After the host quits, the link should drop to Disconnected, record that the sim
            // closed it and clear the flight start time.
            SimHost.Quit();
            Until(() => sim.State == SimConnectionState.Disconnected);
            Assert.True(sim.ClosedBySim);
            Assert.False(sim.SimRunning);
            Assert.Null(sim.FlightSinceUtc);
        }
        finally
        {
            // Puts the shared host's running flag back even when an assertion fails, so later
            // tests in the collection can connect.
            SimHost.Running = true;
        }
    }

    [Fact]
    public async Task Fuel_written_to_the_tanks_reads_back_within_their_capacity()
    {
        using var sim = Manager(0);
        // Reading the tanks before Start yields zero capacity rather than throwing.
        Assert.Equal(0, (await sim.ReadFuelTanksAsync(CancellationToken.None)).CapacityGal.Sum());

        sim.Start();
        Until(() => sim.Connected);
        var before = await sim.ReadFuelTanksAsync(CancellationToken.None);
        Assert.Equal([300, 300, 200, 0, 0, 0, 0], before.CapacityGal);

        // The second tank is asked for 400 gallons but holds 300, so it reads back capped: 120 +
        // 300 + 50 = 470.
        sim.SetFuelTanks([120, 400, 50, 0, 0, 0, 0]);
        var after = await sim.ReadFuelTanksAsync(CancellationToken.None);
        Assert.Equal([120, 300, 50, 0, 0, 0, 0], after.QuantityGal);
        Assert.Equal(470, after.TotalGal);
    }

    [Fact]
    public void Restore_and_the_seatbelt_sign_reach_the_aircraft()
    {
        using var sim = Manager();
        sim.Start();
        Until(() => sim.LatestSample is not null);
        var at = sim.LatestSample!;

        // Heading, center fuel and the seatbelt switch change together, and the wait needs a
        // sample showing all three. The second Restore and toggle return the shared aircraft to
        // the state the test found it in.
        sim.Restore(at with { HeadingTrueDeg = 90, FuelCenterGal = 10 });
        sim.ToggleSeatbeltSign();
        Until(() => sim.LatestSample is { HeadingTrueDeg: 90, FuelCenterGal: 10 } now && now.SeatbeltSwitchOn != at.SeatbeltSwitchOn);
        sim.Restore(at);
        sim.ToggleSeatbeltSign();
        Until(() => sim.LatestSample is { } back && back.HeadingTrueDeg == at.HeadingTrueDeg && back.SeatbeltSwitchOn == at.SeatbeltSwitchOn);
    }

    [Fact]
    public void A_message_sent_to_the_tablet_reaches_a_link_listening_for_its_name()
    {
        using var pages = Manager(0);
        using var app = Manager(0);
        var heard = new List<JsMessage>();
        pages.JsMessageReceived += (_, m) => { lock (heard) heard.Add(m); };
        pages.ListenToJs("TEST_EFB_FLIGHT");
        pages.Start();
        app.Start();
        Until(() => pages.Connected && app.Connected);
        // A manager that was never started cannot send, so SendToJs returns false.
        Assert.False(new SimConnectManager(NullLogger<SimConnectManager>.Instance, TimeProvider.System, new()).SendToJs("TEST_EFB_FLIGHT", "{}"));

        // Sent again until the pages' listen has gone through to the sim.
        Until(() =>
        {
            app.SendToJs("TEST_EFB_FLIGHT", "{\"leg\":1}");
            Thread.Sleep(100);
            // The list is locked both here and in the handler, since messages can arrive while the
            // test reads it.
            lock (heard) return heard.Contains(new JsMessage("TEST_EFB_FLIGHT", "{\"leg\":1}"));
        });
    }

    [Fact]
    public async Task The_ramp_lists_places_finds_and_removes_an_aircraft_beside_the_user()
    {
        using var ramp = new RampSimConnection(NullLogger<RampSimConnection>.Instance);
        ramp.Start();
        Until(() => ramp.Connected);
        var ct = CancellationToken.None;

        var titles = await ramp.ListAsync(ct);
        var jet = Assert.Single(titles);
        Assert.Equal(["Stand-in House"], jet.Liveries);
        var user = (await ramp.UserAsync(ct))!;
        Assert.Equal(16.25, user.WingspanM);

        // Parks the only listed aircraft 0.001 degrees of latitude beside the user, heading 90.
        // WhereAsync must report that latitude to nine places with the aircraft on the ground, and
        // the traffic list must hold just that position.
        var parked = await ramp.ParkAsync(jet.Title, "", "HB-SIM", user.Latitude + 0.001, user.Longitude, 90, ct);
        var id = parked.ObjectId!.Value;
        var at = (await ramp.WhereAsync(id, ct))!;
        Assert.Equal(user.Latitude + 0.001, at.Latitude, 9);
        Assert.Equal(0, at.AboveGroundFt);
        Assert.Equal([[user.Latitude + 0.001, user.Longitude]], await ramp.TrafficAsync(500, ct));

        ramp.Remove(id);
        // Remove is not awaited, so the test polls the traffic list until it is empty.
        Until(() => ramp.TrafficAsync(500, ct).Result.Count == 0);
    }

    [Fact]
    public async Task A_refused_ramp_request_settles_with_the_sims_reason()
    {
        using var ramp = new RampSimConnection(NullLogger<RampSimConnection>.Instance);
        ramp.Start();
        Until(() => ramp.Connected);

        // The host refuses this creation, so the result has no object id and carries the sim's
        // reason text.
        var made = await ramp.CreateAsync("Stand-in Light Jet", "", "HB-SIM", "LSZH", CancellationToken.None);
        Assert.Equal(new RampCreated(null, "CREATE_OBJECT_FAILED"), made);
        // A refused placement likewise settles without an object id.
        Assert.Null((await ramp.PlaceAsync("", 47, 8, 0, CancellationToken.None)).ObjectId);
    }

    [Fact]
    public async Task A_model_scan_reads_the_loaded_aircraft()
    {
        using var sim = Manager(0);
        // Scanning a manager that has not been started throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ModelScanner.ScanAsync(sim, NullLogger.Instance));
        sim.Start();
        Until(() => sim.Connected);

        var scan = await ModelScanner.ScanAsync(sim, NullLogger.Instance);
        Assert.Equal(("Stand-in Light Jet", "SLJ", 2), (scan.Title, scan.AtcModel, scan.Engines));
        Assert.Equal((800, 414.7, null), (scan.FuelCapacityGal, scan.DesignCruiseKt, scan.MaxZeroFuelWeightLb));
    }
}
