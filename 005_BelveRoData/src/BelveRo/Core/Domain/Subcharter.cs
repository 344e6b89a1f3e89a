/*
 * Defines the stored subcharter fixture. Each one ties an operator's vessel, route template and
 * empire within a save to an optional Client, and carries a lifecycle status, timestamps and
 * opaque offer data. Outcome rows point back to a fixture by SubcharterId. The shortlist query
 * reads only ClientId, OperatorId, Status and LastLandsUtc from these records.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// Applied, Provisional, Active and Lapsing count as live for shortlisting; Lapsed and Withdrawn
/// rows are ignored.
/// </summary>
public enum SubcharterStatus { Applied, Provisional, Active, Lapsing, Lapsed, Withdrawn }
public enum SubchartererRole { Charterer, Broker }
/// <summary>
/// Stored on SubcharterOutcome and typed separately from SubcharterStatus, so the two are not
/// linked by type.
/// </summary>
public enum SubcharterOutcomeKind { RouteCompleted, OfferConverted, Lapsed, Withdrawn, Expired }

/// <summary>
/// Each foreign key sits beside its navigation, so queries can filter on the Id without loading the
/// related entity. The navigations are declared with null! and hold a value only once loaded or
/// assigned.
/// </summary>
public class Subcharter
{
    public Guid Id { get; set; }
    public Guid SaveId { get; set; }
    public Save Save { get; set; } = null!;
    /// <summary>
    /// Non-nullable, so every shortlisted row yields an Operator to group under its Client.
    /// </summary>
    public Guid OperatorId { get; set; }
    public Operator Operator { get; set; } = null!;
    public Guid VesselId { get; set; }
    public Vessel Vessel { get; set; } = null!;
    public Guid RouteTemplateId { get; set; }
    public RouteTemplate RouteTemplate { get; set; } = null!;
    public Guid EmpireId { get; set; }
    public Empire Empire { get; set; } = null!;

    // The subcharterer — a user-authored Client (one operator is one party;
    // across the world a Client is many of them), and the person behind the
    // fixture. Count is a bounded integer, never per-pax simulation. Client is
    // optional so saves written before the contract seams carry backfill only.
    public Guid? ClientId { get; set; }
    /// <summary>
    /// Rows left with a null ClientId are skipped by the shortlist query.
    /// </summary>
    public Client? Client { get; set; }
    public int Count { get; set; }
    public SubchartererRole Role { get; set; } = SubchartererRole.Charterer;

    public Guid? AgreementVoyageId { get; set; }   // the voyage the agreed schedule sails
    public byte[]? OfferDecks { get; set; }        // effective per-class rates
    public byte[]? OfferTerms { get; set; }        // cancellation + cargo insurance
    /// <summary>
    /// New records start as Applied, which already counts as live for shortlisting.
    /// </summary>
    public SubcharterStatus Status { get; set; } = SubcharterStatus.Applied;
    /// <summary>
    /// The no-solicit window is measured from LastLandsUtc, not from this application time.
    /// </summary>
    public DateTime AppliedUtc { get; set; }
    public DateTime? AssignedUtc { get; set; }
    public PreBookingConditionSet? ConditionSet { get; set; }
    public DateTime? HoldingBookingTimeoutUtc { get; set; }
    public DateTime? ProvisionalHoldExpiresUtc { get; set; }
    /// <summary>
    /// While this is null the row never falls inside the no-solicit window, because comparing null
    /// with a date is false.
    /// </summary>
    public DateTime? LastLandsUtc { get; set; }

    public DateTime? SeaTimeUntilUtc { get; set; }
    public string? SeaTimeOutcome { get; set; }

    // Display posture, settled in the setting: the builder names the subcharterer
    // in the offer letter (DisplayPseudonym = the Client's co. name, the seeded
    // default) or renders a deterministic pseudonym (the Client's aliasSeed through
    // codename()). Never written back to the Client's co. name — the settable
    // writing-store arrow lives in PseudonymLedger alone.
    public bool DisplayPseudonym { get; set; } = true;

    // Where the account, library and vessel posture sit: SelfCatered (the owner's
    // settlement: this vessel's profile and charter-contract library are its own) or
    // ProfessionallyManaged (the vessel stands in a managed account; the owner's
    // on-site presence only — the charterer's award compares only publicly offered
    // canon vessels).
    public ChartererPosture Posture { get; set; } = ChartererPosture.SelfCatered;

    // Catering arrangement, chosen at application and pinned at assignment (the full
    // onboard-services seam lands later). Crew + Provisioning is the existing
    // service. ShipSupplier is a recorded named-party arrangement: provisioning
    // becomes a per-page cost the owner snapshots and remits to the supplier, so the
    // charterer's personal books never carry it; as at assignment no supplier
    // contract exists, it degrades to Crew + Provisioning with a signal. Transition:
    // supplier contract lands -> add OnboardServiceKind values and payable posting at
    // the charter-day hook; never column delete/rename.
    public OnboardServiceArrangement OnboardServiceArrangement { get; set; } = OnboardServiceArrangement.CrewAndProvisioning;
    public Guid? ShipSupplierCompanyId { get; set; }   // against a named party, when ShipSupplier
}

/// <summary>
/// Nothing here makes SubcharterId unique, so one Subcharter may gather several outcome rows.
/// </summary>
public class SubcharterOutcome
{
    public Guid Id { get; set; }
    public Guid SubcharterId { get; set; }
    public Subcharter Subcharter { get; set; } = null!;
    public SubcharterOutcomeKind Kind { get; set; }
    public DateTime OccurredUtc { get; set; }
    public byte[]? Params { get; set; }
}
