/*
 * Loads one period's finance charts with a single report request and fills every chart-bound
 * collection and property on the page from that one answer. The period is kept as the name of a
 * ChartPeriod value. The constructor reads it from the machine's settings, and each change is
 * saved and triggers a reload, except when OpenView sets it. Each load gets a number from a shared
 * counter, so an answer that arrives after a newer request has started is dropped. Fill hands the
 * answer to one filler per section, and each filler clears and rebuilds only its own collections.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls.Charts;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// The company's money in drawings. One period, chosen here and remembered on the machine: the
/// request goes once, every chart is filled from the one answer, and the totals below come from
/// the same numbers rather than from a second query.
/// </summary>
public sealed partial class AnalyticsPageViewModel : PageViewModel
{
	/// <summary>
	/// The only data source for the page: each load makes exactly one ChartsAsync call on it.
	/// </summary>
	private readonly BelveRo.Data.IReportService reports;
	private readonly Navigator navigator;
	private ILogger<AnalyticsPageViewModel> logger;

	/// <summary>
	/// Holds a ChartPeriod name such as Months12; the generated Period property calls
	/// OnPeriodChanged whenever the value actually changes.
	/// </summary>
	[ObservableProperty]
	private string _period;

	[ObservableProperty]
	private string _status;

	[ObservableProperty]
	private bool _isEmpty;

	/// <summary>
	/// True only while OpenView assigns Period, so OnPeriodChanged saves the choice but leaves the
	/// load to the caller.
	/// </summary>
	private bool opening;
	/// <summary>
	/// Counts the loads started. Each load keeps its own number and fills the page only if the
	/// counter still matches it. If load 1 is pending when a period change starts load 2, load 1
	/// sees loads == 2 on return and discards its answer.
	/// </summary>
	private int loads;

	public AnalyticsPageViewModel(BelveRo.Data.IReportService reports, Navigator navigator, ILogger<AnalyticsPageViewModel> logger)
	{
		this.reports = reports;
		this.navigator = navigator;
		this.logger = logger;
		// Only reads the remembered choice; no load starts here, and the first one comes from
		// OnNavigatedToAsync.
		_period = Remembered();
		Stats = new ObservableCollection<Stat>();
		// Every bound string, list and collection starts empty rather than null, so the view can
		// bind before the first Fill.
		_status = "";
		_cashPoints = Array.Empty<LinePoint>();
		CashFacts = new ObservableCollection<Fact>();
		CashMoves = new ObservableCollection<Fact>();
		_cashName = "";
		_monthColumns = Array.Empty<ChartColumn>();
		MonthFacts = new ObservableCollection<Fact>();
		_monthsName = "";
		CostRows = new ObservableCollection<BarRow>();
		RevenueRows = new ObservableCollection<BarRow>();
		_costsEmpty = "";
		_revenueEmpty = "";
		AircraftRows = new ObservableCollection<AircraftChartRow>();
		_aircraftEmpty = "";
		_tripColumns = Array.Empty<ChartColumn>();
		TripFacts = new ObservableCollection<Fact>();
		_tripsEmpty = "";
		_tripsMore = "";
		_tripsName = "";
		_debtPoints = Array.Empty<LinePoint>();
		DebtFacts = new ObservableCollection<Fact>();
		LoanRows = new ObservableCollection<LoanChartRow>();
		_debtEmpty = "";
		_debtName = "";
		_worthPoints = Array.Empty<LinePoint>();
		WorthParts = new ObservableCollection<SheetPart>();
		_worthNote = "";
		_worthName = "";
	}

	public override string Title => "Analytics";
	public override string Section => "Money";
	public override string Icon => "IconChartLine";
	public override string Subtitle => "The company's money in charts";
	public override string Placeholder => "";

	/// <summary>
	/// The last period asked for, from the settings kept on this machine. Anything that isn't a
	/// known period gives the twelve-month default.
	/// </summary>
	private static string Remembered()
	{
		// TryParse also accepts numeric strings, so IsDefined is needed to reject a number that
		// names no period; "99" parses but falls back to Months12.
		bool known = Enum.TryParse(PlayerSettings.Load().AnalyticsPeriod, out ChartPeriod period) && Enum.IsDefined(period);
		return known ? period.ToString() : nameof(ChartPeriod.Months12);
	}

	public ObservableCollection<Stat> Stats { get; }

	#region Cash

	[ObservableProperty]
	private IReadOnlyList<LinePoint> _cashPoints;

	[ObservableProperty]
	private string _cashName;

	public ObservableCollection<Fact> CashFacts { get; }

	/// <summary>The moves behind the chart: the latest four in the period, named and signed.</summary>
	public ObservableCollection<Fact> CashMoves { get; }

	#endregion

	#region Months

	[ObservableProperty]
	private IReadOnlyList<ChartColumn> _monthColumns;

	[ObservableProperty]
	private string _monthsName;

	public ObservableCollection<Fact> MonthFacts { get; }

	#endregion

	#region Costs and revenue

	[ObservableProperty]
	private string _costsEmpty;

	[ObservableProperty]
	private string _revenueEmpty;

	public ObservableCollection<BarRow> CostRows { get; }

	public ObservableCollection<BarRow> RevenueRows { get; }

	#endregion

	#region Aircraft

	[ObservableProperty]
	private string _aircraftEmpty;

	public ObservableCollection<AircraftChartRow> AircraftRows { get; }

	#endregion

	#region Trips

	[ObservableProperty]
	private IReadOnlyList<ChartColumn> _tripColumns;

	/// <summary>
	/// Null when no trip settled, so no average is shown.
	/// </summary>
	[ObservableProperty]
	private double? _tripAverage;

	[ObservableProperty]
	private string _tripsEmpty;

	[ObservableProperty]
	private string _tripsMore;

	[ObservableProperty]
	private string _tripsName;

	public ObservableCollection<Fact> TripFacts { get; }

	#endregion

	#region Debt

	[ObservableProperty]
	private IReadOnlyList<LinePoint> _debtPoints;

	[ObservableProperty]
	private string _debtEmpty;

	[ObservableProperty]
	private string _debtName;

	public ObservableCollection<Fact> DebtFacts { get; }

	public ObservableCollection<LoanChartRow> LoanRows { get; }

	#endregion

	#region Net worth

	[ObservableProperty]
	private IReadOnlyList<LinePoint> _worthPoints;

	/// <summary>
	/// These are money amounts rather than fractions; FillWorth caps owed at assets, and sets both
	/// to zero when there are no sheets or assets are not positive.
	/// </summary>
	[ObservableProperty]
	private double _owedPart;

	[ObservableProperty]
	private double _ownPart;

	[ObservableProperty]
	private string _worthNote;

	[ObservableProperty]
	private string _worthName;

	public ObservableCollection<SheetPart> WorthParts { get; }

	#endregion

	/// <summary>
	/// Settings are reloaded fresh and saved only when the stored value differs. The reload is
	/// fire-and-forget: OnNavigatedToAsync catches its own failures and reports them through
	/// Status.
	/// </summary>
	partial void OnPeriodChanged(string value)
	{
		PlayerSettings settings = PlayerSettings.Load();
		if (settings.AnalyticsPeriod != value)
		{
			settings.AnalyticsPeriod = value;
			settings.Save();
		}

		if (!opening)
			_ = OnNavigatedToAsync();
	}

	/// <summary>
	/// The month is the year-month key a month column carries. Null or empty is ignored; anything
	/// else is passed on to the Reports page.
	/// </summary>
	[RelayCommand]
	private void OpenMonth(string? month)
	{
		if (month is { Length: > 0 })
			navigator.To<ReportsPageViewModel>(month);
	}

	public override void OpenView(string view)
	{
		// An unknown or undefined period name is ignored and leaves the current period as it is.
		if (!Enum.TryParse(view, out ChartPeriod period) || !Enum.IsDefined(period))
			return;

		// Suppresses the reload in OnPeriodChanged, and the finally block clears the flag even if
		// the setter throws. Setting the period it already has raises no change, so nothing is
		// saved.
		opening = true;
		try
		{
			Period = period.ToString();
		}
		finally
		{
			opening = false;
		}
	}

	/// <summary>
	/// One period's worth of charts and its numbers. A newer load makes this one's answer stale:
	/// only the latest one fills the page.
	/// </summary>
	public override async Task OnNavigatedToAsync()
	{
		// The number is taken before the await, so any load started while this one waits makes it
		// stale.
		int load = ++loads;
		try
		{
			// Unlike Remembered, this only falls back to Months12 when parsing fails; it does not
			// check IsDefined.
			ChartPeriod period = Enum.TryParse(Period, out ChartPeriod parsed) ? parsed : ChartPeriod.Months12;
			FinanceCharts charts = await reports.ChartsAsync(period);
			// A superseded answer is dropped whole, so the page never mixes two periods.
			if (load != loads)
				return;

			Fill(charts);
			// The error text is cleared only after a successful fill, so it stays on screen until
			// a later load works.
			Status = "";
		}
		catch (Exception e)
		{
			// A failure in a stale load is neither logged nor shown.
			if (load != loads)
				return;
			logger.LogError(e, "Loading the analytics failed");
			Status = "Couldn't load the charts: " + e.Message;
		}
	}

	internal void Fill(FinanceCharts c)
	{
		IsEmpty = c.IsEmpty;

		// "Mar 12" while the period stays in one year; with the year once it spans two.
		bool spansYears = c.FromUtc.Year != c.ToUtc.Year;
		// Shared date formatter, passed to FillCash and FillTrips so every date on the page makes
		// the same choice. A period running from one December into the next February shows the
		// year on both ends.
		string day(DateTime d) => d.ToString(spansYears ? "MMM d, yyyy" : "MMM d", Formats.Usd);
		HeaderCount = c.IsEmpty ? "" : day(c.FromUtc) + " – " + day(c.ToUtc);

		// FillStats runs first among the fillers because the Sky banner takes a copy of Stats. The
		// other fillers do not depend on one another.
		FillStats(c);
		FillCash(c, day);
		FillMonths(c);
		FillShares(c);
		FillAircraft(c);
		FillTrips(c, day);
		FillDebt(c);
		FillWorth(c);
	}

	#region The parts

	private void FillStats(FinanceCharts c)
	{
		ChartFigures figures = c.Figures;

		Stats.Clear();
		// Sky is reset before the empty check, so an empty period leaves no banner behind.
		Sky = null;
		if (c.IsEmpty)
			return;

		Stats.Add(new Stat("Cash", Usd(figures.CashNow), Signed(figures.CashChange) + " since " + c.FromUtc.ToString("MMM d", Formats.Usd), false, figures.CashNow < 0));
		Stats.Add(new Stat("Revenue", Usd(figures.Revenue), Top(c.Revenue), false, false));
		// Costs are shown negated, just as aircraft costs are negated in FillAircraft.
		Stats.Add(new Stat("Costs", Usd(-figures.Costs), Top(c.Costs), false, false));
		// The margin appears only when MarginPercent has a value. "0.#" keeps at most one decimal,
		// so 12.34 shows as "12.3%".
		Stats.Add(new Stat("Net income", Signed(figures.NetIncome), figures.MarginPercent is decimal m ? m.ToString("0.#", Formats.Usd) + "% of revenue, after financing" : "after financing", figures.NetIncome > 0, figures.NetIncome < 0));

		string since = c.FromUtc.ToString("MMM d", Formats.Usd);
		// The sign picks "made" or "lost" and the amount is always shown positive; a net of
		// exactly zero reads as made.
		Sky = new PageSky(
			figures.NetIncome >= 0 ? Usd(figures.NetIncome) + " made since " + since : Usd(-figures.NetIncome) + " lost since " + since,
			"after every cost and the loans' interest",
			Stats.ToArray());
	}

	/// <summary>
	/// Names the first share as listed, with its percentage, or says there was none.
	/// </summary>
	private static string Top(IReadOnlyList<CategoryShare> shares) =>
		shares.Count == 0 ? "none in the period" : Name(shares[0]) + " " + Pct(shares[0].Share);

	/// <summary>
	/// A share without a category is shown as "Other".
	/// </summary>
	private static string Name(CategoryShare s) => s.Category is { } category ? LedgerPageViewModel.CategoryName(category) : "Other";

	private void FillCash(FinanceCharts c, Func<DateTime, string> day)
	{
		// The three biggest moves of the period get their names on the line.
		ILookup<DateTime, CashMove> moves = c.Moves.ToLookup(m => m.AtUtc.Date);
		HashSet<CashMove> labelled = c.Moves.OrderByDescending(m => Math.Abs(m.Amount)).Take(3).ToHashSet();

		CashPoints = c.Cash.Select(d =>
		{
			// The fly-out for one day on the balance line: its close, what came in and went out,
			// and what moved it.
			List<CashMove> inDay = moves[d.Day.Date].ToList();
			List<string> lines = [Usd(d.Close), d.Day.ToString("ddd, MMM d, yyyy", Formats.Usd)];
			if (d.In != 0 || d.Out != 0)
				lines.Add("In " + Signed(d.In) + " · out " + Signed(d.Out));
			// At most three of the day's moves go into the fly-out, in the order the answer lists
			// them.
			lines.AddRange(inDay.Take(3).Select(m => AircraftLabels.InText(m.Description) + ": " + Signed(m.Amount)));

			// A day carries at most one label: the largest of its moves that made the period's top
			// three. So at most three points on the line are labelled.
			CashMove? labelledMove = inDay.Where(labelled.Contains).OrderByDescending(m => Math.Abs(m.Amount)).FirstOrDefault();
			return new LinePoint(
				d.Day,
				(double)d.Close,
				lines,
				inDay.Count > 0,
				labelledMove is null ? null : MoveName(labelledMove) + " " + ChartScale.Money((double)labelledMove.Amount));
		}).ToList();

		CashFacts.Clear();
		CashMoves.Clear();
		// The points are replaced even for an empty period, so the old line disappears, but the
		// facts stop here.
		if (c.IsEmpty)
			return;

		ChartFigures figures = c.Figures;
		CashName = "Cash from " + Usd(figures.CashAtStart) + " to " + Usd(figures.CashNow);

		// The lowest balance is marked Bad only when it went below zero.
		if (figures.Lowest is { } low)
			CashFacts.Add(new Fact("Lowest", Usd(low.Close), day(low.Day), low.Close < 0 ? "Bad" : ""));
		if (figures.Highest is { } high)
			CashFacts.Add(new Fact("Highest", Usd(high.Close), day(high.Day)));
		CashFacts.Add(new Fact("Change", Signed(figures.CashChange), "since " + day(c.FromUtc), figures.CashChange > 0 ? "Good" : figures.CashChange < 0 ? "Bad" : ""));

		// The latest four moves by time, whatever their size.
		foreach (CashMove m in c.Moves.OrderByDescending(m => m.AtUtc).Take(4))
			CashMoves.Add(new Fact(AircraftLabels.InText(m.Description), Signed(m.Amount), MoveName(m) + ", " + day(m.AtUtc)));
	}

	/// <summary>
	/// Lease deposits and jet cards read differently by sign: a negative deposit is paid out and a
	/// positive one comes back. Any other category falls back to the ledger's category name.
	/// </summary>
	internal static string MoveName(CashMove m) => m.Category switch
	{
		LedgerCategory.StartingCapital => "Capital",
		LedgerCategory.LoanProceeds => "Loan",
		LedgerCategory.LoanPrincipal => "Loan repaid",
		LedgerCategory.AircraftPurchase => "Aircraft bought",
		LedgerCategory.AircraftSale => "Aircraft sold",
		LedgerCategory.AircraftDelivery => "Delivery",
		LedgerCategory.FboPurchase => "FBO bought",
		LedgerCategory.FboSale => "FBO sold",
		LedgerCategory.LeaseDeposit => m.Amount < 0 ? "Lease deposit" : "Deposit back",
		LedgerCategory.CabinInstall => "Cabin fitted",
		LedgerCategory.JetCardBalance => m.Amount < 0 ? "Jet card used" : "Jet card sold",
		_ => LedgerPageViewModel.CategoryName(m.Category),
	};

	private void FillMonths(FinanceCharts c)
	{
		MonthColumns = c.Months.Select(m =>
		{
			var when = new DateTime(m.Year, m.Month, 1, 0, 0, 0, DateTimeKind.Utc);
			// January always shows its year. The first column shows it too when the period spans
			// two years, so the axis reads with the year on the first column and on each January,
			// and the month name alone elsewhere.
			string name = m.Month == 1 || (c.FromUtc.Year != c.ToUtc.Year && m == c.Months[0]) ? "MMM yyyy" : "MMM";

			// A month the period only partly covers shows the days it covers.
			string label = m.Partial
				? when.ToString("MMM", Formats.Usd) + " " + m.FromUtc.Day + "–" + m.ToUtc.AddSeconds(-1).Day
				: when.ToString(name, Formats.Usd);

			// The zero-padded year-month string is the form OpenMonth passes on to the Reports
			// page.
			return new ChartColumn(
				label,
				(double)m.Revenue,
				(double)m.Costs,
				new[] { Signed(m.Net) + " net", when.ToString("MMMM yyyy", Formats.Usd) + (m.Partial ? ", " + m.FromUtc.ToString("MMM d", Formats.Usd) + " to " + m.ToUtc.AddSeconds(-1).ToString("MMM d", Formats.Usd) : ""), "Revenue " + Signed(m.Revenue), "Operating costs " + Signed(m.OperatingCosts), "Financing " + Signed(m.FinancingCosts), "Click for its statements on the Reports page" },
				(double)m.Net,
				ChartScale.Money((double)m.Net),
				$"{m.Year:0000}-{m.Month:00}",
				when.ToString("MMMM yyyy", Formats.Usd));
		}).ToList();

		MonthFacts.Clear();
		if (c.Months.Count == 0)
			return;

		// The empty case has already returned, so MaxBy has a month. On a tie it keeps the first.
		var best = c.Months.MaxBy(m => m.Net)!;
		MonthsName = $"{c.Months.Count} month{(c.Months.Count == 1 ? "" : "s")}: revenue up, costs down, the net of each";
		MonthFacts.Add(new Fact("Best month", Signed(best.Net), MonthName(best), best.Net > 0 ? "Good" : best.Net < 0 ? "Bad" : ""));
		// With a single month, a worst-month fact would only repeat the best.
		if (c.Months.Count > 1)
		{
			var worst = c.Months.MinBy(m => m.Net)!;
			MonthFacts.Add(new Fact("Worst month", Signed(worst.Net), MonthName(worst), worst.Net < 0 ? "Bad" : ""));
		}

		int profitable = c.Months.Count(m => m.Net > 0);
		// Good when every month made a profit, Bad when none did.
		MonthFacts.Add(new Fact("In profit", $"{profitable} of {c.Months.Count}", "months", profitable == c.Months.Count ? "Good" : profitable == 0 ? "Bad" : ""));
	}

	private static string MonthName(MonthFigures m) => new DateTime(m.Year, m.Month, 1).ToString("MMMM yyyy", Formats.Usd) + (m.Partial ? ", so far in the period" : "");

	private void FillShares(FinanceCharts c)
	{
		// Bars are scaled against the largest amount: amounts of 500 and 250 give widths 100 and
		// 50. If no amount is positive, every width is 0. Folded categories are listed by name on
		// the row.
		void Rows(ObservableCollection<BarRow> rows, IReadOnlyList<CategoryShare> shares, string tone)
		{
			rows.Clear();
			decimal scale = shares.Count == 0 ? 0 : shares.Max(s => s.Amount);
			foreach (CategoryShare s in shares)
			{
				rows.Add(new BarRow(
					Name(s),
					Usd(s.Amount),
					Pct(s.Share),
					scale > 0 ? (double)(s.Amount / scale) * 100 : 0,
					tone,
					s.Folded is { Count: > 0 } folded ? string.Join(", ", folded.Select(LedgerPageViewModel.CategoryName)) : ""));
			}
		}

		Rows(CostRows, c.Costs, "Ink");
		Rows(RevenueRows, c.Revenue, "Chart");

		CostsEmpty = c.Costs.Count == 0 ? "No costs in the period." : "";
		RevenueEmpty = c.Revenue.Count == 0 ? "No revenue in the period." : "";
	}

	private void FillAircraft(FinanceCharts c)
	{
		AircraftRows.Clear();

		// The company row joins the scale, so it shares one axis with the aircraft. The scale is
		// the larger of revenue and negated costs over all rows.
		List<AircraftFigures> all = c.Untied is { } rest ? c.Aircraft.Append(rest).ToList() : c.Aircraft.ToList();
		decimal scale = all.Count == 0 ? 0 : all.Max(a => Math.Max(a.Revenue, -a.Costs));
		// Negative values are clamped to zero width. With a scale of 2000, a revenue of 500 gives
		// 25.
		double Of(decimal v) => scale > 0 ? (double)(Math.Max(0, v) / scale) * 100 : 0;

		// Aircraft the company no longer has stay listed, with a note.
		foreach (AircraftFigures a in c.Aircraft)
		{
			AircraftRows.Add(new AircraftChartRow(
				a.Registration,
				AircraftLabels.Name(a.TypeName),
				AircraftLabels.SimModel(a.TypeName),
				a.Gone ? "No longer yours" : "",
				Of(a.Revenue),
				Of(-a.Costs),
				Usd(a.Revenue),
				Usd(-a.Costs),
				Signed(a.Net),
				a.Net >= 0,
				a.Flights != 0 ? $"{a.Flights} flight{(a.Flights == 1 ? "" : "s")} · {a.Hours:0.0} h" : "No flights in the period",
				a.CostPerHour is { } per ? Usd(per) + "/h flying" : "",
				"Flying " + Usd(-a.FlyingCosts) + " · fixed " + Usd(-a.FixedCosts),
				false));
		}

		// The company's own figures come last, and it is the only row with the final flag set.
		if (c.Untied is { } untied)
			AircraftRows.Add(new AircraftChartRow("The company", "Not one aircraft's: crew salaries, FBOs, freelance pay, cash loans", "", "", Of(untied.Revenue), Of(-untied.Costs), Usd(untied.Revenue), Usd(-untied.Costs), Signed(untied.Net), untied.Net >= 0, "", "", "", true));

		AircraftEmpty = AircraftRows.Count == 0 ? "No aircraft flew, earned or cost money in the period." : "";
	}

	private void FillTrips(FinanceCharts c, Func<DateTime, string> day)
	{
		// A trip's net goes up when positive and down when negative, with the other side zero.
		// Empty client or kind strings are left out of the joined line.
		TripColumns = c.Trips.Select(t => new ChartColumn(
			t.SettledUtc.ToString("MMM d", Formats.Usd),
			t.Net > 0 ? (double)t.Net : 0,
			t.Net < 0 ? (double)t.Net : 0,
			new[] { Signed(t.Net), t.Route, string.Join(" · ", new[] { t.Client, t.Kind, Formats.Words(t.Outcome.ToString()) }.Where(s => s.Length > 0)), day(t.SettledUtc), "Revenue " + Signed(t.Revenue) + " · costs " + Signed(t.Costs) },
			null,
			"",
			null,
			Trip(t))).ToList();

		TripSummary s = c.TripSummary;
		TripAverage = s.Count > 0 ? (double)s.AverageNet : null;

		TripFacts.Clear();
		TripsEmpty = s.Count == 0 ? "No trips settled in the period. Each one shows its net here." : "";
		// The note appears only when the answer holds fewer trips than the period settled.
		TripsMore = s.Shown < s.Count ? $"The latest {s.Shown} of {s.Count} trips." : "";
		if (s.Count == 0)
			return;

		TripsName = $"{s.Count} trip{(s.Count == 1 ? "" : "s")}, each one's net";
		TripFacts.Add(new Fact("Made money", $"{s.Profitable} of {s.Count}", "trips", s.Profitable == s.Count ? "Good" : s.Profitable == 0 ? "Bad" : ""));
		TripFacts.Add(new Fact("Average net", Signed(s.AverageNet), "a trip", s.AverageNet > 0 ? "Good" : s.AverageNet < 0 ? "Bad" : ""));
		if (s.Best is { } best)
			TripFacts.Add(new Fact("Best", Signed(best.Net), Trip(best) + ", " + day(best.SettledUtc), best.Net > 0 ? "Good" : ""));
		if (s.Worst is { } worst)
			TripFacts.Add(new Fact("Worst", Signed(worst.Net), Trip(worst) + ", " + day(worst.SettledUtc), worst.Net < 0 ? "Bad" : ""));
	}

	/// <summary>
	/// Builds "route for client, kind", skipping empty parts.
	/// </summary>
	internal static string Trip(TripFigures t) => t.Route + (t.Client.Length > 0 ? " for " + t.Client : "") + (t.Kind.Length > 0 ? ", " + t.Kind : "");

	/// <summary>"The end of June" rather than the June 30 label: the line ends with what was true then.</summary>
	private static string When(SheetPoint p) => p.IsNow ? "Now" : "End of " + p.AtUtc.AddDays(-1).ToString("MMMM yyyy", Formats.Usd);

	/// <summary>Where the point sits on the time axis: its date, except the last point, which is now.</summary>
	private static string Foot(SheetPoint p) => p.IsNow ? "Now" : p.AtUtc.AddDays(-1).ToString("MMM d", Formats.Usd);

	private void FillDebt(FinanceCharts c)
	{
		// The debt line plots total liabilities, with loans and overdraft split out in each
		// point's fly-out.
		DebtPoints = c.Sheets.Select(p => new LinePoint(p.AtUtc, (double)p.Liabilities, new[] { Usd(p.Liabilities), When(p), "Loans " + Usd(p.Loans) + " · overdraft " + Usd(p.Overdraft) }, false, null, Foot(p))).ToList();

		DebtFacts.Clear();
		LoanRows.Clear();

		// The last sheet is the present; without any sheets there is nothing to state.
		SheetPoint? now = c.Sheets.LastOrDefault();
		// The empty message appears when nothing is owed and there are no loans, but the line and
		// facts still fill when sheets exist.
		DebtEmpty = now is null || (now.Liabilities == 0 && c.Loans.Count == 0) ? "No loans, and no overdraft." : "";
		if (now is null)
			return;

		DebtName = "Owed from " + Usd(c.Sheets[0].Liabilities) + " to " + Usd(now.Liabilities);
		DebtFacts.Add(new Fact("Owed now", Usd(now.Liabilities), now.Overdraft > 0 ? "overdraft " + Usd(now.Overdraft) : "", now.Overdraft > 0 ? "Bad" : ""));
		// With a single sheet, the start would only repeat the present.
		if (c.Sheets.Count > 1)
			DebtFacts.Add(new Fact("Owed at the end of " + c.Sheets[0].AtUtc.AddDays(-1).ToString("MMMM yyyy", Formats.Usd), Usd(c.Sheets[0].Liabilities)));

		foreach (LoanFigures l in c.Loans)
		{
			// A lease shows its payment and how many have been made; other loans show balance
			// against principal, with the payment on a later line.
			bool lease = l.Kind == LoanKind.Lease;

			string kind = l.Kind switch
			{
				LoanKind.Aircraft => "Aircraft loan",
				LoanKind.Lease => "Lease",
				LoanKind.LeaseToBuy => "Lease-to-buy",
				LoanKind.Training => "Training loan",
				_ => "Cash loan",
			};

			LoanRows.Add(new LoanChartRow(
				kind + (l.Registration is { Length: > 0 } registration ? " · " + registration : ""),
				lease ? Usd(l.Payment) + "/" + (l.Weekly ? "week" : "month") : Usd(l.Balance),
				lease ? $"payment {l.PaymentsMade} of {l.Term}" : "owed of " + Usd(l.Principal),
				(l.RepaidShare ?? l.TermShare) * 100,
				l.RepaidShare is { } paid ? Pct(paid) + " repaid" : Pct(l.TermShare) + " of the term",
				lease ? "" : Usd(l.Payment) + "/" + (l.Weekly ? "week" : "month"),
				l.MissedInARow > 0 ? l.MissedInARow + " missed · next " + l.NextDueUtc.ToString("MMM d", Formats.Usd) : "next " + l.NextDueUtc.ToString("MMM d", Formats.Usd),
				l.MissedInARow > 0));
		}
	}

	private void FillWorth(FinanceCharts c)
	{
		// The net worth line plots equity, shown signed because it can go below zero.
		WorthPoints = c.Sheets.Select(p => new LinePoint(p.AtUtc, (double)p.Equity, new[] { Signed(p.Equity), When(p), "Assets " + Usd(p.Assets) + " · owed " + Usd(p.Liabilities) }, false, null, Foot(p))).ToList();

		WorthParts.Clear();

		SheetPoint? now = c.Sheets.LastOrDefault();
		// Without sheets, the parts and note are cleared and the facts stop here.
		if (now is null)
		{
			OwedPart = 0;
			OwnPart = 0;
			WorthNote = "";
			return;
		}

		WorthName = "Equity from " + Signed(c.Sheets[0].Equity) + " to " + Signed(now.Equity);

		// What it owes, and what's left of what it owns once that's paid.
		if (now.Assets > 0)
		{
			// Owed is capped at assets and own is floored at zero, so the two parts never exceed
			// assets. With assets of 100 and liabilities of 150, owed is 100 and own is 0.
			double owed = (double)Math.Min(now.Liabilities, now.Assets);
			double own = (double)Math.Max(0, now.Equity);
			OwedPart = owed;
			OwnPart = own;
		}
		else
		{
			// With no positive assets, both parts are zero.
			OwedPart = 0;
			OwnPart = 0;
		}
		WorthNote = now.Equity < 0 ? "It owes " + Usd(-now.Equity) + " more than it owns." : "";

		// Equity comes first and turns Bad when negative. Jet cards and deposits are listed only
		// when positive, and the assets total closes the list with the final flag.
		WorthParts.Add(new SheetPart("Yours (equity)", Signed(now.Equity), now.Equity < 0 ? "Bad" : "Chart", false));
		WorthParts.Add(new SheetPart(now.CardBalances > 0 ? "Owed (loans, overdraft and jet cards)" : "Owed (loans and overdraft)", Usd(now.Liabilities), "Ink", false));
		if (now.CardBalances > 0)
			WorthParts.Add(new SheetPart("Jet card balances", Usd(now.CardBalances), "", false));
		WorthParts.Add(new SheetPart("Cash", Usd(now.Cash), "", false));
		WorthParts.Add(new SheetPart("Aircraft", Usd(now.AircraftValue), "", false));
		if (now.Deposits > 0)
			WorthParts.Add(new SheetPart("Lease deposits", Usd(now.Deposits), "", false));
		WorthParts.Add(new SheetPart("Assets", Usd(now.Assets), "", true));
	}

	#endregion

	#region Formatting

	/// <summary>
	/// All amounts go through the economy's one money formatter.
	/// </summary>
	private static string Usd(decimal v) => Core.Economy.Usd.Text(v);

	/// <summary>
	/// The share is a fraction, and halves round away from zero: 0.125 gives "13%".
	/// </summary>
	private static string Pct(double share) => $"{Math.Round(share * 100, MidpointRounding.AwayFromZero):0}%";

	/// <summary>
	/// Three format sections cover positive, negative and zero: 1234 gives "+$1,234", -50 gives
	/// "-$50", 0 gives "$0".
	/// </summary>
	private static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0", Formats.Usd);

	#endregion
}
