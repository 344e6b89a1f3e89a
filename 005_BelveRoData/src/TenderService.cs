/*
 * Runs one refresh of the tender board inside the game lock and a single-entry gate. New tenders
 * are posted, due ones are closed and old ones are cleared, all on one save context that is
 * committed once. Only after that commit does each airline's share of the headlines reach the
 * company news log. Regional operator bids come from AddRoadshowBidsAsync, which takes a stably
 * ordered subset of a region's unfolded operators and prices each bid by rival style, when rivals
 * are on, and then by operator health. Losing airlines get a plain or rival-naming line, plus a
 * rivalry post when undercut by enough.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// The daily tender board.
///
/// Tenders are posted onto the board, stay open for bids until their close
/// time and are then closed. Regional operators of a tender's region place
/// their own bids on it.
/// </summary>
public sealed partial class TenderService : ITenderService
{
	private readonly IDbContextFactory<SaveDbContext> _saveFactory;
	private readonly EventStore _events;
	private readonly CharterBoardService _board;
	private readonly CharterOptions _options;
	private readonly EconomyOptions _economy;
	private readonly EventOptions _eventOptions;
	private readonly CharterDataFiles _files;
	private readonly TimeProvider _time;
	private readonly ILogger<TenderService> _logger;
	/// <summary>
	/// The collaborators from here down may be null; the shown code checks _companyNews, _newswire
	/// and _operatorBooks before using them, so the features they drive simply go quiet when they
	/// are absent.
	/// </summary>
	private readonly CompanyNewsLog? _companyNews;
	private readonly CabinOptions? _cabin;
	private readonly Newswire? _newswire;
	private readonly OperatorOptions? _operatorBooks;
	private readonly EventSlotService? _slots;
	private readonly CardPlaysOptions? _cardPlays;
	private readonly ClientMoneyOptions? _clientMoney;
	private readonly ReputationOptions? _reputation;
	private readonly OperatorRelationStore? _standings;
	private readonly RoadshowOptions? _roadshows;

	private readonly GameLock _game;
	/// <summary>
	/// Admits one refresh at a time on this instance, which also keeps the shared _told list from
	/// being filled by two refreshes at once.
	/// </summary>
	private readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// Unseeded, so bidder counts and prices differ from run to run, unlike bidder order, which
	/// comes from StableSeed.
	/// </summary>
	private readonly Random _random = new();

	/// <summary>The model's own road-trip clients, loaded once and kept for the session.</summary>
	private IReadOnlyList<Team>? _teams;

	/// <summary>The synthesized names a tender draws, read once and kept for the session.</summary>
	private ClientNamePools? _names;
	public TenderService(
		IDbContextFactory<SaveDbContext> saveFactory,
		EventStore events,
		CharterBoardService board,
		CharterOptions options,
		EconomyOptions economy,
		EventOptions eventOptions,
		CharterDataFiles files,
		TimeProvider time,
		ILogger<TenderService> logger,
		GameLock? game = null,
		CompanyNewsLog? companyNews = null,
		CabinOptions? cabin = null,
		Newswire? newswire = null,
		OperatorOptions? operatorBooks = null,
		EventSlotService? slots = null,
		CardPlaysOptions? cardPlays = null,
		ClientMoneyOptions? clientMoney = null,
		ReputationOptions? reputation = null,
		OperatorRelationStore? standings = null,
		RoadshowOptions? roadshows = null)
	{
		_saveFactory = saveFactory;
		_events = events;
		_board = board;
		_options = options;
		_economy = economy;
		_eventOptions = eventOptions;
		_files = files;
		_time = time;
		_logger = logger;
		_companyNews = companyNews;
		_cabin = cabin;
		_newswire = newswire;
		_operatorBooks = operatorBooks;
		_slots = slots;
		_cardPlays = cardPlays;
		_clientMoney = clientMoney;
		_reputation = reputation;
		_standings = standings;
		_roadshows = roadshows;
		_game = game ?? new GameLock();
	}

	/// <summary>
	/// Every timestamp and cutoff here comes from the injected TimeProvider, so a fixed provider
	/// gives repeatable close and clear decisions.
	/// </summary>
	private DateTime Now => _time.GetUtcNow().UtcDateTime;
	private TenderOptions O => _options.Tenders;

	/// <summary>
	/// Posts fresh tenders, then closes those that have reached their close
	/// date and clears old ones. Returns headlines.
	/// </summary>
	public async Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default)
	{
		// The game lock is taken before the gate and released after it, since the gate is freed in
		// the finally block before the using scope ends.
		using var _ = await _game.EnterAsync(ct);
		await _gate.WaitAsync(ct);
		try
		{
			var news = new List<string>();
			// What to tell each airline about what it won is collected as the
			// tenders close and written once the save commits, so a headline that
			// turns out to be rolled back never reaches an airline's own ledger.
			_told.Clear();
			await using var db = await _saveFactory.CreateDbContextAsync(ct);

			// Posting, closing and clearing share one context, and nothing is written until
			// SaveChangesAsync below, so a failure in any step saves none of them.
			await RefreshAsync(db, ct);
			news.AddRange(await TickAsync(db, ct));
			await ClearOldAsync(db, ct);

			await db.SaveChangesAsync(ct);

			// Reached only when the commit succeeded; when there is no company news log, these
			// lines are dropped.
			foreach (var (companyId, line) in _told)
			{
				_companyNews?.Add(companyId, line, Now);
			}
			_told.Clear();
			return news;
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>What to tell each airline about what it won as tenders closed.</summary>
	private readonly List<(Guid CompanyId, string Line)> _told = [];

	private const string TeamArchetype = "team-travel";
	/// <summary>
	/// Prefers the regional jet profile, falls back to the large jet, and returns null when neither is present.
	/// </summary>
	private static ClassProfile? TeamClass(IReadOnlyDictionary<AircraftClass, ClassProfile> profiles)
		=> profiles.GetValueOrDefault(AircraftClass.Regional) ?? profiles.GetValueOrDefault(AircraftClass.LargeJet);

	/// <summary>
	/// A client the player has worked fits a town better than a name drawn out
	/// of air. Up to fifty known clients are in the draw; ties resolve by id, so
	/// a fixed seed keeps which one wins.
	/// </summary>
	private static async Task<Client?> KnownClientAsync(SaveDbContext db, string icao, Random seeded, CancellationToken ct)
	{
		// Team-travel clients are left out, and because of OrderBy before Take the pool is the
		// fifty lowest ids at that airport.
		var ids = await db.Clients.Where(c => c.CurrentIcao == icao && c.ArchetypeId != TeamArchetype)
			.OrderBy(c => c.Id).Select(c => c.Id).Take(50).ToListAsync(ct);
		// The seeded generator picks an index into that fixed list, so the same seed and the same
		// data pick the same client.
		return ids.Count == 0 ? null : await db.Clients.FindAsync([ids[seeded.Next(ids.Count)]], ct);
	}

	/// <summary>
	/// Stamps the event onto the trip; the tier is null when EventRules gives none, and the region
	/// falls back to "tenders" when the board knows no region for the origin.
	/// </summary>
	private async Task<Trip> DressAsync(Trip trip, RealEvent e, CancellationToken ct)
	{
		trip.EventId = e.Id;
		trip.EventName = e.Name;
		trip.EventTier = EventRules.Tier(e, _eventOptions)?.Name;
		trip.RegionId = await _board.RegionIdAsync(trip.OriginIcao, ct) ?? "tenders";
		return trip;
	}

	/// <summary>
	/// Gives the regional operators a bid on this tender, priced off the
	/// tender's own market price, with the rival style running the price and
	/// the reputation while rivals are on.
	/// </summary>
	/// <remarks>
	/// The bidders are the operators of the tender's region that have not folded.
	/// </remarks>
	internal async Task AddRoadshowBidsAsync(SaveDbContext db, Trip tender, CancellationToken ct)
	{
		var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
		// Read without tracking because operators are only read here; Fleet is included because
		// each bidder's aircraft comes from its first fleet entry.
		var regional = await db.Operators.AsNoTracking().Include(o => o.Fleet)
			.Where(o => o.FoldedUtc == null && o.RegionId == tender.RegionId).ToListAsync(ct);
		// Aircraft types are keyed by card name, keeping the first type when names repeat.
		AddNpcBids(db, tender, regional, types.GroupBy(t => t.JetCardName)
			.ToDictionary(g => g.Key, g => g.First()));
	}

	private void AddNpcBids(
		SaveDbContext db, Trip tender, List<Operator> regional,
		IReadOnlyDictionary<string, AircraftType> byName)
	{
		// Operators whose first aircraft name matches no known type are dropped. Ordering by a
		// hash of tender id and operator id keeps the order fixed for one tender while it differs
		// between tenders.
		var bidders = regional
			.Select(o => (op: o, t: byName.GetValueOrDefault(o.Fleet.First().TypeName)))
			.Where(x => x.t is not null)
			.OrderBy(x => StableSeed($"{tender.Id:N}:{x.op.Id:N}")).ToList();

		// With a two-value NpcBidders range the count is drawn inclusively and capped by the
		// bidders available: [2, 4] with six bidders gives 2 to 4, and with one bidder gives 1.
		// Any other setting lets every bidder bid.
		var count = O.NpcBidders is [var low, var high]
			? Math.Min(bidders.Count, _random.Next(low, high + 1))
			: bidders.Count;
		foreach (var (op, t) in bidders.Take(count))
		{
			// Style falls back to Standard while rivals are off.
			var style = Rivals is { } options
				? BelveRo.Core.Operators.Rivals.StyleOf(op.Id, options)
				: OperatorStyle.Standard;
			// The base price comes from the rival pricing or the plain NPC pricing, is then moved
			// by ByHealth, and the bid is only added to the context, so the caller's save commits
			// it.
			db.TenderBids.Add(new TenderBid
			{
				TripId = tender.Id,
				BidderName = op.Name,
				OperatorId = op.Id,
				AircraftType = t!.JetCardName,
				AircraftClass = t.Class,
				Price = ByHealth(op, Rivals is { } rivals
					? BelveRo.Core.Operators.Rivals.BidPrice(tender.MarketPrice, style, O, rivals, _random)
					: Tenders.NpcBidPrice(tender.MarketPrice, O, _random), tender.MarketPrice),
				Reputation = Rivals is { } r
					? BelveRo.Core.Operators.Rivals.Reputation(op.Id, style, O, r)
					: Tenders.NpcReputation(op.Id, O),
				PlacedUtc = Now,
			});
		}
	}

	/// <summary>
	/// A losing bid's line for its own airline (rule 98). When a rival came in
	/// under an airline's bid, the line names them plainly; everything
	/// else states who took the tender and at what price. Both come from this
	/// set's bids, so nothing new is sampled.
	/// </summary>
	private string LostLine(Trip tender, TenderBid winner, TenderBid lost)
	{
		// The rival-naming line needs rivals on, an operator as winner, a cheaper winning price
		// and a positive losing price, which also keeps the division below away from zero.
		if (Rivals is { } w && winner.OperatorId is { } wid && winner.Price < lost.Price && lost.Price > 0)
		{
			// Example: your 100,000 against their 88,000 gives 12, rounded to a whole percent.
			var under = Math.Round((lost.Price - winner.Price) / lost.Price * 100m, 0, MidpointRounding.AwayFromZero);
			return $"Lost: {winner.BidderName}, {BelveRo.Core.Operators.Rivals.Words(BelveRo.Core.Operators.Rivals.StyleOf(wid, w))}, won the {tender.ClientName} charter at {under:0}% under your bid "
				+ $"({Usd.Text(winner.Price)} against your {Usd.Text(lost.Price)}).";
		}
		return $"Lost: {tender.ClientName} chose {winner.BidderName} at {Usd.Text(winner.Price)} (your bid {Usd.Text(lost.Price)}).";
	}

	/// <summary>
	/// Moves an operator's bid by its health, as a share of the market price,
	/// and keeps the result within the NPC price spread around the market.
	/// </summary>
	private decimal ByHealth(Operator op, decimal price, decimal market)
	{
		var books = _operatorBooks;
		// The price passes through unchanged unless the operator books and their ties are both
		// enabled.
		if (books is null || !books.Enabled || books.Ties is not { Enabled: true })
		{
			return price;
		}
		var points = Ties.HealthPricePercent(op.Health, books.Ties);
		if (points == 0)
		{
			return price;
		}
		// Example: market 100,000 with a 10% spread allows 90,000 to 110,000; a 95,000 bid at -8
		// points becomes 87,000, is clamped to 90,000 and rounded to whole units.
		var spread = market * (decimal)(O.NpcPriceSpreadPercent / 100d);
		return Math.Round(Math.Clamp(price + market * (decimal)(points / 100d), market - spread, market + spread), 0, MidpointRounding.AwayFromZero);
	}

	/// <summary>The rivals' two dials, or null while they are off (rule 67).</summary>
	private RivalOptions? Rivals => _operatorBooks is { Enabled: true, Rivals.Enabled: true } ? _operatorBooks.Rivals : null;

	/// <summary>
	/// Drops old Closed and Awarded tenders beyond the keep window that no
	/// player bid on (rule 39). A tender with a player's bid is always
	/// kept, so nothing the player did is ever deleted. The NPC bids go with
	/// their tenders, so the database stays bounded instead of growing with
	/// every day played.
	/// </summary>
	private async Task ClearOldAsync(SaveDbContext db, CancellationToken ct)
	{
		// Tenders are judged by their close time, so one is kept for KeepClosedDays after it
		// closed.
		var before = Now.AddDays(-O.KeepClosedDays);
		// Trips that are no tender, and tenders still open or in any other status, are never touched here.
		var old = await db.Trips
			.Where(t => t.TenderKind != TenderKind.None
				&& (t.Status == TripStatus.Taken || t.Status == TripStatus.Expired || t.Status == TripStatus.Accepted)
				&& t.BidClosesUtc < before)
			.ToListAsync(ct);
		if (old.Count == 0)
		{
			return;
		}

		var ids = old.Select(t => t.Id).ToList();
		// Query filters are ignored so soft-deleted bids are loaded too and removed with their
		// tender; a soft-deleted player bid does not keep its tender.
		var bids = await db.TenderBids.IgnoreQueryFilters()
			.Where(b => ids.Contains(b.TripId)).ToListAsync(ct);
		var keep = bids.Where(b => b.IsPlayer && !b.DeletedUtc.HasValue)
			.Select(b => b.TripId).ToHashSet();

		// Bids go with their trips in the same save, so no bid is left pointing at a removed
		// tender.
		db.TenderBids.RemoveRange(bids.Where(b => !keep.Contains(b.TripId)));
		db.Trips.RemoveRange(old.Where(t => !keep.Contains(t.Id)));
	}

	/// <summary>How a tender is named in a headline.</summary>
	private static string TenderWords(Trip tender)
	{
		// A charter with no event name falls through to the leg-count wording below.
		if (tender.TenderKind == TenderKind.EventGroup && tender.EventName is { Length: > 0 } eventName)
		{
			return "the group charter to " + eventName;
		}
		if (tender.TenderKind == TenderKind.TeamCharter)
		{
			return "a team's road trip";
		}
		var legs = Itinerary.Of(tender).Count;
		// One leg or none reads "a tender", and more legs use NewsText.Number for the count.
		return legs <= 1 ? "a tender" : "a " + NewsText.Number(legs) + "-leg tender";
	}

	/// <summary>
	/// Posts a rivalry item to the losing airline when a rival took the tender
	/// under its bid by at least the configured share.
	/// </summary>
	private async Task RivalUndercutAsync(SaveDbContext db, Trip tender, TenderBid winner, TenderBid lost, CancellationToken ct)
	{
		var rivalry = _newswire?.Options?.Rivalry;
		// Nothing is posted when rivalry or undercut posts are off, when a player won, when the
		// losing bid has no airline, or when the winner was not cheaper.
		if (rivalry is not { Enabled: true, Undercut.Enabled: true } || winner.IsPlayer
			|| lost.CompanyId is not { } companyId || lost.Price <= 0 || winner.Price >= lost.Price)
		{
			return;
		}
		// The unrounded share is what is compared with MinPercentUnder, so 3.5% against a 5%
		// minimum posts nothing; rounding happens only in the text.
		var under = (lost.Price - winner.Price) / lost.Price * 100m;
		if ((double)under < rivalry.Undercut.MinPercentUnder)
		{
			return;
		}
		var line = $"{winner.BidderName} won {TenderWords(tender)} out of {tender.OriginIcao} under your bid: "
			+ $"{Usd.Text(winner.Price)} against your {Usd.Text(lost.Price)} ({Math.Round(under, 0, MidpointRounding.AwayFromZero):0}% under)";
		// The key is built from the tender id, giving one key per tender; _newswire cannot be null
		// here because the rivalry options were read from it.
		await _newswire!.PostRivalryAsync(db,
			NewsPost.Company(companyId, "rival.undercut", line, $"rival.undercut:{tender.Id:N}") with { Tone = "Warn", Weight = rivalry.Weight },
			ct);
	}

	/// <summary>Adds a headline, and keeps it for the airline it concerns.</summary>
	private void Tell(List<string> news, Guid? companyId, string line)
	{
		news.Add(line);
		if (companyId is { } id)
		{
			// Kept lines are handed to the airline only after the save commits, in RefreshAsync.
			_told.Add((id, line));
		}
	}

	private IReadOnlyList<Team> LoadTeams()
	{
		// The reader is disposed when this returns, so Team.Parse has to finish reading before it
		// returns.
		using var reader = new StreamReader(_files.TeamsCsv);
		return Team.Parse(reader);
	}

	/// <summary>A seed that is the same for the same text on every run.</summary>
	private static int StableSeed(string s)
	{
		// string.GetHashCode is randomized per process in .NET, whereas this xor-and-multiply fold
		// over the characters gives the same value on every run; unchecked lets the arithmetic
		// wrap.
		var hash = unchecked((int)2166136261);
		foreach (var c in s)
		{
			hash = (hash ^ c) * 16777619;
		}
		return hash;
	}
}
