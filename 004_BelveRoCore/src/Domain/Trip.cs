// A posted charter request in the morning market (contracts.md:
// DEPARTURE WINDOW), with what the firm did with it and how it settled.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using BelveRo.Core.Operators;

namespace BelveRo.Core.Domain;

/// <summary>A posted charter request.</summary>
public sealed class Trip : Entity
{
    /// <summary>The cap on FirstCallReason.</summary>
    public const int FirstCallReasonMax = 256;

    /// <summary>Up to two fuel stops, ';'-joined; legacy trips store one. The plan is chosen when the trip is posted (regions.md: Refuel), so the money and the post-time brief both see the real stops.</summary>
    public string? PlannedFuelStops { get; set; }

    /// <summary>
    /// Nullable here, unlike the CompanyId on most records in this set.
    /// </summary>
    public Guid? CompanyId { get; set; }

    /// <summary>Catalogue seed id; null on charters with no catalogue client.</summary>
    public Guid? ClientId { get; set; }

    /// <summary>
    /// Navigation to the client beside ClientId; ClientName and ClientCompany below are separate
    /// copies that do not follow it.
    /// </summary>
    public Client? Client { get; set; }

    public TripType Type { get; set; }

    public TripStatus Status { get; set; }

    /// <summary>
    /// OriginIcao and DestinationIcao are required; ClientFromIcao and ClientToIcao stay null when
    /// the client's ends match them.
    /// </summary>
    public required string OriginIcao { get; set; }

    public required string DestinationIcao { get; set; }

    /// <summary>Where the client starts, when not the origin.</summary>
    public string? ClientFromIcao { get; set; }

    /// <summary>Where the client ends, when not the destination.</summary>
    public string? ClientToIcao { get; set; }

    /// <summary>
    /// A plain int with no range check in this type.
    /// </summary>
    public int Pax { get; set; }

    /// <summary>The window's opening, in game time.</summary>
    public DateTime DepartureWindowStartUtc { get; set; }

    /// <summary>The window's close, when the charter is no longer accepted.</summary>
    public DateTime DepartureWindowEndUtc { get; set; }

    /// <summary>When the load must be AT the destination; null when there is no latest arrival.</summary>
    public DateTime? DeadlineUtc { get; set; }

    /// <summary>
    /// The game instant the offer lapses on its own (first-call.md: First
    /// call). Null on a remediation charter and on trips seeded before the
    /// column landed.
    /// </summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>Stamped by the accept gesture. Null on demo charters.</summary>
    public DateTime? AcceptedUtc { get; set; }

    /// <summary>
    /// The base price; PricePlusBonus adds the upgrade bonus, reputation bonus and reposition cover
    /// on top of it.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>The itinerary as the desk writes it (regions.md: Stops).</summary>
    public string? ItineraryJson { get; set; }

    /// <summary>
    /// Pre-paid standby days on the booking.
    /// </summary>
    public int StandbyDays { get; set; }

    /// <summary>The availability fee booked with the request.</summary>
    public decimal StandbyAmount { get; set; }

    /// <summary>In-game moment the request went up; default on seeds predating the column.</summary>
    public DateTime PostedUtc { get; set; }

    /// <summary>A fixed add over the price.</summary>
    public decimal LongRangeSurcharge { get; set; }

    /// <summary>The service region (regulations.md: The regions).</summary>
    public string? RegionId { get; set; }

    /// <summary>Bid rounds only: the round's low bidder at the close.</summary>
    public string? TakenByOperatorName { get; set; }

    /// <summary>
    /// Stamped with TakenByOperatorName when a bid round closes to another bidder.
    /// </summary>
    public DateTime? TakenUtc { get; set; }

    /// <summary>
    /// The lowest class the charter accepts; UpgradeBonusPercentPerClass counts steps above it.
    /// </summary>
    public AircraftClass MinClass { get; set; }

    /// <summary>How this charter's money runs (contracts.md: TENDER PROCESS).</summary>
    public TenderKind TenderKind { get; set; }

    /// <summary>When the tender stops taking sealed bids; null on a posted-rate charter.</summary>
    public DateTime? BidClosesUtc { get; set; }

    /// <summary>The tender's key.</summary>
    public string? TenderKey { get; set; }

