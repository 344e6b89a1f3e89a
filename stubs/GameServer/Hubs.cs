/*
 * Stands in for the game server's hubs and timers. The company hub carries CompanyNewsLog's lines
 * ("News") to each company's group. The sim hub meets an account's desktop and agent in one group:
 * the agent, when linked, holds the sim, and a desktop's FlightPress goes to it as an Order whose
 * OrderDone is the answer; a tablet's messages go on to the account's other PC, and a streamed
 * flight opened with ServerCabin has its cabin here (ServerCabin.cs). The company catch-up runs
 * CatchUpService.RunCompanyAsync for each company, under its scope, on a timer. The tracker hub is
 * in Flights.cs.
 */
using System.Collections.Concurrent;
using BelveRo.Contracts;
using BelveRo.Core.News;
using BelveRo.Data;
using BelveRo.Online;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.GameServer;

[Authorize]
public sealed class CompanyHub(Accounts accounts) : Hub
{
    public static string Group(Guid company) => "company:" + company;

    public override async Task OnConnectedAsync()
    {
        if (await accounts.CompanyOfAsync(Context.User!.Account(), Context.ConnectionAborted) is { } company)
            await Groups.AddToGroupAsync(Context.ConnectionId, Group(company.Id), Context.ConnectionAborted);
    }
}

/// <summary>Drains CompanyNewsLog (its one reader) to the company hub's groups, keeping each line as its company's
/// news of kind company.line, which the desktop reads back for what it missed.</summary>
public sealed class NewsRelay(CompanyNewsLog news, IHubContext<CompanyHub> hub, Newswire newswire, ILogger<NewsRelay> log) : BackgroundService
{
    public const string LineKind = "company.line";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var item in news.Reader.ReadAllAsync(stoppingToken))
            {
                news.RaiseTold(item);
                try
                {
                    await newswire.PostAsync(NewsPost.Company(item.CompanyId, LineKind, item.Line,
                        $"{item.AtUtc.Ticks}:{Accounts.Hash(item.Line)}") with { AtUtc = item.AtUtc }, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Company {Company}'s line wasn't kept", item.CompanyId);
                }
                await hub.Clients.Group(CompanyHub.Group(item.CompanyId))
                    .SendAsync(CompanyHubContract.News, new CompanyNewsMessage(item.Line, item.AtUtc), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}

/// <summary>Every company's own catch-up, under its scope, every GameServer:CompanyCatchUpSeconds.</summary>
public sealed class CompanyCatchUp(IServiceProvider services, IConfiguration config, TimeProvider time, ILogger<CompanyCatchUp> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(5, config.GetValue("GameServer:CompanyCatchUpSeconds", 60))), time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>One pass over every live company.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        List<Guid> companies;
        await using (var db = await services.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync(ct))
            companies = await db.Companies.Where(c => c.DeletedUtc == null).Select(c => c.Id).ToListAsync(ct);
        foreach (var id in companies)
        {
            using var scope = CompanyScope.For(id);
            try
            {
                if ((await services.GetRequiredService<CatchUpService>().RunCompanyAsync(ct)).Problem is { } problem)
                    log.LogWarning("Company {Company}'s catch-up: {Problem}", id, problem);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogError(ex, "Company {Company}'s catch-up failed", id);
            }
        }
    }
}

/// <summary>Who is on the sim hub, who holds each account's sim, and the orders waiting for their answers.</summary>
public sealed class SimRelay
{
    public sealed record Member(Guid Account, string Kind)
    {
        public SimPresence? Presence { get; set; }
    }

    public ConcurrentDictionary<string, Member> Members { get; } = new();
    public ConcurrentDictionary<Guid, TaskCompletionSource<SimOrderDone>> Orders { get; } = new();

    /// <summary>The connection holding the account's sim: its registered agent, else its desktop.</summary>
    public KeyValuePair<string, Member>? Holder(Guid account)
    {
        KeyValuePair<string, Member>? desktop = null;
        foreach (var m in Members)
            if (m.Value.Account == account)
            {
                if (m.Value.Kind == SimClientKinds.Agent) return m;
                desktop ??= m;
            }
        return desktop;
    }
}

[Authorize]
public sealed class SimHub(SimRelay relay, Accounts accounts, IServiceProvider services) : Hub<ISimReceiver>, ISimSender
{
    /// <summary>Past the agent's own answer time (AgentOrders.AnswerBy, 22 s after it hears an order) and up to its OrderWait.</summary>
    private static readonly TimeSpan OrderWait = TimeSpan.FromSeconds(25);

    private Guid Account => Context.User!.Account();
    public static string Group(Guid account) => "sim:" + account;

