/*
 * The services the screens call, through the container AddLannetroGame builds over fresh SQLite
 * files and a new career at a shipped airport: every Seam service resolves; a loan taken through
 * finance shows in the finance state and in the reports' cash; the planner's board has the
 * player's own lane.
 */
using BelveRo.Core.Finance;
using BelveRo.Data;
using Microsoft.Extensions.DependencyInjection;

namespace BelveRo.Tests.Data;

public sealed class ScreenServicesTests : IAsyncLifetime
{
    private TestGame _game = null!;
    private IServiceProvider Services => _game.Services;

    public async Task InitializeAsync()
    {
        _game = await TestGame.StartAsync();
    }

    public async Task DisposeAsync() => await _game.DisposeAsync();

    [Fact]
    public void EverySeamServiceResolves()
    {
        foreach (var (contract, implementation) in GameServices.Seam)
        {
            var service = Services.GetRequiredService(contract);
            Assert.IsType(implementation, service);
            Assert.IsAssignableFrom(contract, service);
        }
    }

    [Fact]
    public async Task ALoanShowsInTheFinanceStateAndTheReportsCash()
    {
        var finance = Services.GetRequiredService<IFinanceService>();
        var before = await finance.StateAsync();
        var amount = Math.Max(Services.GetRequiredService<FinanceOptions>().MinLoanUsd, 1000m);

        Assert.Empty(await finance.TakeLoanAsync(amount, Services.GetRequiredService<FinanceOptions>().MinTermYears));

        var after = await finance.StateAsync();
        Assert.Equal(before.Cash + amount, after.Cash);
        Assert.Equal(before.Loans.Count + 1, after.Loans.Count);
        var charts = await Services.GetRequiredService<IReportService>().ChartsAsync();
        Assert.Equal(after.Cash, charts.Cash[^1].Close);
    }

    [Fact]
    public async Task ThePlannersBoardHasYourOwnLane()
    {
        var view = await Services.GetRequiredService<IPlannerService>().LanesAsync();

        Assert.Contains(view.Lanes, l => l.Kind == "pilot" && l.Id is null && l.Name == "You");
    }
}
