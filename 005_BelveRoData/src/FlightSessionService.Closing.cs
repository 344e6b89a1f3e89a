/*
 * Finishes a flight session once its runner is done. ApplyAsync either grades a checkride, using
 * samples that GradingSamplesAsync reads back, or completes a trip leg and copies its settlement
 * figures onto the session. CloseAsync stamps the finish time, thins the session's track points
 * into a compact JSON array and saves the context's pending changes. TypeFlownAsync, BurnLbPerHour
 * and BlockEstimate work out the aircraft type flown, its fuel burn in pounds per hour and an
 * estimated block time. SettledTimes shifts and clamps a log's reported times and names each one
 * it had to move.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class FlightSessionService
{
    /// <summary>
    /// Hands a finished flight to whatever was waiting for it: a checkride to grade, or a trip leg to
    /// complete and settle.
    /// </summary>
    private async Task ApplyAsync(FlightSession session, Guid logId, IReadOnlyList<SimSample> samples, CancellationToken ct)
    {
        // A checkride returns early and never reaches leg completion.
        if (session.Purpose == FlightPurpose.Checkride)
        {
            // When _pilot is null, a failing result with a fixed note is built and no grading is
            // attempted.
            var result = _pilot == null
                ? new CheckrideResult(false, "This server can't grade a checkride.")
                : await _pilot.CompleteCheckrideAsync(logId, samples, ct);
            // Clears any leg result, so a checkride session carries only the grading note.
            session.LegResult = null;
            session.ResultNote = result.Note;
            // Guid.Empty means no aircraft is set, and then ApplyCheckrideFlightAsync is skipped.
            if (session.AircraftId != Guid.Empty)
                await _trips.ApplyCheckrideFlightAsync(logId, ct);
            return;
        }

        var completion = await _trips.CompleteLegAsync(logId, ct);
        // If completion is null, LegResult becomes null and the note falls back to the fixed
        // message.
        session.LegResult = completion?.Result.ToString();
        session.ResultNote = completion?.Message ?? "Flight saved: no trip leg was waiting for it.";
        // Settlement fields are written only when a settlement came back; otherwise the session's
        // existing values stay as they are.
        if (completion?.Settlement is { } settlement)
        {
            session.SettlementOutcome = settlement.Outcome.ToString();
            session.SettlementRevenue = settlement.Revenue;
            session.SettlementPenalty = settlement.Penalty;
            session.SettlementNote = settlement.Note;
        }
    }

    /// <summary>
    /// The samples a checkride is graded from: the full recording if one was saved, else the trace. A
    /// recording or trace that can't be read grades as no samples at all.
    /// </summary>
    private async Task<IReadOnlyList<SimSample>> GradingSamplesAsync(SaveDbContext db, Guid sessionId, CancellationToken ct)
    {
        try
        {
            // A saved recording takes precedence, and the trace is read only when no recording row
            // exists.
            var recording = await db.FlightRecordings.AsNoTracking()
                .FirstOrDefaultAsync(r => r.SessionId == sessionId, ct);
            if (recording != null)
            {
                // Decompression is capped at _options.MaxRecordingDecompressedBytes, and parsing is
                // bounded by _options.RecordingLimits.
                using var stream = new MemoryStream(recording.Data, false);
                using var reader = BoundedText.OpenGzip(stream, _options.MaxRecordingDecompressedBytes);
                // The collection expression enumerates every sample before the using declarations
                // dispose the reader and the stream.
                return [.. SampleJson.Read(reader, _options.RecordingLimits)];
            }

            var trace = await db.FlightTraces.AsNoTracking()
                .FirstOrDefaultAsync(t => t.SessionId == sessionId, ct);
            if (trace != null)
                return FlightTraceJson.FromBytes(trace.Data, _options.TraceLimits);
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or IOException)
        {
            // Only format, invalid-data and IO exceptions are caught and logged here; anything
            // else, cancellation included, propagates to the caller.
            _logger.LogWarning(e, "Flight session {Id}'s samples can't be read for its checkride", sessionId);
        }
        // Reached both when neither a recording nor a trace exists and after a read failure has
        // been logged.
        return Array.Empty<SimSample>();
    }

    /// <summary>
    /// Marks the session finished and keeps a simplified copy of its track as JSON
    /// (<c>[[lat,lon,altFt],…]</c>).
    /// </summary>
    private async Task CloseAsync(SaveDbContext db, FlightSession session, DateTime finishedUtc, CancellationToken ct)
    {
        session.FinishedUtc = finishedUtc;
        // Ordering by wall-clock time feeds the simplifier the points in the order they were
        // flown.
        var points = await db.FlightTrackPoints.AsNoTracking()
            .Where(p => p.SessionId == session.Id)
            .OrderBy(p => p.WallUtc)
            .ToListAsync(ct);
        // With no points, TrackJson is left unchanged.
        if (points.Count > 0)
        {
            // Simplification looks only at latitude and longitude, so altitude never decides which
            // points are kept.
            var kept = TrackSimplifier.Simplify<FlightTrackPoint>(
                points, p => (p.Latitude, p.Longitude), _options.TrackToleranceNm, _options.TrackMaxPoints);
            var json = new StringBuilder("[");
            foreach (var point in kept)
            {
                // A length above 1 means a point already follows the opening bracket, so every
                // point except the first gets a leading comma.
                if (json.Length > 1)
                    json.Append(',');
                // Altitude is rounded to the nearest 10 ft using Math.Round's default to-even
                // rule: 12346 becomes 12350, and 12345 gives 1234.5, which rounds to 1234, so
                // 12340.
                json.Append('[')
                    .Append(Math.Round(point.Latitude, 5).ToString(Text)).Append(',')
                    .Append(Math.Round(point.Longitude, 5).ToString(Text)).Append(',')
                    .Append((Math.Round(point.AltitudeFt / 10d) * 10d).ToString(Text))
                    .Append(']');
            }
            session.TrackJson = json.Append(']').ToString();
        }
        // Saves even when there were no points, so FinishedUtc is still stored.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The aircraft type the session flew: the company aircraft's own type for a leg, otherwise the
    /// trip's operator type or the type the log names.
    /// </summary>
    internal static async Task<AircraftType?> TypeFlownAsync(SaveDbContext db, FlightSession session, FlightLog log, CancellationToken ct)
    {
        // For a leg, the company aircraft's type wins only if both the aircraft row and its type
        // are found; otherwise the code falls through to the trip or the log.
        if (session.Purpose == FlightPurpose.Company
            && (await db.Aircraft.AsNoTracking().Include(a => a.Type)
                .FirstOrDefaultAsync(a => a.Id == session.AircraftId, ct))?.Type is { } own)
            return own;

        // The trip's operator type is looked up only for an operator leg or when the log names no
        // type; if neither holds, the log's name is used directly.
        var tripType = session.TripId is Guid tripId
                       && (session.Purpose == FlightPurpose.Freelance || log.AircraftTypeName == null)
            ? await db.Trips.AsNoTracking()
                .Where(t => t.Id == tripId)
                .Select(t => t.OperatorAircraftType)
                .FirstOrDefaultAsync(ct)
            : null;
        var name = tripType ?? log.AircraftTypeName;
        if (name == null)
            return null;
        // Matched on JetCardName; an unknown name yields null.
        return await db.AircraftTypes.AsNoTracking().FirstOrDefaultAsync(t => t.JetCardName == name, ct);
    }

    private double? BurnLbPerHour(AircraftType? type)
    {
        if (type == null)
            return null;
        var costs = _economy.CostsFor(type.JetCardName);
        // Written as not-greater-than-zero, the test rejects zero, negative values and NaN alike.
        if (costs == null || !(costs.FuelBurnGalPerBlockHour > 0d))
            return null;
        // Gallons per block hour times the density of the type's fuel grade gives pounds per hour;
        // for example, 100 gal/h at 6.7 lb/gal gives 670 lb/h.
        return costs.FuelBurnGalPerBlockHour * (double)FuelGrades.DensityLbPerGal(FuelGrades.For(type, _economy.Fuel), _economy.Fuel);
    }

    /// <summary>
    /// A missing arrival is shown as "?".
    /// </summary>
    private static string Route(FlightLog log) => log.DepartureIcao + " → " + (log.ArrivalIcao ?? "?");

    /// <summary>
    /// The log's four times moved by <paramref name="shift"/> and kept in order inside
    /// <paramref name="from"/>…<paramref name="until"/>; <paramref name="moved"/> says which of them that
    /// changed.
    /// </summary>
    private static (DateTime? BlockOut, DateTime? Takeoff, DateTime? Landing, DateTime? BlockIn) SettledTimes(
        FlightLog sent, TimeSpan shift, DateTime from, DateTime until, out List<string> moved)
    {
        // Clamps into lo…hi, and a null time stays null.
        static DateTime? Inside(DateTime? t, DateTime lo, DateTime hi)
        {
            if (t is DateTime at)
                return at < lo ? lo : at > hi ? hi : at;
            return null;
        }

        // Adding the shift to a null time leaves it null.
        var blockOut = sent.BlockOutUtc + shift;
        var takeoff = sent.TakeoffUtc + shift;
        var landing = sent.LandingUtc + shift;
        var blockIn = sent.BlockInUtc + shift;

        // Block-out is settled first, then block-in is bounded below by it, then takeoff between
        // them, then landing between takeoff and block-in. This keeps out ≤ takeoff ≤ landing ≤
        // in. For a 10:00–12:00 window, a shifted out of 09:50 becomes 10:00 and an in of 12:10
        // becomes 12:00.
        var settledOut = Inside(blockOut, from, until);
        var settledIn = Inside(blockIn, settledOut ?? from, until);
        var settledTakeoff = Inside(takeoff, settledOut ?? from, settledIn ?? until);
        var settledLanding = Inside(landing, settledTakeoff ?? settledOut ?? from, settledIn ?? until);

        var list = new List<string>();
        // Compares the shifted time with the settled one, so the shift alone never counts as a
        // move.
        void Was(string name, DateTime? was, DateTime? now)
        {
            if (Apart(was, now))
                list.Add($"its {name} {Iso(was)} as {Iso(now)}");
        }
        Was("block-out", blockOut, settledOut);
        Was("takeoff", takeoff, settledTakeoff);
        Was("landing", landing, settledLanding);
        Was("block-in", blockIn, settledIn);
        moved = list;
        return (settledOut, settledTakeoff, settledLanding, settledIn);
    }

    /// <summary>
    /// Block hours for the type between two points, the distance capped at the type's range; a type with
    /// no known cruise speed gets only the taxi and climb allowance.
    /// </summary>
    private double BlockEstimate(AircraftType? type, (double Lat, double Lon)? from, (double Lat, double Lon)? to)
    {
        // If either endpoint is missing, the distance is 0.
        var distance = from is { } start && to is { } end
            ? GeoMath.DistanceNm(start.Lat, start.Lon, end.Lat, end.Lon)
            : 0d;
        // The type's own range is preferred over its jet-card range, and a range that is not
        // positive imposes no cap.
        var rangeNm = type?.RangeNm ?? type?.JetCardRangeNm;
        if (rangeNm is double range && range > 0d)
            distance = Math.Min(distance, range);
        var cruiseKtas = type?.MaxCruiseKtas ?? type?.JetCardCruiseKtas ?? 0d;
        // Zero, negative and NaN cruise speeds all fall back to the bare allowance.
        if (!(cruiseKtas > 0d))
            return _economy.BlockTime.TaxiClimbAllowanceHours;
        return CharterPricing.EstimateBlockHours(distance, cruiseKtas, _economy.BlockTime);
    }

    /// <summary>
    /// Two nulls are not apart, a single null is apart, and two times count as apart only if they
    /// differ by more than one second.
    /// </summary>
    private static bool Apart(DateTime? a, DateTime? b)
    {
        if (a is not DateTime first)
            return b.HasValue;
        if (b is DateTime second)
            return Math.Abs((first - second).TotalSeconds) > 1d;
        return true;
    }

    /// <summary>
    /// A null time prints as "none".
    /// </summary>
    private static string Iso(DateTime? t) =>
        t is DateTime at ? at.ToString("yyyy-MM-dd HH:mm:ss'Z'", Text) : "none";

    /// <summary>
    /// Splits on '\n' only, so any '\r' stays on the line; null text gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Lines(string? text) =>
        text != null ? text.Split('\n', StringSplitOptions.None) : Array.Empty<string>();
}
