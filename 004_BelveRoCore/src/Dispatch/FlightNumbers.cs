/*
 * Validates and normalizes the parts of a flight's identity and builds the callsign from them. The
 * patterns are source-generated regexes. Each validator returns false on null instead of throwing,
 * and all of them are case-sensitive, so lowercase or padded input fails until it has been passed
 * through Normalize. Random draws from 100 to 9999, because the upper bound of Next is exclusive.
 * Its result therefore never has a leading zero and always passes IsValidFlightNumber.
 */
using System;
using System.Text.RegularExpressions;

namespace BelveRo.Core.Dispatch
{
    /// <summary>
    /// A flight number (cue_2025.17b) is operational, not a contract reference: with a
    /// three-letter airline code it names the service (AAL123). The flight number
    /// itself is 1–4 digits with an optional letter suffix; without a valid code and
    /// number the callsign falls back to the registration.
    /// </summary>
    public static partial class FlightNumbers
    {
        /// <summary>
        /// Exactly three uppercase ASCII letters: "AAL" passes, while "aal" and "AA1" fail.
        /// </summary>
        [GeneratedRegex("^[A-Z]{3}$")]
        private static partial Regex AirlineCodePattern();

        /// <summary>
        /// One to four digits followed by at most one letter: "123" and "4567A" pass, while "12345"
        /// and "123AB" fail.
        /// </summary>
        [GeneratedRegex("^[0-9]{1,4}[A-Z]?$")]
        private static partial Regex FlightNumberPattern();

        /// <summary>
        /// Must start and end with a letter, with up to 18 letters, spaces or hyphens in between,
        /// so the total length is 2 to 20. A single letter or a trailing hyphen fails.
        /// </summary>
        [GeneratedRegex("^[A-Z][A-Z -]{0,18}[A-Z]$")]
        private static partial Regex TelephonyPattern();

        /// <summary>
        /// Used only by NormalizeTelephony, after trimming and upper-casing: " speed   bird "
        /// becomes "SPEED BIRD".
        /// </summary>
        [GeneratedRegex("\\s+")]
        private static partial Regex Spaces();

        /// <summary>Valid under "^[A-Z]{3}$".</summary>
        public static bool IsValidAirlineCode(string? code)
            => code is not null && AirlineCodePattern().IsMatch(code);

        /// <summary>Valid under "^[A-Z][A-Z -]{0,18}[A-Z]$".</summary>
        public static bool IsValidTelephony(string? callsign)
            => callsign is not null && TelephonyPattern().IsMatch(callsign);

        /// <summary>Normalized, with each run of whitespace collapsed to one space.</summary>
        public static string NormalizeTelephony(string? s) => Spaces().Replace(Normalize(s), " ");

        /// <summary>Valid under "^[0-9]{1,4}[A-Z]?$".</summary>
        public static bool IsValidFlightNumber(string? number)
            => number is not null && FlightNumberPattern().IsMatch(number);

        /// <summary>Upper-cased, whitespace-trimmed (cue_2025.17b) — the stored form
        /// when a callsign lands.</summary>
        public static string Normalize(string? s) => (s ?? "").Trim().ToUpperInvariant();

        /// <summary>A random three- or four-digit flight number, in invariant digits.</summary>
        public static string Random(Random random)
            => random.Next(100, 10000).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The airline code plus flight number, or the registration when either is invalid.</summary>
        public static string Callsign(string? airlineCode, string? flightNumber, string registration)
        {
            // If either part fails, the registration is used instead. For example, ("AAL", "123",
            // "N12345") gives "AAL123", but ("AAL", "12345", "N12345") gives "N12345".
            if (!IsValidAirlineCode(airlineCode) || !IsValidFlightNumber(flightNumber))
                return registration;
            // Plain concatenation with no separator. Neither the inputs nor the registration are
            // normalized here.
            return airlineCode + flightNumber;
        }
    }
}
