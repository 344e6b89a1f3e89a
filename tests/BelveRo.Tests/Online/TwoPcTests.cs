/*
 * Two PCs of one account on the stand-in's sim hub, through 001's SimHubClient as the desktop
 * program (its account token) and the agent (its device token) join it: the desktop's flight press
 * carried out by the agent, the tablet's frames passed between them, and a streamed flight's cabin
 * run on the server.
 */
using System.Threading.Channels;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Online;

namespace BelveRo.Tests.Online;

/// <summary>
/// The GameServerHost fixture is shared by every test in the class; each test makes its own company
/// and devices through TwoPcsAsync.
/// </summary>
public sealed class TwoPcTests(GameServerHost server) : IClassFixture<GameServerHost>
{
    /// <summary>
    /// Bounds each wait for a hub event so a missing message fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>An account's desktop and its linked agent, both registered on the sim hub.</summary>
    private async Task<(SimHubClient Desktop, SimHubClient Agent, CharterApi Api, CompanyResponse Company, string Device)> TwoPcsAsync()
    {
        var (tokens, api, company) = await server.CompanyAsync();
        // Linking runs in three steps: ask for a link, approve its code with the terms fetched for
        // that code, then claim it with the secret to get the agent's device token.
        var link = await api.AskForDeviceLinkAsync(new DeviceLinkRequest("PC", "agent"));
        await api.ApproveDeviceLinkAsync(link.Code, await api.DeviceLinkTermsAsync(link.Code));
        var device = (await api.ClaimDeviceLinkAsync(link.Secret))!.Token;

        // The desktop fetches the account's access token for each connection, while the agent
        // always sends the fixed device token.
        var desktop = SimHubClient.Create(server.Server.BaseAddress, async () => await tokens.AccessTokenAsync(),
            () => new SimRegister(SimClientKinds.Desktop, "1", true), server.Hub);
        var agent = SimHubClient.Create(server.Server.BaseAddress, () => Task.FromResult<string?>(device),
            () => new SimRegister(SimClientKinds.Agent, "1", true), server.Hub);
        // With &&, the desktop is started only if the agent started.
        Assert.True(await agent.StartAsync() && await desktop.StartAsync());
        return (desktop, agent, api, company, device);
    }

    [Fact]
    public async Task TheDesktopsStartIsTheAgentsOrderAndItsAnswerTheDesktops()
    {
        var (desktop, agent, _, _, _) = await TwoPcsAsync();
        await using var _ = desktop;
        await using var __ = agent;
        // The agent answers every order with its kind and purpose as text, so the answer shows
        // which order reached it.
        agent.Order += order => agent.OrderDoneAsync(new SimOrderDone(order.Id, true, order.Kind + " " + order.Purpose));

        var answer = await desktop.FlightPressAsync(new SimFlightPress("start", "company"));

        // "start leg" shows the agent got an order of kind "start" with purpose "leg"; the
        // registration flags show the hub allowed tablet frames and a server cabin.
        Assert.Equal((true, true, "start leg"), (desktop.Registration is { TabletFrames: true, CabinOnServer: true }, answer!.Ok, answer.Text));
    }

    [Fact]
    public async Task TheAgentsTabletFrameReachesTheDesktop()
    {
        var (desktop, agent, _, _, _) = await TwoPcsAsync();
        await using var _ = desktop;
        await using var __ = agent;
        var heard = new TaskCompletionSource<(string, string)>();
        desktop.TabletOut += (name, json) => heard.TrySetResult((name, json));

        // The frame goes in through the agent and is expected out on the desktop unchanged, name
        // and JSON alike.
        await agent.TabletInAsync("ofp", "{\"leg\":1}");

        Assert.Equal(("ofp", "{\"leg\":1}"), await heard.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task AStreamedFlightsServerCabinMovesWithItsSamplesAndAnswersAPress()
    {
        var (desktop, agent, api, company, device) = await TwoPcsAsync();
        await using var _ = desktop;
        await using var __ = agent;
        // An unbounded channel keeps cabin events raised between reads instead of losing them.
        var cabins = Channel.CreateUnbounded<SimCabin>();
        desktop.Cabin += cabin => cabins.Writer.TryWrite(cabin);
        var phenom = await server.FlyingAsync(company);
        // Stream and ServerCabin are set so the flight's samples arrive over the tracker and its
        // cabin runs on the server.
        var session = await api.StartFlightAsync(new StartFlightRequest(phenom.Id, nameof(FlightPurpose.Company), "cabin", Stream: true, ServerCabin: true));
        // The tracker signs in with the agent's device token.
        await using var tracker = TrackerConnection.Create(server.Server.BaseAddress, () => Task.FromResult<string?>(device), configure: server.Hub);
        await tracker.StartAsync();
        // The first 20 samples moving at 5 knots or more, sent below as two batches of 10.
        var flown = (await server.FlownAsync()).Where(s => s.GroundSpeedKt >= 5).Take(20).ToList();

        // Each batch's cabin stands at the batch's last sample.
        foreach (var batch in flown.Chunk(10))
        {
            var ack = await tracker.SamplesAsync(session.Id, new SampleBatch(SampleBatches.Encode(batch)));
            // The cabin event following each batch must stand at the time of the batch's last
            // sample, as acknowledged.
            Assert.Equal(ack.LastSampleUtc, (await cabins.Reader.ReadAsync().AsTask().WaitAsync(Wait)).AtUtc);
        }
        var pressed = await desktop.PressAsync("sign-off");

        // The press is expected to be refused with this text, since no passengers are aboard the
        // leg.
        Assert.Equal((false, "No passengers aboard this leg."), (pressed.Ok, pressed.Text));
        // The press is followed by another cabin event for the same session.
        Assert.Equal(session.Id, (await cabins.Reader.ReadAsync().AsTask().WaitAsync(Wait)).SessionId);
    }
}
