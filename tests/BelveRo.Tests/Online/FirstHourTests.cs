/*
 * What a new player meets first on a fresh server (stubs/GameServer in-process, reached through 001's
 * clients): the world's own first pass at start fills the board, for the starter Baron's class too,
 * and brings pilots for hire who ask for pay. No test runs a world pass of its own.
 */
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.Tests.Online;

public sealed class FirstHourTests(GameServerHost server) : IClassFixture<GameServerHost>
{
    /// <summary>A read of a new company's, repeated until the server's first world pass has brought what it waits for
    /// (three minutes at most).</summary>
    private async Task<T> OnceThereAsync<T>(Func<RemoteServices, Task<T>> read, Func<T, bool> there)
    {
        var services = new RemoteServices { Api = (await server.CompanyAsync()).Api };
        var limit = DateTime.UtcNow.AddMinutes(3);
        T answer;
        while (!there(answer = await read(services)) && DateTime.UtcNow < limit)
            await Task.Delay(500);
        return answer;
    }

    [Fact]
    public async Task ANewCompanysBoardHasJobsForTheStarterBaron()
    {
        var board = await OnceThereAsync(s => s.Create<ICharterBoardService>().ListAsync("SOCAL"), b => b.Jobs.Count > 0);

        Assert.Contains(board.Jobs, j => j.Job.MinClass == AircraftClass.PistonTwin);
    }

    [Fact]
    public async Task ThePilotsForHireWhoCanFlyAskForPay()
    {
        var rated = (await OnceThereAsync(s => s.Create<ICrewService>().CandidatesAsync("SOCAL"), c => c.Any(p => p.CanFly.Count > 0)))
            .Where(p => p.CanFly.Count > 0).ToList();

        Assert.NotEmpty(rated);
        Assert.All(rated, p => Assert.True(p.AsCaptain!.Monthly > 0 && p.AsCaptain.DayRate > 0 && p.AsFirstOfficer!.DayRate > 0, p.Pilot.Ratings));
    }
}