    /// <summary>The market's quote for the charter (contracts.md: TENDER MARKET).</summary>
    public decimal MarketPrice { get; set; }

    /// <summary>
    /// A flag kept separately from Price; setting Price does not set it.
    /// </summary>
    public bool PriceAgreed { get; set; }

    /// <summary>The aircraft the charter is booked on.</summary>
    public Guid? BookedAircraftId { get; set; }

    /// <summary>The name of whoever the charter was won from.</summary>
    public string? WonFromName { get; set; }

    /// <summary>The flown route's Vincenty distance.</summary>
    public double DistanceNm { get; set; }

    /// <summary>
    /// Stored alongside HourlyRate and BaseAmount; this type does not recompute any one of them
    /// from the others.
    /// </summary>
    public double EstimatedBlockHours { get; set; }

    /// <summary>The hourly rate the pricing used.</summary>
    public decimal HourlyRate { get; set; }

    public decimal BaseAmount { get; set; }

    /// <summary>Airfield, handling and salesman-fee lines baked into the price (charter-billing.md: Fuel and fees).</summary>
    public decimal Fees { get; set; }

    /// <summary>The peak upcharge, for the ledger's reason text.</summary>
    public decimal PeakSurcharge { get; set; }

    /// <summary>The peak active at departure (live-market.md).</summary>
    public string? PeakName { get; set; }

    /// <summary>The bonus percent per class the jet sits up from the charter's ask.</summary>
    public decimal UpgradeBonusPercentPerClass { get; set; }

    /// <summary>The rate paid out to the client, where one applies.</summary>
    public decimal? ClientPayoutPercent { get; set; }

    /// <summary>The generic market's trip-volume weighting for the zone's season (contracts.md: THE GENERIC MARKET).</summary>
    public decimal? DemandPercent { get; set; }

    /// <summary>The market-rate weighting for the zone's season (contracts.md: THE GENERIC MARKET).</summary>
    public decimal? MarketPercent { get; set; }

    /// <summary>
    /// IsPremium, IsFreelance and IsFerry are independent flags; this type does not stop more than
    /// one from being true.
    /// </summary>
    public bool IsPremium { get; set; }

    public bool IsFreelance { get; set; }

    public bool IsFerry { get; set; }

    /// <summary>The captain put on the call.</summary>
    public Guid? CaptainId { get; set; }

    /// <summary>The second officer.</summary>
    public Guid? CopilotId { get; set; }

    /// <summary>The operator flying the charter, by name; null where the firm flies it.</summary>
    public string? OperatorName { get; set; }

    /// <summary>
    /// OperatorId and OperatorAircraftType sit beside OperatorName, which stays null where the firm
    /// flies the charter itself.
    /// </summary>
    public Guid? OperatorId { get; set; }

    public string? OperatorAircraftType { get; set; }

    /// <summary>The request is the player's leg to sell (bid-sheets.md).</summary>
    public bool DirectToPlayer { get; set; }

    /// <summary>The operator's own aircraft flying the leg.</summary>
    public Guid? OperatorAircraftId { get; set; }

    /// <summary>The operator aircraft's registration.</summary>
    public string? OperatorAircraftRegistration { get; set; }

    /// <summary>
    /// Defaults to 0, while PayoutPercent below starts at 100 on every new trip.
    /// </summary>
    public decimal PilotSharePercent { get; set; }

    public decimal PayoutPercent { get; set; } = 100m;

    /// <summary>The client's company on the documents (documents.md: CUSTOMER).</summary>
    public string ClientName { get; set; } = "";

    /// <summary>Optional-requirement caveats attached at match time, for the post-time brief.</summary>
    public string SoftRequirements { get; set; } = "";

    /// <summary>
    /// Briefing and WeatherLog default to empty strings, so neither is ever null on a new trip.
    /// </summary>
    public string Briefing { get; set; } = "";

    public string WeatherLog { get; set; } = "";

    /// <summary>The company the trip is lifted for.</summary>
    public Guid? LiftForCompanyId { get; set; }

    /// <summary>The operator the trip is flown for.</summary>
    public Guid? ForOperatorId { get; set; }

