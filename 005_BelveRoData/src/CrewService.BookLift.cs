/*
 * Books a paid lift on an operator's aircraft and returns either a list of messages explaining why
 * it could not, or an empty list on success. Inside one entered game scope, it recomputes the
 * quote and finds the chosen aircraft among the quote's options. It then checks cash and builds a
 * booked charter trip, with a second, unpriced leg home when the aircraft has one. After that it
 * adds a debit, ticket and duty period for each crew member, plus a debit and ticket for the
 * player when they travel. Every change goes to one context and is committed by the single save at
 * the end, so an early return writes nothing.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Operator lift: an operator's own aircraft carries your crew, and you when you ask, to an airport.
/// The company pays for every traveller up front, an equal share each, and the operator's relation
/// records the paid lift.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> BookLiftAsync(
        IReadOnlyList<Guid> crewIds,
        bool player,
        string toIcao,
        Guid aircraftId,
        CancellationToken ct = default)
    {
        // The entered scope is disposed only when the method returns, so the quote, the cash check
        // and every write happen inside it.
        using var g = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // The quote is rebuilt here rather than taken from the caller, so the booking uses current
        // options, and `crew` holds the entities that are moved and charged below.
        var (quote, crew) = await QuoteLiftAsync(db, crewIds, toIcao, player, ct);
        if (quote.Problems.Count > 0)
        {
            return quote.Problems;
        }
        // The pick matches on aircraft id alone, so an aircraft that dropped out of the fresh
        // quote gives the "look again" message.
        var pick = quote.Options.FirstOrDefault(o => o.AircraftId == aircraftId);
        if (pick is null)
        {
            return ["That aircraft isn't free any more: look again."];
        }
        // Cash exactly equal to the price passes this check.
        var cash = await LedgerQueries.CashAsync(db, ct);
        if (cash < pick.Usd)
        {
            return [$"The lift costs {Usd.Text(pick.Usd)}; you have {Usd.Text(cash)}."];
        }

        var company = await db.Companies.SingleAsync(ct);
        var posted = Now;
        // The region is looked up from the origin, and a miss stops the booking before anything is
        // added to the context.
        var region = await RegionNearAsync(quote.FromIcao, ct);
        if (region is null)
        {
            return [$"No region of the world's market holds {quote.FromIcao}: book the airline instead."];
        }
        // The operator's aircraft class, so a helicopter-only lift bills as such. Best effort:
        // a type the books don't know falls back to jets.
        var type = (await TypesAsync(db, ct)).FirstOrDefault(t => t.JetCardName == pick.TypeName);
        var klass = type?.Class ?? AircraftClass.VeryLightJet;
        var trip = new Trip
        {
            Status = TripStatus.Booked,
            OperatorId = pick.OperatorId,
            OperatorAircraftId = pick.AircraftId,
            OperatorName = pick.Operator,
            TakenByOperatorName = pick.Operator,
            OperatorAircraftType = pick.TypeName,
            OperatorAircraftRegistration = pick.Registration,
            LiftForCompanyId = company.Id,
            OriginIcao = quote.FromIcao,
            DestinationIcao = quote.ToIcao,
            DistanceNm = quote.Nm,
            EstimatedBlockHours = (pick.ArrivesUtc - pick.DepartsUtc).TotalHours,
            Type = TripType.Executive,
            ClientGroup = ClientGroup.Corporate,
            ClientName = $"{company.Name} crew",
            Pax = quote.Travellers.Count,
            MinClass = klass,
            Price = pick.Usd,
            PayoutPercent = 100m,
            DepartureWindowStartUtc = pick.DepartsUtc,
            DepartureWindowEndUtc = pick.DepartsUtc,
            ExpiresUtc = pick.DepartsUtc,
            PostedUtc = posted,
            RegionId = region
        };
        // The aircraft's way home, at the type's cruise speed when the books know it.
        if (_charterOptions is not null && pick.HomeIcao.Length > 0 &&
            pick.HomeIcao != quote.ToIcao && pick.HomeNm >= 1)
        {
            // The maximum cruise speed is preferred over the jet-card speed. An unknown type, or a
            // speed of zero or less, falls back to the generic reposition estimate at the
            // freelance rate.
            var speed = type?.MaxCruiseKtas ?? type?.JetCardCruiseKtas;
            var block = speed is > 0
                ? CharterPricing.EstimateBlockHours(pick.HomeNm, speed.Value, _economy.BlockTime)
                : Travel.RepositionHours(pick.HomeNm, _charterOptions.Freelance);
            // The home leg leaves at the lift's arrival time and carries no price, so the whole
            // fare sits on the outbound leg. Without a distinct home airport, this itinerary is
            // never set.
            Itinerary.Set(trip, new ItineraryLeg[]
            {
                new(quote.FromIcao, quote.ToIcao, pick.DepartsUtc, pick.DepartsUtc, quote.Nm,
                    trip.EstimatedBlockHours, Price: pick.Usd),
                new(quote.ToIcao, pick.HomeIcao, pick.ArrivesUtc, pick.ArrivesUtc, pick.HomeNm, block,
                    Price: 0m)
            });
        }
        // The operator's aircraft ends the lift at the destination.
        var operated = await db.OperatorAircraft.SingleOrDefaultAsync(a => a.Id == pick.AircraftId, ct);
        // An operator aircraft that is not found is left alone and the booking carries on.
        if (operated is not null)
        {
            operated.LocationIcao = quote.ToIcao;
        }
        db.Trips.Add(trip);

        // One debit per traveller: equal shares, rounded to whole dollars.
        var each = Math.Round(pick.Usd / quote.Travellers.Count, 0, MidpointRounding.AwayFromZero);
        // This one label is shared by every ticket issued below.
        var charter = $"{pick.Operator} · {pick.Registration}";
        foreach (var person in crew)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = posted,
                Category = LedgerCategory.CrewTravel,
                Amount = -each,
                Description = string.Create(CultureInfo.InvariantCulture,
                    $"Operator lift for {person.Name}: {quote.FromIcao}→{quote.ToIcao} with {pick.Operator}")
            });
            // Their own ticket copy.
            db.TravelTickets.Add(TravelTickets.New(company.Id, person.Id, person.Name, TicketKind.OperatorLift,
                quote.FromIcao, quote.ToIcao, pick.DepartsUtc, pick.ArrivesUtc, each, charter));
            // The leg itself, from the quoted departure to the quoted arrival.
            db.CrewDuties.Add(new CrewDutyPeriod
            {
                CompanyId = company.Id,
                CrewMemberId = person.Id,
                StartUtc = pick.DepartsUtc,
                EndUtc = pick.ArrivesUtc,
                Kind = CrewDutyKind.Travel
            });
            // A crew member ends the lift where the aircraft put them.
            person.LocationIcao = quote.ToIcao;
            person.ArrivesUtc = pick.ArrivesUtc;
            // Away from home, the nights-away clock starts if it isn't running yet.
            if (quote.ToIcao != person.HomeIcao)
            {
                // `??=` keeps an earlier start, so a crew member already away keeps their original
                // clock. Landing at home does not clear it here.
                person.NightsAwayFromUtc ??= posted;
            }
        }
        // The player, when travelling too, pays what the crew's shares leave of the price.
        if (player)
        {
            // The player pays the remainder, which absorbs the rounding. For example, a price of
            // 1000 with two crew and the player gives 1000/3 = 333.33, rounded to 333 each, so the
            // crew pay 666 and the player pays 334.
            var share = pick.Usd - (each * crew.Count);
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = posted,
                Category = LedgerCategory.Travel,
                Amount = -share,
                Description = string.Create(CultureInfo.InvariantCulture,
                    $"Operator lift {quote.FromIcao}→{quote.ToIcao} with {pick.Operator}")
            });
            // The player's own ticket copy.
            db.TravelTickets.Add(TravelTickets.New(company.Id, null, "You", TicketKind.OperatorLift,
                quote.FromIcao, quote.ToIcao, pick.DepartsUtc, pick.ArrivesUtc, share, charter));
            // The player's position and arrival are kept on the company rather than on a crew
            // member.
            company.PilotLocationIcao = quote.ToIcao;
            company.PilotArrivesUtc = pick.ArrivesUtc;
        }

        // The operator's relation records the paid lift.
        if (_relations is not null)
        {
            // The relation entry is keyed by the trip id as 32 hex digits without hyphens, with
            // the route as its text.
            await _relations.RecordAsync(db, company.Id, pick.OperatorId, "lift.paid",
                trip.Id.ToString("N"), $"{quote.FromIcao}→{quote.ToIcao}", posted, ct: ct);
        }

        // This is the only save, so every addition and location change above is committed
        // together.
        await db.SaveChangesAsync(ct);
        _log.LogInformation(
            "Operator lift: {Operator} {Registration} {From}->{To} for {Count}, {Usd:N0} USD, leaving {Departs:u}",
            pick.Operator, pick.Registration, quote.FromIcao, quote.ToIcao, quote.Travellers.Count, pick.Usd,
            pick.DepartsUtc);
        // An empty list is the success signal to the caller.
        return [];
    }
}
