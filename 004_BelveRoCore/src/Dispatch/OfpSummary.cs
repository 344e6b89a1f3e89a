/*
 * Turns a SimBrief flight-plan JSON answer into an OfpSummary. Both Parse overloads build a
 * JsonDocument, pass it to Read, and dispose it when they return. Read checks the fetch status
 * first and then requires an origin, a destination and an aircraft type. Every other field is
 * optional and is read through the OfpJson helpers. Problems the parser detects itself throw
 * OfpException, while malformed JSON throws JsonDocument's own exception. Pax count is cast to
 * int, which truncates any fraction.
 */
using System;
using System.Text.Json;

namespace BelveRo.Core.Dispatch
{
    /// <summary>
    /// What the leg-page OFP widget keeps from one SimBrief answer (cue_2025.17o): the
    /// plan's own times, route, fuel, alternate, and the static id that names the flight.
    /// Stored on <c>TripLeg</c>.
    /// <para>
    /// The full parsed plan (cue_2025.25+) is <see cref="Details"/> — nullable; a null
    /// Details means "not retained".
    /// </para></summary>
    public sealed record OfpSummary(
        DateTime? GeneratedUtc,
        string OriginIcao, string DestinationIcao, string? AlternateIcao,
        string AircraftIcao, string? Registration,
        double? PlannedRampFuelLb, double? PlannedBlockMinutes,
        string Route, int? PaxCount,
        string? StaticId = null,
        OfpDetails? Details = null);

    /// <summary>
    /// Raised for a body that parses as JSON but that SimBrief marked as failed, or that lacks a
    /// required field.
    /// </summary>
    public sealed class OfpException : Exception
    {
        public OfpException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads SimBrief's answer (the API page's own JSON shape) into an
    /// <see cref="OfpSummary"/> (cue_2025.17o) — every field optional and every path one
    /// named lookup.
    /// </summary>
    public static class SimBriefOfpParser
    {
        /// <summary>A raw OFP JSON string. Throws <see cref="OfpException"/> on a fetch the
        /// vendor calls a failure or any body that lacks what the sector needs.</summary>
        public static OfpSummary Parse(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Read must build everything it returns, including OfpDetails.Parse(root), before this
            // return disposes the document, because JsonElements from a disposed JsonDocument can
            // no longer be read.
            return Read(doc);
        }

        /// <summary><see cref="Parse(string)"/> over UTF-8 bytes already in hand. Tolerates
        /// a UTF-8 BOM.</summary>
        public static OfpSummary Parse(ReadOnlyMemory<byte> utf8Json)
        {
            // The UTF-8 encoding of U+FEFF is three bytes, which is why the slice below drops
            // exactly 3. Without a BOM the memory is parsed unchanged.
            if (utf8Json.Span.StartsWith("\uFEFF"u8))
            {
                utf8Json = utf8Json.Slice(3);
            }

            using JsonDocument doc = JsonDocument.Parse(utf8Json);
            // The memory-based JsonDocument reads the caller's buffer directly, so that buffer
            // must not change while Read runs.
            return Read(doc);
        }

        /// <summary>
        /// The status check comes before the required fields. That way a failed fetch reports
        /// SimBrief's own status rather than a misleading "no origin".
        /// </summary>
        private static OfpSummary Read(JsonDocument doc)
        {
            JsonElement root = doc.RootElement;
            // An array, string, number or null root is rejected before any property lookup.
            if (root.ValueKind != JsonValueKind.Object)
                throw new OfpException("SimBrief's answer isn't an OFP.");

            string? status = OfpJson.Str(root, "fetch", "status");
            // A missing status is accepted. Only a status that is present and not "Success"
            // (compared ignoring case) throws, so "success" passes and any other text ends up in
            // the message.
            if (status is not null && !status.Equals("Success", StringComparison.OrdinalIgnoreCase))
                throw new OfpException($"SimBrief says: {status}");

            // Origin and destination have no fallback: a missing value throws instead of
            // defaulting.
            string origin = OfpJson.Str(root, "origin", "icao_code")
                ?? throw new OfpException("The OFP has no origin.");
            string destination = OfpJson.Str(root, "destination", "icao_code")
                ?? throw new OfpException("The OFP has no destination.");
            // The aircraft type is read from "icaocode" first and then from "icao_code". It throws
            // only when both are absent.
            string aircraft = OfpJson.Str(root, "aircraft", "icaocode")
                ?? OfpJson.Str(root, "aircraft", "icao_code")
                ?? throw new OfpException("The OFP has no aircraft type.");

            // The registration is kept exactly as given and is not upper-cased like the ICAO
            // codes.
            string? registration = OfpJson.Str(root, "aircraft", "reg");
            // The alternate is taken only when its "icao_code" is a JSON string. A number, null or
            // missing key leaves the alternate null instead of throwing.
            string? alternate = OfpJson.Alternate(root) is {} alternate_
                && alternate_.TryGetProperty("icao_code", out var code)
                && code.ValueKind == JsonValueKind.String
                    ? OfpJson.Field(alternate_, "icao_code") : null;

            // Fuel comes in the pilot's own units; convert it to pounds.
            double? fuel = OfpJson.Num(root, "fuel", "plan_ramp") * OfpJson.ToLb(root);
            // On the line above, the lifted arithmetic makes fuel null whenever the ramp figure or
            // the unit factor is missing. The timestamp here likewise comes back null when
            // time_generated is absent or cannot be read.
            DateTime? generated = OfpJson.Timestamp(OfpJson.Str(root, "params", "time_generated"));

            // est_block becomes a TimeSpan that is rounded to whole minutes. For example, 1:25:40
            // is 85.67 minutes, which rounds to 86. Math.Round rounds a midpoint to the even
            // neighbour, so 84.5 gives 84.
            double? blockMinutes = OfpJson.Duration(OfpJson.Str(root, "times", "est_block")) is {} block
                ? Math.Round(block.TotalMinutes)
                : null;

            // ICAO codes are stored upper-cased.
            return new OfpSummary(
                generated,
                origin.ToUpperInvariant(),
                destination.ToUpperInvariant(),
                alternate?.ToUpperInvariant(),
                aircraft.ToUpperInvariant(),
                registration,
                fuel.HasValue ? Math.Round(fuel.Value) : null,
                blockMinutes,
                OfpJson.Str(root, "general", "route") ?? "",
                OfpJson.Num(root, "weights", "pax_count") is {} pax ? (int)pax : null,
                OfpJson.Str(root, "params", "static_id"),
                OfpDetails.Parse(root));
        }
    }
}
