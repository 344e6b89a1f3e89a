/*
 * Builds the first game of a save, in two variants: a career with no cash or aircraft, and a
 * standard start from settings. Each public method reads the aircraft CSV, opens a context and
 * migrates it, refuses a save that already holds a company, and adds only the CSV types whose id
 * is not yet stored. It then applies the configured starting reputation to the new company and
 * saves everything. The standard start also stores an aircraft and an opening ledger entry inside
 * an explicit transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.NewGame;
using BelveRo.Core.Reputation;
using BelveRo.Core.Seed;

namespace BelveRo.Data;

/// <summary>
/// Creates the first game in a fresh save: schema, the aircraft-type library from the user's CSV
/// (types that already exist are kept), and the company.
/// </summary>
public sealed class NewGameService(
    IDbContextFactory<SaveDbContext> saveFactory,
    TimeProvider time,
    ILogger<NewGameService> logger,
    ReputationOptions? reputation = null)
{
    /// Creates a career new game: a company with no cash and no aircraft, built by
    /// NewGameFactory.CreateCareer, with the starting reputation taken from the options.
    public async Task<Company> CreateCareerAsync(string companyName, string homeBaseIcao, string aircraftCsvPath, string? airlineCode = null, string? telephonyCallsign = null, CancellationToken ct = default)
    {
        IReadOnlyList<AircraftType> csvTypes;
        // The CSV is read before any database work, so a file that can't be opened throws before
        // migration or writes.
        using (var reader = new StreamReader(aircraftCsvPath))
        {
            csvTypes = AircraftTypeCsv.Parse(reader);
        }

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        // Applies any pending migrations, which creates the schema on a fresh save.
        await db.Database.MigrateAsync(ct);

        // There is no explicit transaction on this path; the types and the company are written
        // together by the single SaveChangesAsync below.
        if (await db.Companies.AnyAsync(ct))
            throw new InvalidOperationException("This save already has a company.");

        // Only ids are loaded. For example, with A and B in the CSV and A stored, only B is added,
        // and the stored A is left as it is.
        var existing = await db.AircraftTypes.Select(t => t.Id).ToHashSetAsync(ct);
        // keep an existing type by id
        db.AircraftTypes.AddRange(csvTypes.Where(t => !existing.Contains(t.Id)));

        var company = NewGameFactory.CreateCareer(companyName, homeBaseIcao, airlineCode, telephonyCallsign);
        // Reputation is set before the company is added, so its values are saved with it.
        StartReputation(company);
        db.Companies.Add(company);
        await db.SaveChangesAsync(ct);
        logger.LogInformation("New career: {Company} ({CompanyId}, code {Code}, callsign {Telephony}) based at {Base}, no cash, no aircraft",
            company.Name, company.Id, company.AirlineCode ?? "none", company.TelephonyCallsign ?? "none", company.HomeBaseIcao);
        return company;
    }

    /// Returns the new company. Throws InvalidOperationException if the save already has one
    /// (one game per database - the single-player assumption).
    public async Task<Company> CreateAsync(NewGameSettings settings, string aircraftCsvPath, CancellationToken ct = default)
    {
        IReadOnlyList<AircraftType> csvTypes;
        using (var reader = new StreamReader(aircraftCsvPath))
        {
            csvTypes = AircraftTypeCsv.Parse(reader);
        }
        logger.LogInformation("Parsed {Count} aircraft types from {Path}", csvTypes.Count, aircraftCsvPath);

        await using var db = await saveFactory.CreateDbContextAsync(ct);
        await db.Database.MigrateAsync(ct);

        // one transaction so a failure mid-way doesn't leave a shipped-aircraft-only save
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        if (await db.Companies.AnyAsync(ct))
            throw new InvalidOperationException("This save already has a company.");

        var existing = await db.AircraftTypes.Select(t => t.Id).ToHashSetAsync(ct);
        // keep an existing type by id
        var added = csvTypes.Where(t => !existing.Contains(t.Id)).ToList();
        db.AircraftTypes.AddRange(added);

        // The factory gets every parsed type, not only the newly added ones, plus the current UTC
        // time.
        var state = NewGameFactory.Create(settings, csvTypes, time.GetUtcNow().UtcDateTime);

        StartReputation(state.Company);
        db.Companies.Add(state.Company);
        db.Aircraft.Add(state.Aircraft);
        db.LedgerEntries.Add(state.OpeningBalance);
        await db.SaveChangesAsync(ct);
        // An exception before this commit leaves the transaction uncommitted, and it is disposed
        // without writing the company, aircraft, ledger entry or new types.
        await tx.CommitAsync(ct);
        logger.LogInformation("New game: company {Company} ({CompanyId}), {Added} aircraft types added, {Registration} at {Base}, starting cash ${Cash:N0}",
            state.Company.Name, state.Company.Id, added.Count, state.Aircraft.Registration, state.Aircraft.LocationIcao, settings.StartingCash);
        return state.Company;
    }

    /// <summary>
    /// Forwards the injected options, which may be null.
    /// </summary>
    private void StartReputation(Company company) => StartReputation(company, reputation);

    /// The save's first reputation: the configured start value for every client group and for the
    /// pilot, or nothing when no options are given or the start is not above 0, which leaves the
    /// engine's own default.
    public static void StartReputation(Company company, ReputationOptions? reputation)
    {
        // With Start 0 nothing changes. With Start 50, every ClientGroup value and the pilot
        // reputation become 50.
        if (reputation is not { Start: > 0 }) return;
        foreach (var kind in Enum.GetValues<ClientGroup>())
            company.SetReputation(kind, reputation.Start);
        company.PilotReputation = reputation.Start;
    }
}