    /// <summary>
    /// ForOperatorName and ForOperatorTripId go with ForOperatorId to name the operator and its own
    /// trip.
    /// </summary>
    public string? ForOperatorName { get; set; }

    public Guid? ForOperatorTripId { get; set; }

    /// <summary>The company the trip was offered to.</summary>
    public Guid? OfferedToCompanyId { get; set; }

    /// <summary>
    /// ReferredByName, ColleagueOfName and AboardNames are plain text with no link to client or
    /// crew rows.
    /// </summary>
    public string? ReferredByName { get; set; }

    public string? ColleagueOfName { get; set; }

    public string? AboardNames { get; set; }

    /// <summary>The subcharter lifting the trip.</summary>
    public Guid? SubcharterId { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of System.Text.Json output, so after a JSON round trip it reads
    /// null.
    /// </summary>
    [JsonIgnore]
    public DateTime? PassOnAtUtc { get; set; }

    /// <summary>
    /// Also skipped by the serializer, unlike PassOnOffer.Reason, which is a stored enum on its own
    /// record.
    /// </summary>
    [JsonIgnore]
    public string? PassOnReason { get; set; }

    /// <summary>
    /// PassedOnById and PassedOnByName are serialized, unlike the pass-on time and reason above.
    /// </summary>
    public Guid? PassedOnById { get; set; }

    public string? PassedOnByName { get; set; }

    /// <summary>
    /// ClientCancelsAtUtc and ClientCancelDue are skipped by the serializer, so a JSON reload drops
    /// them.
    /// </summary>
    [JsonIgnore]
    public DateTime? ClientCancelsAtUtc { get; set; }

    [JsonIgnore]
    public string? ClientCancelDue { get; set; }

    /// <summary>
    /// Serialized, so the cancel reason survives a JSON round trip while the due time and kind
    /// above do not.
    /// </summary>
    public string? ClientCancelReason { get; set; }

    public DateTime? FeeWaivedUtc { get; set; }

    /// <summary>
    /// The first call's one-line reason (booking.md: First call), capped at
    /// FirstCallReasonMax on the write (charterportal.md: Character counts).
    /// </summary>
    public string? FirstCallReason
    {
        // Backed by the C# field keyword: the getter returns whatever the setter stored.
        get;
        // Every write is capped through TextFit.CutOrNull, so a 300-character reason is kept as
        // 255 characters (trailing spaces dropped) plus "…", and null stays null.
        set => field = TextFit.CutOrNull(value, FirstCallReasonMax);
    }

    /// <summary>When the first call for this charter lapses, in game time (booking.md: First call).</summary>
    public DateTime? FirstCallUntilUtc { get; set; }

    /// <summary>The diary entry that locked this charter (booking.md lines 209-213). Null on a charter confirmed without it.</summary>
    public Guid? AgendaEntryId { get; set; }

    /// <summary>The trip this charter answers for as its return leg (docs/routing.md: Trip chains).</summary>
    public Guid? ReturnOfTripId { get; set; }

    /// <summary>The active event's id; null when no event is active.</summary>
    public string? EventId { get; set; }

    /// <summary>Human-readable event label (e.g. the event feed name); null when no event is active.</summary>
    public string? EventName { get; set; }

    /// <summary>How far the event reaches; null where EventId is null (economic-signals.md).</summary>
    public string? EventTier { get; set; }

    /// <summary>
    /// Plain text next to EventId, EventName and EventTier, with no link to them in this type.
    /// </summary>
    public string? WeatherCause { get; set; }

    /// <summary>Which side of the charter the departure window hangs on; None when flexible.</summary>
    public DateTie DatedBy { get; set; }

    /// <summary>
    /// True only when DatedBy is None; any other DateTie value makes the charter dated.
    /// </summary>
    public bool IsFlexible => DatedBy == DateTie.None;

    /// <summary>Scripted earliest departure; null means earliest in-window (live-market.md).</summary>
    public DateTime? EarliestDepartureUtc { get; set; }

    /// <summary>
    /// The client's scripted return moment; null on every other charter and
    /// on every pre-column save.
    /// </summary>
    public DateTime? ClientReturnUtc { get; set; }

    /// <summary>Disruption note for the player (live-market.md: weather, tier, cause, recovery).</summary>
    public string? DisruptionNote { get; set; }

    /// <summary>Event fees charged on the charter (charter-billing.md).</summary>
    public decimal EventFees { get; set; }

    /// <summary>What the event fees were for; null when nothing was charged.</summary>
    public string? EventFeesFor { get; set; }

    /// <summary>A trip posted under a contract.</summary>
    public Guid? ContractId { get; set; }

    /// <summary>
    /// BookedCaptainId and BookedFirstOfficerId are stored apart from CaptainId and CopilotId;
    /// nothing here copies one pair into the other.
    /// </summary>
    public Guid? BookedCaptainId { get; set; }

    public Guid? BookedFirstOfficerId { get; set; }

    /// <summary>
    /// Nullable text, null where no queue problem has been written.
    /// </summary>
    public string? QueueProblem { get; set; }

    /// <summary>
    /// True for every TenderKind except None.
    /// </summary>
    public bool IsTender => TenderKind != TenderKind.None;

    /// <summary>A trip posted under a contract.</summary>
    public bool IsContract => ContractId is not null;

    /// <summary>A trip with a latest arrival the load must make.</summary>
    public bool IsDeadlineJob => DeadlineUtc is not null;

    /// <summary>A trip one of the company's crews flies, with a captain put on the call.</summary>
    public bool IsCrewTrip => CaptainId is not null;

    /// <summary>A trip sold against a jet card.</summary>
    public bool IsJetCardCall => JetCardId is not null;

    /// <summary>The agreement this charter belongs to (customer-favourites.md: multi-client charters).</summary>
    public Guid? AgreementId { get; set; }

    /// <summary>The roadshow the charter came from.</summary>
    public Guid? RoadshowId { get; set; }

    /// <summary>The jet card the charter was sold against (jetcard.md).</summary>
    public Guid? JetCardId { get; set; }

    /// <summary>
    /// CallKeptUtc and CallFailToldUtc are separate nullable stamps.
    /// </summary>
    public DateTime? CallKeptUtc { get; set; }

    public DateTime? CallFailToldUtc { get; set; }

    /// <summary>The aircraft management the charter belongs to.</summary>
    public Guid? ManagementId { get; set; }

    /// <summary>Full load on the owner's own jet.</summary>
    public bool IsOwnerTrip { get; set; }

    /// <summary>The empty-leg offer this trip was generated from (empty-legs.md).</summary>
    public Guid? EmptyLegOfferId { get; set; }

    /// <summary>The reputation bonus on the charter (reputation.md).</summary>
    public decimal ReputationBonusAmount { get; set; }

    /// <summary>Denormalized from Client.Name so lists and letters do not always need the join.</summary>
    public string? ClientCompany { get; set; }

    /// <summary>The client's group this ticket files under (clients.md: ClientGroup).</summary>
    public ClientGroup ClientGroup { get; set; }

    /// <summary>Working-flight banner tag (ops-log.md: Working flight).</summary>
    public bool IsWorkingFlight { get; set; }

    /// <summary>The covered share of the leg (wifi-satcom.md); null until taken.</summary>
    public double? WifiCoveredPercent { get; set; }

    /// <summary>The matcher's answer as JSON (contracts.md: matcher rules).</summary>
    public string? RequestResultsJson { get; set; }

    /// <summary>Where the aircraft repositions from (charter-market.md).</summary>
    public string? RepositionFromIcao { get; set; }

    /// <summary>Distance of the reposition leg.</summary>
    public double RepositionNm { get; set; }

    /// <summary>Longest usable runway at the destination, feet.</summary>
    public double DestinationRunwayFt { get; set; }

    /// <summary>Fuel stops suggested at the counter, ';'-joined.</summary>
    public string? SuggestedFuelStops { get; set; }

    /// <summary>The fuel stops as posted: the suggestion when there is one, else the plan.</summary>
    public string? PostedFuelStops => SuggestedFuelStops ?? PlannedFuelStops;

    /// <summary>Rest stops on the charter.</summary>
    public int RestStops { get; set; }

    /// <summary>What the fuel stops cost.</summary>
    public decimal FuelStopAmount { get; set; }

    /// <summary>What an augmented crew costs on the charter.</summary>
    public decimal AugmentedCrewAmount { get; set; }

    /// <summary>Derived from PlannedFuelStops so the money and the brief cannot drift (contracts.md: FUEL, regions.md: Refuel).</summary>
    public int PlannedFuelStopCount
    {
        // Counts PlannedFuelStops only, not PostedFuelStops, so a counter suggestion never changes
        // this number.
        get
        {
            // Null and empty both count as zero stops.
            if (string.IsNullOrEmpty(PlannedFuelStops))
                return 0;
            // Counts ';'-separated entries, e.g. "EGLL;LFPG" gives 2 and a single legacy stop with
            // no ';' gives 1.
            return PlannedFuelStops.Split(';').Length;
		}
    }

    /// <summary>Quick stops on legs with crew stops (origination.md).</summary>
    public bool QuickStops { get; set; }

    /// <summary>The class-upgrade bonus won at take.</summary>
    public decimal UpgradeBonusAmount { get; set; }

    /// <summary>Where the charter diverted, if it did.</summary>
    public string? DivertedAtIcao { get; set; }

    /// <summary>
    /// ContinuedAfterDiversion goes with DivertedAtIcao; both are stored, neither is derived.
    /// </summary>
    public bool ContinuedAfterDiversion { get; set; }

    /// <summary>
    /// Nullable; null where no weather delay has been set.
    /// </summary>
    public DateTime? WeatherDelayUntilUtc { get; set; }

    public bool WeatherDiversionWaived { get; set; }

    /// <summary>
    /// Nullable; null until a first block-out time is stamped.
    /// </summary>
    public DateTime? FirstBlockOutUtc { get; set; }

    /// <summary>Blocked late (charter-billing.md: Notification).</summary>
    public bool DepartedLate { get; set; }

    /// <summary>
    /// ArrivedLate and DepartedLate are independent flags.
    /// </summary>
    public bool ArrivedLate { get; set; }

    /// <summary>The in-flight prompt's read, memoised so it prompts once; session-only.</summary>
    [JsonIgnore]
    public DateTime? LatePromptedUtc { get; set; }

    /// <summary>
    /// Skipped by the serializer like LatePromptedUtc; the two together record which stop was
    /// prompted and when.
    /// </summary>
    [JsonIgnore]
    public int? LatePromptedStop { get; set; }

    /// <summary>
    /// Outcome and OutcomeNote are written at settlement alongside Revenue, PenaltyAmount and
    /// SettledUtc.
    /// </summary>
    public TripOutcome Outcome { get; set; }

    public string? OutcomeNote { get; set; }

    /// <summary>
    /// A stored figure, separate from the computed PricePlusBonus below, which sums Price,
    /// UpgradeBonusAmount, ReputationBonusAmount and RepositionCoverAmount, e.g. 20,000 + 1,500 +
    /// 500 + 2,000 = 24,000; TimeCreditAmount and ChangeFeeAmount are not part of that sum.
    /// </summary>
    public decimal Revenue { get; set; }

    /// <summary>
    /// Decimal money kept apart from Revenue.
    /// </summary>
    public decimal PenaltyAmount { get; set; }

    /// <summary>
    /// Nullable; null until settlement is stamped.
    /// </summary>
    public DateTime? SettledUtc { get; set; }

	/// <summary>
	/// What the charter pays all told: the price plus the upgrade bonus, the
	/// reputation bonus and the reposition cover.
	/// </summary>
	public decimal PricePlusBonus => Price + UpgradeBonusAmount + ReputationBonusAmount + RepositionCoverAmount;

	/// <summary>Reposition coverage (contracts.md: REPOSITIONING), stamped when the ferry is confirmed.</summary>
	public decimal RepositionCoverAmount { get; set; }

	/// <summary>Loyalty credit for time (contracts.md: Loyalty reimbursement, booking.md: time-for-money agreements).</summary>
	public decimal TimeCreditAmount { get; set; }

    /// <summary>Change fee on the booking (booking.md: repositioning, cancel).</summary>
	public decimal ChangeFeeAmount { get; set; }

	/// <summary>
	/// Initialized to an empty list, so Legs is never null on a newly created trip.
	/// </summary>
	public List<TripLeg> Legs { get; set; } = new();
}
