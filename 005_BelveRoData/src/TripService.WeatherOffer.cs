/*
 * Moves a trip from an operator onto a company booking, builds the wait-or-divert offer for a
 * weather closure, settles a closure's default choice, and spreads a client's word of mouth after
 * a trip. BookPassedOnAsync wraps MakeCompanysAsync with a tag that records who passed the trip
 * on. The weather methods share a pattern: the wait must fit the client's flexibility, and an
 * alternate airport is offered or kept only if the aircraft can actually leave. ForecastPass holds
 * per-pass state, and the static serializers and cultures are shared by the whole class.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The earlier pass-on time and reason are cleared, so the trip records only this operator as
    /// the one who handed it on.
    /// </summary>
    internal Task<IReadOnlyList<string>> BookPassedOnAsync(SaveDbContext db, Trip trip, Aircraft jet, Company company, Guid operatorId, string operatorName, CancellationToken ct)
        => MakeCompanysAsync(db, trip, jet, company, t =>
        {
            t.PassedOnById = operatorId;
            t.PassedOnByName = operatorName;
            t.PassOnAtUtc = null;
            t.PassOnReason = null;
        }, ct);
    /// <summary>
    /// The tag runs after the operator fields are cleared and before status, company and aircraft
    /// are set, so a tag cannot override the booking itself. The call returns the messages from
    /// _slots.HoldAsync, or an empty array when _slots is null.
    /// </summary>
    private async Task<IReadOnlyList<string>> MakeCompanysAsync(SaveDbContext db, Trip trip, Aircraft jet, Company company, Action<Trip> tag, CancellationToken ct)
    {
        _market?.OnSaved(db, b => b.WonFromNpc(trip, Now));
        trip.OperatorId = null;
        trip.OperatorAircraftId = null;
        trip.TakenByOperatorName = null;
        trip.TakenUtc = null;
        // Zeroed along with the operator fields so that no upgrade bonus carries over into the
        // company booking.
        trip.UpgradeBonusPercentPerClass = 0;
        tag(trip);
        trip.Status = TripStatus.Booked;
        trip.CompanyId = company.Id;
        trip.BookedAircraftId = jet.Id;
        // The limit is computed only after the company and booked aircraft have been written onto
        // the trip.
        return await BookedStepsAsync(db, trip, company.Id, jet.Type?.Class, false, ct);
    }

    /// <summary>
    /// The steps every booking shares once its company is set: the no-show limit, the accepted time,
    /// the client's plans, and the event slot holds, whose messages come back (none without _slots).
    /// A market job's claim is made by the caller, once its save has gone through.
    /// </summary>
    internal async Task<IReadOnlyList<string>> BookedStepsAsync(SaveDbContext db, Trip trip, Guid companyId,
        AircraftClass? cls, bool marketJob, CancellationToken ct)
    {
        trip.ExpiresUtc = TripRules.NoShowLimitUtc(trip, _money.Penalties);
        trip.AcceptedUtc = Now;
        await RollPlansAsync(db, trip, ct);
        return _slots is null ? Array.Empty<string>() : await _slots.HoldAsync(db, trip, companyId, ct, cls);
    }

    /// <summary>
    /// Returns null when the closure's wait exceeds the client's flexibility. For example, with 90
    /// minutes of flexibility a 120-minute wait gives null, while a 60-minute wait goes on to build
    /// an offer. The alternate stays null unless the trip and leg allow one and the aircraft type
    /// is known.
    /// </summary>
    private async Task<WeatherOffer?> WeatherOfferAsync(SaveDbContext db, Trip trip, TripLeg leg, ClosureHold hold, IReadOnlyDictionary<string, AirportDisruption> closures, HappeningOptions o, CancellationToken ct)
    {
        WeatherChoiceOptions w = o.WeatherChoice;
        // Loaded only when the trip has an agenda entry; otherwise Flexibility and
        // MustGoForWeatherDefault receive null.
        ClientAgendaEntry? entry = trip.AgendaEntryId is Guid entryId
            ? await db.ClientAgendaEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == entryId, ct)
            : null;
        TimeSpan flexibility = WeatherChoices.Flexibility(trip, entry, w);
        if (TimeSpan.FromMinutes(hold.WaitMinutes) > flexibility) return null;
        RerouteOffer? alternate = null;
        Aircraft? jet = await AircraftForAsync(db, trip, ct);
        // If the departure side is closed and the aircraft is parked at the departure airport, the
        // aircraft cannot leave, so no alternate is sought.
        if (WeatherChoices.CanUseAlternate(trip, leg) && jet?.Type is { } type
            && (hold.Side != ClosedSide.Departure || !string.Equals(jet.LocationIcao, leg.FromIcao, StringComparison.OrdinalIgnoreCase)))
        {
            IReadOnlyDictionary<string, DestinationAirport> usable = (await _boardTime.AirportsAsync(ct)).Item1;
            IReadOnlyDictionary<AircraftClass, ClassProfile> profiles = ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct));
            // If either endpoint is missing from the usable airports, or there is no profile for
            // the trip's minimum class, no alternate is offered.
            if (usable.TryGetValue(leg.FromIcao, out DestinationAirport from)
                && usable.TryGetValue(leg.ToIcao, out DestinationAirport to)
                && profiles.TryGetValue(trip.MinClass, out ClassProfile profile))
            {
                IReadOnlyDictionary<string, string> countries = await CountriesAsync(ct);
                // Any airport with an open disruption of any kind counts as closed here.
                // WeatherProblemsAsync uses a narrower test.
                HashSet<string> closed = (await db.AirportDisruptions.AsNoTracking()
                    .Where(d => d.EndedUtc == null)
                    .Select(d => d.AirportIcao)
                    .ToListAsync(ct)).ToHashSet();
                alternate = WeatherChoices.Alternate(trip, hold, leg, from, to, usable.Values, closed,
                    icao => countries.GetValueOrDefault(icao), type, profile.CruiseKtas, _money, _charter.FuelStops, w);
            }
        }
        bool priceSensitive = WeatherChoices.PriceSensitive(trip.Client, _moneyRules, w);
        return WeatherChoices.Offer(hold, flexibility, WeatherChoices.MustGoForWeatherDefault(trip, entry, priceSensitive, w), alternate);
    }

    /// <summary>
    /// Other kinds of happening, and non-reroute defaults, are resolved directly and return null. A
    /// weather reroute falls back to Wait if DivertOfferBlockersAsync reports any problem. Only a
    /// reroute that is kept returns RerouteAsync's result.
    /// </summary>
    private async Task<string?> ResolveDefaultAsync(SaveDbContext db, Trip trip, TripLeg leg, TripHappening h, HappeningOptions o, CancellationToken ct)
    {
        HappeningChoice choice = HappeningRules.Default(h);
        if (h.Kind != HappeningKind.WeatherChoice || choice != HappeningChoice.Accept)
        {
            await ResolveAsync(db, trip, leg, h, choice, HappeningResolver.Default, o, ct);
            return null;
        }
        List<string>? problems = await DivertOfferBlockersAsync(db, trip, leg, h, o, ct);
        if (problems is { Count: > 0 }) choice = HappeningChoice.Wait;
        // The leg ids, the booked destination and the dispatched flag are captured before
        // ResolveAsync, so RerouteAsync receives them as they stood before the choice was applied.
        HashSet<Guid> before = trip.Legs.Select(l => l.Id).ToHashSet();
        string bookedTo = leg.ToIcao;
        bool wasDispatched = leg.Status == LegStatus.Dispatched;
        await ResolveAsync(db, trip, leg, h, choice, HappeningResolver.Default, o, ct);
        return choice == HappeningChoice.Accept
            ? await RerouteAsync(db, trip, leg, h, before, bookedTo, wasDispatched, o, ct)
            : null;
    }

    /// <summary>
    /// An empty list means no problems were found. An alternate counts as shut only if its open
    /// disruption has no source or is a closure.
    /// </summary>
    private async Task<List<string>> WeatherProblemsAsync(SaveDbContext db, Trip trip, TripLeg leg, TripHappening h, CancellationToken ct)
    {
        List<string> problems = new();
        string? alt = h.OfferIcao;
        if (alt is not null && await db.AirportDisruptions.AsNoTracking()
                .AnyAsync(d => d.AirportIcao == alt && d.EndedUtc == null && (d.Source == null || d.Kind == DisruptionKind.Closed), ct))
            problems.Add(alt + " has closed too.");
        if (WeatherChoices.SideOf(h) == ClosedSide.Departure
            && await AircraftForAsync(db, trip, ct) is { } jet
            && string.Equals(jet.LocationIcao, leg.FromIcao, StringComparison.OrdinalIgnoreCase))
            problems.Add(jet.Registration + " is parked at " + leg.FromIcao + " and can't leave it while it's closed.");
        return problems;
    }

    /// <summary>
    /// Returns early when word of mouth is off, the client is null or the trip is freelance. Bad
    /// word is spread on its own, before the notable check, and a null _story stops the method after
    /// that step.
    /// </summary>
    private async Task WordOfMouthAsync(SaveDbContext db, Trip trip, Client? client, ClientRelation relation, TripOutcome outcome, TripImpression impression, Guid companyId, Company company, ClientLifeOptions life, CancellationToken ct, Guid? movedReferrer = null, decimal penalty = 0m)
    {
        if (!WordOfMouth.On(life) || client is null || trip.IsFreelance) return;
        WordOfMouthOptions o = life.WordOfMouth;
        if (WordOfMouth.Kind(trip, outcome, impression.Late, impression.Comfort, o, penalty) == WordKind.Bad)
            await StampHeardBadDeadlineAsync(db, companyId, relation, client, trip, o, movedReferrer, ct);
        if (_story is null) return;
        Discretion discretion = _story.DiscretionOf(client);
        // Wealthy means the first trait is at least the number of sensitivity bands, with a
        // minimum of 1. With four bands it must be 4 or more; with no bands it must be at least 1.
        bool wealthy = _moneyRules is { Enabled: true } money
            && ClientMoney.Traits(client, money) is { } traits
            && traits.Item1 >= Math.Max(1, money.SensitivityByBand.Length);
        bool open = discretion != Discretion.Private;
        NotableKind notable = WordOfMouth.Notable(trip, outcome, impression.Comfort, wealthy && open, open && (wealthy || discretion == Discretion.Attention), o, penalty);
        if (notable == NotableKind.None) return;
        // The client is named only when the client is Public and stories are on. The company is
        // named unless its rankings are hidden.
        await _story.PostWordAsync(db, trip, notable,
            discretion == Discretion.Attention && _story.StoriesOn ? client.Name : null,
            company.RankingsHidden ? null : company.Name, o, ct);
    }

    /// <summary>
    /// Returns other non-retired clients who referred this client, were referred by them, or share
    /// their non-null firm. Ordering by id makes the Take cap pick the same subset on every call.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ContactsAsync(SaveDbContext db, Client client, CancellationToken ct)
    {
        Guid? firm = client.FirmId;
        Guid? referrer = client.ReferredById;
        return await db.Clients.AsNoTracking()
            .Where(c => c.Id != client.Id && c.RetiredUtc == null
                && (c.Id == referrer || c.ReferredById == client.Id || firm != null && c.FirmId == firm))
            .OrderBy(c => c.Id)
            .Select(c => c.Id)
            .Take(MostContacts)
            .ToListAsync(ct);
    }
    
    private static readonly JsonSerializerOptions SheetJson = new();
    /// <summary>
    /// Writes enums as their names, whereas SheetJson uses the default numeric form.
    /// </summary>
    private static readonly JsonSerializerOptions AppliedJson = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo RidersCulture = CultureInfo.InvariantCulture;
    /// <summary>
    /// Produces a three-letter day, a two-digit day, a month abbreviation and a 24-hour time,
    /// followed by Z. The invariant culture keeps the day and month names the same on any machine.
    /// </summary>
    internal static string sheet(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture) + "Z";
    /// <summary>Percent-rounding to whole dollars.</summary>
    internal static decimal Percent(decimal price, decimal percent)
        => Math.Round(price * percent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Never waived. The reason text is the delay wording for Delay and the diversion wording for
    /// every other declaration.
    /// </summary>
    internal static WaiverResult Unwaived(WeatherDeclaration kind)
        => new(false, null, kind == WeatherDeclaration.Delay
            ? "A weather delay is declared before the client's leg departs."
            : "A weather diversion is declared in flight on the client's leg, or after landing somewhere unplanned.");

    private sealed record StopSpan(DestinationAirport Before, DestinationAirport After, IReadOnlyList<DestinationAirport> Chain, AircraftType Type, DateTime LeavesUtc);

    /// <summary>
    /// InHandRead lets a pass record that it has already looked for the in-hand trip even when
    /// InHand stays null.
    /// </summary>
    private sealed class ForecastPass
    {
        public Company? Company;
        public bool InHandRead;
        public Trip? InHand;
        public IReadOnlyList<StopForecast>? InHandStops;
        public Dictionary<Guid, Aircraft>? Fleet;
        public Dictionary<Guid, CrewMember>? Crew;
        public List<Trip>? Bookings;
        /// <summary>
        /// Values are nullable, so a pair with no known distance can be stored as null, which is
        /// different from a pair that has no key at all.
        /// </summary>
        public readonly Dictionary<(string, string), double?> Distances = new();
    }
}
