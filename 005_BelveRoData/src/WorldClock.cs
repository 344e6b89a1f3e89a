/*
 * Keeps the shared world's time moving while the host runs. Every board refresh interval
 * (Charters.RefreshMinutes) it runs the world half of catch-up, so the board, the operators,
 * the markets and the news move on whether or not anybody is playing. The first pass waits one
 * interval. A pass that fails is logged and the clock goes on; stopping the host ends the loop.
 * Before the first pass, the host's start loads the shipped airport list into world.db.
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

    /// <summary>Loads the shipped airport list into world.db (AirportList.LoadAsync) before the clock starts.</summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await AirportList.LoadAsync(services.GetRequiredService<IDbContextFactory<WorldDbContext>>(),
            services.GetRequiredService<GamePaths>().DataFile(AirportList.FileName), logger, cancellationToken);
        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var every = charters.RefreshMinutes > 0 ? TimeSpan.FromMinutes(charters.RefreshMinutes) : Fallback;
        using var timer = new PeriodicTimer(every, time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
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
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
