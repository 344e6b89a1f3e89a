/*
 * Records player corrections to real-world events (hides, field fixes and hand-made additions) in
 * the world database, and withdraws the trips written against a corrected event from the save
 * database. Each public correction method works in the same order. It checks the note and the
 * input first, then takes the game lock, stores the correction, and, when the change moves or
 * removes the event, calls WithdrawAsync while still holding the lock. WithdrawAsync gathers the
 * event's current and former ids through the event store, queues client notices when those are
 * enabled, and then deletes planned trips and unbid tenders. The results come back as an
 * EventCorrectionOutcome carrying either the correction or a refusal message, plus the withdrawn
 * and standing counts.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Data;

/// <summary>
/// Hide, fix and add events from the events' list. A correction is stored beside the generator's
/// events and can be undone; it keeps what the event was, and who made it.
///
/// A correction that moves or removes an event withdraws the plans and unbid tenders written
/// against it, under the game lock.
/// </summary>
public sealed class EventCorrectionService
{
    /// <summary>
    /// jur opens world contexts, where corrections and airports live, and jus opens save contexts,
    /// where trips and tender bids live. Each method opens its own short-lived context.
    /// </summary>
    private readonly IDbContextFactory<WorldDbContext> jur;
    private readonly IDbContextFactory<SaveDbContext> jus;
    private readonly EventStore jut;
    private readonly EventOptions juu;
    /// <summary>
    /// juv is the game lock. Every write below happens inside one EnterAsync scope, and
    /// WithdrawAsync runs inside the caller's scope rather than taking it again.
    /// </summary>
    private readonly GameLock juv;
    private readonly TimeProvider juw;
    /// <summary>
    /// jux is optional. When it is null or not Enabled, withdrawals never queue client
    /// cancellations.
    /// </summary>
    private readonly ClientCancelOptions? jux;

    public EventCorrectionService(
        IDbContextFactory<WorldDbContext> worldFactory,
        IDbContextFactory<SaveDbContext> saveFactory,
        EventStore events,
        EventOptions options,
        GameLock gate,
        TimeProvider time,
        ClientCancelOptions? cancels = null)
    {
        jur = worldFactory; jus = saveFactory; jut = events; juu = options; juv = gate; juw = time; jux = cancels;
    }

    /// <summary>
    /// The day is taken from UTC, so date ranges and the TryDate window turn over at UTC midnight,
    /// not at a local midnight.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(juw.GetUtcNow().UtcDateTime);

    /// <summary>The corrections, undone ones too unless told otherwise - the bin a correction lives in.</summary>
    public async Task<List<EventCorrection>> ListAsync(bool includeUndone, CancellationToken ct = default)
    {
        await using var db = await jur.CreateDbContextAsync(ct);
        // The undone filter runs in the database. The newest-first ordering is applied afterwards
        // in memory.
        var all = await db.EventCorrections.AsNoTracking().Where(c => includeUndone || c.RemovedUtc == null).ToListAsync(ct);
        return all.OrderByDescending(c => c.CreatedUtc).ToList();
    }

    /// <summary>
    /// The events from today over the given number of days, filtered by name, id, airport or city.
    /// Also returns the ids any live correction touches, so the list can show them as corrected.
    /// </summary>
    public async Task<(List<RealEvent> Events, HashSet<string> Corrected)> UpcomingAsync(string? search, int days, CancellationToken ct = default)
    {
        // A days value of zero or less is raised to 1, so the window is always at least today
        // through tomorrow.
        var listed = await jut.ListAsync(Today, Today.AddDays(Math.Max(1, days)), ct);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            // Name, id and city match on a case-insensitive substring, but the airport has to
            // match the whole ICAO code. For example, searching "EG" finds names containing EG but
            // no airport.
            listed = listed.Where(e =>
                e.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                || e.Id.Contains(s, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.AirportIcao, s, StringComparison.OrdinalIgnoreCase)
                || (e.City?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        }

        var fixes = await ListAsync(false, ct);
        // Every live correction marks its own EventId. Hides and fixes additionally mark the ids
        // the event store links to them, so an event listed under a former id still shows as
        // corrected.
        var corrected = new HashSet<string>(fixes.Select(c => c.EventId), StringComparer.Ordinal);
        foreach (var change in fixes.Where(c => c.Kind != EventCorrectionKind.Add))
        {
            foreach (var id in await jut.TargetIdsAsync(change, ct)) { corrected.Add(id); }
        }
        return (listed, corrected);
    }

    // ------------------------------------------------------------------ the three corrections

    /// <summary>Hide a stored event - the airport never had it.</summary>
    public async Task<EventCorrectionOutcome> HideAsync(string eventId, string? note, string by, CancellationToken ct = default)
    {
        var invalid = CheckNote(note);
        if (invalid != null) { return new(null, invalid); }

        var refusal = await StoredOrRefuseAsync(eventId, ct);
        if (refusal != null) { return new(null, refusal); }

        // The duplicate check and the insert share the lock, so two concurrent hides of one event
        // can't both pass the check.
        using (await juv.EnterAsync(ct))
        {
            await using var db = await jur.CreateDbContextAsync(ct);
            if (await db.EventCorrections.AnyAsync(c => c.EventId == eventId && c.Kind == EventCorrectionKind.Hide && c.RemovedUtc == null, ct))
            {
                return new(null, "That event is hidden already.");
            }

            var was = await jut.FindStoredAsync(eventId, ct)!;
            var correction = New(EventCorrectionKind.Hide, eventId, note, by, was!);
            db.EventCorrections.Add(correction);
            await db.SaveChangesAsync(ct);
            // A hide always notifies clients, because the event no longer exists for them.
            return await WithdrawAsync(correction, ct, callOff: true);
        }
    }

    /// <summary>Correct an event: any of its fields. A move withdraws what was written against it.</summary>
    public async Task<EventCorrectionOutcome> FixAsync(string eventId, EventFields fields, string by, CancellationToken ct = default)
    {
        var noted = CheckNote(fields.Note);
        if (noted != null) { return new(null, noted); }

        var refusal = await StoredOrRefuseAsync(eventId, ct);
        if (refusal != null) { return new(null, refusal); }

        var was = (await jut.FindStoredAsync(eventId, ct))!;
        var correction = New(EventCorrectionKind.Fix, eventId, fields.Note, by, was);
        // The stored first day is passed in so that an end date given alone is still checked
        // against it.
        var invalid = await ReadFieldsAsync(correction, fields, was.LocalDate, ct);
        if (invalid != null) { return new(null, invalid); }
        // ReadFieldsAsync sets only the fields the player filled in. If all five stay null, the
        // correction would change nothing and is refused before anything is stored.
        if (correction.Name == null && correction.AirportIcao == null && correction.LocalDate == null
            && correction.EndLocalDate == null && correction.Tier == null)
        {
            return new(null, "Give at least one of name, airport, date, end date or tier to correct.");
        }

        using (await juv.EnterAsync(ct))
        {
            await using var db = await jur.CreateDbContextAsync(ct);
            db.EventCorrections.Add(correction);
            await db.SaveChangesAsync(ct);
            // Client notices go out only when the date or the airport changes. A move or removal
            // for any other reason withdraws trips without queuing notices.
            return correction.MovesOrRemoves
                ? await WithdrawAsync(correction, ct, callOff: correction.LocalDate != null || correction.AirportIcao != null)
                : new(correction, null);
        }
    }

    /// <summary>Add an event the world has none of: a charter, a one-day visit, something the generator missed.</summary>
    public async Task<EventCorrectionOutcome> AddAsync(EventFields fields, string by, CancellationToken ct = default)
    {
        var noted = CheckNote(fields.Note);
        if (noted != null) { return new(null, noted); }

        var id = Guid.NewGuid();
        var correction = new EventCorrection
        {
            Id = id, Kind = EventCorrectionKind.Add, EventId = EventCorrections.ManualId(id),
            CreatedBy = by, CreatedUtc = juw.GetUtcNow().UtcDateTime, Note = Clean(fields.Note),
        };
        // The correction is built before this check, but it is discarded on refusal, so nothing is
        // stored.
        if (string.IsNullOrWhiteSpace(fields.Name) || string.IsNullOrWhiteSpace(fields.Airport) || string.IsNullOrWhiteSpace(fields.Date))
        {
            return new(null, "An event made by hand needs a name, an airport and a date.");
        }

        // Made by hand and unrated: the generator's own minimum unless a tier says otherwise.
        var withTier = fields with
        {
            Tier = string.IsNullOrWhiteSpace(fields.Tier) ? juu.Tiers.OrderBy(t => t.MinImportance).FirstOrDefault()?.Name : fields.Tier,
        };
        var invalid = await ReadFieldsAsync(correction, withTier, stored: null, ct);
        if (invalid != null) { return new(null, invalid); }
        if (!string.IsNullOrWhiteSpace(fields.Category))
        {
            // IsDefined is needed because TryParse also accepts numeric text. Without it, a number
            // outside the enum would pass.
            if (!Enum.TryParse<EventCategory>(fields.Category.Trim(), ignoreCase: true, out var c) || !Enum.IsDefined(c))
            {
                return new(null, $"The category is one of {string.Join(", ", Enum.GetNames<EventCategory>())}.");
            }
            correction.Category = c;
        }
        correction.League = Trim(fields.League, 64);
        correction.Venue = Trim(fields.Venue, 200);
        correction.City = Trim(fields.City, 100);
        correction.Country = Trim(fields.Country, 100);
        // The first parse only validates the text. The second parse stores the result normalised
        // to UTC, and text without a zone is read as UTC.
        if (!string.IsNullOrWhiteSpace(fields.StartUtc)
            && !DateTime.TryParse(fields.StartUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _))
        {
            return new(null, "The start time is a UTC date and time, like 2027-01-10T19:30:00Z.");
        }
        if (!string.IsNullOrWhiteSpace(fields.StartUtc))
        {
            correction.StartUtc = DateTime.Parse(fields.StartUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        using (await juv.EnterAsync(ct))
        {
            await using var db = await jur.CreateDbContextAsync(ct);
            // An addition withdraws nothing, because no trips can have been written against an id
            // that has only just been created.
            db.EventCorrections.Add(correction);
            await db.SaveChangesAsync(ct);
            return new(correction, null);
        }
    }

    // ------------------------------------------------------------------ the bin

    /// <summary>Undo a correction: the event returns as the generator below made it.</summary>
    public async Task<EventCorrectionOutcome> UndoAsync(Guid id, string? note, string by, CancellationToken ct = default)
    {
        var noted = CheckNote(note);
        if (noted != null) { return new(null, noted); }

        using (await juv.EnterAsync(ct))
        {
            await using var db = await jur.CreateDbContextAsync(ct);
            var correction = await db.EventCorrections.FirstOrDefaultAsync(c => c.Id == id, ct);
            if (correction == null) { return new(null, "No correction has that id."); }
            // An undone correction stays in the list as a record, so undoing it twice is refused
            // rather than repeated.
            if (correction.RemovedUtc != null) { return new(null, "That correction is undone already."); }

            correction.RemovedUtc = juw.GetUtcNow().UtcDateTime;
            correction.RemovedBy = by;
            if (!string.IsNullOrWhiteSpace(note))
            {
                // An undo note is appended after the original note with an "undone:" marker, or
                // stands alone when there was no note. The result is then cut to 500 characters,
                // so a long original note can lose the undo text.
                correction.Note = string.IsNullOrWhiteSpace(correction.Note) ? note.Trim() : correction.Note + " | undone: " + note.Trim();
            }
            if (correction.Note is { Length: > 500 }) { correction.Note = correction.Note[..500]; }
            await db.SaveChangesAsync(ct);

            // An undone hide just brings the event back; undoing a move or an addition
            // withdraws what was written against the corrected event.
            return correction.Kind != EventCorrectionKind.Hide && correction.MovesOrRemoves
                ? await WithdrawAsync(correction, ct, callOff: false)
                : new(correction, null);
        }
    }

    // ------------------------------------------------------------------ withdrawing

    /// <summary>
    /// Remove what was written against an event: its planned trips and the tenders no player has
    /// bid on, with their bids. Trips under way and tenders a player has bid on stand, and are counted.
    /// </summary>
    private async Task<EventCorrectionOutcome> WithdrawAsync(EventCorrection correction, CancellationToken ct, bool callOff = false)
    {
        // Every id whose flights belong to it now: the stored one, and what it existed as before.
        var ids = new HashSet<string>(StringComparer.Ordinal) { correction.EventId };
        // The target ids come from the event store, so a moved event also collects trips filed
        // under what it was before.
        foreach (var id in await jut.TargetIdsAsync(correction, ct)) { ids.Add(id); }
        var idList = ids.ToList();
        // The colon stops partial matches: id abc gives the prefix abc:, which matches the key
        // abc:7 but not abcd:7.
        var prefixes = idList.Select(i => i + ":").ToList();

        await using var save = await jus.CreateDbContextAsync(ct);
        var posted = await save.Trips.Where(t => t.EventId != null && idList.Contains(t.EventId)).ToListAsync(ct);
        // The customers' tenders outlive their event row, so they're found by the key they were given.
        var w = await save.Trips.Where(t => t.TenderKey != null && t.EventId == null).ToListAsync(ct);
        posted.AddRange(w.Where(t => prefixes.Any(p => t.TenderKey!.StartsWith(p, StringComparison.Ordinal))));
        var tenders = posted.Where(t => t.Status == TripStatus.Tendered).Select(t => t.Id).ToList();

        var bids = tenders.Count == 0 ? [] :
            await save.TenderBids.IgnoreQueryFilters().Where(b => tenders.Contains(b.TripId)).ToListAsync(ct);
        var bidOn = bids.Where(b => b.IsPlayer && !b.DeletedUtc.HasValue).Select(b => b.TripId).ToHashSet();

        // Plans and unbid tenders go; tenders a player has bid on stand.
        var withdraw = posted.Where(t => t.Status == TripStatus.Booked
                                      || (t.Status == TripStatus.Tendered && !bidOn.Contains(t.Id))).ToList();

        // What stands already: a trip under way, or a tender a player has bid on.
        var standing = posted.Count(t => t.Status is TripStatus.Booked or TripStatus.Accepted
                                      || (t.Status == TripStatus.Tendered && bidOn.Contains(t.Id)));

        // Clients whose flights are dated by the event are told it moved, before any trip goes.
        // Return legs are left out.
        if (callOff && jux is { Enabled: true })
        {
            // This query runs against the database apart from the withdraw list, and lifts only
            // the filter named Company. The notices are saved first, so they exist before the
            // trips they refer to are removed.
            if (await TripService.QueueClientCancelsAsync(save,
                save.Trips.IgnoreQueryFilters(["Company"]).Where(t =>
                    t.EventId != null && idList.Contains(t.EventId) && t.DatedBy == DateTie.Event && t.ReturnOfTripId == null),
                "event-moved", juw.GetUtcNow().UtcDateTime, ct) > 0)
            {
                await save.SaveChangesAsync(ct);
            }
        }

        if (withdraw.Count > 0)
        {
            var gone = withdraw.Select(t => t.Id).ToHashSet();
            // Every loaded bid on a withdrawn tender is removed with it, whatever its DeletedUtc
            // holds.
            save.TenderBids.RemoveRange(bids.Where(b => gone.Contains(b.TripId)));
            save.Trips.RemoveRange(withdraw);
            await save.SaveChangesAsync(ct);
        }
        // The last two values are the withdrawn count and the count of trips that stand.
        return new(correction, null, withdraw.Count, standing);
    }

    // ------------------------------------------------------------------ the values

    // The one way a player writes a day.
    private static readonly string[] Formats = ["yyyy-MM-dd"];
    private const int NoteMax = 500, NameMax = 200;

    /// <summary>
    /// The Was fields snapshot the stored event before the change. The name is cut to NameMax,
    /// while the day and the airport are kept as they are.
    /// </summary>
    private EventCorrection New(EventCorrectionKind kind, string eventId, string? note, string by, RealEvent was) => new()
    {
        Id = Guid.NewGuid(), Kind = kind, EventId = eventId, Note = Clean(note),
        CreatedBy = by, CreatedUtc = juw.GetUtcNow().UtcDateTime,
        // The stored event as it was.
        WasName = Trim(was.Name, NameMax), WasDay = was.LocalDate, WasAirport = was.AirportIcao,
    };

    /// <summary>The id has to belong to an event the world actually holds.</summary>
    private async Task<string?> StoredOrRefuseAsync(string eventId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(eventId)) { return "Give the event's id."; }
        // Ids starting with Manual: are refused before any lookup, and the message points the
        // player to undoing the addition instead.
        if (eventId.StartsWith("Manual:", StringComparison.Ordinal))
        {
            return "That event was made by hand. Undo its addition (its correction id is in the list), or add it again as it should be.";
        }
        return await jut.FindStoredAsync(eventId, ct) == null
            ? $"No stored event has the id {eventId}. The events' list shows the ids."
            : null;
    }

    /// <summary>
    /// The length is measured before trimming, so surrounding whitespace counts toward the 500.
    /// </summary>
    private static string? CheckNote(string? note) =>
        note != null && note.Length > NoteMax ? $"A note is at most {NoteMax} characters." : null;

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Trim cleans first and then cuts. For example, "  abcd " with a max of 2 becomes "ab".
    /// </summary>
    private static string? Trim(string? s, int max) => Clean(s) is { } t ? (t.Length <= max ? t : t[..max]) : null;

    /// <summary>
    /// The values from a player, checked: an airport the world has, a name or a date that parses,
    /// an end not before the first day (the stored one when no new date is given), a tier named as
    /// one of the generator's.
    /// </summary>
    private async Task<string?> ReadFieldsAsync(EventCorrection c, EventFields f, DateOnly? stored, CancellationToken ct)
    {
        // The first failing field returns its message. Values already set on the correction are
        // then left unused, because every caller discards it on refusal.
        if (Clean(f.Name) is { } name)
        {
            if (name.Length > NameMax) { return $"A name is at most {NameMax} characters."; }
            c.Name = name;
        }
        if (Clean(f.Airport) is { } airport)
        {
            // The code is uppercased before the lookup, so "egll" is checked and stored as "EGLL".
            // The lookup opens its own world context.
            airport = airport.ToUpperInvariant();
            await using var world = await jur.CreateDbContextAsync(ct);
            if (!await world.Airports.AnyAsync(a => a.Icao == airport, ct))
            {
                return $"{airport} isn't an airport the world has.";
            }
            c.AirportIcao = airport;
        }
        if (Clean(f.Date) is { } dateText)
        {
            if (!TryDate(dateText, out var day, out var why)) { return why; }
            c.LocalDate = day;
        }
        if (Clean(f.EndDate) is { } endText)
        {
            if (!TryDate(endText, out var endDay, out var why)) { return why; }
            c.EndLocalDate = endDay;
        }
        // If the stored first day is the 10th and only an end on the 9th is given, the end is
        // refused. If a new date is given, the end is checked against that date instead.
        var first = c.LocalDate ?? stored;
        if (c.EndLocalDate is { } last && first is { } day1 && last < day1)
        {
            return "The last day can't be before the first.";
        }
        if (Clean(f.Tier) is { } tierName)
        {
            // The tier name is matched case-insensitively, but the configured spelling is stored.
            // The importance is set to the tier's minimum.
            var tier = juu.Tiers.FirstOrDefault(t => string.Equals(t.Name, tierName, StringComparison.OrdinalIgnoreCase));
            if (tier == null)
            {
                // The refusal lists the tiers from the highest minimum importance down.
                return $"The tier is one of {string.Join(", ", juu.Tiers.OrderByDescending(t => t.MinImportance).Select(t => t.Name))}.";
            }
            c.Tier = tier.Name;
            c.Importance = tier.MinImportance;
        }
        return null;
    }

    private bool TryDate(string text, out DateOnly day, out string? why)
    {
        why = null;
        if (!DateOnly.TryParseExact(text, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
        {
            why = $"'{text}' isn't a date: use yyyy-MM-dd.";
            return false;
        }
        // The window runs from 366 days back to 1098 days ahead of today, both ends included. For
        // example, a day 367 days back is refused.
        if (day < Today.AddDays(-366) || day > Today.AddDays(1098))
        {
            why = $"{day:yyyy-MM-dd} is out of range: from a year back to three years ahead.";
            return false;
        }
        return true;
    }
}
