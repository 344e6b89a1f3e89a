/*
 * Sets up the save database's entity mappings for trips, subcharters, contracts, bids, agreements,
 * jet cards, news and flight recordings. Each Configure method takes one entity's builder and adds
 * column lengths, indexes, keys and named query filters. Every entity gets a CompanyFilter that
 * compares its CompanyId with the context's ScopeCompanyId. A null scope shows all companies,
 * while a set scope narrows every query. Some entities also let rows with a null CompanyId through
 * as shared data, and bid and option entities add a separate DeletedFilter that hides soft-deleted
 * rows.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class SaveDbContext
{
    private void ConfigureOperatorReaction(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<OperatorReaction> e)
    {
        // ScopeCompanyId is read from the context instance each time a query runs, so one model
        // serves every scope. With scope 7, a row of company 3 is hidden and a row of company 7
        // shows; with a null scope, both show.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.OperatorName).HasMaxLength(128);
        e.Property(x => x.Routes).HasMaxLength(256);
        e.Property(x => x.Icao).HasMaxLength(8);
        e.Property(x => x.CrewName).HasMaxLength(128);
        // The CompanyId and Status pair mirrors the scoped filter plus a status lookup, and the
        // RegionId and Status pair covers region-wide reads.
        e.HasIndex(x => new { x.CompanyId, x.Status });
        e.HasIndex(x => new { x.RegionId, x.Status });
    }

    private void ConfigureSubcharter(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Subcharter> e)
    {
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null || x.CompanyId == ScopeCompanyId);
        e.Property(x => x.OperatorName).HasMaxLength(128);
        e.Property(x => x.Registration).HasMaxLength(12);
        e.Property(x => x.TypeName).HasMaxLength(128);
        e.Property(x => x.Seed).HasMaxLength(64);

        // The shared pool + board intake: the upcoming window, one status.
        e.HasIndex(x => new { x.Status, x.SetsOffUtc });

        // One airframe's board.
        e.HasIndex(x => new { x.OperatorAircraftId, x.Status });

        e.HasIndex(x => x.TripId);

        // The two leading columns narrow by equality, which leaves ConfirmedUtc ordered within
        // each operator and client pair for ranges or sorting.
        e.HasIndex(x => new { x.OperatorId, x.ClientId, x.ConfirmedUtc });

        // This index has the same column shape as the company filter, with the confirmation time
        // ordered after it.
        e.HasIndex(x => new { x.CompanyId, x.ConfirmedUtc });
    }

    private void ConfigureContract(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<Contract> e)
    {
        e.Property(x => x.ContractKey).HasMaxLength(200);
        // The key is unique, so saving a second contract with an existing ContractKey fails at the
        // database.
        e.HasIndex(x => x.ContractKey).IsUnique();
        e.Property(x => x.ClientName).HasMaxLength(128);
        e.Property(x => x.ClientCompany).HasMaxLength(128);
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.OriginIcao).HasMaxLength(8);
        e.Property(x => x.DestinationIcao).HasMaxLength(8);
        e.Property(x => x.Team).HasMaxLength(128);
        e.Property(x => x.TakenByOperatorName).HasMaxLength(128);
        e.HasIndex(x => new { x.Status, x.RegionId });
        e.HasIndex(x => x.CompanyId);
        e.HasIndex(x => x.ClientId);
        e.HasIndex(x => x.FirmId);

        // Unlike the strict filter, a null CompanyId counts as shared. With scope 7, rows for
        // company 7 and unowned rows show, but rows for company 3 do not.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureContractOccurrence(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ContractOccurrence> e)
    {
        e.Property(x => x.FromIcao).HasMaxLength(8);
        e.Property(x => x.ToIcao).HasMaxLength(8);
        // The parent's occurrence table: ascending sequence under one parent.
        e.HasIndex(x => new { x.ContractId, x.Sequence });
        e.HasIndex(x => x.TripId);

        // The filter reads the occurrence's own CompanyId, not its parent contract's, so each
        // occurrence row must carry a CompanyId to be scoped.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureContractBid(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ContractBid> e)
    {
        // Because the filters are named, DeletedFilter and CompanyFilter both apply and neither
        // replaces the other. A bid shows only when DeletedUtc is null and the bid is in scope,
        // and either filter can be ignored on its own by name.
        e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
        e.HasIndex(x => x.ContractId);
        e.Property(x => x.BidderName).HasMaxLength(128);
        e.Property(x => x.AircraftType).HasMaxLength(64);
    }

    private void ConfigureTravelAgreement(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TravelAgreement> e)
    {
        e.Property(x => x.AgreementKey).HasMaxLength(200);
        // One row per key.
        e.HasIndex(x => x.AgreementKey).IsUnique();
        e.Property(x => x.FirmName).HasMaxLength(160);
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.HqIcao).HasMaxLength(8);
        e.Property(x => x.HolderName).HasMaxLength(128);
        e.Property(x => x.EndNote).HasMaxLength(200);
        e.HasIndex(x => new { x.FirmId, x.Status });
        // Both indexes fix a status first and then keep the closing time or the review time in
        // order, so time-window scans under one status stay ordered.
        e.HasIndex(x => new { x.Status, x.BidsCloseUtc });
        e.HasIndex(x => new { x.Status, x.NextReviewUtc });
        e.HasIndex(x => x.CompanyId);
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureAgreementBid(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AgreementBid> e)
    {
        e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
        e.HasIndex(x => x.AgreementId);
        e.Property(x => x.BidderName).HasMaxLength(128);
        e.Property(x => x.AircraftType).HasMaxLength(64);
    }

    private void ConfigureJetCard(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<JetCard> e)
    {
        e.Property(x => x.HolderName).HasMaxLength(160);
        e.Property(x => x.HomeIcao).HasMaxLength(8);
        e.HasIndex(x => new { x.CompanyId, x.Status });
        e.HasIndex(x => new { x.Status, x.ClientId });
        // The filter text is raw SQL, so the quoted name must match the FirmId column. Rows
        // without a firm stay out of this index.
        Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(
            e.HasIndex(x => x.FirmId), "\"FirmId\" IS NOT NULL");
        // This filter has no null-CompanyId branch, so a jet card with no company shows only when
        // the scope is null.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureManagementAgreement(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<ManagementAgreement> e)
    {
        e.Property(x => x.OwnerName).HasMaxLength(160);
        e.Property(x => x.TypeName).HasMaxLength(64);
        e.Property(x => x.Registration).HasMaxLength(12);
        e.Property(x => x.BaseIcao).HasMaxLength(8);
        // Both JSON columns are stored as text with fixed caps of 1024 and 4096 characters.
        e.Property(x => x.MissesJson).HasMaxLength(1024);
        e.Property(x => x.LastReviewJson).HasMaxLength(4096);
        // The operator's own register read.
        e.HasIndex(x => new { x.CompanyId, x.Status });
        e.HasIndex(x => new { x.Status, x.ClientId });
        // Like the FirmId index below, this index keeps only rows whose AircraftId is set; its
        // quoted column name must match the real column.
        Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(
            e.HasIndex(x => x.AircraftId), "\"AircraftId\" IS NOT NULL");
        Microsoft.EntityFrameworkCore.RelationalIndexBuilderExtensions.HasFilter(
            e.HasIndex(x => x.FirmId), "\"FirmId\" IS NOT NULL");
        // This is the strict form of the filter: an agreement with a null CompanyId never appears
        // in a scoped read.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureTenderBid(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenderBid> e)
    {
        // Retracted bids (DeletedUtc) drop out of every read.
        e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
        // A tender bid with a null CompanyId stays visible in every scope, as long as it has not
        // been retracted.
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);

        e.HasIndex(x => x.TripId);
        e.Property(x => x.BidderName).HasMaxLength(128);
        e.Property(x => x.AircraftType).HasMaxLength(64);
        e.Property(x => x.VouchedByName).HasMaxLength(128);
    }

    private void ConfigureNewsItem(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<NewsItem> e)
    {
        // The database assigns Id when a news row is inserted.
        e.Property(x => x.Id).ValueGeneratedOnAdd();
        e.Property(x => x.Kind).HasMaxLength(64);
        e.Property(x => x.Key).HasMaxLength(200);
        e.Property(x => x.Headline).HasMaxLength(200);
        e.Property(x => x.Detail).HasMaxLength(400);
        e.Property(x => x.RegionId).HasMaxLength(64);
        e.Property(x => x.Icao).HasMaxLength(8);
        e.Property(x => x.Tone).HasMaxLength(16);
        // Key is indexed without being unique, so several news rows may share one key.
        e.HasIndex(x => x.Key);
        e.HasIndex(x => x.AtUtc);
        e.HasIndex(x => new { x.OperatorId, x.AtUtc });
        e.HasIndex(x => new { x.Kind, x.AtUtc });
        e.HasIndex(x => new { x.Scope, x.RegionId });

        // Rows with a null CompanyId stay visible to every scoped read.
        e.HasIndex(x => x.CompanyId);
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == null || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFlightSession(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FlightSession> e)
    {
        e.Property(x => x.ClientFlightId).HasMaxLength(200);
        e.Property(x => x.Phase).HasMaxLength(32);
        e.Property(x => x.ReviewedBy).HasMaxLength(256);

        // One company's sessions for one flight.
        e.HasIndex(x => new { x.CompanyId, x.ClientFlightId });

        // Status leads this index and FinishedUtc is ordered within each status.
        e.HasIndex(x => new { x.Status, x.FinishedUtc });

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFlightTrackPoint(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FlightTrackPoint> e)
    {
        // Ids are generated on insert, and track order comes from WallUtc in the index below, not
        // from Id.
        e.Property(x => x.Id).ValueGeneratedOnAdd();
        e.Property(x => x.Phase).HasMaxLength(32);

        // Track order within a session.
        e.HasIndex(x => new { x.SessionId, x.WallUtc });

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFlightTraceData(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FlightTraceData> e)
    {
        // SessionId is the whole primary key, so a session has at most one trace row.
        e.HasKey(x => x.SessionId);

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFlightRecordingData(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FlightRecordingData> e)
    {
        // As with the trace data, each session keeps at most one recording row, keyed by
        // SessionId.
        e.HasKey(x => x.SessionId);

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFlightStreamChunk(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FlightStreamChunk> e)
    {
        // The key is the pair of session and sequence, so saving a second chunk with an existing
        // sequence number for the same session fails.
        e.HasKey(x => new { x.SessionId, x.Sequence });

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureAircraftOption(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<AircraftOption> e)
    {
        // One record per (aircraft, item) while it lives; retracted rows drop out.
        e.HasIndex(x => new { x.AircraftId, x.Item }).IsUnique()
            .HasFilter("\"DeletedUtc\" IS NULL");
        // A retracted option is hidden by DeletedFilter and also sits outside the partial unique
        // index. This means the same item can be added again to that aircraft after it is
        // retracted.
        e.HasQueryFilter(DeletedFilter, x => x.DeletedUtc == null);
        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }

    private void ConfigureFirmAccount(
        Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<FirmAccount> e)
    {
        // Each firm has at most one account per company, while the risk index orders rows by
        // AtRiskUntilUtc within each Risk value.
        e.HasIndex(x => new { x.FirmId, x.CompanyId }).IsUnique();
        e.HasIndex(x => new { x.Risk, x.AtRiskUntilUtc });

        e.HasQueryFilter(CompanyFilter, x => ScopeCompanyId == null
            || x.CompanyId == ScopeCompanyId);
    }
}
