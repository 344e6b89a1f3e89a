/*
 * Builds the Entity Framework model for the save database: column lengths, keys, indexes and two
 * named global query filters that cover almost every entity. The company filter compares each
 * row's company id with the context's ScopeCompanyId. Because the filter refers to a context
 * member, EF reads its value from the current context instance on every query, so one cached model
 * serves both unscoped sessions (null, every row) and company-scoped ones. Several entities are
 * configured more than once, inline and through separate config methods. Those calls run in order
 * on one builder, so later settings add to or replace earlier ones. A final provider check
 * switches JSON columns to jsonb and adds stored computed columns on PostgreSQL.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class SaveDbContext : DbContext
{
    /// <summary>
    /// EF runs this when it builds the model, normally once per context type, so per-session values
    /// reach queries only through the filter lambdas. Those lambdas capture the context member, not
    /// its value at build time. Each model.Entity call returns the same builder for that type, so
    /// call order matters only where two calls set the same facet.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // The logo attached to a company, a sidecar table — 1:1 with
        // companies.
        model.Entity<BelveRo.Core.Domain.CompanyLogo>(e =>
        {
            // Unique on CompanyId makes the database reject a second logo row for the same
            // company, which is what holds the one-to-one shape.
            e.HasIndex(x => x.CompanyId).IsUnique();
            e.Property(x => x.Hash).HasMaxLength(16);
            // A named filter: queries on logos see only the scoped company's row, or every row
            // when ScopeCompanyId is null. Because it has a name, a query can switch off just this
            // filter through IgnoreQueryFilters with that name, and any other named filter stays
            // in force.
            e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<Company>(e =>
        {
            // Max lengths become sized varchar columns on PostgreSQL. SQLite does not enforce
            // declared text lengths, so a longer value is stored there without error.
            e.Property(x => x.Name).HasMaxLength(100);
            e.Property(x => x.HomeBaseIcao).HasMaxLength(8);
            e.Property(x => x.LogoMark).HasMaxLength(24);
            e.Property(x => x.LogoInitials).HasMaxLength(3);
            e.Property(x => x.LookPrimary).HasMaxLength(7);
            e.Property(x => x.LookSecondary).HasMaxLength(7);
            e.Property(x => x.LogoFont).HasMaxLength(32);
            e.Property(x => x.LogoImageHash).HasMaxLength(16);
            e.Property(x => x.SimBriefIdentity).HasMaxLength(64);

            // Fleet: each aircraft points back at the company that owns it.
            e.HasMany(x => x.Fleet).WithOne().HasForeignKey(x => x.CompanyId);

            // An airline code belongs to at most one active company.
            // Soft-deleted companies and companies without a code don't
            // count.
            e.HasIndex(x => x.AirlineCode).IsUnique()
             .HasDatabaseName("IX_Companies_ActiveAirlineCode")
             .HasFilter("\"AirlineCode\" IS NOT NULL AND \"DeletedUtc\" IS NULL");

            // Human-account ownership, carried as a shadow property so EF
            // can scope by it without it being part of the entity.
            e.Property<System.Guid?>(CompanyAccount);

            // A plain, non-unique index on the shadow account column, so finding the companies of
            // one account does not scan the table. Nothing stops several companies from sharing
            // one account value.
            e.HasIndex(CompanyAccount);

            // A null scope sees every company, any other scope only its own.
            e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.Id == ScopeCompanyId);
        });

        // Company-owned rows: a null scope sees every row, any other scope
        // only its own company's.
        model.Entity<AircraftRental>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        // Each filter in this run reads ScopeCompanyId at query time. With scope 4, a query on
        // these entities gets WHERE CompanyId = 4. With a null scope the condition is always true
        // and every row comes back. The filters act only on reads; they do not check what is
        // written.
        model.Entity<EmptyLegOffer>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<HangarRental>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<OwnedFbo>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<FboContract>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<FboUse>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<FlightLog>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<LedgerEntry>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<Loan>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        // PilotRating and Checkride get more configuration from their config methods further down.
        // Those run on the same builder, so a filter set there under the same name would take the
        // place of this one.
        model.Entity<PilotRating>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<Checkride>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<ReputationEvent>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<Squawk>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<MaintenanceWork>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        model.Entity<TripLeg>().HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);

        // Trips and crew may also belong to no company; those rows stay
        // visible to every scope.
        model.Entity<Trip>().HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null
                 || x.CompanyId == null
                 || x.CompanyId == ScopeCompanyId);
        // The same three-way test as Trip. With scope 4, a crew member whose CompanyId is null or
        // 4 is visible and one whose CompanyId is 9 is hidden. So crew with no company appear in
        // every company's queries.
        model.Entity<CrewMember>().HasQueryFilter(CompanyFilter,
            x => ScopeCompanyId == null
                 || x.CompanyId == null
                 || x.CompanyId == ScopeCompanyId);

        model.Entity<ClientRelation>(ConfigureRelation);
        model.Entity<RivalOffer>(e =>
        {
            e.Property(x => x.ClientName).HasMaxLength(128);
            e.Property(x => x.OperatorName).HasMaxLength(128);
            // A composite index serves queries that fix its leading columns. Here a query seeks
            // CompanyId and Status, then reads ExpiresUtc as a range, for example one company's
            // offers in one status expiring before a given time.
            e.HasIndex(x => new { x.CompanyId, x.Status, x.ExpiresUtc });
            // The client and firm indexes end in CreatedUtc, so one client's or firm's offers can
            // be read in creation order without a separate sort.
            e.HasIndex(x => new { x.ClientId, x.CreatedUtc });
            e.HasIndex(x => new { x.FirmId, x.CreatedUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<UndercutPlay>(e =>
        {
            e.Property(x => x.OperatorName).HasMaxLength(128);
            e.Property(x => x.Summary).HasMaxLength(200);
            // Same shape as the rival-offer index: company and status first, then the decision
            // time as a range for finding plays due for a decision.
            e.HasIndex(x => new { x.CompanyId, x.Status, x.DecidesUtc });
            e.HasIndex(x => new { x.ClientId, x.CreatedUtc });
            e.HasIndex(x => new { x.OperatorId, x.ResolvedUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<OperatorRelation>(ConfigureOperatorRelation);
        model.Entity<OperatorRelationEvent>(e =>
        {
            e.Property(x => x.Kind).HasMaxLength(40);
            e.Property(x => x.RefId).HasMaxLength(64);
            e.Property(x => x.Line).HasMaxLength(240);
            // One event per company, operator, kind and reference.
            e.HasIndex(x => new { x.CompanyId, x.OperatorId, x.Kind, x.RefId }).IsUnique();
            // This second index on the same leading pair ends in AtUtc, giving a time-ordered feed
            // per company and operator. The unique index above can't serve that order because Kind
            // and RefId come before any time column.
            e.HasIndex(x => new { x.CompanyId, x.OperatorId, x.AtUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<OperatorDeal>(e =>
        {
            e.Property(x => x.OperatorName).HasMaxLength(128);
            e.Property(x => x.RegionId).HasMaxLength(64);
            e.Property(x => x.Note).HasMaxLength(400);
            // Status paired with each deadline lets a sweep fetch deals in one status whose answer
            // or close time has passed with a range seek, rather than reading every deal.
            e.HasIndex(x => new { x.Status, x.AnswerDueUtc });
            e.HasIndex(x => new { x.Status, x.ClosesUtc });
            e.HasIndex(x => new { x.OperatorId, x.Status });
            e.HasIndex(x => new { x.CompanyId, x.Status });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<PassOnOffer>(e =>
        {
            e.Property(x => x.OperatorName).HasMaxLength(128);
            // At most one pass-on offer per trip and company.
            e.HasIndex(x => new { x.TripId, x.CompanyId }).IsUnique();
            // Status then ExpiresUtc serves finding offers in a status past their expiry across
            // all companies. The next index narrows the same kind of question to one company.
            e.HasIndex(x => new { x.Status, x.ExpiresUtc });
            e.HasIndex(x => new { x.CompanyId, x.Status });
            e.HasIndex(x => new { x.CompanyId, x.ClientId, x.HoldUntilUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        // Trip is configured in several places: the inline filter above, ConfigureTripEarly here, a
        // SubcharterId index, ConfigureTrip, and extra calls near the end. All run against one
        // builder in this order, so a later setting replaces an earlier one for the same facet.
        model.Entity<Trip>(ConfigureTripEarly);
        model.Entity<TimeAgreement>(e =>
        {
            e.Property(x => x.Kind).HasMaxLength(16);
            e.Property(x => x.Concession).HasMaxLength(16);
            e.HasIndex(x => new { x.ClientId, x.CompanyId, x.CreatedUtc });
            // A plain TripId index. Nothing makes it unique, so one trip may carry several time
            // agreements.
            e.HasIndex(x => x.TripId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<PositioningPlan>(e =>
        {
            e.Property(x => x.Registration).HasMaxLength(12);
            e.Property(x => x.FromIcao).HasMaxLength(8);
            e.Property(x => x.ToIcao).HasMaxLength(8);
            e.Property(x => x.Status).HasMaxLength(16);
            e.Property(x => x.Note).HasMaxLength(300);
            e.HasIndex(x => new { x.CompanyId, x.Status, x.PlannedUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<AircraftType>(ConfigureAircraftType);

        model.Entity<Aircraft>(e =>
        {
            e.Property(x => x.Registration).HasMaxLength(12);
            e.Property(x => x.LocationIcao).HasMaxLength(8);
            e.Property(x => x.FuelOrderFboId).HasMaxLength(64);
            e.Property(x => x.FuelOrderAirportIcao).HasMaxLength(8);
            e.Property(x => x.ParkedFboId).HasMaxLength(64);
            e.Property(x => x.ParkedAtIcao).HasMaxLength(8);
            e.Property(x => x.StandJson).HasMaxLength(512);
            // The database default equals the enum's default member. On insert EF leaves out a
            // column that has a database default when the property still holds the CLR default,
            // and the database then fills in the same value.
            e.Property(x => x.HangarOvernight).HasDefaultValue(default(HangarOvernight));
            e.Property(x => x.RentedOutTo).HasMaxLength(128);
            // A partial index over managed aircraft only. Rows with a null ManagedForClientId are
            // left out, which keeps the index small while still serving lookups by client.
            Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(e.HasIndex(x => x.ManagedForClientId), "\"ManagedForClientId\" IS NOT NULL");
            // Registration is unique only among live aircraft that are not rental copies. Example:
            // a live owned N1 plus a rental row with RentedFromAircraftId set and the same N1 are
            // both allowed, because the rental row is outside this index. A second live owned N1
            // is rejected. Soft-deleting the first N1 frees the registration.
            Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(e.HasIndex(x => x.Registration).IsUnique(), "\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NULL");
            // Rental copies are unique per source among live rows. Aircraft 12 can have at most
            // one non-deleted row with RentedFromAircraftId = 12, and soft-deleted copies don't
            // block a new one.
            Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(e.HasIndex(x => x.RentedFromAircraftId).IsUnique(), "\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NOT NULL");
            // Both named filters apply together, so a query sees only aircraft that are not
            // soft-deleted and belong to the scope. Ignoring one by name leaves the other in
            // force, for example dropping DeletedFilter to list a company's removed aircraft.
            e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
            // The Restrict rule on the type relationship below counts every referencing row, so
            // soft-deleted aircraft, hidden from queries by DeletedFilter, still block removing
            // their type.
            e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
            // An aircraft type cannot be removed while aircraft still use it.
            e.HasOne(x => x.Type).WithMany().HasForeignKey(x => x.AircraftTypeId).OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<PilotRating>(ConfigurePilotRating);

        model.Entity<Checkride>(ConfigureCheckride);

        model.Entity<Operator>(ConfigureOperator);

        model.Entity<OperatorStation>(ConfigureOperatorStation);

        model.Entity<OperatorReaction>(e =>
        {
            // Putting the filter before the columns changes nothing; EF reads the whole builder
            // before it produces the model.
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
            e.Property(x => x.RegionId).HasMaxLength(64);
            e.Property(x => x.OperatorName).HasMaxLength(128);
            e.Property(x => x.Routes).HasMaxLength(256);
            e.Property(x => x.Icao).HasMaxLength(8);
            e.Property(x => x.CrewName).HasMaxLength(128);
            e.HasIndex(x => new { x.CompanyId, x.Status });
            e.HasIndex(x => new { x.RegionId, x.Status });
        });

        model.Entity<Subcharter>(e =>
        {
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
            e.Property(x => x.OperatorName).HasMaxLength(128);
            e.Property(x => x.Registration).HasMaxLength(12);
            e.Property(x => x.TypeName).HasMaxLength(128);
            e.Property(x => x.Seed).HasMaxLength(64);
            e.HasIndex(x => new { x.Status, x.SetsOffUtc });
            // OperatorAircraftId then Status lets one operator aircraft's subcharters in a given
            // status be found without scanning.
            e.HasIndex(x => new { x.OperatorAircraftId, x.Status });
            e.HasIndex(x => x.TripId);
            e.HasIndex(x => new { x.OperatorId, x.ClientId, x.ConfirmedUtc });
            e.HasIndex(x => new { x.CompanyId, x.ConfirmedUtc });
        });

        // Indexes Trip.SubcharterId so a subcharter's trip can be found from the subcharter's id.
        // Subcharter already indexes TripId for the other direction.
        model.Entity<Trip>()
            .HasIndex(x => x.SubcharterId)
            ;

        model.Entity<OperatorFormerName>(ConfigureOperatorFormerName);

        model.Entity<OperatorAircraft>(ConfigureOperatorAircraft);

        model.Entity<Client>(ConfigureClient);
        // ConfigureTrip runs after ConfigureTripEarly and the inline Trip calls, so its settings win
        // where they overlap.
        model.Entity<Trip>(ConfigureTrip);

        model.Entity<Contract>(e =>
        {
            e.Property(x => x.ContractKey).HasMaxLength(200);
            // ContractKey is unique across all contracts, whatever their company or status, so
            // inserting a second contract with an existing key fails at SaveChanges.
            e.HasIndex(x => x.ContractKey).IsUnique();
            e.Property(x => x.ClientName).HasMaxLength(128);
            e.Property(x => x.ClientCompany).HasMaxLength(128);
            e.Property(x => x.RegionId).HasMaxLength(64);
            e.Property(x => x.OriginIcao).HasMaxLength(8);
            e.Property(x => x.DestinationIcao).HasMaxLength(8);
            e.Property(x => x.Team).HasMaxLength(128);
            e.Property(x => x.TakenByOperatorName).HasMaxLength(128);
            // Queryable by lifecycle within a region.
            e.HasIndex(x => new { x.Status, x.RegionId });
            e.HasIndex(x => x.CompanyId);
            e.HasIndex(x => x.ClientId);
            e.HasIndex(x => x.FirmId);
            // Contracts with a null CompanyId are visible to every scope. With scope 4, a query
            // returns unassigned contracts plus company 4's and hides other companies'.
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<ContractOccurrence>(e =>
        {
            e.Property(x => x.FromIcao).HasMaxLength(8);
            e.Property(x => x.ToIcao).HasMaxLength(8);
            // ContractId then Sequence returns a contract's occurrences in sequence order. The
            // index is not unique, so it does not stop two occurrences from sharing a sequence
            // number.
            e.HasIndex(x => new { x.ContractId, x.Sequence });
            e.HasIndex(x => x.TripId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<ContractBid>(e =>
        {
            // Bids carry both filters. A soft-deleted bid disappears from every query, and a live
            // bid is hidden only when it belongs to another company. Bids with no CompanyId stay
            // visible to all.
            e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
            e.HasIndex(x => x.ContractId);
            e.Property(x => x.BidderName).HasMaxLength(128);
            e.Property(x => x.AircraftType).HasMaxLength(64);
        });
        model.Entity<TravelAgreement>(e =>
        {
            e.Property(x => x.AgreementKey).HasMaxLength(200);
            // AgreementKey is unique over every agreement row, open or closed, so a key can't be
            // reused.
            e.HasIndex(x => x.AgreementKey).IsUnique();
            e.Property(x => x.FirmName).HasMaxLength(160);
            e.Property(x => x.RegionId).HasMaxLength(64);
            e.Property(x => x.HqIcao).HasMaxLength(8);
            e.Property(x => x.HolderName).HasMaxLength(128);
            e.Property(x => x.EndNote).HasMaxLength(200);
            e.HasIndex(x => new { x.FirmId, x.Status });
            e.HasIndex(x => new { x.Status, x.BidsCloseUtc });
            // Status with NextReviewUtc lets a sweep pick up agreements in a status whose review
            // time has passed.
            e.HasIndex(x => new { x.Status, x.NextReviewUtc });
            e.HasIndex(x => x.CompanyId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<AgreementBid>(e =>
        {
            e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
            e.HasIndex(x => x.AgreementId);
            e.Property(x => x.BidderName).HasMaxLength(128);
            e.Property(x => x.AircraftType).HasMaxLength(64);
        });
        model.Entity<WorldRollMark>(ConfigureWorldRollMark);
        model.Entity<Roadshow>(ConfigureRoadshow);
        model.Entity<JetCard>(e =>
        {
            e.Property(x => x.HolderName).HasMaxLength(160);
            e.Property(x => x.HomeIcao).HasMaxLength(8);
            e.HasIndex(x => new { x.CompanyId, x.Status });
            e.HasIndex(x => new { x.Status, x.ClientId });
            // A partial index that leaves out cards with no firm. It is not unique, so one firm
            // may hold several cards.
            e.HasIndex(x => x.FirmId).HasFilter("\"FirmId\" IS NOT NULL");
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<ManagementAgreement>(e =>
        {
            e.Property(x => x.OwnerName).HasMaxLength(160);
            e.Property(x => x.TypeName).HasMaxLength(64);
            e.Property(x => x.Registration).HasMaxLength(12);
            e.Property(x => x.BaseIcao).HasMaxLength(8);
            e.Property(x => x.MissesJson).HasMaxLength(1024);
            e.Property(x => x.LastReviewJson).HasMaxLength(4096);
            e.HasIndex(x => new { x.CompanyId, x.Status });
            e.HasIndex(x => new { x.Status, x.ClientId });
            // These partial indexes leave out agreements with no aircraft or no firm. They are not
            // unique, so one aircraft may appear in several agreements.
            e.HasIndex(x => x.AircraftId)
                .HasFilter("\"AircraftId\" IS NOT NULL");
            e.HasIndex(x => x.FirmId)
                .HasFilter("\"FirmId\" IS NOT NULL");
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });
        // ConfigureAircraftRental runs after the inline company filter set for rentals earlier. The
        // open-rentals index is added near the end.
        model.Entity<AircraftRental>(ConfigureAircraftRental);
        model.Entity<TenderBid>(e =>
        {
            e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
            // Same two-filter rule as contract bids: soft-deleted tender bids are always hidden,
            // unassigned ones are visible to every scope.
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
            e.HasIndex(x => x.TripId);
            e.Property(x => x.BidderName).HasMaxLength(128);
            e.Property(x => x.AircraftType).HasMaxLength(64);
            e.Property(x => x.VouchedByName).HasMaxLength(128);
        });
        model.Entity<ReputationEvent>(ConfigureReputationEvent);
        model.Entity<HangarRental>(ConfigureHangarRental);
        model.Entity<FboContract>(ConfigureFboContract);
        model.Entity<FboUse>(ConfigureFboUse);
        model.Entity<OwnedFbo>(ConfigureOwnedFbo);
        model.Entity<CrewMember>(ConfigureCrewMember);
        model.Entity<Squawk>(ConfigureSquawk);
        model.Entity<MaintenanceWork>(ConfigureMaintenanceWork);
        // The aircraft marketplace.
        model.Entity<AircraftListing>(ConfigureAircraftListing);
        model.Entity<TypeMarket>(ConfigureTypeMarket);
        model.Entity<MarketRegion>(MarketRegionConfig);
        model.Entity<MarketEvent>(MarketEventConfig);
        model.Entity<MarketSnapshot>(MarketSnapshotConfig);
        model.Entity<MarketDayTotal>(MarketDayTotalConfig);
        model.Entity<MarketTakeUpTotal>(MarketTakeUpTotalConfig);
        model.Entity<BelveRo.Core.Weather.AirportDisruption>(AirportDisruptionConfig);

        model.Entity<BelveRo.Core.Events.EventSlot>(EventSlotConfig);
        model.Entity<BelveRo.Core.News.WeeklyReport>(WeeklyReportConfig);
        model.Entity<NewsItem>(e =>
        {
            // The database generates Id on insert, so a new item is added with the default key and
            // EF reads back the assigned value after SaveChanges.
            e.Property(x => x.Id).ValueGeneratedOnAdd();
            e.Property(x => x.Kind).HasMaxLength(64);
            e.Property(x => x.Key).HasMaxLength(200);
            e.Property(x => x.Headline).HasMaxLength(200);
            e.Property(x => x.Detail).HasMaxLength(400);
            e.Property(x => x.RegionId).HasMaxLength(64);
            e.Property(x => x.Icao).HasMaxLength(8);
            e.Property(x => x.Tone).HasMaxLength(16);
            // Key is indexed but not unique, so several items may share a key and a lookup by key
            // returns all of them.
            e.HasIndex(x => x.Key);
            e.HasIndex(x => x.AtUtc);
            e.HasIndex(x => new { x.OperatorId, x.AtUtc });
            e.HasIndex(x => new { x.Kind, x.AtUtc });
            e.HasIndex(x => new { x.Scope, x.RegionId });
            e.HasIndex(x => x.CompanyId);
            // News with no company is visible to every scope, while company-specific items show
            // only to their own company or to an unscoped session.
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null
                     || x.CompanyId == null
                     || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<FboArrivalDay>(FboArrivalDayConfig);
        model.Entity<TripLeg>(TripLegConfig);

        // Recorded flights: the session, its track points and the
        // per-session trace, recording and stream data.
        model.Entity<FlightSession>(e =>
        {
            e.Property(x => x.ClientFlightId).HasMaxLength(200);
            e.Property(x => x.Phase).HasMaxLength(32);
            e.Property(x => x.ReviewedBy).HasMaxLength(256);
            // CompanyId with ClientFlightId finds a company's session for a client-side flight id.
            // The index is not unique, so that id can appear in more than one session.
            e.HasIndex(x => new { x.CompanyId, x.ClientFlightId });
            e.HasIndex(x => new { x.Status, x.FinishedUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<FlightTrackPoint>(e =>
        {
            e.Property(x => x.Id).ValueGeneratedOnAdd();
            e.Property(x => x.Phase).HasMaxLength(32);
            e.HasIndex(x => new { x.SessionId, x.WallUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<FlightTraceData>(e =>
        {
            // Keyed by SessionId alone, so each session has at most one trace row. The recording
            // data below follows the same rule.
            e.HasKey(x => x.SessionId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<FlightRecordingData>(e =>
        {
            e.HasKey(x => x.SessionId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<FlightStreamChunk>(e =>
        {
            // SessionId plus Sequence is the chunk's identity, so storing the same sequence twice
            // for one session fails. The key's index also serves reading a session's chunks
            // ordered by sequence.
            e.HasKey(x => new { x.SessionId, x.Sequence });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        // Per-aircraft options: one live row per aircraft and item.
        model.Entity<AircraftOption>(e =>
        {
            // Uniqueness holds only among live rows. Aircraft 12 may have one live row per item
            // plus any number of soft-deleted rows for that item, so re-adding an item works once
            // the old row has DeletedUtc set.
            Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(e.HasIndex(x => new { x.AircraftId, x.Item }).IsUnique(), "\"DeletedUtc\" IS NULL");
            e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
            e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<ClientAgendaEntry>(ClientAgendaEntryConfig);
        model.Entity<ClientProject>(ClientProjectConfig);
        model.Entity<Firm>(FirmConfig);

        model.Entity<WorldSecretRow>(WorldSecretRowConfig);

        // WorldSecretRow gets two configuration passes in this order. WorldSecretRowLateConfig
        // runs second, so whatever it sets on a facet already set by WorldSecretRowConfig wins.
        model.Entity<WorldSecretRow>(WorldSecretRowLateConfig);

        model.Entity<FirmAccount>(ConfigureFirmAccount);

        model.Entity<ClientHistory>(ConfigureClientHistory);
        model.Entity<ClientComplaint>(e =>
        {
            e.Property(x => x.ClientName).HasMaxLength(128);
            e.Property(x => x.Line).HasMaxLength(600);
            e.HasIndex(x => new { x.CompanyId, x.ClientId });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<ClientContact>(e =>
        {
            e.Property(x => x.Kind).HasMaxLength(16);
            e.Property(x => x.AirportIcao).HasMaxLength(8);
            e.Property(x => x.ToName).HasMaxLength(128);
            e.Property(x => x.Channel).HasMaxLength(16);
            e.Property(x => x.Reply).HasMaxLength(600);
            e.Property(x => x.ReplyKind).HasMaxLength(16);
            e.Property(x => x.Remedy).HasMaxLength(16);
            e.Property(x => x.Result).HasMaxLength(16);
            // DataJson stays a bounded string column on every provider. Only the Client, Trip,
            // TripLeg and FlightSession JSON columns switch to jsonb on PostgreSQL.
            e.Property(x => x.DataJson).HasMaxLength(2000);
            e.Property(x => x.Line).HasMaxLength(600);
            e.HasIndex(x => new { x.CompanyId, x.TripId });
            e.HasIndex(x => new { x.CompanyId, x.ClientId, x.SentUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<TripHappening>(e =>
        {
            e.Property(x => x.ClientName).HasMaxLength(128);
            e.Property(x => x.FromIcao).HasMaxLength(8);
            e.Property(x => x.ToIcao).HasMaxLength(8);
            e.Property(x => x.Outcome).HasMaxLength(400);
            e.Property(x => x.OfferIcao).HasMaxLength(8);
            e.HasIndex(x => x.TripId);
            e.HasIndex(x => x.AnswerByUtc);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<LegService>(e =>
        {
            e.Property(x => x.AirportIcao).HasMaxLength(8);
            e.HasIndex(x => x.TripId);
            // One service per leg per kind.
            e.HasIndex(x => new { x.LegId, x.Kind }).IsUnique();
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<CrewLeg>(e =>
        {
            e.Property(x => x.FromIcao).HasMaxLength(8);
            e.Property(x => x.ToIcao).HasMaxLength(8);
            e.Property(x => x.AlternateIcao).HasMaxLength(8);
            e.Property(x => x.ArrivalIcao).HasMaxLength(8);
            e.HasIndex(x => x.NextMomentUtc);
            e.HasIndex(x => x.TripId);
            // Each seat column has its own index, so legs can be found for a crew member in any
            // one seat. Finding every leg of one pilot means checking all four columns.
            e.HasIndex(x => x.CaptainId);
            e.HasIndex(x => x.FirstOfficerId);
            e.HasIndex(x => x.ReliefPilotId);
            e.HasIndex(x => x.ReliefPilot2Id);
            // The pilot lists are not stored; the per-seat columns are.
            e.Ignore(x => x.PilotIds);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<CrewDutyPeriod>(e =>
        {
            // CrewMemberId then EndUtc gives one crew member's duty periods ordered by end time,
            // so the latest period ending before a given time is a short seek.
            e.HasIndex(x => new { x.CrewMemberId, x.EndUtc });
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<TripReliefPilot>(e =>
        {
            // One relief pilot per seat on a trip. The same crew member can still hold seats on
            // several trips, which is why CrewMemberId has only a plain index.
            e.HasIndex(x => new { x.TripId, x.Seat }).IsUnique();
            e.HasIndex(x => x.CrewMemberId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<Trip>().HasIndex(x => x.ForOperatorTripId);
        model.Entity<Trip>().Property(x => x.ForOperatorName).HasMaxLength(128);

        model.Entity<TravelTicket>(e =>
        {
            e.Property(x => x.PassengerName).HasMaxLength(128);
            e.Property(x => x.FromIcao).HasMaxLength(8);
            e.Property(x => x.ToIcao).HasMaxLength(8);
            e.Property(x => x.Reference).HasMaxLength(8);
            e.Property(x => x.Seat).HasMaxLength(8);
            e.Property(x => x.Carrier).HasMaxLength(128);
            e.HasIndex(x => new { x.CompanyId, x.ArrivesUtc });
            e.HasIndex(x => x.TripLegId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });
        model.Entity<CrewTraining>(e =>
        {
            e.Property(x => x.PilotName).HasMaxLength(128);
            e.Property(x => x.Code).HasMaxLength(32);
            e.Property(x => x.Name).HasMaxLength(128);
            e.Property(x => x.SchoolName).HasMaxLength(128);
            e.Property(x => x.AirportIcao).HasMaxLength(8);
            e.HasIndex(x => new { x.CompanyId, x.Status, x.EndsUtc });
            e.HasIndex(x => x.CrewMemberId);
            e.HasQueryFilter(CompanyFilter,
                x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        });

        model.Entity<BelveRo.Core.ModelScans.ModelSubmission>(ModelSubmissionConfig);
        model.Entity<BelveRo.Core.ModelScans.SimModelAlias>(SimModelAliasConfig);
        model.Entity<BelveRo.Core.ModelScans.TypeAddition>(TypeAdditionConfig);
        model.Entity<BelveRo.Core.ModelScans.TypeFigureFill>(TypeFigureFillConfig);
        model.Entity<FlightLog>(FlightLogConfig);
        model.Entity<LedgerEntry>(LedgerEntryConfig);
        // AircraftConfig runs after the inline Aircraft block above, on the same builder, so it
        // can add to or replace those settings.
        model.Entity<Aircraft>(AircraftConfig);
        // Index over each company's open rentals.
        model.Entity<AircraftRental>().HasIndex(x => x.CompanyId, "IX_AircraftRentals_CompanyId_Open").HasFilter("\"EndedUtc\" IS NULL");
        model.Entity<CrewMember>(CrewMemberLateConfig);
        // This index covers all companies, by status and end time, alongside the per-company one
        // set inline.
        model.Entity<CrewTraining>().HasIndex(x => new { x.Status, x.EndsUtc });
        model.Entity<HangarRental>(HangarRentalLateConfig);
        // Index over each company's FBOs that are still held.
        model.Entity<OwnedFbo>().HasIndex(x => x.CompanyId, "IX_OwnedFbos_CompanyId_Held").HasFilter("\"SoldUtc\" IS NULL");
        model.Entity<FboContract>(FboContractLateConfig);
        model.Entity<FboUse>().HasIndex(x => new { x.Kind, x.AtUtc });
        // A partial index holding only options that have a next fee time, so a fee sweep reads
        // just those rows.
        model.Entity<AircraftOption>().HasIndex(x => x.NextFeeUtc).HasFilter("\"NextFeeUtc\" IS NOT NULL");
        model.Entity<Company>().HasIndex(x => x.FinanceCheckedUtc);
        model.Entity<Loan>().HasIndex(x => new { x.Status, x.NextDueUtc });
        model.Entity<EmptyLegOffer>().HasIndex(x => x.Status);

        // A second configuration of TripHappening. This action only adds an index next to those
        // set earlier.
        model.Entity<TripHappening>(e =>
        {
            // The judge sweep asks for exactly these two columns.
            e.HasIndex(x => new { x.Choice, x.Judged });
        });

        // ClientContactConfig runs after the inline ClientContact block, so overlapping settings
        // from it win.
        model.Entity<ClientContact>(ClientContactConfig);

        // undecided sweep filters by Status.
        model.Entity<Contract>().HasIndex(x => x.Status);

        // Postgres stores the JSON columns as jsonb and derives the
        // client's industry and states from the profile as stored
        // computed columns.
        if (DatabaseProvider.IsPostgres(Database))
        {
            // jsonb stores parsed JSON, so on PostgreSQL writing text that is not valid JSON
            // fails. On SQLite the same text is accepted as it is.
            model.Entity<Client>().Property(x => x.Profile).HasColumnType("jsonb");
            // PostgreSQL fills stored computed columns on every insert or update from Profile. ->>
            // returns the member as text, or null when Profile lacks it. EF never writes these
            // columns, and as shadow properties they can be read only through EF.Property with
            // these names.
            model.Entity<Client>().Property<string?>(ClientIndustry).HasComputedColumnSql("\"Profile\"->>'Industry'", stored: true);
            // If Profile's States member is an array, ->> yields its JSON text, for example
            // '["CA","NY"]', as one string rather than separate values.
            model.Entity<Client>().Property<string?>(ClientStates).HasComputedColumnSql("\"Profile\"->>'States'", stored: true);
            model.Entity<Client>().Property(x => x.Household).HasColumnType("jsonb");
            model.Entity<Trip>().Property(x => x.ItineraryJson).HasColumnType("jsonb");
            model.Entity<Trip>().Property(x => x.RequestResultsJson).HasColumnType("jsonb");
            model.Entity<TripLeg>().Property(x => x.OfpDetailsJson).HasColumnType("jsonb");
            model.Entity<TripLeg>().Property(x => x.TailCabinJson).HasColumnType("jsonb");
            model.Entity<FlightSession>().Property(x => x.TrackJson).HasColumnType("jsonb");
            // Status is a concurrency token only on PostgreSQL. Updates and deletes of a trip put
            // the originally loaded Status in their WHERE clause. If another session changed it
            // first, no row matches and SaveChanges throws DbUpdateConcurrencyException. On SQLite
            // no such check happens.
            model.Entity<Trip>().Property(x => x.Status).IsConcurrencyToken();
        }
    }
}
