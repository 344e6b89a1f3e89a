/*
 * Builds the buyout book for one operator and the parts of its asking figure. Each aircraft is
 * valued against the set of busy or held aircraft, and window revenue and costs are faded by the
 * days elapsed since the window. The asking figure comes from Acquisitions, using the summed
 * values of aircraft with zero monthly charge. Client, flown-trip, contract and crew counts then
 * complete the AcquisitionBook returned with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    public async Task<(AcquisitionBook?, AskParts)> AcquisitionBookAsync(
        SaveDbContext db, Company company, Operator op, DateTime now, CancellationToken ct)
    {
        var names = op.Fleet.Select(a => a.TypeName).Distinct().ToList();
        // Keyed by JetCardName, so two type rows with the same name would make ToDictionaryAsync
        // throw.
        var types = await db.AircraftTypes.AsNoTracking()
            .Where(t => names.Contains(t.JetCardName))
            .ToDictionaryAsync(t => t.JetCardName, t => t, ct);

        var busy = await FleetQueries.BusyOperatorAircraftAsync(db, ct);
        // Merges subcharter-held aircraft into the busy set, so Value sees both kinds.
        busy.UnionWith(await SubcharterService.HeldAircraftAsync(db, now, ct));

        // Ordering by registration fixes the order of the fleet and crew lists in the book.
        var owned = op.Fleet
            .OrderBy(a => a.Registration)
            .Select(a => Value(a, now, busy, types))
            .ToList();

        // Only aircraft with zero monthly charge feed the ask, the shares and the sale figure.
        var lit = owned.Where(c => c.a.MonthlyCharge == 0m).ToList();
        // Elapsed days fall to 0 when WindowUtc is null.
        var brought = OperatorBooks.Fade(
            op.WindowRevenue,
            op.WindowUtc.HasValue ? (now - op.WindowUtc.Value).TotalDays : 0,
            _books);
        var bv = Acquisitions.YearlyRevenue(
            brought,
            op.BooksFromUtc.HasValue ? (now - op.BooksFromUtc.Value).TotalDays : 0,
            _books, _options);

        var asked = lit.Sum(c => c.all);
        var standing = await StandingAsync(db, company.Id, op.Id, now, ct);
        var result = Acquisitions.Ask(asked, bv, op.Health, standing, _options, Ties);

        // Shares is skipped for an empty list, and its result follows lit's order, so shares[t]
        // belongs to lit[t].
        var shares = lit.Count == 0
            ? Array.Empty<decimal>()
            : Acquisitions.Shares(
                lit.Select(c => c.all).ToList(), result.Ask, result.Work).Item1;
        var share = lit.Select((c, t) => (c.a.Id, shares[t])).ToDictionary(x => x.Id, x => x.Item2);
        var fleet = owned.Select(c => Cell(c.a, c.t, c.all)).ToList();
        var crew = owned.Select(c => Crew(c.a, c.t)).ToList();

        var names2 = await db.Clients.AsNoTracking()
            .Where(c => c.UsualOperatorId == op.Id)
            .Select(c => c.RegionId)
            .ToListAsync(ct);
        var home = company.HomeBaseIcao.Length > 0 && _board != null
            ? await _board.RegionIdAsync(company.HomeBaseIcao, ct)
            : null;

        var out2 = await db.Trips.AsNoTracking()
            .CountAsync(t => t.Status == TripStatus.Completed && t.OperatorId == op.Id, ct);
        var weekOut = now.AddDays(7);
        // Only the "Company" query filter is dropped; kept contracts end more than seven days
        // after now.
        var next = (await db.Contracts.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(c => c.OperatorId == op.Id && c.Status == ContractStatus.Active && c.EndsUtc > weekOut)
                .ToListAsync(ct))
            .Select(c => $"{c.ClientCompany ?? c.Kind.ToString()} {c.OriginIcao}-{c.DestinationIcao} until {c.EndsUtc:MMM yyyy}").ToList();

        var cash = Math.Round(op.Cash);
        var then = Math.Round(OperatorBooks.Fade(
            op.WindowRevenue,
            op.WindowUtc.HasValue ? (now - op.WindowUtc.Value).TotalDays : 0,
            _books));
        var fbo = Math.Round(OperatorBooks.Fade(
            op.WindowCosts,
            op.WindowUtc.HasValue ? (now - op.WindowUtc.Value).TotalDays : 0,
            _books));

        // Values summing 1,234,567 at a 10 percent sale rate give 123,456.7 before RoundTo applies
        // its 1000 step.
        var book = new AcquisitionBook(
            cash, then, fbo, _books.WindowDays, op.UtilizationPercent, op.Health,
            names2.Count, names2.Count(id => id == home), out2, next,
            fleet, crew.Sum(c => c.Captains), crew.Sum(c => c.FirstOfficers),
            AircraftMarket.RoundTo(lit.Sum(c => c.all) * (decimal)_fleetOptions.SalePercentOfValue / 100m, 1000m));
        return (book, result);

        // An airframe with its type and its value at the fallback condition the operators' frames carry.
        (OperatorAircraft a, AircraftType? t, decimal all) Value(OperatorAircraft a, DateTime now, HashSet<Guid> busy,
            Dictionary<string, AircraftType> types)
        {
            var t = types.GetValueOrDefault(a.TypeName);
            return (a, t, t is null ? 0m : FleetService.ValueOf(t, a.YearBuilt, a.AirframeHours,
                _fleetOptions.RentalAircraftCondition, _economy, _fleetOptions, now));
        }

        // One row of the book's fleet: busy if held by a trip or a subcharter, its share of the ask, leased when it carries a monthly charge.
        AcquisitionAircraft Cell(OperatorAircraft a, AircraftType? t, decimal all) =>
            new(a.Registration, a.TypeName, t?.DisplayName ?? a.TypeName, a.LocationIcao, busy.Contains(a.Id), all,
                share.TryGetValue(a.Id, out var s) ? s : null, a.MonthlyCharge > 0m, a.MonthlyCharge);

        // The crew an airframe of the type needs.
        CrewToMake Crew(OperatorAircraft a, AircraftType? t) =>
            t is null ? new CrewToMake(0, 0) : Acquisitions.CrewFor(t, _economy.CostsFor(t.JetCardName));
    }
}
