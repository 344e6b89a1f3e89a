/*
 * The services the screens call, through the container AddLannetroGame builds over fresh SQLite
 * files and a new career at a shipped airport: every Seam service resolves; a loan taken through
 * finance shows in the finance state and in the reports' cash; the planner's board has the
 * player's own lane.
 */
using BelveRo.Core.Finance;
using BelveRo.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelveRo.Tests.Data;

public sealed class ScreenServicesTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-screens-").FullName;
    private IHost _host = null!;
    private IServiceProvider Services => _host.Services;

    public async Task InitializeAsync()
    {
        var paths = new GamePaths { DataDirectory = _dir };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "economy.json")).AddInMemoryCollection(TestGame.OnThisMachine);
        builder.Services.AddLannetroGame(builder.Configuration, paths);
        _host = builder.Build();
        await _host.StartAsync();
        await Services.GetRequiredService<NewGameService>().CreateCareerAsync("Pacific Charter", "KVNY", paths.AircraftCsvPath);
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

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
