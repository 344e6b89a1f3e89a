/*
 * A game host as the tests start it: AddLannetroGame over the shipped economy.json (with any
 * overrides a test gives) and fresh SQLite files in a folder of its own, the world clock's first
 * pass run, a new career at KVNY.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelveRo.Tests.Data;

public sealed class TestGame : IAsyncDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-test-").FullName;
    private IHost _host = null!;

    public IServiceProvider Services => _host.Services;
    public GamePaths Paths { get; private set; } = null!;
    public Company Company { get; private set; } = null!;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The outside weather feeds pointed at this machine (a closed port), so no test reads the public ones.</summary>
    public static readonly Dictionary<string, string?> OnThisMachine = new()
    {
        ["Weather:MetarUrl"] = "http://127.0.0.1:9/metar",
        ["Weather:TafUrl"] = "http://127.0.0.1:9/taf",
        ["Weather:MetarCacheUrl"] = "",
    };

    /// <summary>Starts the host and makes the career "Pacific Charter" at KVNY (unless career is false),
    /// on the given clock if any.</summary>
    public static async Task<TestGame> StartAsync(IDictionary<string, string?>? options = null, bool career = true,
        TimeProvider? time = null)
    {
        var game = new TestGame();
        game.Paths = new GamePaths { DataDirectory = game._dir };
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "economy.json")).AddInMemoryCollection(OnThisMachine);
        if (options is not null) builder.Configuration.AddInMemoryCollection(options);
        if (time is not null) builder.Services.AddSingleton(time);
        builder.Services.AddLannetroGame(builder.Configuration, game.Paths);
        game._host = builder.Build();
        await game._host.StartAsync();
        // The world clock's first pass runs as the host starts; the test goes on once it is done.
        for (var waited = 0; game.Get<CatchUpService>().LastRunUtc is null && waited < 1200; waited++)
            await Task.Delay(100);
        if (career)
            game.Company = await game.Get<NewGameService>().CreateCareerAsync("Pacific Charter", "KVNY", game.Paths.AircraftCsvPath);
        return game;
    }

    public Task<SaveDbContext> SaveAsync() => Get<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync();

    /// <summary>The career's pilot has bought a Phenom, N300PC, at KVNY and earned its rating.</summary>
    public async Task<Aircraft> RatedPhenomAsync(DateTime earnedUtc, double conditionPercent = 0)
    {
        await using var save = await SaveAsync();
        return await RatedPhenomAsync(save, Company.Id, "N300PC", earnedUtc, conditionPercent);
    }

    /// <summary>A company's Phenom at KVNY and its pilot's ratings for it, saved.</summary>
    internal static async Task<Aircraft> RatedPhenomAsync(SaveDbContext save, Guid companyId, string registration, DateTime earnedUtc,
        double conditionPercent = 0)
    {
        var phenom = await save.AircraftTypes.SingleAsync(t => t.Icao == "E55P");
        var jet = new Aircraft { CompanyId = companyId, AircraftTypeId = phenom.Id, Registration = registration, LocationIcao = "KVNY",
            YearBuilt = 2024, ConditionPercent = conditionPercent };
        save.Aircraft.Add(jet);
        foreach (var code in new[] { "EMB-505", "ME" })
            save.PilotRatings.Add(new PilotRating { CompanyId = companyId, Code = code, EarnedUtc = earnedUtc });
        await save.SaveChangesAsync();
        return jet;
    }

    /// <summary>A salaried candidate hired on a monthly contract, the pay borrowed: the pilot.</summary>
    public async Task<CrewMember> HiredPilotAsync()
    {
        var crew = Get<ICrewService>();
        await Get<CrewService>().RefillCrewAsync();
        var pilot = (await crew.SearchCandidatesAsync(new CrewSearch())).Rows.First(r => r.View.Pilot.MonthlySalary > 0).View.Pilot;
        Assert.Empty(await Get<IFinanceService>().TakeLoanAsync(200_000m, 1));
        Assert.Empty(await crew.HireAsync(pilot.Id, CrewContract.Monthly));
        return pilot;
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
