/*
 * Computes the home dashboard's three tiles and writes them into this view model's bindable
 * properties. The month's profit-and-loss entries give the net tile, and the over-thirty-days
 * flight hours give the hours tile. The settled trip totals give the on-time tile. The hours and
 * fleet lookups start together and are awaited before any hours output is written.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Reports;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class HomePageViewModel : PageViewModel
{
    // ── the ledger, the last thirty days of hours, and on-time delivery ───────────────────────────────

    /// <summary>Fills the net tile from the month's profit-and-loss entries, the hours tile from the flight
    /// logs of the last thirty days (top four aircraft by hours), and the on-time tile from the settled
    /// trip totals.</summary>
    private async Task LastThirtyDaysAsync(IReadOnlyList<LedgerEntry> month, TripTotals? settled, DateTime now)
    {
        var pnl = month.Where(e => Statements.InProfitAndLoss(e.Category)).ToList();
        var moneyIn = pnl.Where(e => e.Amount > 0m).Sum(e => e.Amount);
        // Outflows are negated so moneyOut is positive, e.g. entries +500 and -200 give in 500,
        // out 200, net "+$300".
        var moneyOut = pnl.Where(e => e.Amount < 0m).Sum(e => -e.Amount);
        // The three format sections cover positive, negative and zero, so a zero net shows "$0"
        // with no sign.
        Net = (moneyIn - moneyOut).ToString("+$#,0;-$#,0;$0", Formats.Usd);
        NetUp = moneyIn >= moneyOut;
        NetDetail = "in " + moneyIn.ToString("C0", Formats.Usd) + " · out " + moneyOut.ToString("C0", Formats.Usd);

        // Both tasks start before either is awaited, so the two lookups overlap.
        var hoursTask = HoursSinceAsync(now.Date.AddDays(-30));
        var fleetTask = fleet.FleetAsync(default);
        Observe([hoursTask, fleetTask]);
        var hours = await hoursTask;
        var owned = await fleetTask;

        // ToDictionary throws if two fleet items share an aircraft Id.
        var regs = owned.ToDictionary(f => f.Aircraft.Id, f => f.Aircraft.Registration);
        var byAircraft = hours
            .GroupBy(h => h.AircraftId)
            .Select(g => (Registration: g.Key is { } id ? regs.GetValueOrDefault(id) ?? "Other" : "Other",
                          Hours: g.Sum(h => h.Hours)))
            .OrderByDescending(x => x.Hours)
            .Take(4)
            .ToList();
        var totalHours = hours.Sum(h => h.Hours);
        var flights = hours.Sum(h => h.Flights);
        HoursFlown = $"{totalHours:0.0} h";
        HoursDetail = $"{flights} flight{(flights == 1 ? "" : "s")}{(byAircraft.Count > 1 ? " · by aircraft" : "")}";

        HoursByAircraft.Clear();
        // Bars scale against the largest total, e.g. 10 and 4 hours give 1.0 and 0.4; when most is
        // zero every bar gets 0.
        var most = byAircraft.Count == 0 ? 0d : byAircraft.Max(x => x.Hours);
        foreach (var (registration, flown) in byAircraft)
            HoursByAircraft.Add(new HoursBar(registration, $"{flown:0.0}", most > 0d ? flown / most : 0d));

        var onTime = settled?.OnTime ?? 0;
        var delivered = settled?.Delivered ?? 0;
        // Some cultures put a space before the percent sign, so it is removed, e.g. 7 of 8 shows
        // "88%".
        OnTime = delivered == 0 ? "—" : $"{(double)onTime / delivered:P0}".Replace(" ", "");
        OnTimeShare = delivered == 0 ? 0d : (double)onTime / delivered;
        OnTimeDetail = settled is null ? _totalsUnknown
            : delivered == 0 ? "no client trips delivered yet"
            : $"{onTime} of {delivered} client trips";
    }
}
