/*
 * Shows one airport by reading it through several services and filling the observable collections
 * and properties the page binds to. A search pick, a view request or navigation leads to
 * ShowAsync, which bumps the _load counter and clears or keeps the page. It then reads the
 * airport's info, fills the parts that need no further reads through Show, and runs eight readers
 * in parallel. Each reader captures the counter and drops its answer if a newer load began
 * meanwhile, so a late reply for an earlier airport never lands beside the current one. Optional
 * services (operators, board, charter options) are null-checked, and the cards that need them stay
 * empty. The static helpers for board windows, wind, headings, coordinates and layout text are
 * pure and internal.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Shell;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Charters;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One airport on demand: where it is, its place in the world, the charter work that touches it, who
/// bases and lands on it, its runways, its radios and its weather.
/// </summary>
public sealed partial class AirportPageViewModel : PageViewModel
{
	/// <summary>
	/// Most movements each side of the traffic board shows at once; Side keeps the rest out and
	/// reports how many it left out.
	/// </summary>
	internal const int BoardRows = 12;
	private readonly IAirportService _airports;
	private readonly IHomeBaseService _finder;
	/// <summary>
	/// The charter board, the charter options and the operator service below are optional, and null
	/// switches off the readers that use them: jobs, forecast, busiest fields, ramp, and the event
	/// window for draws.
	/// </summary>
	private readonly ICharterBoardService? _board;
	private readonly CharterOptions? _charters;
	private readonly ITripDossierService _dossier;
	private readonly IFacilityService _facilities;
	private readonly IFleetService _fleet;
	private readonly ICompanyService _company;
	private readonly Navigator _navigator;
	private readonly IOperatorService? _operators;
	private readonly ILogger<AirportPageViewModel> _logger;

	public AirportPageViewModel(
		IAirportService airports, IHomeBaseService finder, ITripDossierService dossier, IFacilityService facilities,
		IFleetService fleet, ICompanyService company, Navigator navigator, ILogger<AirportPageViewModel> logger,
		IOperatorService? operators = null, ICharterBoardService? board = null, CharterOptions? charters = null)
	{
		_airports = airports;
		_finder = finder;
		_dossier = dossier;
		_facilities = facilities;
		_fleet = fleet;
		_company = company;
		_navigator = navigator;
		_logger = logger;
		_operators = operators;
		_board = board;
		_charters = charters;
	}

	/// <summary>The traffic board: arrivals and departures today.</summary>
	public ObservableCollection<MovementRow> Arrivals { get; } = [];
	public ObservableCollection<MovementRow> Departures { get; } = [];

	/// <summary>The busiest fields in the world today.</summary>
	public ObservableCollection<BusyFieldRow> Busiest { get; } = [];

	/// <summary>One side's board: the most recent movements, with the one to watch pulled into the visible
	/// band so the "Due" row is never the one the cap hid.
	/// </summary>
	internal static (IReadOnlyList<MovementRow> Shown, int More) Side(
		IEnumerable<RampMovement> moves, DateTime now)
	{
		// Sorts by time, so "next" is the earliest movement still due or leaving, and the window
		// below counts positions in time order.
		List<RampMovement> all = [.. moves.OrderBy(m => m.AtUtc)];
		RampMovement? next = all.FirstOrDefault(m => m.What is RampWhat.Due or RampWhat.Leaving);
		// With nothing due, the window is the last BoardRows movements. Otherwise it starts
		// BoardRows/4 (3) rows before the next one and is clamped to the list's ends. For example,
		// 20 movements with the next at index 10 give min(7, 8) = 7, so rows 7 to 18 are shown
		// with the next one fourth. With the next at index 1 the start clamps to 0, and at index
		// 19 it clamps to 8.
		int start = next is null ? Math.Max(0, all.Count - BoardRows)
			: Math.Max(0, Math.Min(all.IndexOf(next) - BoardRows / 4, all.Count - BoardRows));
		List<MovementRow> shown = [.. all.Skip(start).Take(BoardRows).Select(m =>
		{
			string at = m.AtUtc.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z";
			string tail = m.Registration.Length > 0 ? m.Registration : "—";
			string type = m.TypeName.Length > 0 ? AircraftLabels.Name(m.TypeName) : "";
			string other = m.OtherIcao;
			string whom = m.IsYours ? "Yours" : m.Owner;
			// Anything other than Due, Landed or Leaving shows as "Departed".
			string what = m.What switch
			{
				RampWhat.Due => "Due",
				RampWhat.Landed => "Landed",
				RampWhat.Leaving => "Leaving",
				_ => "Departed",
			};
			// Your own movements always take the accent tone. Others are highlighted only while
			// still due or leaving.
			string tone = m.IsYours ? "Accent" : m.What is RampWhat.Due or RampWhat.Leaving ? "Info" : "Muted";
			// Only the row whose movement is the same object as "next" is flagged, so just one row
			// per side is marked.
			return new MovementRow(at, tail, type, other, whom, what, tone, ReferenceEquals(m, next));
		})];
		// The second value is what the cap hid. It is zero when everything fits, for example 20
		// movements give 12 shown and 8 more.
		return (shown, all.Count - shown.Count);
	}

	[ObservableProperty] public partial bool HasMovements { get; set; }
	[ObservableProperty] public partial string ArrivalsMore { get; set; } = "";
	[ObservableProperty] public partial string DeparturesMore { get; set; } = "";

	/// <summary>
	/// The world's busiest fields, read at most once a minute. The caller does not await it, and
	/// its own catch logs any failure.
	/// </summary>
	private async Task BusiestAsync()
	{
		// _busiestRead starts at DateTime's default, so the first call always reads. It is set
		// only after a successful read, so a failed read is retried on the next navigation instead
		// of waiting a minute.
		if (_operators is null || AppClock.UtcNow - _busiestRead < TimeSpan.FromMinutes(1)) return;
		try
		{
			IReadOnlyList<BusyField> fields = await _operators.BusiestAsync(8);
			// Without the charter board the fields simply get no names: the empty map makes every
			// lookup fall back to "".
			IReadOnlyDictionary<string, string> renters = _board is null
				? new Dictionary<string, string>()
				: await _board.NamesAsync(fields.Select(f => f.Icao));
			Busiest.Clear();
			// Fields with no movements are read but not listed.
			foreach (BusyField f in fields.Where(f => f.Movements > 0))
				Busiest.Add(new BusyFieldRow(f.Icao, renters.GetValueOrDefault(f.Icao) ?? "",
					$"{f.Arrivals} in  ·  {f.Departures} out",
					f.NextUtc is { } next ? "next " + next.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z" : "done for today"));
			_busiestRead = AppClock.UtcNow;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "The busiest fields couldn't be read");
		}
	}

	/// <summary>The demand forecast for the airport's region.</summary>
	public ObservableCollection<ForecastCell> Forecast { get; } = [];

	/// <summary>The forecast's heading; "Open this region's board" opens the region it is about.</summary>
	[ObservableProperty] public partial string? ForecastTitle { get; set; } = "";

	/// <summary>
	/// Held apart from ForecastTitle, which ends in a separator so the region's name can follow it.
	/// </summary>
	[ObservableProperty] public partial string? ForecastRegionName { get; set; } = "";

	[ObservableProperty] public partial string? ForecastGoes { get; set; }
	[ObservableProperty] public partial string? ForecastNote { get; set; } = "";
	/// <summary>
	/// The region OpenForecastBoard opens. It is set only once a forecast for it has been found,
	/// and Clear resets it to null, so the command does nothing for an airport outside every
	/// region.
	/// </summary>
	private string? _forecastRegion;

	[RelayCommand]
	private void OpenForecastBoard()
	{
		if (_forecastRegion is { } region) _navigator.To(typeof(CharterBoardPageViewModel), "region:" + region);
	}

	private async Task ForecastAsync(AirportInfo info, int load)
	{
		// Only an airport inside a region gets a forecast. An airport that is merely near one
		// keeps the cleared, empty card.
		if (_board is null || info.Region is not { } region || !info.InRegion) return;
		try
		{
			// Asks for the one region and still picks it by id, so a reply that leaves it out or
			// adds others gives null rather than a wrong region's forecast.
			RegionForecast? forecast = (await _board.ForecastAsync([region.Id])).FirstOrDefault(x => x.RegionId == region.Id);
			// A newer airport has started loading, so this answer belongs to a page no longer
			// shown.
			if (load != _load) return;
			Forecast.Clear();
			if (forecast is null) return;
			_forecastRegion = region.Id;
			ForecastTitle = $"{WeekNearYou.ForecastLabel(forecast)}  ·  ";
			ForecastRegionName = forecast.RegionName;
			ForecastGoes = DrawChips.RegionGoes(region.Id, info.Icao);
			ForecastNote = string.Join("  ·  ", forecast.Notes);
			foreach (ForecastCell cell in WeekNearYou.ForecastCells(forecast)) Forecast.Add(cell);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "The region's forecast couldn't be read");
		}
	}

	/// <summary>The board jobs leaving from this airport, so an empty account has a way to start.</summary>
	public ObservableCollection<AirportJobRow> JobsHere { get; } = [];

	[ObservableProperty] public partial string? JobsHereNote { get; set; } = "";
	/// <summary>
	/// Region of the board that OpenJobsHere opens. It is null when no region is near the airport,
	/// and then the command does nothing.
	/// </summary>
	private string? _jobsRegion;

	[RelayCommand]
	private void OpenJobsHere()
	{
		if (_jobsRegion is { } region) _navigator.To(typeof(CharterBoardPageViewModel), "region:" + region);
	}

	private async Task JobsAsync(AirportInfo info, int load)
	{
		if (_board is null) return;
		try
		{
			(Region Region, double WithinNm)? near = await _board.RegionNearAsync(info.Icao);
			// Each await is followed by its own staleness check. Two reads happen here, and either
			// could finish after a newer load.
			if (load != _load) return;
			JobsHere.Clear();
			_jobsRegion = near?.Region.Id;
			JobsHereNote = "";
			if (near is null) return;
			BoardList board = await _board.ListAsync(near.Value.Region.Id);
			if (load != _load) return;
			// A job counts as "here" when its first leg leaves this airport, compared without
			// case. A job with no legs never matches. The earliest departure window comes first.
			List<BoardJob> here = [.. board.Jobs.Where(j =>
				string.Equals(j.Job.Legs.FirstOrDefault()?.FromIcao, info.Icao, StringComparison.OrdinalIgnoreCase))
				.OrderBy(j => j.Job.DepartureWindowStartUtc)];
			foreach (BoardJob shown in here.Take(8))
			{
				Trip trip = shown.Job;
				// The route starts at this airport and lists every leg's destination in order, so
				// a two-leg trip reads as three codes joined by arrows.
				JobsHere.Add(new AirportJobRow(info.Icao + " → " + string.Join(" → ", trip.Legs.Select(l => l.ToIcao)),
					trip.Pax > 0 ? $"{trip.Pax} pax" : "",
					trip.DepartureWindowStartUtc <= AppClock.UtcNow ? "Ready now"
						: Dates.DayTime(trip.DepartureWindowStartUtc),
					trip.Price.ToString("$#,0", CultureInfo.InvariantCulture), near.Value.Region.Id));
			}
			// Three cases: nothing leaves here, more matched than the eight shown (for example "8
			// of 11 on the … board"), or all of them fit.
			JobsHereNote = here.Count == 0
				? $"No job on the {near.Value.Region.Name} board leaves from here now."
				: here.Count > JobsHere.Count ? $"{JobsHere.Count} of {here.Count} on the {near.Value.Region.Name} board"
				: $"On the {near.Value.Region.Name} board";
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "The jobs from the airport couldn't be read");
		}
	}
	/// <summary>
	/// When the busiest list was last read successfully, for BusiestAsync's one-minute throttle.
	/// </summary>
	private DateTime _busiestRead;

	[ObservableProperty] public partial bool HasDraws { get; set; }

	[ObservableProperty] public partial string RampEmpty { get; set; } = "";

	[ObservableProperty] public partial string RampNote { get; set; } = "";

	/// <summary>What draws clients to the airport: the draws whose airport it is, listed or not.</summary>
	public ObservableCollection<AirportDrawRow> Draws { get; } = [];

	/// <summary>
	/// One line telling which end of a runway the current wind favours, with its head or tail and
	/// cross components. It is empty without a METAR wind or a known heading, so RowOf calls before
	/// the weather arrives leave the column blank.
	/// </summary>
	internal static string WindOn(AirportRunway r, Metar? m)
	{
		if (m?.WindKt is not { } speed || r.HeadingTrue <= 0) return "";
		string w = WeatherDecode.Wind(m.WindDirection, m.WindKt, m.GustKt);
		if (speed == 0) return "Wind calm";
		// Wind speed without a direction is variable, so no end can be preferred.
		if (m.WindDirection is not { } from) return "Wind " + w + ": variable, any runway";
		// Names come from the designation's halves when present. Otherwise they come from the
		// rounded heading in tens: a heading of 94 gives "09", and the opposite end 274 gives
		// "27".
		string[] ends = r.Designation.Split('/', StringSplitOptions.TrimEntries);
		(int Heading, string Name) low = ((int)Math.Round(r.HeadingTrue) % 360,
			ends.Length > 0 && ends[0].Length > 0 ? ends[0] : $"{(int)Math.Round(r.HeadingTrue / 10):00}");
		(int Heading, string Name) high = ((low.Heading + 180) % 360,
			ends.Length > 1 ? ends[1] : $"{(int)Math.Round((r.HeadingTrue + 180) % 360 / 10):00}");
		// Both ends are scored and the one with the largest along-runway component wins, meaning
		// the most headwind or, failing that, the least tailwind.
		var best = new[] { low, high }
			.Select(e => (e.Name, Wind: Components(from, speed, e.Heading), e.Heading))
			.MaxBy(e => e.Wind.Along);
		// Both components are rounded first, so a 0.4 kt crosswind reads as "no crosswind" rather
		// than "0 kt from the left".
		double along = Math.Round(best.Wind.Along), across = Math.Round(best.Wind.Across);
		string head = along == 0 ? "no headwind" : along > 0 ? $"{along:0} kt head" : $"{-along:0} kt tail";
		string side = across == 0 ? "no crosswind" : $"{Math.Abs(across):0} kt from the {(across > 0 ? "right" : "left")}";
		// The gust's crosswind is worked out on the chosen end and shown only when it is larger
		// than the steady one.
		double gust = m.GustKt is { } g ? Math.Abs(Math.Round(Components(from, g, best.Heading).Across)) : 0;
		string gusts = gust > Math.Abs(across) ? $", gusts {gust:0} across" : "";
		return $"Wind {w}: {best.Name} has {head}, {side}{gusts}";

		static (double Along, double Across) Components(double from, double speed, int heading)
		{
			// The angle is the wind's direction minus the runway heading. Cosine gives the
			// headwind (negative is tailwind), and sine gives the crosswind, which is positive
			// when the wind comes from the right. For example, a runway heading 090 with 20 kt
			// from 120 is 30°: 17 kt head and 10 kt from the right. The 270 end gets −17, a
			// tailwind, so 090 is chosen.
			double angle = (from - heading) * Math.PI / 180;
			return (speed * Math.Cos(angle), speed * Math.Sin(angle));
		}
	}

	/// <summary>
	/// Builds one runway table row. A missing length or width shows a dash, and a soft surface
	/// carries the "Warn" tone. Show builds the rows without weather, and WeatherAsync rebuilds
	/// them once a METAR adds the wind column.
	/// </summary>
	private static RunwayRow RowOf(AirportRunway r, Metar? metar) => new(
		r.Designation,
		r.LengthFt > 0 ? $"{r.LengthFt:N0} ft" : "—",
		r.WidthFt > 0 ? $"{r.WidthFt:N0} ft" : "—",
		r.Surface,
		Headings(r),
		r.Lighted ? "Lighted" : "No lights",
		r.Hard ? "" : "Warn",
		WindOn(r, metar));

	public override string Title => "Airports";
	public override string Section => "Operations";
	public override string Icon => "IconAirplaneTakeoff";
	public override string Subtitle => "Runways, radios, weather, charts and the ground layout";
	public override string Placeholder => "";
	/// <summary>
	/// Money is formatted with this culture, whatever the user's culture is.
	/// </summary>
	private static CultureInfo Us => Formats.Usd;

	/// <summary>The search box's matches, by code or name. The exact code, else the first match, decides
	/// "go".</summary>
	public ObservableCollection<HomeBaseMatch> Matches { get; } = [];

	[ObservableProperty] public partial string Search { get; set; } = "";
	[ObservableProperty] public partial bool HasMatches { get; set; }

	[ObservableProperty] public partial string Icao { get; set; } = "";
	[ObservableProperty] public partial string Name { get; set; } = "";
	[ObservableProperty] public partial string Place { get; set; } = "";
	[ObservableProperty] public partial string Status { get; set; } = "";
	[ObservableProperty] public partial bool HasAirport { get; set; }

	[RelayCommand]
	private async Task GoAsync()
	{
		// The typed text is normalized the same way ShowAsync normalizes codes, so an exact match
		// compares equal.
		string typed = Search.Trim().ToUpperInvariant();
		// Order of choice: a match whose code is exactly what was typed, then the first match,
		// then the typed text itself if it is 3 to 8 characters long. Shorter or longer text with
		// no matches does nothing.
		string? icao = Matches.FirstOrDefault(m => m.Icao == typed)?.Icao ?? Matches.FirstOrDefault()?.Icao ??
			(typed.Length is >= 3 and <= 8 ? typed : null);
		if (icao is not null) await PickAsync(icao);
	}

	/// <summary>Shows the airport picked from the matches.</summary>
	[RelayCommand]
	private async Task PickAsync(string icao)
	{
		// Clearing Search also triggers OnSearchChanged with an empty query, which clears the
		// matches a second time. The direct clears here hide the list at once.
		Search = "";
		Matches.Clear();
		HasMatches = false;
		// Kept in _showing so a navigation arriving during this load waits for it instead of
		// starting another.
		_showing = ShowLoggedAsync(icao);
		await _showing;
	}

	/// <summary>The headline tags: the airport's at a glance character.</summary>
	public ObservableCollection<Chip> Tags { get; } = [];

	/// <summary>The airport's measures, longest runway and sun hours among them.</summary>
	public ObservableCollection<Stat> Stats { get; } = [];

	/// <summary>The long tail: position, region, customs and hours.</summary>
	public ObservableCollection<Fact> Facts { get; } = [];

	/// <summary>Which market region the airport belongs to, for the "Rules here" card.</summary>
	[ObservableProperty] public partial string RegionName { get; set; } = "";
	[ObservableProperty] public partial string? RegionGoes { get; set; }

	/// <summary>The runway table: length, heading, surface and the wind's share of each end.</summary>
	public ObservableCollection<RunwayRow> Runways { get; } = [];

	/// <summary>The radio column: what an approach briefing wants first.</summary>
	public ObservableCollection<RadioRow> Radios { get; } = [];

	[ObservableProperty] public partial string RadiosEmpty { get; set; } = "";

	/// <summary>The airport's own weather card.</summary>
	public ObservableCollection<WeatherCard> Weather { get; } = [];

	/// <summary>The FBO list for the airport: where a pilot asks for fuel, handling, mobile or hangar.</summary>
	public ObservableCollection<AirportFboRow> Fbos { get; } = [];

	[ObservableProperty] public partial string FbosEmpty { get; set; } = "";

	[ObservableProperty] public partial string AircraftEmpty { get; set; } = "";

	/// <summary>The charts column: links out to chart services for the airport.</summary>
	public ObservableCollection<ChartLink> Charts { get; } = [];

	/// <summary>The company's own aircraft at the airport.</summary>
	public ObservableCollection<AircraftHereRow> AircraftHere { get; } = [];

	/// <summary>Who bases from here, and how.</summary>
	public ObservableCollection<RampOperatorRow> Based { get; } = [];

	/// <summary>Who is on the ground right now: parked, and who is due or leaving today.</summary>
	public ObservableCollection<RampAircraftRow> Ramp { get; } = [];

	[ObservableProperty] public partial bool HasBased { get; set; }

	/// <summary>
	/// A blank view is ignored. Otherwise the load starts without being awaited and is kept so
	/// OnNavigatedToAsync can wait on it.
	/// </summary>
	public override void OpenView(string view) { if (view.Trim().Length > 0) _showing = ShowLoggedAsync(view); }

	public override async Task OnNavigatedToAsync()
	{
		try
		{
			// Not awaited: the busiest list fills in on its own, whichever airport the page opens on.
			BusiestAsync();
			// A load already running, from OpenView or a pick, is the newest request, so the page
			// waits for it rather than starting a second one.
			if (!_showing.IsCompleted) { await _showing; return; }
			// Prefers the last code asked for, then the airport already shown. Only when neither
			// exists does it look up where the company is.
			string? target = _target ?? (Icao.Length > 0 ? Icao : null);
			if (target is null)
			{
				string? here = await WhereYouAreAsync();
				if (_target is not null) // chosen while the answer was on the way: that is the newer intent
				{
					await _showing;
					return;
				}
				target = here;
			}
			// Nothing to show when neither the fleet nor the company names an airport. The page
			// then stays empty without a status line.
			if (target is not { Length: > 0 }) return;
			// Re-showing the same airport keeps its content on screen while it is read again,
			// because ShowAsync skips Clear in that case.
			_showing = ShowLoggedAsync(target);
			await _showing;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Loading the airport failed");
			// Only reached by failures outside ShowLoggedAsync, such as the fleet or company
			// lookup, since that method already catches its own.
			Status = "Couldn't load the airport: " + ex.Message;
		}
	}

	// Shows the airport and turns a failure into a logged status line instead of a throw.
	private async Task ShowLoggedAsync(string icao)
	{
		// Catching here means _showing never ends faulted, so the callers that await it never see
		// this exception.
		try { await ShowAsync(icao); }
		catch (Exception ex)
		{
			_logger.LogError(ex, "Loading the airport {Icao} failed", icao);
			Status = "Couldn't load " + icao.Trim().ToUpperInvariant() + ": " + ex.Message;
		}
	}

	/// <summary>Where the company is: the airport of its active aircraft, else of its first delivered one,
	/// else its home base. Null when nothing names one.</summary>
	private async Task<string?> WhereYouAreAsync()
	{
		// Aircraft still awaiting delivery are left out, so a plane not yet in hand cannot decide
		// where the company is.
		List<FleetAircraft> ours = [.. (await _fleet.FleetAsync()).Where(a => !a.Aircraft.DeliveryDueUtc.HasValue)];
		// Prefers the active aircraft and falls back to the first delivered one. An empty location
		// passes to the company's home base, which may itself be null.
		return (ours.FirstOrDefault(a => a.IsActive) ?? ours.FirstOrDefault())?.Aircraft.LocationIcao is { Length: > 0 } at
			? at : (await _company.GetAsync())?.HomeBaseIcao;
	}

	private async Task ShowAsync(string icao)
	{
		// Each load gets a new number. Every reader compares it with _load after awaiting, and the
		// highest number wins.
		int load = ++_load;
		icao = icao.Trim().ToUpperInvariant();
		// Recorded before any read, so a navigation that arrives while this load is running
		// targets the newest request even if it fails.
		_target = icao;
		// Same airport, page still standing: keep what is shown while it is read again.
		if (icao != Icao || !HasAirport) Clear(icao);
		// The staleness check must follow this await: another pick could have started a newer load
		// while the info was read.
		AirportInfo? info = await _airports.InfoAsync(icao);
		if (load != _load) return;
		if (info is null)
		{
			// Since Clear already ran for a new code, the page shows only this status under the
			// typed code.
			Status = icao + " isn't in the airport list.";
			return;
		}
		Status = "";
		Show(info);
		// The readers fill in the page as each answer lands.
		await Task.WhenAll(
			LayoutAsync(info, load), WeatherAsync(info, load), FbosAsync(info, load),
			AircraftAsync(info, load), RampAsync(info, load), JobsAsync(info, load), ForecastAsync(info, load), DrawsAsync(info, load));
	}

	/// <summary>What draws clients to the airport. Empty, and the card hidden, where nothing does.</summary>
	private async Task DrawsAsync(AirportInfo info, int load)
	{
		try
		{
			IReadOnlyList<AirportDraw> draws = await _airports.DrawsAsync(info.Icao);
			if (load != _load) return;
			Draws.Clear();
			// The region is passed on only when the airport lies inside it. A field merely near a
			// region gets null.
			string? region = info.InRegion ? info.Region?.Id : null;
			// Without a municipality the airport's code stands in for the city in the draw rows.
			string city = info.Municipality.Length > 0 ? info.Municipality : info.Icao;
			// With no charter options, a window of 0 goes to every row.
			double window = _charters?.Clients.EventTrips.WindowDays ?? 0;
			foreach (AirportDraw d in draws) Draws.Add(AirportDrawRow.Of(d, region, info.Icao, city, window));
			HasDraws = Draws.Count > 0;
		}
		catch (Exception ex)
		{
			// A failure from an older load leaves the current airport's draws alone.
			if (load != _load) return;
			HasDraws = false;
			Draws.Clear();
			_logger.LogDebug(ex, "Reading what brings clients to {Icao} failed", info.Icao);
		}
	}

	private string? _target;
	private Task _showing = Task.CompletedTask;
	private int _load;

	// Empties the page for a new airport, so nothing of the last one stays beside the new one's answers.
	private void Clear(string icao)
	{
		(Icao, Name, Place, HasAirport, Status) = (icao, "", "", false, "Reading " + icao + "…");
		Tags.Clear(); Stats.Clear(); Facts.Clear();
		Draws.Clear(); HasDraws = false;
		Runways.Clear(); Radios.Clear(); Weather.Clear();
		Based.Clear(); Ramp.Clear(); HasBased = false; RampEmpty = "";
		RampNote = "";
		Arrivals.Clear(); Departures.Clear(); HasMovements = false; ArrivalsMore = ""; DeparturesMore = "";
		Fbos.Clear();
		Charts.Clear();
		AircraftHere.Clear();
		// _forecastRegion is reset with the card, so the forecast command cannot open the previous
		// airport's region.
		Forecast.Clear(); ForecastTitle = ""; ForecastNote = ""; _forecastRegion = null;
		ForecastRegionName = ""; ForecastGoes = null;
		(RegionName, RegionGoes) = ("", null);
		(IReadOnlyList<AirportRunway> clearRunways, IReadOnlyList<FboPlace> clearFbos) = (
			Array.Empty<AirportRunway>(), Array.Empty<FboPlace>());
		(Layout, LayoutRunways, FboPlaces) = (null, clearRunways, clearFbos);
		(LayoutStatus, LayoutTip, LayoutFbos)
			= ("", "", "");
	}

	private void Show(AirportInfo info)
	{
		string icao = info.Icao;
		string name = info.Name;
		(Icao, Name, HasAirport) = (icao, name, true);
		// A municipality can be empty: keep the separator tied to real text, so a blank airport doesn't
		// render a dangling ", " before its country.
		string city = info.Municipality.Length > 0 ? info.Municipality + ", " + info.Country : info.Country;
		// For example, an empty municipality with country "XX" and IATA "ABC" gives "XX · IATA
		// ABC".
		Place = info.Iata.Length > 0 ? city + " · IATA " + info.Iata : city;

		Tags.Clear();
		// The tower chip is always first, in one form or the other. The other chips appear only
		// when their condition holds.
		Tags.Add(info.HasTower ? new Chip("Towered", "Good", "IconAirplaneTakeoff") : new Chip("No tower", "Muted"));
		if (info.AirportOfEntry) Tags.Add(new Chip("Airport of entry", "Info", "IconEarth", "Customs: international legs can leave and land here"));
		if (info.IsLarge) Tags.Add(new Chip("Large airport", "Muted"));
		// The tier enum's name is passed through Formats.Words to make the label.
		Tags.Add(new Chip(Formats.Words(info.Tier.ToString()), "Muted",
			ToolTip: "The airport's tier: its traffic, fees and fuel prices"));
		// A disruption shows as closed or below minimums, with its headline as the tooltip.
		if (info.Disruption is { } weather)
			Tags.Add(new Chip(weather.Closed ? "Closed" : "Below minimums", weather.Closed ? "Bad" : "Warn", "IconWeatherLightning", weather.Headline));
		if (info.Crowd is { } crowd)
			Tags.Add(new Chip("Event crowd", "Event", "IconTicketConfirmation", crowd));

		// Which market region the airport belongs to (the one its clients fly from), and what flying from
		// it means in money terms, for the Rules card.
		if (info.Region is { } region && info.InRegion)
		{
			(RegionName, RegionGoes) = (region.Name, DrawChips.RegionGoes(region.Id, info.Icao));
		}
		else
		{
			(RegionName, RegionGoes) = ("", null);
		}

		AirportRunway? longest = info.Runways.FirstOrDefault(); // the list puts the longest first
		Stats.Clear();
		Stats.Add(new Stat("Elevation", $"{info.ElevationFt:N0} ft", "above sea level"));
		Stats.Add(new Stat("Longest runway", longest is null ? "None" : $"{longest.LengthFt:N0} ft",
			longest is null ? "" : longest.Designation + " · " + longest.Surface.ToLowerInvariant()));
		// No sunrise or sunset today: the sun is either up all day or down all day.
		string first = info.SunriseUtc is { } rise ? $"{rise:HH:mm}Z" : info.SunAllDay ? "Up all day" : "Down all day";
		string last = info.SunsetUtc is { } set ? $"{set:HH:mm}Z" : info.SunAllDay ? "No sunset" : "No sunrise";
		Stats.Add(new Stat("Sunrise", first, "today, UTC"));
		Stats.Add(new Stat("Sunset", last, "today, UTC"));
		// Must come after Stats and Tags are filled: the spreads copy both collections as they
		// stand now.
		Sky = new(BelveRo.App.Shell.ShellViewModel.Short(info.Name), $"{info.Icao}  ·  {info.Name}  ·  {Place}", [.. Stats], "", [.. Tags]);
		// The "Closed" label appears only for a full closure. Below minimums leaves it empty.
		EarthPlace = new(info.Icao, info.Disruption?.Closed == true ? "Closed" : "", true);

		Facts.Clear();
		Facts.Add(new Fact("Position", Position(info.Latitude, info.Longitude)));
		// Four region readings: no region known, inside one, outside with a distance to the
		// nearest, or outside with no distance.
		Facts.Add(new Fact("Region", info.Region is not { } nearest ? "None"
			: info.InRegion ? "Its clients fly from here"
			: info.RegionNm is { } away ? $"Outside any region: the nearest is {nearest.Name}, {away:N0} nm away"
			: "Outside any region: the nearest is " + nearest.Name));
		if (info.Disruption is { } state)
			Facts.Add(new Fact(state.Closed ? "Closed" : "Below minimums",
				state.Headline + ". Its departures wait or are cancelled; trips into it are excused the delay. " + state.Metar,
				"", state.Closed ? "Bad" : "Warn"));
		if (info.Crowd is { } event_)
			Facts.Add(new Fact("Event", event_, "", "Warn"));
		Facts.Add(new Fact("Customs", info.AirportOfEntry
			? "An airport of entry: international legs can leave and land here"
			: "None: international legs can't leave or land here", "", info.AirportOfEntry ? "Good" : ""));
		if (info.FboServices.Count > 0)
			Facts.Add(new Fact("FBO hours", info.FboServices.Any(s => s.OpenAllNight) ? "One is open all night"
				: info.NightHours is [{ } from, { } to]
					? $"Closed {from:00}:00 to {to:00}:00 local sun time: no client leaves then"
					: "Closed at night",
				"", info.FboServices.Any(s => s.OpenAllNight) ? "Good" : "Warn"));

		Runways.Clear();
		// Built without weather here, so the table appears before WeatherAsync answers, which
		// fills in the wind.
		foreach (AirportRunway r in info.Runways) Runways.Add(RowOf(r, null));

		Radios.Clear();
		foreach (AirportRadio f in info.Frequencies) Radios.Add(new RadioRow(
			f.Type, f.Description.Length > 0 && !f.Description.Equals(f.Type, StringComparison.OrdinalIgnoreCase)
				? f.Description : Radio.Name(f.Type), f.Mhz.ToString("0.000", CultureInfo.InvariantCulture)));
		RadiosEmpty = Radios.Count == 0 ? "No frequencies listed for this airport." : "";

		// Reference charts: the ICAO code is the whole query, so each link lands on the right airport.
		Charts.Clear();
		// Each link is built from the airport's code alone. The last one is added only for a fixed
		// set of country codes.
		Charts.Add(new ChartLink("Navigraph Charts", "on your Navigraph subscription", "https://charts.navigraph.com/airport/" + info.Icao + "?section=Charts"));
		Charts.Add(new ChartLink("ChartFox", "free, with a VATSIM sign-in", "https://chartfox.org/" + info.Icao));
		Charts.Add(new ChartLink("SkyVector", "the airport's sheet and its charts", "https://skyvector.com/airport/" + info.Icao));
		if (info.Country is "US" or "PR" or "VI" or "GU" or "AS" or "MP")
			Charts.Add(new ChartLink("AirNav", "US airports: frequencies, FBOs and procedures", "https://www.airnav.com/airport/" + info.Icao));

		(CenterLatitude, CenterLongitude, Layout, LayoutRunways, FboPlaces) = (info.Latitude, info.Longitude, null, info.Runways, Array.Empty<FboPlace>());
	}
	private async Task WeatherAsync(AirportInfo info, int load)
	{
		try
		{
			AirportsWeather world = await _dossier.WeatherAsync([info.Icao]);
			if (load != _load) return;
			Weather.Clear();
			// The card is built from the weather read for this one airport, including its TAF and
			// the nearest station's data.
			Weather.Add(TripPageViewModel.CardOf(info.Icao, "", world.Metars, world.Tafs, world.Nearest));
			// Runways are rebuilt only when a METAR exists for this very airport. Otherwise they
			// keep their rows without wind.
			if (world.Metars.TryGetValue(info.Icao, out Metar? metar))
			{
				Runways.Clear();
				foreach (AirportRunway r in info.Runways) Runways.Add(RowOf(r, metar));
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "The airport's weather failed");
			// The log always records the failure, but the status line changes only for the current
			// load.
			if (load == _load) Status = "Couldn't read the weather: " + ex.Message;
		}
	}

	private async Task FbosAsync(AirportInfo info, int load)
	{
		try
		{
			AirportFbos ours = await _facilities.AirportAsync(info.Icao);
			if (load != _load) return;
			// Keyed by FboId so each offer can be matched with its service flags.
			Dictionary<string, FboServices> services = info.FboServices.ToDictionary(s => s.FboId);
			Fbos.Clear();
			foreach (FboOffer fbo in ours.Fbos)
			{
				List<Chip> tags = [];
				// Your own FBO shows "Yours". Another company's shows that company's name. An FBO
				// with no owner gets no owner chip.
				if (fbo.Owned) tags.Add(new Chip("Yours", "Accent"));
				else if (fbo.OwnerName is { } who) tags.Add(new Chip(who, "Muted", ToolTip: "The company that owns it"));
				if (services.GetValueOrDefault(fbo.FboId) is { } s)
				{
					if (s.OpenAllNight) tags.Add(new Chip("24 hours", "Good", "IconClockOutline"));
					if (s.Customs) tags.Add(new Chip("Customs", "Info", "IconEarth"));
				}
				// The price and score use the fixed money culture, so the decimal separator does
				// not follow the machine's settings.
				Fbos.Add(new AirportFboRow(fbo.Name, "Jet A " + fbo.JetA.ToString("C2", Us),
					fbo.Scores is { } sc ? string.Create(Us, $"{sc.Overall:0.0} of 5") : "", tags));
			}
			// With no FBO listed, the text says whether one can be opened here.
			FbosEmpty = Fbos.Count == 0 ? ours.CanOpen ? "No FBO here yet: you can open the first one." : "No FBO here." : "";
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "The airport's FBOs failed");
			if (load == _load) Status = "Couldn't read the FBOs: " + ex.Message;
		}
	}

	private async Task AircraftAsync(AirportInfo info, int load)
	{
		try
		{
			IReadOnlyList<FleetAircraft> fleet = await _fleet.FleetAsync();
			if (load != _load) return;
			AircraftHere.Clear();
			// Only delivered aircraft whose location is exactly this code are listed. The codes
			// are compared with case, and ShowAsync upper-cases its code.
			foreach (FleetAircraft a in fleet.Where(f => f.Aircraft.LocationIcao == info.Icao && !f.Aircraft.DeliveryDueUtc.HasValue))
			{
				AircraftHere.Add(new AircraftHereRow(a.Aircraft.Registration, a.Aircraft.Type?.DisplayName ?? "",
					$"{a.Aircraft.Tenure} · condition {a.Aircraft.ConditionPercent:0}%",
					"Muted"));
			}
			AircraftEmpty = AircraftHere.Count == 0 ? "None of your aircraft is here." : "";
		}
		catch (Exception ex)
		{
			// A failure only logs: the card stays as it was and the status line is untouched.
			_logger.LogWarning(ex, "The airport's aircraft failed");
		}
	}

	/// <summary>Who bases from the airport, and who is parked and due on its ramp right now.</summary>
	private async Task RampAsync(AirportInfo info, int load)
	{
		if (_operators is null) return;
		try
		{
			AirportRamp ramp = await _operators.RampAsync(info.Icao);
			if (load != _load) return;
			Based.Clear();
			foreach (RampOperator o in ramp.Based)
				Based.Add(new RampOperatorRow(o.Name, $"{o.Fleet} aircraft, {o.Style.ToLowerInvariant()}"));
			HasBased = Based.Count > 0;

			// No movements list is not a day with no flights: without one the ramp lists every aircraft,
			// with one only those parked or gone.
			bool hasBoard = ramp.Movements is not null;

			Arrivals.Clear(); Departures.Clear();
			if (ramp.Movements is { } moves)
			{
				DateTime now = AppClock.UtcNow;
				(IReadOnlyList<MovementRow> arr, int arrMore) = Side(moves.Where(m => m.IsArrival), now);
				(IReadOnlyList<MovementRow> dep, int depMore) = Side(moves.Where(m => !m.IsArrival), now);
				foreach (MovementRow m in arr) Arrivals.Add(m);
				foreach (MovementRow m in dep) Departures.Add(m);
				string arrMoreText = arrMore > 0 ? $"{arrMore} more today" : "";
				string depMoreText = depMore > 0 ? $"{depMore} more today" : "";
				(ArrivalsMore, DeparturesMore) = (arrMoreText, depMoreText);
				// True whenever the operator service returned a movements list, even an empty one.
				HasMovements = true;
			}

			Ramp.Clear();
			// Without a movements list the ramp lists every aircraft. With one, only those parked
			// or gone, since the board already shows the due and leaving ones.
			foreach (RampAircraft r in ramp.Aircraft.Where(r => !hasBoard || r.What is RampWhat.Parked or RampWhat.Left))
			{
				// A missing time leaves an empty suffix, for example "Due " with nothing after it.
				string at = r.AtUtc is { } t ? t.ToString("HH:mm", Us) + "Z" : "";
				// A state not named here shows as "Flying from here".
				var (label, tone) = r.What switch
				{
					RampWhat.Parked => ("Parked", "Muted"),
					RampWhat.Due => ("Due " + at, "Info"),
					RampWhat.Leaving => ("Leaves " + at, "Warn"),
					RampWhat.Landed => ("Landed " + at, "Muted"),
					RampWhat.Left => ("Left " + at, "Muted"),
					_ => ("Flying from here", "Info"),
				};
				Ramp.Add(new RampAircraftRow(r.Registration.Length > 0 ? r.Registration : "—",
					r.TypeName.Length > 0 ? AircraftLabels.Name(r.TypeName) : "",
					r.IsYours ? "Yours" : r.Owner, label, r.IsYours ? "Accent" : tone, r.IsYours));
			}
			// The empty text depends on whether the board took the due aircraft.
			RampEmpty = Ramp.Count == 0 ? (hasBoard ? "No aircraft parked here now." : "No aircraft here or due today.") : "";
			RampNote = ramp.ArrivalsToday > 0 ? $"{ramp.ArrivalsToday} arrivals at its FBOs today" : "";
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "The airport's ramp failed");
			// Only the ramp card reports the failure. Based and the board keep whatever this load
			// already set.
			if (load == _load) RampEmpty = "Couldn't read who is on the field.";
		}
	}

	[ObservableProperty] public partial AirportLayout? Layout { get; set; }
	[ObservableProperty] public partial IReadOnlyList<AirportRunway> LayoutRunways { get; set; } = Array.Empty<AirportRunway>();
	[ObservableProperty] public partial double CenterLatitude { get; set; }
	[ObservableProperty] public partial double CenterLongitude { get; set; }
	[ObservableProperty] public partial IReadOnlyList<FboPlace> FboPlaces { get; set; } = Array.Empty<FboPlace>();
	[ObservableProperty] public partial string LayoutStatus { get; set; } = "";
	[ObservableProperty] public partial string LayoutTip { get; set; } = "";
	[ObservableProperty] public partial string LayoutFbos { get; set; } = "";
	[ObservableProperty] public partial string LayoutCredit { get; set; } = "Ground layout © OpenStreetMap contributors";

	/// <summary>The airport's own ground, read on demand from OpenStreetMap, with the FBOs marked on it
	/// from the local and aviowiki lists.</summary>
	private async Task LayoutAsync(AirportInfo info, int load)
	{
		// Set before the read, and before any staleness check, so the card shows progress while
		// the ground is read.
		LayoutStatus = "Reading the ground layout…";
		LayoutTip = "";
		LayoutFbos = "";
		try
		{
			AirportGround ground = await _airports.GroundAsync(info.Icao);
			if (load != _load) return;
			AirportLayout? layout = ground.Layout;
			IReadOnlyList<FboPlace> fbos = ground.Fbos;
			(Layout, FboPlaces) = (layout, fbos);
			LayoutStatus = LayoutText(ground.Layout, info.Runways.Count, ground.Fbos);
			LayoutTip = LayoutTipOf(ground.Layout, info.Runways.Count, ground.Fbos);
			LayoutFbos = FbosMarked(ground.Fbos);
			// The credit names the second source only when at least one FBO place came from it.
			LayoutCredit = ground.Fbos.Any(f => f.Source == "aviowiki")
				? "Ground layout © OpenStreetMap contributors · some FBO places from aviowiki"
				: "Ground layout © OpenStreetMap contributors";
		}
		catch (Exception ex)
		{
			// No ground layout is not a failed screen: the runways above are still the airport, and some
			// airports are small or simply unmapped on OpenStreetMap.
			_logger.LogWarning(ex, "The airport's ground layout failed");
			if (load == _load)
			{
				// The exception's message becomes the tooltip, and the status line says the
				// runways shown come from the airport list.
				string why = ex.Message;
				(LayoutStatus, LayoutTip) =
					("Runways from the airport list: the ground layout isn't available now.", why);
			}
		}
	}

	/// <summary>The ground layout's reading, said once above the map instead of repeated on each runway.</summary>
	internal static string LayoutText(AirportLayout? layout, int runways, IReadOnlyList<FboPlace>? fbos = null)
	{
		// With no features, the text depends on whether runways exist and whether the read
		// returned no layout or an empty one.
		if (layout is null || layout.Features.Count == 0)
			return runways > 0
				? (layout is null ? "Runways from the airport list: the ground layout isn't available."
					: "Runways from the airport list: OpenStreetMap has nothing here yet.")
				: "No ground layout here, and no runway with a place to draw.";
		// Feature kinds are counted as two groups. Kinds outside both groups count toward neither.
		int taxiways = layout.Features.Count(f => f.Kind is "taxiway" or "taxilane");
		int parking = layout.Features.Count(f => f.Kind is "parking_position" or "stand" or "gate");
		List<string> shown = [];
		if (taxiways > 0) shown.Add($"{taxiways:N0} taxiway piece{(taxiways == 1 ? "" : "s")}");
		if (parking > 0) shown.Add($"{parking:N0} stand{(parking == 1 ? "" : "s")} and gate{(parking == 1 ? "" : "s")}");
		// For example, 5 taxiway features and 1 gate give "5 taxiway pieces, 1 stand and gate".
		// With neither group present, the runways and ramps are named instead.
		string parts = shown.Count > 0 ? string.Join(", ", shown) : "the runways and ramps";
		// The first letter is upper-cased after joining. The read date uses the current culture's
		// month names.
		return $"{char.ToUpperInvariant(parts[0])}{parts[1..]}: OpenStreetMap, {layout.ReadUtc:d MMM yyyy}.";
	}

	/// <summary>The hint for moving the map; empty when there is nothing to draw.</summary>
	internal static string LayoutTipOf(AirportLayout? layout, int runways, IReadOnlyList<FboPlace>? fbos = null)
		=> (layout is null || layout.Features.Count == 0) && runways == 0 ? ""
			: "Drag to move it, the wheel zooms, a double-click fits it again.";

	// How many FBOs the ground layout marks in gold; empty when none are.
	internal static string FbosMarked(IReadOnlyList<FboPlace>? fbos)
	{
		// Counts distinct FBO ids, so several places for one FBO count once. For example, three
		// places for two ids read "2 FBOs marked in gold".
		int marked = fbos?.Select(f => f.FboId).Distinct().Count() ?? 0;
		return marked <= 0 ? "" : $"{marked} FBO{(marked == 1 ? "" : "s")} marked in gold";
	}

	/// <summary>The two runway ends' true headings, low end first. A dash when the source carried neither
	/// a heading nor a position.</summary>
	internal static string Headings(AirportRunway r)
	{
		// A dash only when both the heading and the latitude are unset. A runway with a position
		// but no heading shows "000° / 180°".
		if (r.HeadingTrue <= 0 && r.Latitude == 0) return "—";
		// Three digits: 034° not 34°.
		int low = (int)Math.Round(r.HeadingTrue) % 360;
		int high = (low + 180) % 360;
		return $"{low:000}° / {high:000}° true";
	}

	/// <summary>A coordinate in degrees and minutes, N/S and E/W named.</summary>
	internal static string Position(double latitude, double longitude)
	{
		string Part(double value, char positive, char negative)
		{
			double a = Math.Abs(value);
			// Works on the absolute value and adds the hemisphere letter at the end, so −33.5
			// becomes "33°30.0′S".
			int degrees = (int)a;
			double minutes = (a - degrees) * 60;
			// Minutes that would print as 60.0 roll over into the next degree: 10.99999 gives
			// "11°00.0′" rather than "10°60.0′".
			if (Math.Round(minutes, 1) >= 60) { degrees += 1; minutes = 0; }
			return string.Create(CultureInfo.InvariantCulture, $"{degrees}°{minutes:00.0}′{(value >= 0 ? positive : negative)}");
		}
		return Part(latitude, 'N', 'S') + " " + Part(longitude, 'E', 'W');
	}

	[RelayCommand]
	private void OpenChart(ChartLink link)
	{
		try
		{
			_logger.LogInformation("Opening {Service} for {Icao}", link.Label, Icao);
			// Shell execution opens the link with the system's default handler for web links.
			Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Opening {Url} failed", link.Url);
			// A failure stays on the page as a status line naming the service.
			Status = "Couldn't open " + link.Label + ": " + ex.Message;
		}
	}

	[RelayCommand]
	private void OpenFacilities()
	{
		// Names the ICAO, so the FBOs page opens on this field rather than beside it.
		if (Icao.Length > 0)
			_navigator.To(typeof(FacilitiesPageViewModel), Icao);
	}

	/// <summary>
	/// Runs whenever Search changes, including when PickAsync clears it. Being async void, every
	/// failure must be caught here.
	/// </summary>
	async partial void OnSearchChanged(string value)
	{
		string typed = value.Trim();
		try
		{
			// Fewer than two characters give no matches, which clears the list.
			IReadOnlyList<HomeBaseMatch> found = typed.Length >= 2 ? await _finder.SearchAsync(typed, 8) : [];
			if (typed != Search.Trim()) return; // the box moved on
			Matches.Clear();
			// The airport already shown is left out of the matches.
			foreach (HomeBaseMatch m in found.Where(x => x.Icao != Icao)) Matches.Add(m);
			HasMatches = Matches.Count > 0;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Airport search failed");
			Status = "Couldn't search the airports: " + ex.Message;
		}
	}
}
