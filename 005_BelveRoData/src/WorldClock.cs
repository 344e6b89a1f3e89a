/*
 * Keeps the shared world's time moving while the host runs. Every board refresh interval
 * (Charters.RefreshMinutes) it runs the world half of catch-up, so the board, the operators,
 * the markets and the news move on whether or not anybody is playing. The first pass runs as the
 * clock starts. A pass that fails is logged and the clock goes on; stopping the host ends the loop.
 * Before the first pass, the host's start loads the shipped airport list into world.db and the
 * shipped aircraft types into save.db, so a fresh world's first pass has types to post jobs for.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;

namespace BelveRo.Data;

/// <summary>The in-game clock: the world's catch-up, run on a timer by the host.</summary>
public sealed class WorldClock(IServiceProvider services, CharterOptions charters, TimeProvider time,
    ILogger<WorldClock> logger) : BackgroundService
{
    /// <summary>The interval when the settings give none.</summary>
    private static readonly TimeSpan Fallback = TimeSpan.FromMinutes(5);

    /// <summary>Loads the shipped airport list into world.db (AirportList.LoadAsync) and the aircraft types into
    /// save.db (AircraftTypeSync) before the clock starts.</summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        var paths = services.GetRequiredService<GamePaths>();
        await AirportList.LoadAsync(services.GetRequiredService<IDbContextFactory<WorldDbContext>>(),
            paths.DataFile(AirportList.FileName), logger, cancellationToken);
        await using (var save = await services.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync(cancellationToken))
        {
            await save.Database.MigrateAsync(cancellationToken);
            await AircraftTypeSync.SyncAsync(save, paths.AircraftCsvPath, cancellationToken);
        }
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var every = charters.RefreshMinutes > 0 ? TimeSpan.FromMinutes(charters.RefreshMinutes) : Fallback;
        using var timer = new PeriodicTimer(every, time);
        try
        {
            do
            {
                try
                {
                    // Resolved per pass: the catch-up service stands on most of the game.
                    var result = await services.GetRequiredService<CatchUpService>().RunWorldAsync(stoppingToken);
                    if (result.Problem is { } problem)
                        logger.LogWarning("The world's turn: {Problem}", problem);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "The world's turn failed");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
