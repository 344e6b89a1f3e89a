/*
 * Changes to the crew go in a fixed order: take the _game hold, get a quote from
 * QuoteTrainingAsync or TravelAsync, open a context from _saves, then write only if the quote is Ok,
 * otherwise return its Problems unchanged. When a booked course needs travel first, the ticket and
 * the unsaved context are passed on to GoAsync instead of being saved here. The listing methods
 * only read, without tracking, and take no hold. Place lookups go through _places, whose entries
 * may hold null.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The crew: courses at schools, and sending a free pilot where the owner wants them.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    private static readonly DateTime RepeatedNightsFromUtc = new(2026, 11, 5, 0, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime RepeatedNightsBeforeUtc = new(2026, 11, 20, 0, 0, 0, DateTimeKind.Utc);
    private static readonly TimeSpan SameNight = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Used in OnCourse so that day and month names come out the same on any machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private sealed record TypeIndex(IReadOnlyList<AircraftType> Types, Dictionary<string, AircraftType> ByName);

    private sealed partial record Relocation(string ToIcao, string RegionId, decimal FeeUsd, double Hours);

    public async Task<IReadOnlyList<string>> BookTrainingAsync(Guid crewId, string code, string schoolId,
        CancellationToken ct = default)
    {
        // The hold lasts until the method returns, so the quote, the cash check and the writes all
        // happen under one hold.
        using var _gameHold = await _game.EnterAsync(ct);
        var quote = await QuoteTrainingAsync(crewId, ct);
        if (!quote.Ok) return quote.Problems;
        // The code has to match one of the courses the quote allows for this pilot; any other code
        // is refused.
        var course = Enumerable.FirstOrDefault<CourseQuote>(quote.Courses, q => q.Course.Code == code);
        if (course is null) return [quote.Name + " can't take that course now."];
        var school = Enumerable.FirstOrDefault<CourseSchool>(course.Schools, s => s.SchoolId == schoolId);
        if (school is null) return ["That school doesn't run the course."];

        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var cash = await LedgerQueries.CashAsync(db, ct);
        // The fee and the school's ticket are checked together against cash, e.g. a fee of 2000
        // and a ticket of 300 need at least 2300.
        var cost = course.Course.FeeUsd + school.TicketUsd;
        if (cash < cost) return [$"The course and the ticket come to {Usd.Text(cost)}; you have {Usd.Text(cash)}."];

        var now = Now;
        var c = await db.Crew.SingleAsync(x => x.Id == crewId, ct);
        // A pilot counts as being at the school only when at its airport and not still in the air;
        // an ArrivesUtc in the future means still travelling.
        var there = c.LocationIcao == school.AirportIcao && (c.ArrivesUtc is not { } arriving || arriving <= now);
        CrewTravelQuote? ticket = null;
        if (!there)
        {
            ticket = (await DirectAsync(crewId, school.AirportIcao, db, ct)).Item1;
            if (ticket is { Ok: false } bad) return bad.Problems;
        }
        // The course begins when the pilot lands, or now if no travel is needed, and ends Days
        // later.
        var start = ticket?.ArrivesUtc ?? now;
        var training = new CrewTraining
        {
            CompanyId = company.Id, CrewMemberId = c.Id, PilotName = c.Name, Kind = course.Course.Kind,
            Code = course.Course.Code, Name = course.Course.Name, SchoolName = school.Name,
            AirportIcao = school.AirportIcao, FeeUsd = course.Course.FeeUsd, BookedUtc = now,
            StartsUtc = start, EndsUtc = start.AddDays(course.Course.Days), Status = CrewTrainingStatus.Booked
        };
        db.CrewTrainings.Add(training);
        c.TrainingUntilUtc = training.EndsUtc;
        // A free course writes no ledger entry. Only the fee is charged here; the ticket price is
        // not added to the ledger in this method.
        if (training.FeeUsd > 0)
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.CrewPay, Amount = -training.FeeUsd,
                Description = $"Crew training: {c.Name}, {training.Name} at {school.Name}"
            });
        // Without travel the booking is saved here. Otherwise SaveChanges is not called here, and
        // the pending training and ledger rows go into GoAsync on the same context.
        if (there) await db.SaveChangesAsync(ct); else await SendByAirlineAsync(db, c, ticket!, home: false, ct);
        _log.LogInformation("Crew training booked: {Name}, {Course} at {School} ({Icao}), {Start:u} to {End:u}",
            c.Name, training.Name, school.Name, school.AirportIcao, training.StartsUtc, training.EndsUtc);
        // An empty list means the booking went through.
        return [];
    }

    /// <summary>
    /// Takes a pilot off every course run still going: each is cancelled, and one that hasn't
    /// started yet gives back its fee less the kept share. Saving is left to the caller.
    /// </summary>
    private async Task EndTrainingAsync(SaveDbContext db, CrewMember c, CancellationToken ct)
    {
        var now = Now;
        var running = await db.CrewTrainings
            .Where(x => x.CrewMemberId == c.Id && x.Status == CrewTrainingStatus.Booked)
            .ToListAsync(ct);
        foreach (var training in running)
        {
            training.Status = CrewTrainingStatus.Cancelled;
            training.CompletedUtc = now;
            // Despite its name, keep holds the refund, fee × (1 − CancelKeepPercent/100), rounded
            // to whole dollars. E.g. fee 1000 and 25 percent gives 750 back. A course already
            // started gives nothing back.
            var keep = training.StartsUtc > now
                ? Math.Round(training.FeeUsd * (decimal)(1 - _crewOptions.Training.CancelKeepPercent / 100d), 0, MidpointRounding.AwayFromZero)
                : 0m;
            if (keep > 0)
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = training.CompanyId, OccurredUtc = now, Category = LedgerCategory.CrewPay, Amount = keep,
                    Description = $"Crew training cancelled: {training.PilotName}, {training.Name}, released ({100 - _crewOptions.Training.CancelKeepPercent:0}% back)"
                });
        }
        // Cleared even when no course was found running.
        c.TrainingUntilUtc = null;
    }

    public async Task<IReadOnlyList<CrewTraining>> TrainingsAsync(CancellationToken ct = default)
    {
        var since = Now.AddDays(-30);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Keeps running courses of any age plus those that ended in the last 30 days, newest
        // booking first, at most 100.
        return await db.CrewTrainings.AsNoTracking()
            .Where(t => t.Status == CrewTrainingStatus.Booked || t.EndsUtc > since)
            .OrderByDescending(t => t.BookedUtc).Take(100).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<TravelTicket>> TicketsAsync(CancellationToken ct = default)
    {
        var since = Now.AddDays(-30);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Tickets still in the air or landed within 30 days, latest departure first, at most 200.
        return await db.TravelTickets.AsNoTracking()
            .Where(t => t.ArrivesUtc > since).OrderByDescending(t => t.SetsOffUtc).Take(200).ToListAsync(ct);
    }

    public async Task<CrewTravelQuote> QuoteSendToAsync(Guid id, string toIcao, CancellationToken ct = default)
    {
        // Only a quote: no hold is taken and nothing is written.
        await using var db = await _saves.CreateDbContextAsync(ct);
        return (await DirectAsync(id, toIcao, db, ct)).Item1;
    }

    public async Task<CrewTravelQuote> SendToAsync(Guid id, string toIcao, CancellationToken ct = default)
    {
        using var _gameHold = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var (quote, c) = await DirectAsync(id, toIcao, db, ct);
        // A refused quote, or one with no pilot, is returned without moving anyone.
        if (!quote.Ok || c is null) return quote;
        await SendByAirlineAsync(db, c, quote, home: false, ct);
        return quote;
    }

    internal static async Task<string?> FirstOfficerNeededAsync(SaveDbContext db, CrewMember c, string to,
        CancellationToken ct)
    {
        // First looks for an active trip on which this pilot is copilot; failing that, for an
        // active, captainless trip among those where the pilot is a relief pilot.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.CopilotId == c.Id, ct);
        if (trip is null && (await db.TripReliefPilots.AsNoTracking().Where(r => r.CrewMemberId == c.Id).Select(r => r.TripId).ToListAsync(ct)) is { Count: > 0 } seated)
            trip = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => seated.Contains(t.Id) && t.Status == TripStatus.Accepted && t.CaptainId == null, ct);
        if (trip is null) return null;
        var next = TripRules.NextLeg(trip)?.FromIcao;
        // Sending is allowed when the trip has no next leg or that leg leaves from the target.
        // E.g. next leg from KJFK with to = KBOS gives the refusal text.
        return next is null || next == to ? null : c.Name + " flies your trip from " + next + ": back to bookings first.";
    }

    private static string OnCourse(CrewMember c) =>
        string.Create(Inv, $"{c.Name} is on a course at {c.LocationIcao} until {c.TrainingUntilUtc:ddd dd MMM HH:mm}Z: send them once it ends.");

    private bool IsNewPlace(string i) => !_places.ContainsKey(i);
    /// <summary>
    /// A key whose value is null counts as unknown here, though IsNewPlace treats it as already
    /// present.
    /// </summary>
    private bool KnownPlace(string w) => _places.TryGetValue(w, out var p) && p is not null;
    /// <summary>
    /// Throws when w is missing or its entry is null, so call it only after KnownPlace is true.
    /// </summary>
    private (double, double) Place(string w) => _places[w]!.Value;

    /// <summary>Counts a type under its region by the type's code, when the type has one.</summary>
    private static void Tally(string? region, string? typeName, IReadOnlyDictionary<string, string> codeOf,
        Dictionary<string, Dictionary<string, int>> result)
    {
        if (string.IsNullOrEmpty(region) || typeName is null ||
        !codeOf.TryGetValue(typeName, out var code))
        return;
        // A region's bucket is created on its first tally. GetValueOrDefault starts a new code at
        // 0, so its first count becomes 1.
        if (!result.TryGetValue(region, out var bucket))
            result[region] = bucket = [];
        bucket[code] = bucket.GetValueOrDefault(code) + 1;
    }
}
