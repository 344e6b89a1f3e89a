/*
 * Turns an operator's fleet, the open charter contracts and the proposed regional deals into view
 * records, and passes buy, hire, swap, accept and decline requests on to Acquisitions or operators
 * unchanged. FleetFor values every aircraft first, then gets shares for the whole list of values
 * and matches them back by position. CharterBoard and OpenDeals take the operator from the
 * session, so they need a session value that parses as a Guid.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    public IReadOnlyList<AcquisitionAircraft> FleetFor(Guid operatorId)
    {
        var now = _economy.Now();
        // ToDictionary throws if two aircraft types share a Name.
        var types = _fleetOptions.AircraftTypes().ToDictionary(t => t.Name);
        var op = data.FindOperator(operatorId);
        var all = RentalMarket.Fleet(operatorId);
        var busy = RentalMarket.BusyAircraft(operatorId);
        var om = StampedAircraft(operatorId, all);
        var valued = om.Select(a =>
        {
            var t = types.GetValueOrDefault(a.TypeName);
            // An aircraft of an unknown type is valued at 0, and values round to whole units with
            // halves going up, so 1234.5 becomes 1235.
            var v = t == null ? 0m : FleetService.ValueOf(t, a.YearBuilt, a.AirframeHours, _fleetOptions.RentalAircraftCondition, _economy, _fleetOptions, now);
            return (A: a, T: t, V: Math.Round(v, 0, MidpointRounding.AwayFromZero));
        }).ToList();
        var shares = Acquisitions.ValueShares(valued.Select(x => x.V).ToList());
        // The i-th share belongs to the i-th aircraft, and any aircraft past the end of the share
        // list gets 0.
        var share = valued
            .Select((x, i) => (x.A.Id, shares.Count > i ? shares[i] : 0m))
            .ToDictionary(k => k.Item1, k => k.Item2);
        // An empty location falls back to the operator's home ICAO, and an aircraft is unavailable
        // when a company rents it or it is listed as busy.
        return valued
            .Select(x => new AcquisitionAircraft(x.A.Registration, x.A.TypeName, x.T?.DisplayName ?? x.A.TypeName, x.A.LocationIcao.Length > 0 ? x.A.LocationIcao : op.HomeIcao, x.A.RentedByCompanyId.HasValue || busy.Contains(x.A.Id), x.V, share.TryGetValue(x.A.Id, out var s) ? s : null, x.A.MonthlyCharge > 0m, x.A.MonthlyCharge))
            .ToList();
    }

    public IReadOnlyList<AcquisitionContract> CharterBoard()
    {
        var now = _economy.Now();
        var weekOut = now.AddDays(7);
        var op = data.FindOperator(Guid.Parse(session.Require()));
        var homeRegion = op.RegionId;

        return _fleetOptions
            .OpenContracts(r => r == homeRegion, c => c.WhenUtc <= weekOut)
            .Select(entity => new { Contract = entity, Home = entity.KindText == "HomeBase" })
            .OrderByDescending(x => x.Home)
            .ThenByDescending(x => x.Contract.DurationHours)
            .Select(x => new AcquisitionContract(x.Contract.OriginIcao, x.Contract.DestinationIcao,
                $"{x.Contract.Kind}, {x.Contract.OriginIcao} and {x.Contract.DestinationIcao}: {Math.Ceiling((x.Contract.EndsUtc - now).TotalDays / 7):0} weeks left at {Usd(x.Contract.Price)} a flight",
                Operations.HoursToMinutes(x.Contract.DurationHours), x.Home))
            .ToList();
    }

    public IReadOnlyList<CrewToMake> CrewNeeded(Guid operatorId)
    {
        // The crew complement this fleet carries, derived from its aircraft types.
        return RentalMarket.Fleet(operatorId)
            .Select(a => (a, _fleetOptions.AircraftTypes().FirstOrDefault(t => t.Name == a.TypeName)))
            .Select(x => Acquisitions.CrewFor(x.Item2, _economy.CostsFor(x.a.TypeName)))
            .ToList();
    }

    public void Buy(Guid operatorId, IReadOnlyList<string> registrations, IReadOnlyList<Guid> crewIds)
    {
        Acquisitions.Buy(operatorId, registrations, crewIds.ToList());
    }

    public void Hire(Guid operatorId, IReadOnlyList<string> registrations)
    {
        Acquisitions.Hire(operatorId, registrations);
    }

    public void OfferMarketTerms(Guid operatorId)
    {
        Acquisitions.OfferMarketTerms(operatorId);
    }

    public OperatorDeal Swap(Guid operatorId, IReadOnlyList<string> registrations, IReadOnlyList<Guid> crewIds)
    {
        return operators.Swap(operatorId, registrations, crewIds);
    }

    public IReadOnlyList<OperatorDeal> OpenDeals()
    {
        var op = data.FindOperator(Guid.Parse(session.Require()));
        return _fleetOptions.RegionCompaneying().Where(d => d.Status == OperatorDealStatus.Proposed && d.RegionId == op.RegionId)
            .ToList();
    }

    public void Accept(Guid dealId) => Acquisitions.Accept(dealId);

    public void Decline(Guid dealId) => Acquisitions.Decline(dealId);
}
