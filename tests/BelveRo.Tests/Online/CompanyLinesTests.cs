/*
 * What the stand-in server keeps of a company's lines and answers on its settings calls, reached
 * through 001's clients as the desktop program reaches it.
 */
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.GameServer;
using BelveRo.Online;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelveRo.Tests.Online;

public sealed class CompanyLinesTests(GameServerHost server) : IClassFixture<GameServerHost>
{
    [Fact]
    public async Task ACatchUpsLineIsKeptAndReadBackAsCompanyLineNews()
    {
        var (_, api, company) = await server.CompanyAsync();
        // A client's answer to the trip sheet, due now.
        await using (var save = await server.SaveAsync())
        {
            save.ClientContacts.Add(new ClientContact
            {
                CompanyId = company.Id, ClientId = Guid.NewGuid(), Kind = "confirm", ToName = "Ms Arden", Channel = "dispatch",
                SentUtc = DateTime.UtcNow.AddHours(-1), ReplyKind = "all-set", ReplyUtc = DateTime.UtcNow.AddMinutes(-1),
            });
            await save.SaveChangesAsync();
        }

        await server.Services.GetServices<IHostedService>().OfType<CompanyCatchUp>().Single().RunAsync(default);

        // Read as the desktop's catch-up reads it, until the relay has kept the line.
        var news = new RemoteServices { Api = api }.Create<INewsService>();
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        NewsLine? kept = null;
        for (var i = 0; i < 40 && kept is null; i++, await Task.Delay(250))
            kept = (await news.FeedAsync(NewsFilter.Yours, null, 20, limit.Token)).FirstOrDefault(l => l.Kind == "company.line");
        await using var read = await server.SaveAsync();
        Assert.Equal(read.ClientContacts.Single(c => c.CompanyId == company.Id).Reply, Assert.IsType<NewsLine>(kept).Headline);
    }

    [Fact]
    public async Task AnAirlineCodeAnotherCompanyHoldsIsRefusedOnTheSettingsCall()
    {
        var (_, held, _) = await server.CompanyAsync();
        var (_, api, _) = await server.CompanyAsync();
        Assert.Null(await new RemoteServices { Api = held }.Create<ICompanyService>().SetAirlineCodeAsync("QXA"));

        var refused = await Assert.ThrowsAsync<CharterApiException>(() => new RemoteServices { Api = api }.Create<ICompanyService>().SetAirlineCodeAsync("qxa"));

        Assert.Equal(ErrorCodes.CodeTaken, refused.Code);
    }
}