    public async Task<SimRegistration> Register(SimRegister register)
    {
        var kind = Context.User!.Device() is not null ? SimClientKinds.Agent : SimClientKinds.Desktop;
        relay.Members[Context.ConnectionId] = new SimRelay.Member(Account, kind);
        await Groups.AddToGroupAsync(Context.ConnectionId, Group(Account));
        await TellHoldingAsync();
        var holder = relay.Holder(Account)!.Value;
        return new SimRegistration(holder.Key == Context.ConnectionId, holder.Value.Kind, TabletFrames: true, CabinOnServer: true,
            PresenceSeconds: 5, holder.Value.Presence?.Connected);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (relay.Members.TryRemove(Context.ConnectionId, out var gone))
            await TellHoldingAsync(gone.Account);
    }

    /// <summary>Tells the account's other connections who holds the sim now.</summary>
    private async Task TellHoldingAsync(Guid? account = null)
    {
        var owner = account ?? Account;
        if (relay.Holder(owner) is not { } holder) return;
        foreach (var member in relay.Members.Where(m => m.Value.Account == owner && m.Key != Context.ConnectionId))
            await Clients.Client(member.Key).Holding(new SimHolding(member.Key == holder.Key, holder.Value.Kind, holder.Value.Presence?.Connected));
    }

    public Task Presence(SimPresence presence)
    {
        if (relay.Members.TryGetValue(Context.ConnectionId, out var member)) member.Presence = presence;
        return Task.CompletedTask;
    }

    /// <summary>A tablet's message, sent on to the account's other sim connections.</summary>
    public Task TabletIn(string eventName, string json) => Clients.OthersInGroup(Group(Account)).TabletOut(eventName, json);

    public Task OrderDone(SimOrderDone done)
    {
        if (relay.Orders.TryRemove(done.Id, out var waiting)) waiting.TrySetResult(done);
        return Task.CompletedTask;
    }

    /// <summary>A cabin button on the account's flight whose cabin runs here; a sign it sets goes to the sim's holder as a "sign" order.</summary>
    public async Task<SimPressAnswer> Press(string action)
    {
        if (await OpenSessionAsync() is not { } open || !ServerCabin.Runs.TryGetValue(open, out var cabin))
            return new SimPressAnswer(false, "The cabin is worked on the PC that flies.");

        var (answer, mirror) = cabin.Press(action);
        await Clients.Group(Group(Account)).Cabin(cabin.Message());
        if (mirror is bool on && relay.Holder(Account) is { } holder)
        {
            var order = new SimOrder(Guid.NewGuid(), SimOrderKinds.Sign, SessionId: open, SignOn: on);
            var done = relay.Orders[order.Id] = new TaskCompletionSource<SimOrderDone>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Not awaited (the holder may be this connection); an order left unanswered is dropped as FlightPress drops it.
            _ = done.Task.WaitAsync(OrderWait).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) { if (!t.Result.Ok) cabin.Unreached(on); }
                else relay.Orders.TryRemove(order.Id, out _);
            });
            await Clients.Client(holder.Key).Order(order);
        }
        return new SimPressAnswer(answer.Ok, answer.Text);
    }

    /// <summary>The open flight session of the account's company, if any.</summary>
    private async Task<Guid?> OpenSessionAsync()
        => await accounts.CompanyOfAsync(Account) is { } company ? await Flights.OpenSessionAsync(services, company.Id) : null;

    /// <summary>Plans are fetched on each PC: the name is not kept here.</summary>
    public Task SimBrief(string? name) => Task.CompletedTask;

    /// <summary>A desktop's Start or Complete, carried out by the agent that holds the sim.</summary>
    public async Task<SimPressAnswer> FlightPress(SimFlightPress press)
    {
        if (relay.Holder(Account) is not { Value.Kind: SimClientKinds.Agent } agent || agent.Key == Context.ConnectionId)
            return new SimPressAnswer(false, "No agent holds the sim: start the flight on the PC that flies.");

        SimOrder order;
        if (press.Action == "start")
            order = new SimOrder(Guid.NewGuid(), SimOrderKinds.Start, Checkride: press.Choice == "checkride",
                Purpose: press.Choice switch { "checkride" => SimStartPurposes.Checkride, "company" => SimStartPurposes.Leg, _ => SimStartPurposes.Free });
        else if (await OpenSessionAsync() is { } open)
            order = new SimOrder(Guid.NewGuid(), SimOrderKinds.Finish, SessionId: open);
        else
            return new SimPressAnswer(false, "No flight is under way.");

        var answer = new TaskCompletionSource<SimOrderDone>(TaskCreationOptions.RunContinuationsAsynchronously);
        relay.Orders[order.Id] = answer;
        await Clients.Client(agent.Key).Order(order);
        try
        {
            var done = await answer.Task.WaitAsync(OrderWait);
            return new SimPressAnswer(done.Ok, done.Text);
        }
        catch (TimeoutException)
        {
            relay.Orders.TryRemove(order.Id, out _);
            return new SimPressAnswer(false, "The other PC didn't answer: press it again.");
        }
    }
}
