/*
 * Backs the pilot page, where LoadAsync is the one full reload and every command calls it again
 * after changing something on the server. LoadAsync reads the pilot's state, whereabouts and
 * monthly hours together, then rebuilds the stats, logbook bars, checkride card and the filtered
 * rating list. A school list is reached either from a rating (ListSchoolsAsync) or from a searched
 * model (ChooseTypeAsync). The fields _schoolsFor and _chosenType record which way was used, so
 * booking knows the rating and RefreshSchoolsAsync can repeat the same path. Typed inputs bump
 * version counters, so answers that come back after a newer keystroke are dropped.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.App.Dialogs;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// The pilot's page: the licence, the class and type ratings with the schools that teach them and their
/// checkrides, the logbook and its block hours by month, a search by aircraft model, and the airline ticket
/// or an operator's lift to another airport.
/// </summary>
public sealed partial class PilotPageViewModel(IPilotService pilot, ITravelService travel, CharterOptions charters, ILogger<PilotPageViewModel> logger, ICharterBoardService board,
    RatingOptions ratings, IFlightLogStore? logs = null, ICrewService? crew = null, CrewOptions? crewOptions = null) : PageViewModel
{
    /// <summary>The pilot, the logbook's source.</summary>
    private IPilotService Pilot => pilot;

    /// <summary>The board, where the aircraft types and the airports' positions come from.</summary>
    private ICharterBoardService Board => board;

    /// <summary>
    /// The typed logger from the constructor, exposed as the plain interface.
    /// </summary>
    private ILogger Logger => logger;

    /// <summary>Where the hours come from, when there is a flight-log store.</summary>
    private readonly IFlightLogStore? logs = logs;

    /// <summary>The tickets and the operators' lifts (null when the host registered none).</summary>
    private readonly ICrewService? crew = crew;

    /// <summary>
    /// Read only by QuoteLiftsAsync: lifts are quoted only when these options exist and their Lifts
    /// section is enabled.
    /// </summary>
    private readonly CrewOptions? crewOptions = crewOptions;

    /// <summary>The pilot's airline ticket while in the air, or none.</summary>
    [ObservableProperty]
    public partial TicketView? Ticket { get; set; }

    /// <summary>How many of the latest flights the hours are read from when the server has no totals.</summary>
    internal const int ChartFlights = 500;

    /// <summary>The hours by month, the twelve last of them including this one: an empty month counts too, so that gaps look like gaps.</summary>
    public ObservableCollection<MonthHours> HoursByMonth { get; } = [];

    /// <summary>What the bars count, as far back as the list goes.</summary>
    [ObservableProperty]
    public partial string HoursByMonthNote { get; set; } = "";

    /// <summary>The oldest of the twelve months: eleven before this one.</summary>
    internal static DateTime FirstMonth(DateTime nowUtc) => new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-11);

    /// <summary>The flights' block hours by month, newest month last, one for every month even when it's empty.</summary>
    internal static IReadOnlyList<MonthHours> ByMonth(IEnumerable<FlightLog> flights, DateTime nowUtc)
    {
        // The window is fixed to the twelve calendar months ending with the current one, whatever
        // dates the flights carry.
        var first = FirstMonth(nowUtc);
        var hours = new double[12];
        foreach (var flight in flights)
        {
            // Flights missing either block time can't be measured, so they add nothing.
            if (flight is not { BlockOutUtc: { } blockOut, BlockInUtc: { } blockIn }) continue;
            // A zero or negative span is skipped, and so is any flight that blocked out before the
            // window; later flights are caught by the index bound below.
            if (blockIn <= blockOut || blockOut < first) continue;

            // Months since the window's start. If now is in March, first is April of the year
            // before, so a block-out in the following January gives 1*12 + (1 - 4) = 9, the tenth
            // bar.
            var index = (blockOut.Year - first.Year) * 12 + (blockOut.Month - first.Month);
            // A flight's whole span goes to the month it blocked out in, even when it lands in the
            // next month.
            if (index >= 0 && index < 12) { hours[index] += (blockIn - blockOut).TotalHours; }
        }
        return Months(hours, first);
    }

    /// <summary>The server's totals: the hours by month, twelve of them, the oldest first, same bars.</summary>
    internal static IReadOnlyList<MonthHours> ByMonth(IEnumerable<FlownHours> totals, DateTime nowUtc)
    {
        var first = FirstMonth(nowUtc);
        var hours = new double[12];
        foreach (var total in totals)
        {
            // Same month arithmetic as the flight version; totals outside the window are dropped,
            // and two totals for the same month add up.
            var index = (total.Year - first.Year) * 12 + (total.Month - first.Month);
            if (index >= 0 && index < 12) { hours[index] += total.Hours; }
        }
        return Months(hours, first);
    }

    /// <summary>The months' hours into their bars: rounded, and as a share of the busiest month.</summary>
    private static IReadOnlyList<MonthHours> Months(double[] hours, DateTime first)
    {
        // Always twelve values, so Max never sees an empty sequence.
        var most = hours.Max();
        var months = new List<MonthHours>();
        months.AddRange(hours.Select((h, i) =>
        {
            var date = first.AddMonths(i);
            // The first bar and every January carry the two-digit year, so the year change can be
            // read off the axis.
            var label = i == 0 || first.AddMonths(i).Month == 1 ? "MMM yy" : "MMM";
            // Bars are scaled to 64 at the busiest month, and any non-zero month gets at least 2.
            // With a 10 h busiest month, 5 h gives 32 and 0.2 h gives 1.28, which is raised to 2.
            // If every month is zero, all bars are 0.
            return new MonthHours(date.ToString(label, CultureInfo.InvariantCulture), Math.Round(h, 1),
                most > 0 ? Math.Max(h > 0 ? 2 : 0, 64 * h / most) : 0);
        }));
        return months;
    }

    /// <summary>Reads the hours by month: the server's totals, or the latest flights where the server has none.</summary>
    private async Task LoadHoursByMonthAsync()
    {
        // Without a flight-log store the chart and its note are left as they are.
        if (logs is null) { return; }

        try
        {
            var now = AppClock.UtcNow;
            // The default note; it is replaced only when the fallback read hits its cap.
            var note = "Block out to block in, your own flights";
            IReadOnlyList<MonthHours> months;
            try
            {
                // The server's monthly totals are asked for from the window's first month onward.
                var totals = await logs.FlownHoursAsync(FirstMonth(now), validOnly: true);
                months = ByMonth(totals, now);
            }
            catch (Exception caught) when (HomePageViewModel.OlderOrAway(caught))
            {
                // Only exceptions that HomePageViewModel.OlderOrAway picks out fall back to
                // reading raw flights; any other error goes to the outer handlers.
                logger.LogDebug(caught, "The flights' hours couldn't be read: read from the logs");
                var flights = await logs.RecentAsync(ChartFlights);
                months = ByMonth(flights, now);
                // Reaching the cap means older flights in the window may be left out, so the note
                // says the bars cover only the latest flights.
                if (flights.Count >= ChartFlights) { note = $"Your latest {ChartFlights} flights"; }
            }

            // The chart is emptied before the check, so a year with no hours shows no bars rather
            // than a row of zeros.
            HoursByMonth.Clear();
            if (months.All(m => m.Hours == 0)) { return; }
            foreach (var month in months) { HoursByMonth.Add(month); }
            // The note is written only when there are bars to describe.
            HoursByMonthNote = note;
        }
        catch (ServerUnreachableException caught)
        {
            logger.LogDebug(caught, "The flights for the hours by month couldn't be read: the server can't be reached");
        }
        catch (Exception caught)
        {
            logger.LogWarning(caught, "The flights for the hours by month couldn't be read");
        }
    }

    /// <summary>
    /// The pilot's airport from the last LoadAsync. It marks a school as "you're here" and puts the
    /// pilot's own pin on the school map.
    /// </summary>
    private string? _here;

    /// <summary>
    /// The booked checkride from the last LoadAsync, used to word the status line after a
    /// successful booking.
    /// </summary>
    private Checkride? _booked;

    /// <summary>The checkride card's rows: the booked rating, where and how to fly it, and the last attempt's note.</summary>
    private IReadOnlyList<Fact> CheckrideRows(Checkride? booked, Aircraft? aircraft = null, IReadOnlyList<string>? startProblems = null)
    {
        // Setting CheckrideBooked here keeps the flag in step with the card every time the rows
        // are built.
        CheckrideBooked = booked is not null;
        if (booked is null) { return [new Fact("None booked", "pick a rating below and find a school", "", "", false)]; }

        var rules = ratings.Checkride;
        var rows = new List<Fact> { new Fact("Rating", RatingCodes.Describe(booked.Rating), "", "", false) };
        // Three cards: one with a holding task (altitude and heading), one for a pattern flown at
        // a named field, and a generic one when the booking names no field.
        if (booked.Card is { } card)
        {
            rows.AddRange(SchoolFacts(booked, card.AirportIcao, aircraft, null, startProblems));
            rows.Add(new Fact("1. Start", "tracking on the Trip page's Flight step at " + card.AirportIcao + ", then take off", "", "", false));
            // The heading is padded to three digits, so 90 reads "090°"; the tolerances come from
            // the rating options rather than the booking.
            rows.Add(new Fact("2. Hold", $"{card.AltitudeFt:N0} ft on heading {card.HeadingDeg:000}° for {rules.LevelMinutes:0.#} minutes, within {rules.AltitudeToleranceFt:0} ft and {rules.HeadingToleranceDeg:0}°", "", "", false));
            rows.Add(new Fact("3. Land", $"back at {card.AirportIcao}, no harder than {rules.MaxTouchdownFpm:0} fpm", "", "", false));
            rows.Add(new Fact("Retries", "free", "", "", false));
        }
        else if (booked.AirportIcao is { Length: > 0 } airport)
        {
            rows.AddRange(SchoolFacts(booked, airport, aircraft, null, startProblems));
            rows.Add(new Fact("1. Start", "tracking at " + airport + " on the Trip page's Flight step: the checkride's card there says what to do", "", "", false));
            rows.Add(new Fact("2. Take off", "from the runway into the wind, which the card names", "", "", false));
            rows.Add(new Fact("3. Pattern", $"left-hand, {rules.PatternAglPistonFt:N0} ft above the field ({rules.PatternAglTurbineFt:N0} ft in a turbine): crosswind, then downwind past the threshold", "", "", false));
            rows.Add(new Fact("4. Headings", "the examiner's two: the base with a descent, then the intercept onto the final", "", "", false));
            rows.Add(new Fact("5. Land", $"on the same runway, no harder than {rules.MaxTouchdownFpm:0} fpm", "", "", false));
            rows.Add(new Fact("Retries", "free", "", "", false));
        }
        else
        {
            rows.Add(new Fact("To pass", "load an aircraft that needs this rating, and start tracking on the Trip page's Flight step. Then fly a valid flight with a smooth landing", "", "", false));
        }

        // A note from the last attempt is always appended with the Warn tone, whichever card is
        // shown.
        if (booked.LastNote is { } note) { rows.Add(new Fact("Last attempt", note, "", "Warn", false)); }
        return rows;
    }

    /// <summary>
    /// Both rule lists are built once. HowRatingsWork picks between them each time it is read,
    /// according to the Anywhere setting.
    /// </summary>
    private readonly RuleList _howAnywhere = new(HowRatings(true));

    private readonly RuleList _howAtSchool = new(HowRatings(false));

    /// <summary>
    /// The base page's rule list is the ratings list; LoadAsync raises change notifications for
    /// both names so the view reads it again.
    /// </summary>
    public override RuleList HowItWorks => HowRatingsWork;

    public RuleList HowRatingsWork => ratings.Anywhere.Enabled ? _howAnywhere : _howAtSchool;

    /// <summary>The ladder of rules shown under the page.</summary>
    internal static IEnumerable<Rule> HowRatings(bool anywhere)
    {
        // The Anywhere setting changes where training is flown and how the fee is made up; the
        // checkride, schools, search and retry rules differ only in wording.
        yield return new Rule("Where", anywhere
            ? "in the school's aircraft, at the school: go there (by airline if it's far) and sign up"
            : "a flight school that teaches the rating: go there (by airline if it's far) and sign up");
        if (anywhere) { yield return new Rule("Your aircraft", "fly it where your own aircraft is parked: book from anywhere and fly at once; the school's instructor flies out by airline"); }
        if (anywhere)
        {
            yield return new Rule("Fee", "the course; with the school's aircraft, its day too; in yours away from the school, the instructor's tickets and hours");
        }
        else
        {
            yield return new Rule("Fee", "the course and the checkride in the school's aircraft; the course alone if your own aircraft that can fly it is parked there");
        }

        yield return new Rule("Checkride", "take off from the " + (anywhere ? "field's" : "school's") + " runway into the wind, fly its pattern, follow the examiner's two headings onto the final, land gently");
        yield return new Rule("Schools", "jet type ratings at real training centers (FlightSafety, CAE and others); multi-engine and turboprop ratings in every region");
        yield return new Rule("By aircraft", "search a model in the strip, by its name or ICAO code: the rating it needs, where you stand, and its schools");
        yield return new Rule("Failed", "fly it again at no charge");
    }

    /// <summary>The training centers and local flight schools that teach the rating, the nearest first.</summary>
    public ObservableCollection<SchoolRow> Schools { get; } = [];

    [ObservableProperty]
    public partial string SchoolsTitle { get; set; } = "";

    [ObservableProperty]
    public partial string SchoolsNote { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowSchools { get; set; }

    /// <summary>The checkride card's visibility, on its own because the booking refresh reads the page again.</summary>
    [ObservableProperty]
    public partial bool ShowCheckride { get; set; }

    /// <summary>The rating whose schools are listed.</summary>
    private string? _schoolsFor;

    /// <summary>The sim's notes on the aircraft types, by type name.</summary>
    private IReadOnlyDictionary<string, AircraftRatingInfo>? _infos;

    /// <summary>How many of the nearest schools are listed.</summary>
    internal const int SchoolsShown = 12;

    /// <summary>The sim's note on a type after a separator (empty when there's nothing to say).</summary>
    private string SimNote(string type) => _infos?.GetValueOrDefault(type)?.SimModelText is { Length: > 0 } text ? " · " + text : "";

    /// <summary>Find the schools for a rating.</summary>
    [RelayCommand]
    private Task FindSchoolsAsync(string code)
    {
        // A fresh search clears any earlier message before listing.
        Status = "";
        return ListSchoolsAsync(code);
    }

    /// <summary>Lists the schools for a rating, and closes the model's card.</summary>
    private async Task ListSchoolsAsync(string code)
    {
        try
        {
            // The list is hidden while the quotes load. The rating is recorded before the await,
            // so a booking made meanwhile uses the new rating.
            ShowSchools = false;
            _schoolsFor = code;
            var quotes = await pilot.SchoolsForAsync(code);
            // The model card is closed only once the quotes have arrived; if the read fails, the
            // card stays as it was.
            ClearTypeCard();
            // The full count is passed along, so the note can say how many schools exist even
            // though at most twelve rows are drawn.
            await ShowSchoolsAsync(code, quotes, quotes.Count, bookable: true);
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Listing the schools failed");
            Status = "Couldn't list the schools: " + caught.Message;
        }
    }

    /// <summary>Lists the schools for a rating, and draws their places on the map.</summary>
    private async Task ShowSchoolsAsync(string code, IReadOnlyList<SchoolQuote> quotes, int count, bool bookable)
    {
        _schoolsFor = code;
        // The sim notes are read once and then reused by later listings and by the model search.
        _infos ??= await pilot.InfosAsync();
        var here = _here;
        Schools.Clear();
        // Only the first SchoolsShown quotes, in the order they arrive, become rows.
        foreach (var quote in quotes.Take(SchoolsShown))
        {
            var (own, ownNote, course) = OwnPrice(quote, ratings.Anywhere.Enabled);
            var aircraft = quote.YourAircraft ?? quote.OwnAircraft;
            // The distance reads "you're here" when the school's field is the pilot's airport, and
            // is blank when the quote has no distance. The own-aircraft fee is the
            // with-your-aircraft price only when the quote names the pilot's aircraft; otherwise
            // it is the course fee.
            Schools.Add(new SchoolRow(quote.School.Id, quote.School.Name, quote.School.Kind == SchoolKind.TrainingCenter ? "Training center" : "Local school",
                quote.School.AirportIcao, quote.DistanceNm is { } distance ? (quote.School.AirportIcao == here ? "you're here" : $"{distance:N0} nm") : "",
                quote.WithSchoolAircraft.ToString("C0", Formats.Usd),
                quote.SchoolAircraftType is { } aircraftType ? "in the school's " + AircraftLabels.Name(aircraftType) + SimNote(aircraftType) : "no MSFS 2024 model yet, so no school aircraft",
                own, ownNote,
                quote.School.AirportIcao == here, aircraft is not null, bookable, quote.SchoolAircraftType is not null, aircraft?.Id, course,
                quote.WithSchoolAircraft, quote.YourAircraft is not null ? quote.WithYourAircraft : quote.CourseFee));
        }
        SchoolsTitle = "Schools for the " + RatingCodes.Phrase(code);
        // For example, 1 school reads "1 school, nearest first." and 15 read "15 schools, the 12
        // nearest shown."
        SchoolsNote = count == 0
            ? "No school teaches it yet."
            : $"{count} school{(count == 1 ? "" : "s")}{(count > SchoolsShown ? $", the {SchoolsShown} nearest shown" : ", nearest first")}." +
              (ratings.Anywhere.Enabled ? "\nSign up in person, or from anywhere in your own aircraft." : "\nSign up in person, then book.");
        // Positions are fetched for the listed fields plus the pilot's, with blanks removed and
        // duplicates merged, so the map gets each airport once.
        var positions = await board.PositionsAsync(Schools.Select(s => s.Icao).Append(here ?? "").Where(i => i.Length > 0).Distinct());
        var scene = MapScenes.Places(Schools.Select(s => new MapPlace(s.Icao, $"{s.Name} · {s.Kind} · {s.SchoolFee}")), positions, here, "You");
        Earth = EarthLayers.View(scene, 0.5, 0.42);
        ShowSchools = true;
    }

    /// <summary>The prices with the pilot's own aircraft: its fee, where it is, and the course with the instructor's trip.</summary>
    internal static (string Own, string OwnNote, string Course) OwnPrice(SchoolQuote quote, bool anywhere)
    {
        // The course fee is the fallback price whenever the pilot's aircraft isn't the one quoted.
        var course = quote.CourseFee.ToString("C0", Formats.Usd);
        if (quote.YourAircraft is { } your)
        {
            // With an instructor's trip, the aircraft's field is named and the course line adds
            // the trip's cost. Without one, the field is left out and the course line is empty.
            return (quote.WithYourAircraft.ToString("C0", Formats.Usd),
                quote.Instructor is null ? $"in your {your.Registration}" : $"in your {your.Registration} at {your.LocationIcao}",
                quote.Instructor is { } trip ? $"{course} + {trip.TotalUsd.ToString("C0", Formats.Usd)} instructor's trip" : "");
        }

        // With only a fitting own aircraft, the course fee stands alone. With none at all, the
        // note wording follows the Anywhere setting.
        return quote.OwnAircraft is { } mine
            ? (course, $"in your {mine.Registration}", "")
            : (course, anywhere ? "in your own aircraft, if one can fly it" : "with your own aircraft, if one that fits is parked here", "");
    }

    /// <summary>The status line after a booking.</summary>
    internal static string BookedText(Checkride ride) =>
        ride.AwayFromSchool
            ? $"Signed up at {ride.SchoolName}, flown at {ride.AirportIcao}: {ride.FeeUsd.ToString("C0", Formats.Usd)} is in the ledger. The checkride card is below."
            : $"Signed up at {ride.SchoolName}: {ride.FeeUsd.ToString("C0", Formats.Usd)} is in the ledger, and the checkride card is below.";

    /// <summary>The airline ticket to a school's field (asked first).</summary>
    [RelayCommand]
    private async Task GoToSchoolAsync(SchoolRow row)
    {
        try
        {
            // Asking for a quote first lets the dialog show the distance, cost and hours.
            var quote = await travel.QuoteAsync(row.Icao);
            // When no quote comes back, no dialog is shown and the ticket is bought straight away.
            var buy = quote is null || AppDialog.Confirm(
                $"Fly to {quote.ToIcao} by airline for {row.Name}?\n\n{quote.FromIcao} → {quote.ToIcao}, {quote.DistanceNm:N0} nm: " +
                $"ticket {quote.CostUsd.ToString("C0", Formats.Usd)}, about {quote.Hours:0.#} h door to door.",
                "Buy the ticket", "Cancel");
            if (!buy) { return; }

            // A null answer means the ticket was bought; otherwise the returned text becomes the
            // status.
            var problem = await travel.TravelAsync(row.Icao);
            Status = problem ?? $"Ticket bought for {row.Icao}: sign up at {row.Name} when you've landed.";
            // The page is read again and then the schools are listed again, so their "you're here"
            // and distance texts follow the new whereabouts.
            await LoadAsync();
            await RefreshSchoolsAsync();
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Travelling to the school failed");
            Status = "Couldn't buy the ticket: " + caught.Message;
        }
    }

    /// <summary>Sign up with the school's aircraft (asked first).</summary>
    [RelayCommand]
    private Task BookWithSchoolAircraftAsync(SchoolRow row) => BookAtAsync(row, schoolAircraft: true);

    /// <summary>Sign up in the pilot's own aircraft (asked first).</summary>
    [RelayCommand]
    private Task BookWithOwnAircraftAsync(SchoolRow row) => BookAtAsync(row, schoolAircraft: false);

    /// <summary>Buys the rating and books the checkride, then shows the page again.</summary>
    private async Task BookAtAsync(SchoolRow row, bool schoolAircraft)
    {
        // The rating is captured before any await, since listings during the booking change
        // _schoolsFor. With no listed rating there is nothing to book.
        var forRating = _schoolsFor;
        if (forRating is null) { return; }

        IReadOnlyList<string> problems;
        try
        {
            ShowCheckride = false;
            // The own-aircraft id is sent only for own-aircraft bookings. The fee sent is the one
            // shown on the row for the chosen option.
            problems = await pilot.BookCheckrideAsync(forRating, row.Id, schoolAircraft,
                schoolAircraft ? null : row.OwnAircraftId, schoolAircraft ? row.SchoolFeeUsd : row.OwnFeeUsd);
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Booking the checkride failed");
            Status = "Couldn't book: " + caught.Message;
            return;
        }

        // An empty problem list means the booking succeeded; otherwise the problems joined
        // together are the status.
        Status = problems.Count == 0 ? "Signed up at " + row.Name + ": the checkride card is below, and the fee is in the ledger." : string.Join(" ", problems);
        if (problems.Count == 0)
        {
            // On success, the school list, model card and map are all cleared so the checkride
            // card stands alone.
            Schools.Clear();
            SchoolsTitle = "";
            SchoolsNote = "";
            _schoolsFor = null;
            ClearTypeCard();
            Earth = null;
        }

        try
        {
            // The reload refreshes _booked, so the status can use the server's booked record
            // (school, fee, field) instead of the generic text.
            await LoadAsync();
            if (problems.Count == 0 && _booked is { } booked) { Status = BookedText(booked); }
            // The checkride card is shown only after a successful booking.
            ShowCheckride = problems.Count == 0;
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Reading the page again after the booking failed");
            // A reload failure after success still reports the sign-up, because the booking itself
            // went through.
            if (problems.Count == 0) { Status = "Signed up at " + row.Name + ". The page couldn't be read again: " + caught.Message; }
        }

        if (problems.Count == 0) { return; }

        var refusal = string.Join(" ", problems);
        Status = refusal;
        await RefreshSchoolsAsync();
        // The refresh may leave Status empty (the model path clears it), unchanged, or holding its
        // own error. The refusal always comes first, and a new error is added after it.
        Status = Status.Length == 0 || Status == refusal ? refusal : refusal + " " + Status;
        // If the refresh left no list showing and reported nothing itself, the pilot is told to
        // try again.
        if (!ShowSchools && Status == refusal) { Status = refusal + " The schools couldn't be listed again: try once more."; }
    }

    public override string Title => "Pilot";

    public override string Section => "You";

    public override string Icon => "IconAccountTie";

    public override string Subtitle => "Your licence, ratings and logbook";

    public override string Placeholder => "";

    public ObservableCollection<Stat> Stats { get; } = [];

    public ObservableCollection<LogbookRow> Logbook { get; } = [];

    public ObservableCollection<RatingRow> Ratings { get; } = [];

    private readonly List<RatingRow> _ratings = [];

    public IReadOnlyList<string> RatingFilters { get; } = ["All ratings", "Held", "Ready to book", "Not yet", "Class ratings", "Type ratings"];

    [ObservableProperty]
    public partial string RatingFilter { get; set; } = "All ratings";

    [ObservableProperty]
    public partial string Licence { get; set; } = "";

    [ObservableProperty]
    public partial string Totals { get; set; } = "";

    [ObservableProperty]
    public partial IReadOnlyList<Fact> CheckrideFacts { get; set; } = [];

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    [ObservableProperty]
    public partial IReadOnlyList<Fact> LocationFacts { get; set; } = [];

    [ObservableProperty]
    public partial string TravelTo { get; set; } = "";

    [ObservableProperty]
    public partial string TravelQuote { get; set; } = "";

    /// <summary>Whether the page is a career game's: only careers show where the pilot is and the airline ticket.</summary>
    [ObservableProperty]
    public partial bool IsCareer { get; set; }

    /// <summary>
    /// Bumped on every change to TravelTo; quotes whose number is no longer current are discarded.
    /// </summary>
    private int _quoteVersion;

    /// <summary>The operators' lifts to the typed airport, under its airline price.</summary>
    public ObservableCollection<LiftRow> Lifts { get; } = [];

    [ObservableProperty]
    public partial string LiftNote { get; set; } = "";

    /// <summary>How many of the models a search matches are shown.</summary>
    internal const int TypeMatchesShown = 8;

    [ObservableProperty]
    public partial string TypeSearch { get; set; } = "";

    public ObservableCollection<TypeMatchRow> TypeMatches { get; } = [];

    [ObservableProperty]
    public partial string TypeMatchesNote { get; set; } = "";

    [ObservableProperty]
    public partial bool TypeSearchShown { get; set; }

    [ObservableProperty]
    public partial string TypeTitle { get; set; } = "";

    [ObservableProperty]
    public partial IReadOnlyList<Fact> TypeFacts { get; set; } = [];

    [ObservableProperty]
    public partial string TypeFirst { get; set; } = "";

    [ObservableProperty]
    public partial string TypeFirstLabel { get; set; } = "";

    /// <summary>Whether a checkride is booked.</summary>
    [ObservableProperty]
    public partial bool CheckrideBooked { get; set; }

    [ObservableProperty]
    public partial bool ShowTypeCard { get; set; }

    /// <summary>The models a search runs over, each with the sim's note on it, read once.</summary>
    private IReadOnlyList<(AircraftType Type, AircraftRatingInfo? Info)>? _models;

    /// <summary>The model last chosen from the search.</summary>
    private TypeMatchRow? _chosenType;

    /// <summary>
    /// Bumped on every model search keystroke, so only the newest search writes the list.
    /// </summary>
    private int _typeSearchVersion;

    /// <summary>
    /// Bumped on every model choice, so only the newest choice fills the card.
    /// </summary>
    private int _chooseVersion;

    private void ShowRatings()
    {
        // Rows are rebuilt from _ratings, which holds every offer; this collection holds only the
        // ones the filter lets through.
        Ratings.Clear();
        foreach (var row in _ratings.Where(r => RatingFilter switch
        {
            "Held" => r.Held,
            "Ready to book" => r.Status is "Ready to book" or "Checkride booked",
            "Not yet" => r.Status == "Not yet",
            "Class ratings" => r.Code is "SEP" or "SET" or "ME",
            "Type ratings" => r.Code is not ("SEP" or "SET" or "ME"),
            _ => true,
        })) { Ratings.Add(row); }
    }

    /// <summary>Buys the airline ticket to the airport typed.</summary>
    [RelayCommand]
    private async Task TravelAsync()
    {
        try
        {
            // The airport is sent as typed; a null answer means the ticket was bought.
            var problem = await travel.TravelAsync(TravelTo);
            Status = problem ?? "Ticket bought: you're on your way to " + TravelTo.Trim().ToUpperInvariant() + ". The freelance board there fills when you open it; accept a job once you've landed.";
            // Clearing TravelTo triggers OnTravelToChanged, and its short-input path empties the
            // quote and the lifts.
            if (problem is null) { TravelTo = ""; }
            await LoadAsync();
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Buying the airline ticket failed");
            Status = "Couldn't buy the ticket: " + caught.Message;
        }
    }

    /// <summary>
    /// A failed load leaves the page as it was and shows the error in Status.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Loading the pilot page failed");
            Status = "Couldn't load your licence: " + caught.Message;
        }
    }

    /// <summary>The pilot's ticket in the air right now (null the rest of the time, or when there's no crew service).</summary>
    private async Task<TicketView?> PlayerTicketAsync()
    {
        // Without a crew service there are no tickets to read.
        if (crew is null) { return null; }
        try
        {
            var now = AppClock.UtcNow;
            var tickets = await crew.TicketsAsync();
            // The pilot's own tickets are the ones with no crew member; among those not yet
            // landed, the one setting off first is shown.
            return tickets
                .Where(t => t.CrewMemberId is null && t.ArrivesUtc > now)
                .OrderBy(t => t.SetsOffUtc)
                .Select(t => TicketView.Of(t, now))
                .FirstOrDefault();
        }
        catch (Exception caught)
        {
            // A failure here only hides the ticket panel; the rest of the page still loads.
            logger.LogWarning(caught, "Your ticket couldn't be read");
            return null;
        }
    }

    private async Task LoadAsync()
    {
        // The state, whereabouts and hours reads are started together and awaited later, so they
        // run side by side.
        var state = pilot.StateAsync();
        var where = travel.WhereaboutsAsync();
        var hoursRead = LoadHoursByMonthAsync();
        Observe(where, hoursRead);
        Task<PilotState> me = state;

        var state2 = await me;
        // Location and booking are kept for the school list and the post-booking status.
        _here = state2.Location;
        _booked = state2.Booked;
        OnPropertyChanged(nameof(HowItWorks));
        OnPropertyChanged(nameof(HowRatingsWork));
        // Held class ratings are listed in the fixed order SEP, SET, ME; the type ratings follow
        // in sorted order.
        var classCodes = new[] { "SEP", "SET", "ME" }.Where(state2.Held.Contains).ToList();
        var typeRatings = state2.Held.Where(c => c is not ("SEP" or "SET" or "ME")).Order().ToList();

        IsCareer = !state2.IsSandbox;
        var whereabouts = await where;
        // The ticket is read only while the whereabouts show an arrival time.
        Ticket = whereabouts.ArrivesUtc is not null ? await PlayerTicketAsync() : null;
        IReadOnlyList<Fact> xs;
        if (!state2.IsSandbox)
        {
            // Remaining flight time is clamped at 0, so a landing time just past reads 0 h rather
            // than a negative value.
            xs = whereabouts.ArrivesUtc is { } when
                ? [new Fact("In the air", "on an airline flight to " + whereabouts.Icao, "", "", false),
                   new Fact("Lands", $"{when:HH:mm}Z, in {Math.Max(0, (when - AppClock.UtcNow).TotalHours):0.#} h", "", "", false),
                   new Fact("Jobs there", "can be accepted once you land", "", "", false)]
                : [new Fact("You're at", whereabouts.Icao ?? "?", "", "", false),
                   new Fact("Ground transport", $"to freelance jobs and your company's aircraft within {charters.NearbyOriginMaxNm:N0} nm", "", "", false),
                   new Fact("Further away", "fly there by airline: hours, not minutes", "", "", false)];
        }
        else
        {
            // Sandbox games get no location rows.
            xs = [];
        }
        IReadOnlyList<Fact> all = xs;
        LocationFacts = all;
        Licence = state2.IsSandbox
            ? "Sandbox company: every rating is held. New career games start on single-engine pistons and turboprops."
            : "";

        // Hours and legs are summed over the per-type logbook lines.
        var flown = state2.Logbook.Sum(l => l.Hours);
        var legs = state2.Logbook.Sum(l => l.Flights);

        Stats.Clear();
        // A sandbox shows All, because every rating is held there.
        Stats.Add(state2.IsSandbox
            ? new Stat("Class ratings", "All", "sandbox: every rating held")
            : new Stat("Class ratings", $"{classCodes.Count} of 3", classCodes.Count == 0 ? "none" : string.Join(", ", classCodes)));
        Stats.Add(state2.IsSandbox
            ? new Stat("Type ratings", "All", "sandbox: every rating held")
            : new Stat("Type ratings", $"{typeRatings.Count}", typeRatings.Count == 0 ? "none yet" : string.Join(", ", typeRatings)));

        Stats.Add(new Stat("Logbook", $"{flown:0.0} h", $"{legs} flight{(legs == 1 ? "" : "s")}"));
        if (!state2.IsSandbox)
        {
            Stats.Add(whereabouts.ArrivesUtc is { } lands
                ? new Stat("Location", "In the air", $"airline flight to {whereabouts.Icao}, lands {lands:HH:mm}Z")
                : new Stat("Location", whereabouts.Icao ?? "?", $"by ground within {charters.NearbyOriginMaxNm:N0} nm, farther by airline"));
        }

        Logbook.Clear();
        // DefaultIfEmpty keeps Max from throwing on an empty logbook. Each bar is a percentage of
        // the most-flown type: 5 h against a 12.5 h maximum gives 40.
        var max = state2.Logbook.Select(l => l.Hours).DefaultIfEmpty(0).Max();
        foreach (var line in state2.Logbook.OrderByDescending(l => l.Hours))
        {
            Logbook.Add(new LogbookRow(AircraftLabels.Name(line.TypeName), ClassProfiles.DisplayName(line.Class), line.Flights, $"{line.Hours:0.0}", max > 0 ? (double)(line.Hours / max * 100) : 0));
        }

        Totals = state2.Logbook.Count == 0 ? "No logged flights yet." : $"{flown:0.0} h in {legs} flight{(legs == 1 ? "" : "s")}.";
        // Building the rows also sets CheckrideBooked.
        CheckrideFacts = CheckrideRows(state2.Booked, state2.BookedAircraft, state2.StartProblems);
        // The hours chart must finish before LoadAsync returns; its own handlers catch any
        // failure.
        await hoursRead;

        _ratings.Clear();
        // Ratings not yet held come first (false sorts before true), then the cheapest, then by
        // code.
        foreach (var offer in state2.Offers.OrderBy(o => o.Held).ThenBy(o => o.FeeUsd).ThenBy(o => o.Code))
        {
            var blockers = RatingRules.CheckrideBlockers(offer, state2.Held, state2.Cash);
            // Held wins over booked, booked over ready, and any remaining blocker means Not yet.
            var status = offer.Held ? "Held" : state2.Booked?.Rating == offer.Code ? "Checkride booked" : blockers.Count == 0 ? "Ready to book" : "Not yet";
            var needs = offer.NeedsMultiEngine && !state2.Held.Contains("ME") ? "Needs the multi-engine rating first." : "";
            var fits = offer.Types.Select(AircraftLabels.Name).ToList();
            // One model is shown by name; three models show as the first name followed by "+2
            // more". The full list goes into the last field, one name per line.
            var label = fits.Count <= 1 ? string.Join(", ", fits) : $"{fits[0]} +{fits.Count - 1} more";
            // A rating can be booked only if it is not held, has no blockers, no checkride is
            // booked, and the game is not a sandbox.
            _ratings.Add(new RatingRow(offer.Code, offer.Name, status, needs, offer.FeeUsd.ToString("C0", Formats.Usd), label,
                !offer.Held && blockers.Count == 0 && state2.Booked is null && !state2.IsSandbox, offer.Held, string.Join(Environment.NewLine, fits)));
        }

        ShowRatings();
    }

    /// <summary>Quotes the operators' lifts for the pilot alone to the typed airport.</summary>
    private async Task QuoteLiftsAsync(string to, int version)
    {
        // Under three characters, without a crew service, or with lifts switched off, the lift
        // list is emptied instead.
        if (crew is null || crewOptions?.Lifts is not { Enabled: true } || to.Length < 3)
        {
            Lifts.Clear();
            LiftNote = "";
            return;
        }

        try
        {
            var quote = await crew.QuoteLiftAsync([], player: true, to);
            // An answer for an older TravelTo is dropped, so a slow quote can't overwrite the
            // newer one.
            if (version != _quoteVersion) { return; }

            Lifts.Clear();
            foreach (var option in quote.Options) { Lifts.Add(LiftRow.Of(option, quote, "You", true)); }
            // With no options, the quote's problems explain why.
            LiftNote = quote.Options.Count > 0 ? "Or an operator flies you there:" : string.Join(" ", quote.Problems);
        }
        catch (Exception caught)
        {
            // A failed lift quote is only logged; the edit that asked for it already emptied the list.
            logger.LogWarning(caught, "The operators' lifts couldn't be quoted");
        }
    }

    /// <summary>Books one operator's lift for the pilot alone (asked first).</summary>
    [RelayCommand]
    private async Task BookLiftAsync(LiftRow? row)
    {
        if (row is null || crew is null) { return; }
        // The destination is taken from TravelTo, not from the row.
        var to = TravelTo.Trim().ToUpperInvariant();
        if (!AppDialog.Confirm($"Book {row.Operator} to fly you to {to}?\n\n{row.Aircraft}, {row.When}, {row.Price}.", "Book the operator", "Not now"))
        {
            return;
        }

        try
        {
            // Booked with the same arguments as the quote, plus the chosen aircraft.
            var problems = await crew.BookLiftAsync([], player: true, to, row.AircraftId);
            Status = problems.Count == 0 ? $"{row.Operator} flies you to {to}, {row.When}." : string.Join(" ", problems);
            // Clearing TravelTo sets off a new quote pass, which is harmless because short input
            // clears everything.
            if (problems.Count == 0) { TravelTo = ""; Lifts.Clear(); LiftNote = ""; }
            await LoadAsync();
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Booking the operator failed");
            Status = "Couldn't book the operator: " + caught.Message;
        }
    }

    /// <summary>The models the query matches: an exact ICAO code first, then names starting with it, then the rest, each by class and name.</summary>
    internal static IReadOnlyList<TypeMatchRow> Matches(string query, IEnumerable<(AircraftType Type, AircraftRatingInfo? Info)> models)
    {
        // A blank query matches nothing.
        var q = query.Trim();
        if (q.Length == 0) { return []; }

        // Every word must appear in the display name, in any order: "king air" needs both "king"
        // and "air".
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool MatchesCode(string? code) => string.Equals(code, q, StringComparison.OrdinalIgnoreCase);
        var rows = new List<TypeMatchRow>();
        // An exact match of the ICAO code or of the sim's type-rating code also counts as a match.
        rows.AddRange(models
            .Where(m => MatchesCode(m.Type.Icao) || MatchesCode(m.Info?.TypeRating) || words.All(w => m.Type.DisplayName.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(m => MatchesCode(m.Type.Icao) ? 0 : m.Type.JetCardName.StartsWith(q, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(m => m.Type.Class)
            .ThenBy(m => m.Type.JetCardName, StringComparer.Ordinal)
            .Select(m => new TypeMatchRow(m.Type.JetCardName, m.Type.DisplayName, Capital(ClassProfiles.DisplayName(m.Type.Class)), m.Info?.TypeRating ?? "", m.Info?.SimModelText ?? "")));
        return rows;
    }

    /// <summary>Shows the models the query matches, with a note on how many.</summary>
    private async Task ShowTypeMatchesAsync(string query)
    {
        // Incremented before any await, so later keystrokes win.
        var version = ++_typeSearchVersion;
        try
        {
            // An empty box hides the list rather than showing "no match".
            if (query.Trim().Length == 0)
            {
                TypeSearchShown = false;
                TypeMatchesNote = "";
                TypeMatches.Clear();
                return;
            }

            // The model list is cached only after a successful read, so a failure is retried on
            // the next keystroke.
            var models = _models ??= await ModelsAsync();
            // A newer keystroke arrived during the read, so this pass stops.
            if (version != _typeSearchVersion) { return; }

            var matches = Matches(query, models);
            TypeMatches.Clear();
            // The previously chosen model keeps its tick when the list is rebuilt.
            foreach (var row in matches.Take(TypeMatchesShown)) { TypeMatches.Add(row with { IsSelected = row.TypeName == _chosenType?.TypeName }); }
            TypeMatchesNote = matches.Count == 0
                ? "No model matches \"" + query.Trim() + "\": try its name, its ICAO code (C25C, PC24) or its family's (CE-525)."
                : matches.Count > TypeMatchesShown
                    ? $"{matches.Count} models match: the first {TypeMatchesShown} here; type more of the name for the others."
                    : matches.Count == 1
                        ? "1 model: choose it for the rating it needs, where you stand and its schools."
                        : $"{matches.Count} models: choose one for the rating it needs, where you stand and its schools.";
            TypeSearchShown = true;
        }
        catch (Exception caught)
        {
            logger.LogWarning(caught, "The models for the search couldn't be read");
            // Only the newest search reports the error.
            if (version == _typeSearchVersion) { TypeSearchShown = true; TypeMatchesNote = "Couldn't read the models: " + caught.Message; }
        }
    }

    /// <summary>Every model the game knows, with the sim's note on each.</summary>
    private async Task<IReadOnlyList<(AircraftType Type, AircraftRatingInfo? Info)>> ModelsAsync()
    {
        // Both reads are started before either is awaited.
        var typesRead = board.TypesAsync();
        var infosRead = pilot.InfosAsync();
        var types = await typesRead;
        var infos = await infosRead;
        // The sim notes read here also fill the school rows' cache if it is still empty.
        _infos ??= infos;
        // Notes are matched by the type's card name; types without one get a null note.
        return new List<(AircraftType Type, AircraftRatingInfo? Info)>(types.Values.Select(type => (type, infos.GetValueOrDefault(type.JetCardName))));
    }

    /// <summary>The text with its first letter in capitals.</summary>
    internal static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The first model's card, so the pilot who typed its name finds it open without reading the list.</summary>
    [RelayCommand]
    private Task ChooseFirstTypeAsync() => TypeMatches.Count > 0 ? ChooseTypeAsync(TypeMatches[0]) : Task.CompletedTask;

    /// <summary>Answers the tapped model: what its card shows, then its schools right there.</summary>
    [RelayCommand]
    private async Task ChooseTypeAsync(TypeMatchRow row)
    {
        // Card and list are hidden while loading; a newer choice makes this one stop after its
        // read.
        var version = ++_chooseVersion;
        try
        {
            ShowTypeCard = false;
            ShowSchools = false;
            Status = "";
            var found = await pilot.SchoolsForTypeAsync(row.TypeName);
            if (version != _chooseVersion) { return; }
            // The card stays hidden, and only the note explains.
            if (found is null) { TypeMatchesNote = "The " + row.Display + " isn't a model the game knows."; return; }

            // The model is recorded only once the server knows it, so a later refresh repeats this
            // choice.
            _chosenType = row;
            MarkChosen();
            TypeTitle = row.Display;
            TypeFacts = FactsOf(row, found);
            // The button to a prerequisite rating appears only when the standing is NeedsFirst and
            // the answer names at least one rating; TypeFirst holds that rating's code.
            var first = found.Standing == RatingStanding.NeedsFirst ? found.First : null;
            (TypeFirst, TypeFirstLabel) = first is { Count: >= 1 }
                ? (first[0], "Find a school for the " + RatingCodes.Phrase(first[0]))
                : ("", "");
            // With no course for the rating, no schools are listed and no rating stays selected
            // for booking.
            if (found.Offer is null)
            {
                SchoolsTitle = "";
                SchoolsNote = "";
                _schoolsFor = null;
                Schools.Clear();
            }
            else
            {
                // Whether the rows can be booked comes from the server's answer.
                await ShowSchoolsAsync(found.Rating, found.Schools, found.SchoolCount, found.CanBook);
            }

            ShowTypeCard = true;
        }
        catch (ServerUnreachableException caught)
        {
            logger.LogDebug(caught, "The schools for a model couldn't be read: the server is out of reach");
            TypeMatchesNote = "The shared world's server can't be reached just now: try the model again in a moment.";
        }
        catch (Exception caught) when (HomePageViewModel.OlderOrAway(caught))
        {
            logger.LogDebug(caught, "The schools for a model couldn't be read: an older server");
            TypeMatchesNote = "The shared world's server doesn't search the schools by aircraft yet: use a rating's Find a school below.";
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Finding the schools for {Type} failed", row.TypeName);
            TypeMatchesNote = "Couldn't find the schools for the " + row.Display + ": " + caught.Message;
        }
    }

    /// <summary>The answer as its card's rows: the rating that's needed, the pilot's standing, and what the sim knows about the type.</summary>
    internal static IReadOnlyList<Fact> FactsOf(TypeMatchRow row, TypeSchools found)
    {
        // Held is Good, and every other standing is a warning.
        var tone = found.Standing is RatingStanding.Held ? "Good" : "Warn";
        var facts = new List<Fact>
        {
            new("Needs", RatingCodes.Describe(found.Rating) + (found.Offer is { } offer ? ", course " + offer.FeeUsd.ToString("C0", Formats.Usd) : ""), "", ""),
            new("You", found.Notes.FirstOrDefault() ?? "", "", tone),
        };
        // The first note fills the You row; any further notes follow as warning rows without a
        // label.
        facts.AddRange(found.Notes.Skip(1).Select(n => new Fact("", n, "", "Warn")));
        if (found.Offer is { Types.Count: > 1 } course)
        {
            var others = course.Types.Where(t => t != row.TypeName).Select(AircraftLabels.Name).ToList();
            // Up to three other models are named; with five others it reads "A, B, C and 2 more".
            facts.Add(new Fact("Also covers", others.Count <= 3 ? string.Join(", ", others) : $"{string.Join(", ", others.Take(3))} and {others.Count - 3} more", "", ""));
        }

        facts.Add(new Fact("Class", row.Class, "", ""));
        // The sim row appears only when the sim has something to say about the type.
        if (row.Sim.Length > 0) { facts.Add(new Fact("In the sim", row.Sim, AircraftLabels.NoModelNoteFor(row.TypeName), "")); }
        return facts;
    }

    /// <summary>Cancel the booked checkride (asked first, fee refunded in full).</summary>
    [RelayCommand]
    private Task CancelCheckrideAsync()
    {
        // Declining leaves the booking untouched.
        if (!AppDialog.Confirm("Cancel your checkride?\n\nIts fee comes back in full. You can book it again, at any school that teaches it.",
            "Cancel the checkride", "Keep it"))
        {
            return Task.CompletedTask;
        }

        return CancelCheckrideNowAsync();
    }

    /// <summary>Cancels the booking and shows the catalog again.</summary>
    internal async Task CancelCheckrideNowAsync()
    {
        try
        {
            var problems = await pilot.CancelCheckrideAsync();
            // A refused cancel shows the server's reasons.
            Status = problems.Count == 0 ? "Checkride cancelled: the fee is back in the ledger." : string.Join(" ", problems);
            await LoadAsync();
            // The card is shown after every reload, whatever the answer, so the booking or the
            // none-booked row stays in view.
            ShowCheckride = true;
        }
        catch (Exception caught)
        {
            logger.LogError(caught, "Cancelling the checkride failed");
            Status = "Couldn't cancel the checkride: " + caught.Message;
        }
    }

    /// <summary>Closes the model's card and unticks it in the list.</summary>
    private void ClearTypeCard()
    {
        // _chosenType is cleared first, so MarkChosen unticks every row.
        _chosenType = null;
        MarkChosen();
        IReadOnlyList<Fact> xs = [];
        TypeTitle = "";
        TypeFacts = xs;
        TypeFirst = "";
        TypeFirstLabel = "";
        ShowTypeCard = false;
    }

    /// <summary>Ticks the chosen model in the list, and no other.</summary>
    private void MarkChosen()
    {
        for (var i = 0; i < TypeMatches.Count; i++)
        {
            // Only rows whose tick is wrong are replaced. The rows are records, so a changed copy
            // replaces each one, which the list view notices.
            if (TypeMatches[i].IsSelected != (TypeMatches[i].TypeName == _chosenType?.TypeName)) { TypeMatches[i] = TypeMatches[i] with { IsSelected = !TypeMatches[i].IsSelected }; }
        }
    }

    /// <summary>Lists the schools again, off whichever way the last one was reached.</summary>
    private Task RefreshSchoolsAsync() => _chosenType is { } row ? ChooseTypeAsync(row) : _schoolsFor is { } code ? ListSchoolsAsync(code) : Task.CompletedTask;

    /// <summary>
    /// Re-filters the rows already loaded, without reading the server.
    /// </summary>
    partial void OnRatingFilterChanged(string value) => ShowRatings();

    /// <summary>Prices the typed airport's airline ticket, and the operators' lifts under it.</summary>
    async partial void OnTravelToChanged(string value)
    {
        // Each change takes a new number; both the ticket text and the lift quote check it before
        // writing.
        var version = ++_quoteVersion;
        // The lifts priced for the earlier airport go at once, so none of them is booked to this one.
        Lifts.Clear();
        LiftNote = "";
        try
        {
            var to = value.Trim();
            // Under three characters no quote is requested, and the text is cleared.
            var quote = to.Length < 3
                ? null
                : await travel.QuoteAsync(to);
            var text = to.Length < 3
                ? ""
                : quote is null
                    ? to.ToUpperInvariant() + " isn't in the airport database."
                    : $"{quote.FromIcao} → {quote.ToIcao}: {quote.DistanceNm:N0} nm, ticket {quote.CostUsd.ToString("C0", Formats.Usd)}, about {quote.Hours:0.#} h door to door";
            if (version == _quoteVersion) { TravelQuote = text; }
            // Lifts are quoted even when the ticket text was stale; QuoteLiftsAsync checks the
            // version itself.
            await QuoteLiftsAsync(to, version);
        }
        catch (Exception caught)
        {
            logger.LogWarning(caught, "Travel quote failed");
            // As an async void handler, it must catch everything itself; the error goes to Status.
            Status = "Couldn't price the airline ticket: " + caught.Message;
        }
    }

    /// <summary>
    /// The task isn't awaited; ShowTypeMatchesAsync handles its own errors and uses its version
    /// counter to settle which search wins.
    /// </summary>
    partial void OnTypeSearchChanged(string value) => ShowTypeMatchesAsync(value);
}
