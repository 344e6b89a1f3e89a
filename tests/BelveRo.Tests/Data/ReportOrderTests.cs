/*
 * The reports' months through the container AddLannetroGame builds: newest first, as the Reports
 * page's default month and its Older/Newer steps read them.
 */
using BelveRo.Core.Domain;
using BelveRo.Data;

namespace BelveRo.Tests.Data;

public sealed class ReportOrderTests
{
    [Fact]
    public async Task Months_come_newest_first()
    {
        await using var game = await TestGame.StartAsync();
        var now = game.Get<TimeProvider>().GetUtcNow().UtcDateTime;
        await using (var save = await game.SaveAsync())
        {
            // The older month is posted first, so the order the lines were written in isn't the answer.
            foreach (var back in new[] { 14, 2 })
                save.LedgerEntries.Add(new LedgerEntry { CompanyId = game.Company.Id, Amount = -100m, Category = default, Description = "Test", OccurredUtc = now.AddMonths(-back) });
            await save.SaveChangesAsync();
        }

        var months = await game.Get<IReportService>().MonthsAsync();

        var expected = new[] { 0, 2, 14 }.Select(back => now.AddMonths(-back)).Select(d => (d.Year, d.Month));
        Assert.Equal(expected, months);
    }
}
