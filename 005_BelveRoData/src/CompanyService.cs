/*
 * Reads and changes the single company row of a save, each call on its own short-lived context
 * from the factory. Look changes are normalised and validated first, then one conditional update
 * both enforces the ten-a-day limit and writes the fields. The ICAO code and telephony callsign
 * are normalised, and blank input clears them to null. Validation failures and a missing row come
 * back as a message rather than an exception, and null means success.
 */
namespace BelveRo.Data;

using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Companies;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;

public sealed class CompanyService : ICompanyService
{
    private readonly IDbContextFactory<SaveDbContext> saveFactory;
    private readonly ILogger<CompanyService> logger;
    private readonly System.TimeProvider time;

    public CompanyService(IDbContextFactory<SaveDbContext> saveFactory, ILogger<CompanyService> logger, System.TimeProvider time)
    {
        this.saveFactory = saveFactory;
        this.logger = logger;
        this.time = time;
    }

    /// The company row read fresh, with its look's own image resolved to an on-disk path when there is one; null when the save has no row yet.
    public async System.Threading.Tasks.Task<CompanyLook?> GetLookAsync(System.Threading.CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleOrDefaultAsync(ct);
        if (company is null)
            return null;

        // Image is set on a copy, leaving the value CompanyLooks.Of returned untouched.
        var digest = company.LogoImageHash;
        var look = CompanyLooks.Of(company) with { Image = digest is { Length: > 0 } ? CompanyLooks.OwnImagePath(digest) : null };
        // A null or empty hash means the company has no image of its own, so Image is cleared.
        return look;
    }

    /// Sets the look - the mark, the initials, the two colours and the mark's font - on the company row, counting the change; null when it took, the reason when it didn't.
    public async System.Threading.Tasks.Task<string?> SetLookAsync(CompanyLook look, System.Threading.CancellationToken ct = default)
    {
        look = CompanyLooks.Normalised(look);
        var problem = CompanyLooks.Problem(look);
        if (problem is not null)
            return problem;

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Checked separately so that an update touching no rows below can only mean the daily
        // limit was reached.
        if (!await db.Companies.AnyAsync(ct))
            return "There's no company in this save.";

        // The day boundary is UTC midnight.
        var today = time.GetUtcNow().UtcDateTime.Date;
        var max = 10;
        // The filter and the counter run in one UPDATE, with no read between them to race. For
        // example, a row stamped today with 9 changes passes and becomes 10, and at 10 it matches
        // no row. A row stamped on an earlier day passes and the count restarts at 1.
        var recorded = await db.Companies
            .Where(c => c.LookChangedDayUtc != today || c.LookChanges < max)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.LookChanges, c => c.LookChangedDayUtc == today ? c.LookChanges + 1 : 1)
                .SetProperty(c => c.LookChangedDayUtc, today)
                .SetProperty(c => c.UpdatedUtc, time.GetUtcNow().UtcDateTime)
                .SetProperty(c => c.LogoMark, look.Mark)
                .SetProperty(c => c.LogoInitials, look.Initials)
                .SetProperty(c => c.LookPrimary, look.Primary)
                .SetProperty(c => c.LookSecondary, look.Secondary)
                .SetProperty(c => c.LogoFont, look.Font),
                ct);
        if (recorded == 0)
            return $"The look can change {max} times a day: try again tomorrow.";

        logger.LogInformation("Company look: {Mark} {Initials} {Primary}/{Secondary} {Font}", look.Mark, look.Initials, look.Primary, look.Secondary, look.Font);
        return null;
    }

    /// <summary>
    /// Same read as GetLookAsync without resolving the image, and SingleOrDefault throws if the
    /// save holds more than one company row.
    /// </summary>
    public async System.Threading.Tasks.Task<Company?> GetAsync(System.Threading.CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Companies.AsNoTracking().SingleOrDefaultAsync(ct);
    }

    /// Raised after SetAirlineCodeAsync saves a change, with the new code.
    public event System.Action<string?>? AirlineCodeChanged;

    public async System.Threading.Tasks.Task<string?> GetAirlineCodeAsync(System.Threading.CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Returns null both when no row exists and when the code is unset.
        return await db.Companies.Select(c => c.AirlineCode).SingleOrDefaultAsync(ct);
    }

    public async System.Threading.Tasks.Task<string?> SetAirlineCodeAsync(string? code, System.Threading.CancellationToken ct = default)
    {
        // Null and whitespace become empty, which clears the code; for example " ab " becomes "AB"
        // before validation.
        var value = (code ?? "").Trim().ToUpperInvariant();
        if (value.Length > 0 && !FlightNumbers.IsValidAirlineCode(value))
            return "The ICAO code is two or three letters.";
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Loaded with tracking so SaveChangesAsync writes the changed field.
        var company = await db.Companies.SingleOrDefaultAsync(ct);
        if (company is null)
            return "There's no company in this save.";
        company.AirlineCode = value.Length == 0 ? null : value;
        await db.SaveChangesAsync(ct);
        logger.LogInformation("ICAO code set to {Code}", company.AirlineCode ?? "(none)");
        // Raised only after the save completes, with the stored value, or null when the code was
        // cleared.
        AirlineCodeChanged?.Invoke(company.AirlineCode);
        return null;
    }

    public async System.Threading.Tasks.Task<string?> GetTelephonyCallsignAsync(System.Threading.CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await db.Companies.Select(c => c.TelephonyCallsign).SingleOrDefaultAsync(ct);
    }

    public async System.Threading.Tasks.Task<string?> SetTelephonyCallsignAsync(string? callsign, System.Threading.CancellationToken ct = default)
    {
        // An empty normalised value clears the callsign instead of being validated.
        var value = FlightNumbers.NormalizeTelephony(callsign);
        if (value.Length > 0 && !FlightNumbers.IsValidTelephony(value))
            return "The telephony callsign is 2 to 20 letters, with spaces or hyphens between words (e.g. EXECJET).";
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleOrDefaultAsync(ct);
        if (company is null)
            return "There's no company in this save.";
        // Unlike the airline code, no event is raised for this change.
        company.TelephonyCallsign = value.Length == 0 ? null : value;
        await db.SaveChangesAsync(ct);
        logger.LogInformation("Telephony callsign set to {Callsign}", company.TelephonyCallsign ?? "(none)");
        return null;
    }
}
