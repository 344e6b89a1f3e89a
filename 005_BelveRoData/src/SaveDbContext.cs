/*
 * Defines the Entity Framework Core context for one saved game. It exposes a set for each stored
 * entity type, fixes the company scope when it is built, and sets store-wide rules for how dates
 * and enums are written. Callers pass options and, optionally, a clock. The constructor reads the
 * current company scope once. EF then calls OnConfiguring for every instance, while
 * ConfigureConventions runs only when a model is built for a new cache key, and that model is
 * reused afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.ModelScans;
using BelveRo.Core.News;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// The save database. ScopeCompanyId is captured from CompanyScope at
/// construction.
/// </summary>
public sealed partial class SaveDbContext : DbContext
{
    /// <summary>
    /// The clock is fixed for the life of the context and is never null, because the constructor
    /// falls back to the system clock. A test can pass its own TimeProvider to control time.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// The options usually come from dependency injection. The time provider is optional, so code
    /// that builds a context by hand with only options still gets the system clock.
    /// </summary>
    public SaveDbContext(DbContextOptions<SaveDbContext> options,
                         TimeProvider? timeProvider = null) : base(options)
    {
        _time = timeProvider ?? TimeProvider.System;
        // The scope is read once and the property has no setter. Changing CompanyScope.Current
        // later does not re-scope a context that already exists, so a context must be created
        // after the company is switched.
        ScopeCompanyId = CompanyScope.Current;
    }

    /// <summary>
    /// These are const fields, so their values are copied into every calling assembly at compile
    /// time. Changing one of these strings means rebuilding those callers, or they will keep the
    /// old text.
    /// </summary>
    public const string DeletedFilter = "Deleted";
    public const string CompanyFilter = "Company";
    public const string ClientIndustry = "Industry";
    public const string ClientStates = "StatesJson";
    public const string CompanyAccount = "AccountId";

    /// <summary>The company this context is scoped to (captured at construction).</summary>
    public Guid? ScopeCompanyId { get; }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and has no backing field. Because EF Core
    /// finds public DbSet properties on the context, each type listed here becomes part of the
    /// model. By convention, each table takes the property's name, not the type's name.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<CompanyLogo> CompanyLogos => Set<CompanyLogo>();
    public DbSet<AircraftType> AircraftTypes => Set<AircraftType>();
    public DbSet<Aircraft> Aircraft => Set<Aircraft>();
    public DbSet<Client> Clients => Set<Client>();
    public DbSet<Trip> Trips => Set<Trip>();
    public DbSet<TripLeg> TripLegs => Set<TripLeg>();
    public DbSet<FlightLog> FlightLogs => Set<FlightLog>();
    public DbSet<LedgerEntry> LedgerEntries => Set<LedgerEntry>();
    public DbSet<PilotRating> PilotRatings => Set<PilotRating>();
    public DbSet<Checkride> Checkrides => Set<Checkride>();
    public DbSet<Operator> Operators => Set<Operator>();
    public DbSet<OperatorFormerName> OperatorFormerNames => Set<OperatorFormerName>();
    public DbSet<Subcharter> Subcharters => Set<Subcharter>();
    public DbSet<OperatorAircraft> OperatorAircraft => Set<OperatorAircraft>();
    public DbSet<OperatorStation> OperatorStations => Set<OperatorStation>();
    public DbSet<OperatorReaction> OperatorReactions => Set<OperatorReaction>();
    public DbSet<MarketRegion> MarketRegions => Set<MarketRegion>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<AircraftListing> AircraftListings => Set<AircraftListing>();
    public DbSet<TypeMarket> TypeMarkets => Set<TypeMarket>();
    public DbSet<Squawk> Squawks => Set<Squawk>();
    public DbSet<MaintenanceWork> MaintenanceWorks => Set<MaintenanceWork>();
    public DbSet<SimModelAlias> SimModelAliases => Set<SimModelAlias>();
    public DbSet<TypeAddition> TypeAdditions => Set<TypeAddition>();
    public DbSet<TypeFigureFill> TypeFigureFills => Set<TypeFigureFill>();
    public DbSet<ModelSubmission> ModelSubmissions => Set<ModelSubmission>();
    /// <summary>
    /// Because of that naming convention, CrewMember rows go in a table named Crew. In the same
    /// way, CrewDutyPeriod is stored as CrewDuties, FlightTraceData as FlightTraces and
    /// WorldSecretRow as WorldSecrets.
    /// </summary>
    public DbSet<CrewMember> Crew => Set<CrewMember>();
    public DbSet<HangarRental> HangarRentals => Set<HangarRental>();
    public DbSet<OwnedFbo> OwnedFbos => Set<OwnedFbo>();
    public DbSet<FboContract> FboContracts => Set<FboContract>();
    public DbSet<FboUse> FboUses => Set<FboUse>();
    public DbSet<ReputationEvent> ReputationEvents => Set<ReputationEvent>();
    public DbSet<EmptyLegOffer> EmptyLegOffers => Set<EmptyLegOffer>();
    public DbSet<TenderBid> TenderBids => Set<TenderBid>();
    public DbSet<AircraftRental> AircraftRentals => Set<AircraftRental>();
    public DbSet<ClientRelation> ClientRelations => Set<ClientRelation>();
    public DbSet<RivalOffer> RivalOffers => Set<RivalOffer>();
    public DbSet<UndercutPlay> UndercutPlays => Set<UndercutPlay>();
    public DbSet<OperatorDeal> OperatorDeals => Set<OperatorDeal>();
    public DbSet<OperatorRelation> OperatorRelations => Set<OperatorRelation>();
    public DbSet<OperatorRelationEvent> OperatorRelationEvents => Set<OperatorRelationEvent>();
    public DbSet<PassOnOffer> PassOnOffers => Set<PassOnOffer>();
    public DbSet<TimeAgreement> TimeAgreements => Set<TimeAgreement>();
    public DbSet<PositioningPlan> PositioningPlans => Set<PositioningPlan>();
    public DbSet<MarketEvent> MarketEvents => Set<MarketEvent>();
    public DbSet<NewsItem> NewsItems => Set<NewsItem>();
    public DbSet<WeeklyReport> WeeklyReports => Set<WeeklyReport>();
    public DbSet<FboArrivalDay> FboArrivalDays => Set<FboArrivalDay>();
    public DbSet<MarketSnapshot> MarketSnapshots => Set<MarketSnapshot>();
    public DbSet<MarketDayTotal> MarketDayTotals => Set<MarketDayTotal>();
    public DbSet<MarketTakeUpTotal> MarketTakeUpTotals => Set<MarketTakeUpTotal>();
    public DbSet<FlightSession> FlightSessions => Set<FlightSession>();
    public DbSet<FlightTrackPoint> FlightTrackPoints => Set<FlightTrackPoint>();
    public DbSet<FlightTraceData> FlightTraces => Set<FlightTraceData>();
    public DbSet<FlightRecordingData> FlightRecordings => Set<FlightRecordingData>();
    public DbSet<FlightStreamChunk> FlightStreamChunks => Set<FlightStreamChunk>();
    public DbSet<AircraftOption> AircraftOptions => Set<AircraftOption>();
    public DbSet<LegService> LegServices => Set<LegService>();
    public DbSet<TripHappening> TripHappenings => Set<TripHappening>();
    public DbSet<ClientComplaint> ClientComplaints => Set<ClientComplaint>();
    public DbSet<ClientContact> ClientContacts => Set<ClientContact>();
    public DbSet<ClientAgendaEntry> ClientAgendaEntries => Set<ClientAgendaEntry>();
    public DbSet<ClientHistory> ClientHistories => Set<ClientHistory>();
    public DbSet<Firm> Firms => Set<Firm>();
    public DbSet<ClientProject> ClientProjects => Set<ClientProject>();
    public DbSet<FirmAccount> FirmAccounts => Set<FirmAccount>();
    public DbSet<WorldSecretRow> WorldSecrets => Set<WorldSecretRow>();
    public DbSet<Contract> Contracts => Set<Contract>();
    public DbSet<ContractOccurrence> ContractOccurrences => Set<ContractOccurrence>();
    public DbSet<ContractBid> ContractBids => Set<ContractBid>();
    public DbSet<TravelAgreement> TravelAgreements => Set<TravelAgreement>();
    public DbSet<AgreementBid> AgreementBids => Set<AgreementBid>();
    public DbSet<Roadshow> Roadshows => Set<Roadshow>();
    public DbSet<WorldRollMark> WorldRollMarks => Set<WorldRollMark>();
    public DbSet<JetCard> JetCards => Set<JetCard>();
    public DbSet<ManagementAgreement> ManagementAgreements => Set<ManagementAgreement>();
    public DbSet<CrewLeg> CrewLegs => Set<CrewLeg>();
    public DbSet<CrewDutyPeriod> CrewDuties => Set<CrewDutyPeriod>();
    public DbSet<TripReliefPilot> TripReliefPilots => Set<TripReliefPilot>();
    public DbSet<TravelTicket> TravelTickets => Set<TravelTicket>();
    public DbSet<CrewTraining> CrewTrainings => Set<CrewTraining>();
    public DbSet<AirportDisruption> AirportDisruptions => Set<AirportDisruption>();
    public DbSet<EventSlot> EventSlots => Set<EventSlot>();

    /// <summary>
    /// OnConfiguring runs for every context instance after the constructor options have been
    /// applied. Both additions below therefore take effect no matter how the caller built its
    /// options.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // The model cache key folds in the provider.
        options.ReplaceService<IModelCacheKeyFactory, ProviderModelCacheKeyFactory>();
        // The same interceptor object is registered on each new context, so any state it keeps is
        // shared across all of them.
        options.AddInterceptors(WorkTally.Interceptor);
    }

    /// <summary>
    /// These conventions are applied before any per-entity configuration is read. Any property that
    /// sets its own conversion overrides them.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // DateTime values are stored as UTC; enums are stored as strings.
        builder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        // Properties<Enum>() reaches every enum type, because the base Enum type matches all of
        // them. Values are stored by member name, so renaming a member leaves older rows holding
        // text that no longer maps back to a value. Sorting on an enum column in SQL follows the
        // alphabetical order of the names, not the numeric order of the values.
        builder.Properties<Enum>().HaveConversion<string>().HaveMaxLength(32);
    }
}
