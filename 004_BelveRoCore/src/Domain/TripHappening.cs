/*
 * A persisted mid-trip disruption for one leg of one trip. It records when it was posted, the
 * deadline for an answer, the cost in minutes of waiting, and the operator's cover and re-plan
 * offers. The open or settled state comes only from Choice: IsOpen is true exactly while Choice is
 * null, so any code that settles a happening must set Choice, and ResolvedUtc is set alongside it.
 * DefaultChoice is the choice that applies when AnswerByUtc passes with no decision. ResolvedBy
 * separates the player's own call (null) from other resolvers.
 */
using System;

namespace BelveRo.Core.Domain
{
    /// <summary>
    /// One arm of an external contest (cue_2025.17b) — a thing that can go wrong for the
    /// company mid-trip, posted face down with a clock, for whoever holds the stick to
    /// deal with. A Happening is a contest as well as a disruption: it's not decided
    /// until it's resolved.
    ///
    /// The Operator is named on the happening by <see cref="ClientName"/>, kept so the
    /// toast reads without a join, and who settled it by <see cref="ResolvedBy"/>
    /// (null = the player's own in-flight call, cue_2025.18).
    /// </summary>
    public sealed class TripHappening : Entity
    {
        /// <summary>Denormalised so every query scoped to a company is one WHERE.</summary>
        public Guid CompanyId { get; set; }
        /// <summary>
        /// The trip this disruption belongs to. LegId then narrows it to the single sector in
        /// dispute.
        /// </summary>
        public Guid TripId { get; set; }
        /// <summary>The leg the companies are disputing.</summary>
        public Guid LegId { get; set; }

        /// <summary>
        /// The category of disruption. HappeningKind supplies the set of possible values.
        /// </summary>
        public HappeningKind Kind { get; set; }

        /// <summary>The Operator's name at the leg destination.</summary>
        public string ClientName { get; set; } = "";
        /// <summary>
        /// Both route endpoints default to empty strings, so a happening built without them never
        /// holds null.
        /// </summary>
        public string FromIcao { get; set; } = "";
        public string ToIcao { get; set; } = "";

        /// <summary>When the happening was posted (UTC) — face down until then.</summary>
        public DateTime PostedUtc { get; set; }

        /// <summary>The judgment window's end (UTC, cue_2025.17f).</summary>
        public DateTime AnswerByUtc { get; set; }

        /// <summary>What eating it costs in minutes of wait (cue_2025.15 b).</summary>
        public int Minutes { get; set; }

        /// <summary>
        /// null until the matter's settled (open).
        /// </summary>
        public HappeningChoice? Choice { get; set; }

        /// <summary>
        /// Who dealt the settlement (cue_2025.18): null = the <i>player's</i> own.
        /// </summary>
        public HappeningResolver? ResolvedBy { get; set; }

        /// <summary>
        /// When the matter was dealt (UTC) (cue_2025.17g/h). Set where
        /// <see cref="Choice"/> is, including the default path; null while open.
        /// </summary>
        public DateTime? ResolvedUtc { get; set; }

        // ----- cue_2025.18: loyalty -----

        /// <summary>
        /// The operator's loyalty judgment of this one matter.
        /// </summary>
        public double Loyalty { get; set; }

        /// <summary>
        /// cue_2026.3: whether a player captain has cashed or forgiven this matter.
        /// </summary>
        public bool Judged { get; set; }

        /// <summary>
        /// Whether the matter had a visible consequence (cue_2025.18); null = no visible
        /// consequence yet.
        /// </summary>
        public string? Outcome { get; set; }

        // ----- cue_2025.17m/q: the operator's Cover -----

        /// <summary>
        /// The ICAO of the airport a cover is sent from (cue_2025.17m). Null = no cover
        /// offer from this operator here.
        /// </summary>
        public string? OfferIcao { get; set; }

        /// <summary>
        /// The FBO's Cover fee (cue_2025.17m). Null = no fee from this operator here.
        /// </summary>
        public decimal? OfferPrice { get; set; }

        /// <summary>
        /// The reroute the operator's "Re-plan" nod buys (cue_2025.17n), as
        /// <c>TripLeg</c> JSON. Null = no re-plan legs were offered.
        /// </summary>
        public string? OfferLegsJson { get; set; }

        /// <summary>
        /// What the clock defaults to when the window closes with no decision
        /// (cue_2025.17n).
        /// </summary>
        public HappeningChoice? DefaultChoice { get; set; }

        /// <summary>Still open = not yet settled.</summary>
        public bool IsOpen => Choice == null;

        /// <summary>
        /// Every property starts at its default here, so Choice is null and a new happening is open
        /// until something settles it.
        /// </summary>
        public TripHappening() { }
    }
}
