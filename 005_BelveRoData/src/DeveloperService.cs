/*
 * Gives a tester direct edits to one save. Each method opens its own short-lived context from a
 * factory, reads or changes a row, saves, logs a warning and returns a sentence for the page.
 * Airport codes are checked against the world database before the save is opened. Aircraft are
 * found by registration regardless of case. Cash is never stored as one figure: it is the sum of
 * the ledger entries, so changing it means adding an entry. Ratings, tuning and the world's
 * catch-up go through the pilot service, the tuning object and the catch-up service.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// Holds no save data between calls; each call works on its own contexts, so no tracked entity
/// outlives a method.
/// </summary>
public sealed class DeveloperService : IDeveloperService
{
    /// <summary>
    /// Fixes currency and digit grouping, so the figures read the same whatever culture the machine
    /// runs under: 1234567 shows as "$1,234,567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Us =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The save and world databases are separate, so each has its own factory; contexts are created
    /// per call and disposed at its end.
    /// </summary>
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly Tuning _tuning;
    private readonly IPilotService _pilot;
    private readonly CatchUpService _catchUp;
    private readonly TimeProvider _time;
    private readonly ILogger<DeveloperService> _logger;

    public DeveloperService(
        IDbContextFactory<SaveDbContext> saveFactory,
        IDbContextFactory<WorldDbContext> worldFactory,
        Tuning tuning, IPilotService pilot, CatchUpService catchUp,
        TimeProvider time, ILogger<DeveloperService> logger)
    {
        _saveFactory = saveFactory;
        _worldFactory = worldFactory;
        _tuning = tuning;
        _pilot = pilot;
        _catchUp = catchUp;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Taken from the injected TimeProvider so a test can fix the clock; stored times are UTC.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    public async Task<IReadOnlyList<DeveloperFigure>> OverviewAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        // SingleAsync holds the save to exactly one company and throws if there are none or
        // several; the other methods that read the company rely on the same rule.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // The ledger sum is the cash; there is no balance column to read.
        var cash = await db.LedgerEntries.SumAsync(e => e.Amount, ct);
        var fleet = await db.Aircraft.CountAsync(ct);
        // IgnoreQueryFilters counts every row, including any that a query filter set on the model
        // would hide from the player's pages.
        var open = await db.Trips.IgnoreQueryFilters()
            .CountAsync(t => t.Status == TripStatus.Open, ct);
        var operators = await db.Operators.IgnoreQueryFilters().CountAsync(ct);
        var clients = await db.Clients.IgnoreQueryFilters().CountAsync(ct);
        var listings = await db.AircraftListings.IgnoreQueryFilters().CountAsync(ct);
        var airports = await world.Airports.CountAsync(ct);
        var overrides = await world.TuningOverrides.CountAsync(ct);
        return new[]
        {
            new DeveloperFigure("Company", $"{company.Name} ({company.AirlineCode ?? "no code"})"),
            new DeveloperFigure("Cash", cash.ToString("C0", Us)),
            new DeveloperFigure("Aircraft", fleet.ToString("N0", Us)),
            new DeveloperFigure("Pilot at", company.PilotLocationIcao ?? company.HomeBaseIcao),
            new DeveloperFigure("Open jobs", open.ToString("N0", Us)),
            new DeveloperFigure("Operators", operators.ToString("N0", Us)),
            new DeveloperFigure("Clients", clients.ToString("N0", Us)),
            new DeveloperFigure("Listings", listings.ToString("N0", Us)),
            new DeveloperFigure("Airports", airports.ToString("N0", Us)),
            new DeveloperFigure("Tuning set", overrides.ToString("N0", Us))
        };
    }

    public async Task<string> AddCashAsync(decimal amountUsd, CancellationToken ct = default)
    {
        // Zero is refused because it would add an empty entry. The limit is inclusive:
        // 1,000,000,000 passes, while -1,000,000,001 throws.
        if (amountUsd == 0 || Math.Abs(amountUsd) > 1_000_000_000m)
        {
            throw new ArgumentOutOfRangeException(nameof(amountUsd),
                "Give an amount, up to $1,000,000,000 either way.");
        }

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        // The change is booked as an InitialCapital entry; its sign decides whether cash goes up
        // or down, and the description follows that sign.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = Now,
            Category = LedgerCategory.StartingCapital,
            Amount = amountUsd,
            Description = amountUsd > 0 ? "Developer tools: cash added" : "Developer tools: cash taken"
        });
        await db.SaveChangesAsync(ct);
        // Summed after the save so the figure includes the new entry: with $5,000 on the books and
        // -2,000 given, it reads $3,000.
        var now = await db.LedgerEntries.SumAsync(e => e.Amount, ct);
        _logger.LogWarning("Developer tools: {Amount} cash for {Company}; now {Cash}",
            amountUsd, company.Name, now);
        return $"{(amountUsd > 0 ? "Added" : "Took")} {Math.Abs(amountUsd).ToString("C0", Us)}: " +
               $"the cash is {now.ToString("C0", Us)}.";
    }

    public async Task<string> SetAircraftAtAsync(string registration, string icao, CancellationToken ct = default)
    {
        // The airport is checked first, so an unknown code fails before the save is opened.
        var airport = await AirportAsync(icao, ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var jet = await AircraftAsync(db, registration, ct);
        // An aircraft with a flight start time is airborne. Only the location is changed here; no
        // flight or trip record is touched.
        if (jet.InFlightSinceUtc is not null)
        {
            throw new InvalidOperationException(
                $"{jet.Registration} is in flight: land it first.");
        }

        var from = jet.LocationIcao;
        jet.LocationIcao = airport;
        await db.SaveChangesAsync(ct);
        _logger.LogWarning("Developer tools: {Registration} moved from {From} to {To}",
            jet.Registration, from, airport);
        return $"{jet.Registration} is at {airport} (it was at {from}).";
    }

    public async Task<string> SetConditionAsync(string registration, double percent, CancellationToken ct = default)
    {
        // NaN fails both comparisons in the pattern, so the IsNaN check is what refuses it. The
        // bounds are inclusive: 0 and 100 pass.
        if (percent is < 0 or > 100 || double.IsNaN(percent))
        {
            throw new ArgumentOutOfRangeException(nameof(percent),
                "The condition goes from 0 to 100%.");
        }

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var jet = await AircraftAsync(db, registration, ct);
        var was = jet.ConditionPercent;
        jet.ConditionPercent = percent;
        await db.SaveChangesAsync(ct);
        _logger.LogWarning("Developer tools: {Registration} condition {Was:0}% to {Now:0}%",
            jet.Registration, was, percent);
        // "0.#" keeps at most one decimal: 72.35 shows as 72.4, and 80 shows as 80.
        return $"{jet.Registration} is at {percent:0.#}% condition (it was {was:0.#}%).";
    }

    public async Task<string> SetPilotAtAsync(string icao, CancellationToken ct = default)
    {
        var airport = await AirportAsync(icao, ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var from = company.PilotLocationIcao ?? company.HomeBaseIcao;
        company.PilotLocationIcao = airport;
        // Clearing the arrival time stops a pending arrival from landing the pilot somewhere else
        // later.
        company.PilotArrivesUtc = null;
        await db.SaveChangesAsync(ct);
        _logger.LogWarning("Developer tools: the pilot moved from {From} to {To}", from, airport);
        return $"The pilot is at {airport} (was {from}).";
    }

    public async Task<string> AddRatingAsync(string rating, CancellationToken ct = default)
    {
        // "sep " and "SEP" name the same rating.
        var code = rating.Trim().ToUpperInvariant();
        // The offers are what the tree says can be walked to or paid for; a rating that isn't
        // there to aim at is a rating no button earns.
        var state = await _pilot.StateAsync(ct);
        // A held rating returns a message rather than throwing, so asking twice adds no duplicate
        // row.
        if (state.Held.Contains(code))
        {
            return $"{RatingCodes.Describe(code)} is held already.";
        }

        // A code that is neither a class rating nor among the current offers is refused, even one
        // that names a real rating further up the tree.
        if (!RatingCodes.IsClass(code) && state.Offers.All(o => o.Code != code))
        {
            throw new ArgumentException($"There's no rating {code}: a class (SEP, SET, ME) or a " +
                                        "type rating's code, as the Pilot page lists them.");
        }

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        // Source marks the rating as granted here rather than earned in play.
        db.PilotRatings.Add(new PilotRating
        {
            CompanyId = company.Id,
            Code = code,
            EarnedUtc = Now,
            Source = "Developer"
        });
        await db.SaveChangesAsync(ct);
        _logger.LogWarning("Developer tools: rating {Code} added", code);
        return $"{RatingCodes.Describe(code)} is on the licence.";
    }

    /// <summary>
    /// Reads from the in-memory tuning object, so no database is opened.
    /// </summary>
    public Task<IReadOnlyList<TuningValue>> TuningAsync(CancellationToken ct = default)
        => Task.FromResult(_tuning.Values());

    public async Task<string> SetTuningAsync(string key, decimal? value, CancellationToken ct = default)
    {
        // A null value clears the override. The returned entry's Overridden flag chooses which of
        // the two messages is shown.
        var saved = await _tuning.SetAsync(key, value, ct);
        _logger.LogWarning("Developer tools: tuning {Key} set to {Value} (economy.json {Default})",
            key, saved.Value, saved.Default);
        return saved.Overridden
            ? $"{saved.Label}: {saved.Value:N0} (economy.json has {saved.Default:N0}); new jobs and " +
              "quotes use it."
            : $"{saved.Label}: back to economy.json's {saved.Default:N0}.";
    }

    public async Task<string> RunWorldAsync(CancellationToken ct = default)
    {
        // A problem reported by the catch-up is shown in place of its news. Otherwise the news
        // items are joined by single spaces.
        var result = await _catchUp.RunAsync(ct);
        _logger.LogWarning("Developer tools: the world ran ({News} news)", result.News.Count);
        return result.Problem ?? (result.News.Count == 0
            ? "The world ran: nothing new."
            : "The world ran: " + string.Join(" ", result.News));
    }

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself rather than stored in
    /// a returned task.
    /// </summary>
    public Task<string> ResetWorldAsync(string confirmation, CancellationToken ct = default)
        => throw new NotSupportedException(
            "Only the shared world resets from here; an offline career starts again from Sign out " +
            "and a new career.");

    private async Task<string> AirportAsync(string icao, CancellationToken ct)
    {
        // Codes are trimmed and upper-cased before lookup, so " klax" is matched as "KLAX", and
        // that cleaned code is what gets stored.
        var code = icao.Trim().ToUpperInvariant();
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        if (!await world.Airports.AnyAsync(a => a.Icao == code, ct))
        {
            throw new ArgumentException($"There's no airport {code} in the airport list.");
        }

        return code;
    }

    private static async Task<Aircraft> AircraftAsync(SaveDbContext db, string registration,
        CancellationToken ct)
    {
        var tail = registration.Trim().ToUpperInvariant();
        // The stored registration is upper-cased in the query and compared with the cleaned input.
        // If two registrations differ only by case, SingleOrDefaultAsync throws rather than
        // picking one.
        return await db.Aircraft.SingleOrDefaultAsync(a => a.Registration.ToUpper() == tail, ct)
            ?? throw new ArgumentException($"The company has no aircraft {tail}.");
    }
}
