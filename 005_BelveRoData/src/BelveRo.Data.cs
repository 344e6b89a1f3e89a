/*
 * Holds optional event field values in an immutable record and turns an event correction's result
 * into a user-facing message. EventCorrectionOutcome carries either a refusal or a correction.
 * Message prefers the refusal text; otherwise it joins Describe's summary with the Jobs count
 * sentence.
 */
using BelveRo.Core.Events;
namespace BelveRo.Data
{
    public sealed record EventFields(string? Name = null, string? Airport = null, string? Date = null, string? EndDate = null, string? Tier = null, string? Note = null, string? Category = null, string? League = null, string? Venue = null, string? City = null, string? Country = null, string? StartUtc = null)
    {

        public string? Name { get; init; } = Name;

        public string? Airport { get; init; } = Airport;

        public string? Date { get; init; } = Date;

        public string? EndDate { get; init; } = EndDate;

        public string? Tier { get; init; } = Tier;

        public string? Note { get; init; } = Note;

        public string? Category { get; init; } = Category;

        public string? League { get; init; } = League;

        public string? Venue { get; init; } = Venue;

        public string? City { get; init; } = City;

        public string? Country { get; init; } = Country;

        public string? StartUtc { get; init; } = StartUtc;
    }
    public sealed record EventCorrectionOutcome(EventCorrection? Correction, string? Refusal, int Withdrawn = 0, int Standing = 0)
    {

        public EventCorrection? Correction { get; init; } = Correction;

        public string? Refusal { get; init; } = Refusal;

        public int Withdrawn { get; init; } = Withdrawn;

        public int Standing { get; init; } = Standing;

        /// <summary>
        /// When both Refusal and Correction are null, the message is an empty string.
        /// </summary>
        public string Message => Refusal
            ?? (Correction is { } c ? $"{Describe(c)}. {Jobs}" : "");
        /// <summary>
        /// Example: Withdrawn 2 and Standing 1 give "2 unclaimed job(s) withdrawn; 1 accepted,
        /// booked or bid-on job(s) stand." The standing clause appears only when Standing is
        /// positive.
        /// </summary>
        public string Jobs => (Withdrawn != 0 || Standing != 0)
            ? $"{Withdrawn} unclaimed job(s) withdrawn" +
              $"{(Standing > 0 ? $"; {Standing} accepted, booked or bid-on job(s) stand" : "")}."
            : "No jobs were posted for it.";
        /// <summary>
        /// A non-null RemovedUtc takes precedence over Kind and reports the correction as undone.
        /// Kinds other than Hidden and Added fall back to "corrected".
        /// </summary>
        private static string Describe(EventCorrection c) => c.RemovedUtc is not null
            ? $"Correction undone ({c.Kind} {c.EventId})"
            : c.Kind switch
            {
                EventCorrectionKind.Hide => $"{c.EventId} is hidden",
                EventCorrectionKind.Add => $"{c.Name} added as {c.EventId}",
                _ => $"{c.EventId} corrected",
            };
    }
}
