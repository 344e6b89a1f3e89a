/*
 * Gathers what is reported after one flight into a single record whose properties are all
 * init-only, so it is filled once with an object initializer and then only read. Missing figures
 * are nullable rather than zero, so an absent reading stays distinct from a real zero. As a record
 * it gets value equality, but the list properties compare by reference, so two debriefs holding
 * equal but separate lists are not equal.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Everything the pilot should hear back about one flight, gathered into one
/// immutable record.
///
/// An immutable record, not an entity and not a serializable value: nothing is
/// stored and nothing carries a <c>JsonPropertyName</c>.
/// </summary>
public sealed record FlightDebrief
{
    // —— Identity, route, and "where did you put her down" ——

    /// <summary>The flight this card is about.</summary>
    public Guid FlightLogId { get; init; }

    /// <summary>When she was put down.</summary>
    public DateTime FlownUtc { get; init; }

    /// <summary>
    /// The route ends default to an empty string rather than null, so readers can format them
    /// without a null check when the producer leaves them unset.
    /// </summary>
    public string From { get; init; } = "";
    public string To { get; init; } = "";

    public string? Registration { get; init; }
    public string? AircraftType { get; init; }

    public FlightPurpose Purpose { get; init; }
    public FlightOutcome Outcome { get; init; }

    /// <summary>Why the flight was voided, if it was.</summary>
    public string? VoidReason { get; init; }

    public bool Synthetic { get; init; }

    // —— Track and landing ——

    /// <summary>Block time in minutes, or <c>null</c> when there is none.</summary>
    public double? BlockMinutes { get; init; }

    public double? AirMinutes { get; init; }
    public double? FuelUsedLb { get; init; }
    /// <summary>
    /// The rate in feet per minute is held apart from TouchdownG, so either can be present without
    /// the other.
    /// </summary>
    public double? TouchdownFpm { get; init; }

    /// <summary>How hard she came down, in Gs.</summary>
    public double? TouchdownG { get; init; }

    public TouchdownSource? TouchdownSource { get; init; }
    public double? MaxAltitudeFt { get; init; }

    public string? Landing { get; init; }

    // —— The contract, and the leg being paid out of it ——

    public Guid? TripId { get; init; }
    public string? TripRoute { get; init; }
    public string? ClientName { get; init; }
    public bool Freelance { get; init; }
    public string? OperatorName { get; init; }
    /// <summary>
    /// Leg and Legs are both nullable and set independently. Nothing here checks that Leg lies
    /// between 1 and Legs, so a reader showing "leg 2 of 3" must handle either being null.
    /// </summary>
    public int? Leg { get; init; }
    public int? Legs { get; init; }
    public bool Positioning { get; init; }

    /// <summary>Whether this flight settled its trip.</summary>
    public bool SettledTrip { get; init; }

    public TripOutcome? TripOutcome { get; init; }

    public string? TripNote { get; init; }

    // —— The invoice ——

    /// <summary>The money lines this flight posted.</summary>
    public IReadOnlyList<FlightMoneyLine> Money { get; init; } = Array.Empty<FlightMoneyLine>();

    /// <summary>
    /// Because it is nullable, no pending amount stays distinct from a zero amount. It is kept
    /// apart from the Money lines.
    /// </summary>
    public decimal? PaidLater { get; init; }

    // —— Quality, and how the week is being run ——

    /// <summary>The flight quality findings.</summary>
    public IReadOnlyList<FlightQualityItem> Quality { get; init; } = Array.Empty<FlightQualityItem>();

    public double? ComfortRating { get; init; }

    public string? ComfortWords { get; init; }

    /// <summary>Why the cabin scored as it did.</summary>
    public IReadOnlyList<string> ComfortReasons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Like the other lists, this defaults to an empty array, so an unset list enumerates as empty.
    /// </summary>
    public IReadOnlyList<ComfortFigure> ComfortFigures { get; init; } = Array.Empty<ComfortFigure>();

    /// <summary>The passenger requests, scored.</summary>
    public IReadOnlyList<ScoredRequest> Requests { get; init; } = Array.Empty<ScoredRequest>();

    public IReadOnlyList<string> Squawks { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Happenings { get; init; } = Array.Empty<string>();

    // —— How the work was treated ——

    /// <summary>Whether a reputation result was recorded for this flight.</summary>
    public bool HasReputation { get; init; }

    /// <summary>The client the result was recorded against.</summary>
    public ClientGroup? ReputationGroup { get; init; }

    /// <summary>
    /// Each delta pairs with an After value. The record checks neither that they agree nor that
    /// they are set only when HasReputation is true.
    /// </summary>
    public double? ReputationDelta { get; init; }

    public double? ReputationAfter { get; init; }

    public double? LoyaltyDelta { get; init; }

    public double? LoyaltyAfter { get; init; }

    /// <summary>
    /// Loyal is a plain flag kept apart from LoyaltyAfter, and no threshold is derived here.
    /// </summary>
    public bool Loyal { get; init; }

    public string? CardWords { get; init; }

    // —— FBO ——

    public string? FboWelcome { get; init; }

    public string? FboWelcomeDetail { get; init; }

    /// <summary>
    /// This defaults to false, so a debrief built without FBO data reads as having no milestone.
    /// </summary>
    public bool FboMilestone { get; init; }

    // —— While you flew ——

    /// <summary>What happened while you flew.</summary>
    public WhileYouFlew WhileYouFlew { get; init; } = new(default, default, []);
}
