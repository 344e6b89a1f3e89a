/*
 * Builds, takes down and reads back public links for finished flights, and explains any refusal.
 * SetSharedAsync checks a tracked flight log against Refusal and, if allowed, gives it a fresh
 * share id. It saves that in the same save as any client story effect, retrying on an id clash.
 * PublicAsync goes the other way: from a well-formed share id it finds the log across companies
 * and builds the page from the debrief, trip, aircraft type, airports and track. SharedByAsync
 * lists one airline's shared flights; Track turns a session's stored JSON into coordinate pairs
 * for the page.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Sharing;

namespace BelveRo.Data;

/// <summary>
/// Saves and reads back shared-flight links.
/// </summary>
public sealed class FlightShareService(
    IDbContextFactory<SaveDbContext> saveFactory,
    AirportStore airports,
    SharingOptions options,
    ReputationOptions reputation,
    CrewOptions crew,
    TimeProvider time,
    ILogger<FlightShareService> logger,
    ClientStoryService? clientStories = null) : IFlightShareService
{
    /// <summary>
    /// Now, in UTC, from the injected clock.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Whether a flight has been shared, and the link and the moment if it has.
    /// Null when the flight is neither shared nor has a notice to show.
    /// </summary>
    public async Task<FlightShare?> SharedAsync(Guid flightLogId, CancellationToken ct = default)
    {
        // For a flight with no link yet: the client story's notice for it, if any.
        // The link wins while it exists.
        string? notice = null;

        // Each call opens its own short-lived context from the factory and disposes it when the
        // method returns.
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        FlightLog? log = await db.FlightLogs
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == flightLogId, ct);

        // Counts as shared only when both ShareId and SharedUtc are set; a log with just one of
        // them falls through to the notice path.
        if (log is { ShareId: not null, SharedUtc: not null })
        {
            return new FlightShare(log.ShareId, Link(log.ShareId), log.SharedUtc.Value, null);
        }

        // A notice is only looked for when the flight exists, has no live link and a client story
        // service was supplied.
        if (log is not null && clientStories is not null)
        {
            notice = await clientStories.ShareNoticeAsync(db, log, ct);
        }

        // A notice-only answer carries an empty id and link and the default time, so callers must
        // read the notice rather than the link.
        return notice is not null
            ? new FlightShare("", "", default, notice)
            : null;
    }

    /// <summary>
    /// Shares a flight or takes its link down; when it can't be shared, says why.
    /// </summary>
    public async Task<FlightShareResult> SetSharedAsync(
        Guid flightLogId,
        bool shared,
        CancellationToken ct = default)
    {
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Read with tracking, because the branches below change the log and save it on this
        // context.
        FlightLog? log = await db.FlightLogs
            .FirstOrDefaultAsync(f => f.Id == flightLogId, ct);

        if (log is null)
        {
            return new FlightShareResult(null, "The company has no such flight.");
        }

        if (!shared)
        {
            // Taking down a link that doesn't exist succeeds as a no-op, with no save and no log
            // line.
            if (log.ShareId is null)
            {
                return new FlightShareResult(null, null);
            }

            // Both fields are cleared together so SharedAsync and PublicAsync stop treating the
            // flight as shared.
            log.ShareId = null;
            log.SharedUtc = null;

            await db.SaveChangesAsync(ct);

            logger.LogInformation("Flight {Flight} is no longer shared", log.Id);

            return new FlightShareResult(null, null);
        }

        // An already shared flight is returned as it stands, before the refusal checks, so asking
        // again never rolls a new id or applies the client effect twice.
        if (log is { ShareId: not null, SharedUtc: not null } shared0)
        {
            return new FlightShareResult(
                new FlightShare(shared0.ShareId, Link(shared0.ShareId), shared0.SharedUtc.Value, null),
                null);
        }

        string? refusal = Refusal(log);
        if (refusal is not null)
        {
            return new FlightShareResult(null, refusal);
        }

        // Sharing a client flight applies the client story's effect on the same save.
        if (clientStories is not null)
        {
            // The effect is only staged on this context; it is written by the first successful
            // save in the loop below, or not at all if every attempt fails.
            await clientStories.ShareEffectAsync(db, log, ct);
        }

        // The id is unique; a clash rolls a new one, up to three attempts in all.
        string? id = null;
        var attempts = 1;

        while (true)
        {
            id = ShareIds.New();

            log.ShareId = id;
            // The time is stamped again on every attempt, so SharedUtc is the moment of the save
            // that succeeded.
            log.SharedUtc = Now;

            try
            {
                // On a failed save the log stays tracked with the rejected id, and the next pass
                // simply overwrites it.
                await db.SaveChangesAsync(ct);

                break;
            }
            catch (DbUpdateException) when (attempts < 3)
            {
                // The filter lets only the first two failures retry: attempt 1 fails (1 < 3),
                // attempts becomes 2; attempt 2 fails, it becomes 3; a third failure fails the
                // filter and the exception leaves the method.
                logger.LogWarning("A shared flight's id clashed; trying another");
            }

            attempts++;
        }

        logger.LogInformation("Flight {Flight} ({From} to {To}) is shared as {Id}",
            log.Id, log.DepartureIcao, log.ArrivalIcao, log.ShareId);

        // SharedUtc is non-null here because the successful pass set it just before saving.
        return new FlightShareResult(new FlightShare(log.ShareId, Link(log.ShareId), log.SharedUtc.Value, null), null);
    }

    /// <summary>
    /// Why this flight cannot be shared, or null when it can. Settings' switch first, so
    /// the one sentence a refusal gives is always the truthful one.
    /// </summary>
    private string? Refusal(FlightLog log)
    {
        if (!options.Enabled)
        {
            return "Sharing flights is off on this server.";
        }

        // After the server switch come synthetic, crew, outcome and settlement, in that order; the
        // first that applies is the one sentence returned.
        if (log.IsSynthetic)
        {
            return "A replayed test flight can't be shared.";
        }

        if (log.Purpose == FlightPurpose.Crew)
        {
            return "A flight your crew flew can't be shared: the page is for the flights you fly.";
        }

        // The settlement check on AppliedUtc is only reached for completed flights.
        return log.Outcome != FlightOutcome.Valid
            ? $"Only a valid flight can be shared: this one was {(log.Outcome == FlightOutcome.Aborted ? "stopped" : "voided")}."
            : log.AppliedUtc is null
                ? "The flight isn't settled yet: it can be shared once it is."
                : null;
    }

    /// <summary>
    /// Plain concatenation, so LinkBase must already end with whatever separator the link needs.
    /// </summary>
    private string Link(string id) => options.LinkBase + id;

    /// <summary>
    /// A shared flight's page data, or null for a link no flight now answers to.
    /// </summary>
    public async Task<SharedFlight?> PublicAsync(string shareId, CancellationToken ct = default)
    {
        // Ill-formed ids and a disabled server both return null before any database work.
        if (!options.Enabled || !ShareIds.IsWellFormed(shareId))
        {
            return null;
        }

        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Looks across companies on purpose: the share id is the only key anyone
        // reading the page has.
        var log = await db.FlightLogs
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(f => f.ShareId == shareId, ct);

        // Only a completed, real, shared flight the pilot flew has a page.
        if (log is null || log.Outcome != FlightOutcome.Valid || log.IsSynthetic
            || log.SharedUtc is not { } shared
            || log.Purpose == FlightPurpose.Crew)
        {
            // A link taken down (SharedUtc cleared) or a flight no longer completed gets no page,
            // just like an unknown id.
            return null;
        }

        Company? company = await db.Companies
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(c => c.Id == log.CompanyId, ct);

        // A flight whose company row is missing has no page either.
        if (company is null)
        {
            return null;
        }

        // The debrief is built in the flight's own company scope, on a context of its own.
        FlightDebrief debrief;
        using (CompanyScope.For(log.CompanyId))
        {
            // This context is created inside the scope and disposed before the scope ends, unlike
            // db, which is used for the cross-company reads.
            await using var scoped = await saveFactory.CreateDbContextAsync(ct);

            debrief = await FlightDebriefs.BuildAsync(scoped, log, reputation, crew, null, ct);
        }

        // The trip this flight was a leg of, when it was.
        var trip = await db.Trips
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Legs.Any(l => l.FlightLogId == log.Id), ct);

        // False without a trip or without this flight's leg.
        var occupied = trip?.Legs.FirstOrDefault(l => l.FlightLogId == log.Id)?.IsOccupied == true;

        // The type by the name the debrief recorded; the sentence falls back on that name.
        var name = debrief.AircraftType;
        // No type query is made when the debrief recorded no aircraft name.
        var type = name is null
            ? null
            : await db.AircraftTypes
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.JetCardName == name, ct);

        // Takes the first session linked to the flight; with no session the JSON is null and Track
        // returns an empty list.
        var flown = await db.FlightSessions
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(s => s.FlightLogId == log.Id)
            .Select(s => s.TrackJson)
            .FirstOrDefaultAsync(ct);

        var track = Track(flown);

        // The airport lookups may come back null; the page then gets the ICAO code without a name
        // or coordinates.
        var from = await airports.FindAsync(log.DepartureIcao, ct);
        // A flight with no arrival code skips the lookup, and To falls back to an empty string
        // below.
        var to = log.ArrivalIcao is null ? null : await airports.FindAsync(log.ArrivalIcao, ct);
        // Uses the catalogue's display name when the recorded name matched a type, else the
        // recorded name itself.
        var aircraftName = type?.DisplayName ?? debrief.AircraftType;

        // Null when the debrief has no comfort rating, which also empties ComfortReasons below.
        var comfort = debrief.ComfortRating is { } r ? PassengerComfort.Shown(r) : (double?)null;

        var airlineCode = company.AirlineCode;
        // The airline link is offered only when there is a non-empty code, rankings aren't hidden
        // and a profile base is configured.
        var airlineUrl = airlineCode is { Length: > 0 } && !company.RankingsHidden
                         && options.ProfileBase.Length > 0
            ? $"{options.ProfileBase}{company.AirlineCode}"
            : null;

        // Distance is measured on the full track before Thin cuts it to MaxTrackPoints. Altitude
        // rounds to the nearest hundred feet, for example 35,060 to 35,100, and touchdown G to two
        // places, for example 1.234 to 1.23. Leg and trip fields appear only for trips of more
        // than one leg or a settled trip.
        return new SharedFlight(
            ShareId: shareId,
            Title: SharedFlightText.Title(company.Name, log.DepartureIcao, log.ArrivalIcao, aircraftName),
            Summary: SharedFlightText.Summary(log.TouchdownVerticalSpeedFpm, comfort, debrief.BlockMinutes),
            Company: company.Name,
            CompanyCode: airlineCode,
            Callsign: company.TelephonyCallsign,
            ProfileLink: airlineUrl,
            FromIcao: log.DepartureIcao,
            FromName: from?.Name,
            FromLatitude: from?.Latitude,
            FromLongitude: from?.Longitude,
            ToIcao: log.ArrivalIcao ?? "",
            ToName: to?.Name,
            ToLatitude: to?.Latitude,
            ToLongitude: to?.Longitude,
            Aircraft: aircraftName,
            AircraftIcao: type?.Icao,
            Registration: debrief.Registration,
            FlownUtc: debrief.FlownUtc,
            BlockOutUtc: log.BlockOutUtc,
            BlockInUtc: log.BlockInUtc,
            BlockMinutes: debrief.BlockMinutes,
            AirMinutes: debrief.AirMinutes,
            DistanceNm: SharedFlightText.TrackNm(track) is { } nm ? Math.Round(nm) : (double?)null,
            MaxAltitudeFt: log.MaxAltitudeFt is { } alt ? Math.Round(alt / 100d) * 100d : (double?)null,
            TouchdownFpm: log.TouchdownVerticalSpeedFpm is { } fpm ? Math.Round(fpm) : (double?)null,
            TouchdownG: log.TouchdownG is { } g ? Math.Round(g, 2) : (double?)null,
            Bounces: log.Bounces,
            Landing: debrief.Landing,
            Comfort: comfort,
            ComfortWords: debrief.ComfortWords,
            // No rating, no reasons.
            ComfortReasons: debrief.ComfortRating is not null ? debrief.ComfortReasons : [],
            Client: SharedFlightText.Client(log.Purpose, trip, occupied),
            Leg: debrief.Legs > 1 ? debrief.Leg : null,
            Legs: debrief.Legs > 1 ? debrief.Legs : null,
            Verdict: debrief.SettledTrip ? SharedFlightText.Verdict(debrief.TripOutcome) : null,
            ClientWords: debrief.CardWords,
            Track: SharedFlightText.Thin(track, options.MaxTrackPoints),
            SharedUtc: shared);
    }

    /// <summary>
    /// The latest shared flights one airline flew, newest shared first. Empty when
    /// sharing is off on this server.
    /// </summary>
    public async Task<IReadOnlyList<SharedFlightLine>> SharedByAsync(
        Guid companyId,
        int count,
        CancellationToken ct = default)
    {
        // A non-positive count returns empty without opening a context.
        if (!options.Enabled || count <= 0)
        {
            return [];
        }

        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Newest SharedUtc first, trimmed to count in the query, and projected so only the columns
        // the lines need are read.
        var rows = await db.FlightLogs
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(f => f.CompanyId == companyId
                && f.ShareId != null
                && f.Outcome == FlightOutcome.Valid
                && f.Purpose != FlightPurpose.Crew)
            .OrderByDescending(f => f.SharedUtc)
            .Take(count)
            .Select(f => new
            {
                f.ShareId,
                f.DepartureIcao,
                f.ArrivalIcao,
                f.BlockInUtc,
                f.LandingUtc,
                f.CreatedUtc,
                f.AircraftId,
                f.AircraftTypeName
            })
            .ToListAsync(ct);

        // One batched query for all distinct aircraft ids; aircraft that no longer exist are
        // simply absent from typeOf.
        var aircraftIds = rows.Select(x => x.AircraftId).Distinct().ToList();
        var typeOf = await db.Aircraft
            .AsNoTracking()
            .IgnoreQueryFilters(["Company"])
            .Where(a => aircraftIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Type })
            .ToDictionaryAsync(a => a.Id, a => a.Type, ct);

        // Flights whose aircraft is gone fall back on the recorded type name.
        var named = rows.Where(x => !typeOf.ContainsKey(x.AircraftId) && x.AircraftTypeName is not null)
            .Select(x => x.AircraftTypeName!)
            .Distinct()
            .ToList();

        // Only names whose aircraft is gone are looked up, matched on JetCardName, in a single
        // query.
        var types = await db.AircraftTypes
            .AsNoTracking()
            .Where(t => named.Contains(t.JetCardName))
            .ToDictionaryAsync(t => t.JetCardName, t => t, ct);

        return rows.Select(l =>
        {
            var shareId = l.ShareId!;
            var url = options.LinkBase + l.ShareId;
            var from = l.DepartureIcao;
            var to = l.ArrivalIcao;

            // Block-in, else landing, else when the flight was recorded.
            var at = l.BlockInUtc ?? l.LandingUtc ?? l.CreatedUtc;

            // Name order: the current aircraft's type display name, then the catalogue type
            // matching the recorded name, then the recorded name as written, else null.
            var aircraft = typeOf.GetValueOrDefault(l.AircraftId)?.DisplayName
                           ?? (l.AircraftTypeName is not null
                               ? types.GetValueOrDefault(l.AircraftTypeName)?.DisplayName ?? l.AircraftTypeName
                               : (string?)null);

            return new SharedFlightLine(shareId, url, from, to, at, aircraft);
        }).ToList();
    }

    /// <summary>
    /// The flown track, from the JSON on the session. Empty when there is nothing to
    /// read; a payload that will not deserialize is logged and read as empty.
    /// </summary>
    private IReadOnlyList<double[]> Track(string? json)
    {
        // Null, empty or whitespace JSON gives an empty track without a log entry.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // Expects an array of numeric arrays; only the first two values of each point are
            // checked, and a JSON null yields an empty list.
            var points = JsonSerializer.Deserialize<double[][]>(json);
            // A point short of two coordinates or with a non-finite one is dropped, so
            // every pair the page reads is two finite numbers.
            return points?.Where(p => p.Length >= 2 && double.IsFinite(p[0]) && double.IsFinite(p[1])).ToList() ?? [];
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught, so a malformed payload costs the page its track, not
            // the whole page.
            logger.LogWarning(ex, "A shared flight's track can't be read");

            return [];
        }
    }
}
